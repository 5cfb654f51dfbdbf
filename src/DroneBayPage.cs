/*
 * Builds the drone hangar screen from an IDroneSource and rebuilds the whole element tree on every
 * Refresh. Refresh picks a narrow, tall or wide layout and passes the same DroneBayView to Head,
 * Stage, Formation, Hangar, Ladder and Detail, each of which appends its own elements. Clicks
 * change the local selected, filter and sheetOpen fields and then redraw. Commands such as fit,
 * unfit, action, formation and profile switch go to the source without a local redraw, so the page
 * relies on the subscribed Changed events for that. While the page is showing, a 250 ms schedule
 * ticks the source. Two nested elements draw the formation dots and the respawn ring with
 * painter2D.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    /// Страница ангара дронов: план посадочных, строй, ангар, лесенка и
    /// карточка выбранного дрона. Данные и команды — через `IDroneSource`.
    public class DroneBayPage : DeckPage
    {
        /// <summary>
        /// The source property calls this factory on every read, so each use gets whatever the
        /// factory returns at that moment rather than a value cached at construction.
        /// </summary>
        readonly Func<IDroneSource> sourceOf;
        IDroneSource source { get { return sourceOf(); } }

        public DroneBayPage(GameSession session, SelbevanApp app, Func<IDroneSource> sourceOf) : base(session, app)
        {
            this.sourceOf = sourceOf;
            // Both change feeds redraw only while this page is the open shell page. A change that
            // arrives while the page is hidden is dropped here.
            DronePreview.Instance.Changed += delegate { if (Showing) Refresh(); };
            DroneWire.For(session).Changed += delegate { if (Showing) Refresh(); };
            // The source is ticked every 250 ms, and only while the page is showing. The tick
            // itself does not redraw the page.
            Root.schedule.Execute(delegate { if (Showing) source.Tick(); }).Every(250);
        }

        /// <summary>
        /// All three conditions must hold: the shell exists, it is open, and its current page id is
        /// this page's Id.
        /// </summary>
        bool Showing { get { return App.Shell != null && App.Shell.IsOpen && App.Shell.CurrentId == Id; } }

        public override string Id { get { return "dronebay"; } }
        public override string Icon { get { return "role-laser"; } }

        /// Выбранный дрон — по идентификатору.
        string selected = "";
        /// Роль, по которой сужен список ангара. `Unspecified` — все.
        DroneRoleKind filter = DroneRoleKind.Unspecified;
        /// Карточка как лист поверх колонки — только в узкой ориентации.
        bool sheetOpen;

        /// <summary>
        /// The back press is consumed only to close the card sheet. Returning false lets the caller
        /// handle back in every other case.
        /// </summary>
        public override bool Back()
        {
            if (sheetOpen) { sheetOpen = false; Refresh(); return true; }
            return false;
        }

        /// Для отладки: выбор и лист вместе с перерисовкой.
        public void DevSelect(string droneId, bool sheet)
        {
            selected = droneId;
            sheetOpen = sheet;
            Refresh();
        }

        /// <summary>
        /// Linear search over the source's types. It returns null for an unknown id, and callers
        /// use that null to skip the role icon, the card or the sheet.
        /// </summary>
        DroneTypeView Type(string id)
        {
            foreach (var t in source.Types) if (t.Id == id) return t;
            return null;
        }

        /// <summary>
        /// Catalogue names come first. The fallback strips every "ship." occurrence, not only a
        /// leading one, before it splits on underscores.
        /// </summary>
        string ShipName(string id)
        {
            var catalogue = Session.Catalogue;
            if (catalogue != null)
                foreach (var s in catalogue.Ships) if (s.Id == id) return I18n.Def("ships", s.NameKey);
            // Иначе ключ выводим из идентификатора: ship.starter_ship → starterShip.
            var parts = (id ?? "").Replace("ship.", "").Split('_');
            // The first part keeps its case. Empty parts left by doubled underscores are skipped
            // instead of indexed, so the loop never reads a missing first character.
            for (int i = 1; i < parts.Length; i++)
                if (parts[i].Length > 0) parts[i] = char.ToUpperInvariant(parts[i][0]) + parts[i].Substring(1);
            return I18n.Def("ships", string.Concat(parts));
        }

        /// <summary>
        /// A null type yields an empty name, so slots whose drone type is unknown still render.
        /// </summary>
        static string Name(DroneTypeView t) { return t == null ? "" : I18n.Def("drones", t.NameKey); }

        /// <summary>
        /// The preview source is given the current catalogue before anything is read, so the types
        /// and stats drawn below come from it.
        /// </summary>
        public override void Refresh()
        {
            var preview = source as DronePreview;
            if (preview != null) preview.UseCatalogue(Session.Catalogue);
            Root.Clear();
            Header("", Root);
            var bay = source.Bay;
            // When nothing is selected, the first fitted entry becomes the selection. With no
            // entries the selection stays empty, Type returns null and no card is drawn. A stale
            // id is kept as it is and simply shows no card.
            if (selected.Length == 0 && bay.Entries.Count > 0) selected = bay.Entries[0].DroneId;

            if (Narrow)
            {
                // На телефоне колонки складываются в одну; карточка — листом поверх.
                var col = Ui.In<ScrollView>(K.Scroll("grow"), Root).contentContainer;
                Head(col, bay);
                Stage(col, bay, true);
                Formation(col, bay);
                Hangar(col, bay);
                Ladder(col, bay);
                // The sheet appears only when it was requested and the selected type resolves. The
                // veil handler checks that the click target is the veil itself, so clicks inside
                // the sheet do not close it.
                if (sheetOpen && Type(selected) != null)
                {
                    var veil = Ui.In<VisualElement>(K.Box("db-veil"), Root);
                    veil.RegisterCallback<ClickEvent>(e => { if (e.target == veil) { sheetOpen = false; Refresh(); } });
                    var sheet = Ui.In<VisualElement>(K.Box("db-sheet", "glass-solid"), veil);
                    Detail(Ui.In<ScrollView>(K.Scroll("grow"), sheet).contentContainer, bay, Type(selected));
                }
                return;
            }

            // In the tall layout the card sits alone in the right column, and the formation,
            // hangar and ladder sections stack in the left.
            if (Tall)
            {
                // Высокий экран: заголовок и план над двумя колонками.
                var top = Ui.In<VisualElement>(K.Box("db-top"), Root);
                Head(top, bay);
                Stage(top, bay, false);
                var split = Ui.In<VisualElement>(K.Box("d-cols", "grow"), Root);
                var left = Ui.In<ScrollView>(K.Scroll("d-col"), split).contentContainer;
                var right = Ui.In<ScrollView>(K.Scroll("d-col", "ml-12"), split).contentContainer;
                Formation(left, bay);
                Hangar(left, bay);
                Ladder(left, bay);
                var shown = Type(selected);
                if (shown != null) Detail(right, bay, shown);
                return;
            }

            // In the wide layout the card goes under the plan in the first column, while the
            // formation, hangar and ladder sections fill the second, despite the variable name.
            VisualElement list, detail;
            Columns(Root, out list, out detail);
            var droneListScroll = list.GetFirstAncestorOfType<ScrollView>();
            // The first column's scroll view grows at 1.5 against the other column, so the plan
            // and card get the larger share.
            if (droneListScroll != null) droneListScroll.style.flexGrow = 1.5f;
            Head(list, bay);
            Stage(list, bay, false);
            var t = Type(selected);
            if (t != null) Detail(list, bay, t);
            Formation(detail, bay);
            Hangar(detail, bay);
            Ladder(detail, bay);
        }

        // MARK: Заголовок и план

        void Head(VisualElement into, DroneBayView bay)
        {
            // The header row holds a shrinkable title column and two badges. The second line
            // reports this ship's slot count, and the badge shows fitted over total.
            var row = Ui.In<VisualElement>(K.Row("mb-8"), into);
            row.style.alignItems = Align.Center;
            var title = Ui.In<VisualElement>(K.Col("grow"), row);
            title.style.flexShrink = 1;
            Ui.In<Label>(K.Text(ShipName(bay.ShipTypeId), "t-16", "t-medium"), title);
            Ui.In<Label>(K.Text(I18n.T("ui.droneBay.slotsHere", ("count", bay.Slots)), "c-muted", "t-12", "wrap"), title);
            Ui.In<Label>(K.Badge(I18n.T("ui.droneBay.slots", ("used", bay.FittedTotal), ("total", bay.Slots)), K.BadgeTone.Accent), row);
            // Мощность дронов корабля.
            Ui.In<Label>(K.Badge(I18n.T("ui.droneBay.power", ("power", bay.DronePower.ToString("0.#", CultureInfo.CurrentCulture))), K.BadgeTone.Neutral).Cls("ml-8"), row);

            // The refusal notice is drawn only while the source reports a non-empty refusal code,
            // and that code is turned into text by DroneArt.
            if (source.Refusal.Length > 0)
                Ui.In<VisualElement>(K.Notice(K.NoticeTone.Warning, DroneArt.RefusalText(source.Refusal)).Cls("mb-8"), into);
        }

        /// План ангара: фон, мерцание ламп поверх и посадочные — занятые,
        /// пустые и запертые. Ряд — на широком экране, лента — в узком.
        void Stage(VisualElement into, DroneBayView bay, bool strip)
        {
            // The strip variant is a horizontal scroller for the narrow layout, and the floor
            // variant is a plain slot box.
            var stage = Ui.In<VisualElement>(K.Box("db-stage", strip ? "db-stage--strip" : "db-stage--floor"), into);
            // The background texture is optional, so the plan still renders without it.
            var tex = Resources.Load<Texture2D>("Banners/drone-bay");
            if (tex != null) stage.style.backgroundImage = new StyleBackground(tex);

            var lights = Ui.In<VisualElement>(Ui.Layer("db-lights"), stage);
            // The animated lights layer ignores picking, so clicks reach the slots beneath it.
            lights.pickingMode = PickingMode.Ignore;
            K.LoopSheet(lights, "Banners/drone-bay.flip4x4", 12);

            VisualElement floor;
            if (strip)
            {
                var scroll = Ui.In<ScrollView>(new ScrollView(ScrollViewMode.Horizontal)
                { verticalScrollerVisibility = ScrollerVisibility.Hidden }.Cls("db-strip"), stage);
                floor = scroll.contentContainer;
                floor.style.flexDirection = FlexDirection.Row;
            }
            else
            {
                floor = Ui.In<VisualElement>(K.Box("db-slots"), stage);
            }

            // Each entry draws Fitted cards, and the first Alive of them are up. A down card at
            // index i reads its timer at i − Alive. For example, Fitted 3, Alive 1 and timers
            // [4000, 9000] give one ready card and then down cards at 4000 and 9000 ms. A missing
            // timer becomes 0.
            int drawn = 0;
            foreach (var entry in bay.Entries)
            {
                for (int i = 0; i < entry.Fitted; i++)
                {
                    bool down = i >= entry.Alive;
                    long respawn = down && i - entry.Alive < entry.RespawnRemainingMs.Count ? entry.RespawnRemainingMs[i - entry.Alive] : 0;
                    SlotCard(floor, bay, entry, down, respawn);
                    drawn++;
                }
            }
            // Empty cells pad the count up to this ship's Slots. Nothing is added when fitted
            // cards already reach it.
            for (; drawn < bay.Slots; drawn++) EmptySlot(floor);

            // Посадочные, которых у этого корабля нет, а у других кораблей есть, — запертые.
            int covered = bay.Slots;
            // Locked cells extend the plan to the largest slot count of any ship. For example,
            // Slots 4 with ships at 3 and 6 gives covered 6, so two locked cells follow.
            foreach (var entry in bay.SlotsByShip) covered = Math.Max(covered, entry.Item2);
            for (; drawn < covered; drawn++) LockedSlot(floor, bay);
        }

        /// Слот на плане: спрайт, значок роли, название, готовность, полоса
        /// корпуса и эффект. Сбитый дрон — кольцом перезапуска по `respawnMs`.
        void SlotCard(VisualElement row, DroneBayView bay, DroneBayEntryView entry, bool down, long respawnMs)
        {
            // The type may be null. Then there is no sprite and no role icon, and the name label
            // is empty.
            var t = Type(entry.DroneId);
            var slot = Ui.In<VisualElement>(K.Box("db-slot", down ? "db-slot--down" : "db-slot--filled"), row);
            slot.EnableInClassList("db-slot--on", entry.DroneId == selected);
            slot.EnableInClassList("db-slot--premium", t != null && t.Premium);
            string id = entry.DroneId;
            // Tapping a slot selects its drone. It opens the sheet only in the narrow layout,
            // where the card is not otherwise visible.
            slot.RegisterCallback<ClickEvent>(delegate { selected = id; sheetOpen = Narrow; Refresh(); });
            var art = Ui.In<VisualElement>(K.Box("db-slot__sprite"), slot);
            var sprite = t == null ? null : DroneArt.Sprite(t);
            if (sprite != null) art.style.backgroundImage = new StyleBackground(sprite);
            if (down) art.style.opacity = 0.28f;
            if (t != null)
            {
                var roleIcon = Ui.In<VisualElement>(K.Box("db-role"), slot);
                Ui.In<VisualElement>(K.Icon(DroneArt.RoleIcon(t.Role), 30, Color.white), roleIcon);
            }
            Ui.In<Label>(K.Text(Name(t), "t-14", "t-medium", "db-slot__name"), slot);
            // Status text: a down card shows the respawn clock, Attack or Guard orders show busy,
            // and any other order shows ready.
            Ui.In<Label>(K.Text(down
                ? I18n.T("ui.droneBay.down", ("time", Clock(respawnMs)))
                : I18n.T(entry.Mode == DroneOrder.Attack || entry.Mode == DroneOrder.Guard ? "ui.droneBay.busy" : "ui.droneBay.ready"), down ? "c-warning" : "c-2", "t-12"), slot);

            // Полоса корпуса — по самому слабому дрону записи; у сбитого пустая.
            var hull = Ui.In<VisualElement>(K.Box("db-hull"), slot);
            var hullFill = Ui.In<VisualElement>(K.Box("db-hull__fill"), hull);
            // Hull is clamped to 0..1, and a down card shows an empty bar regardless of
            // LowestHull.
            float frac = down ? 0 : Mathf.Clamp01(entry.LowestHull);
            hullFill.style.width = Length.Percent(frac * 100);
            hullFill.style.backgroundColor = Theme.HullColor(frac);

            // Активный профиль со своими статами: подпись и эффект берутся по нему.
            string showId = !string.IsNullOrEmpty(entry.ActiveProfile) && bay.Stats.ContainsKey(entry.ActiveProfile)
                ? entry.ActiveProfile : id;
            // If the profile id has no type, the base type is used for its name and effect.
            var shown = showId != id ? Type(showId) ?? t : t;
            if (showId != id) Ui.In<Label>(K.Text(Name(shown), "c-accent", "t-12"), slot);
            // The stats variable declared here stays in scope below. When the lookup fails it is
            // null, which is why the ring check tests it.
            if (bay.Stats.TryGetValue(showId, out var s))
                Ui.In<Label>(K.Text(Effect(shown, s, entry), "c-1", "t-12", "wrap", "db-slot__effect"), slot);
            if (entry.ActionCooldownMs > 0)
                Ui.In<Label>(K.Text(I18n.T("ui.droneBay.cooldown", ("time", Clock(entry.ActionCooldownMs))), "c-muted", "t-12"), slot);
            if (down && s != null && s.RespawnSeconds > 0)
            {
                // The ring shows elapsed respawn. For example, RespawnSeconds 20 with 5000 ms left
                // gives 1 − 5000/20000 = 0.75. RingGauge clamps values outside 0..1.
                var gauge = Ui.In<RingGauge>(new RingGauge(1 - respawnMs / (s.RespawnSeconds * 1000f), Theme.Warning)
                    .Cls("db-slot__ring"), slot);
                gauge.pickingMode = PickingMode.Ignore;
            }
        }

        void EmptySlot(VisualElement row)
        {
            var slot = Ui.In<VisualElement>(K.Box("db-slot", "db-slot--empty"), row);
            Ui.In<VisualElement>(K.Icon("plus", 28, Theme.TextSecondary).Cls("db-slot__plus"), slot);
            Ui.In<Label>(K.Text(I18n.T("ui.droneBay.fitHere"), "c-2", "t-13"), slot);
        }

        /// Запертая посадочная: подпись называет первый корабль, у которого
        /// посадочных не меньше номера этой клетки.
        void LockedSlot(VisualElement row, DroneBayView bay)
        {
            var slot = Ui.In<VisualElement>(K.Box("db-slot", "db-slot--locked"), row);
            Ui.In<VisualElement>(K.Icon("lock", 24, Theme.TextMuted).Cls("db-slot__plus"), slot);
            // The child count is read after this cell is added, so n is this cell's 1-based
            // position on the plan. With 4 slots, the first locked cell has n = 5.
            int n = row.childCount;
            string owner = "";
            // The first ship in SlotsByShip order with at least n slots is named. It is not
            // necessarily the ship with the fewest slots. The label is left empty if none
            // qualifies.
            foreach (var entry in bay.SlotsByShip)
                if (entry.Item2 >= n) { owner = entry.Item1; break; }
            Ui.In<Label>(K.Text(owner.Length > 0 ? I18n.T("ui.droneBay.lockedSlotAt", ("place", n), ("ship", ShipName(owner))) : "", "c-muted", "t-12", "wrap"), slot);
        }

        /// Пресеты строя: кнопка на пресет, выбранный подсвечен.
        void Formation(VisualElement into, DroneBayView bay)
        {
            // With no presets the whole section, including its heading, is omitted.
            if (bay.Formations.Count == 0) return;
            Ui.In<Label>(K.Section(I18n.T("ui.droneBay.formation"), true), into);
            var row = Ui.In<VisualElement>(K.Box("row", "wrap-row", "mb-12"), into);
            foreach (var f in bay.Formations)
            {
                var id = f;
                var option = Ui.In<Button>(new Button(delegate { source.SetFormation(id); }).Cls("db-form"), row);
                // The default Unity button class is removed so that only the db-form styling
                // applies.
                option.RemoveFromClassList("unity-button");
                bool on = f == bay.Formation;
                option.EnableInClassList("db-form--on", on);
                // План строя, если он пришел: точки — позиции слотов. Иначе — значок.
                if (bay.FormationPlaces.TryGetValue(f, out var places))
                    Ui.In<FormationPreview>(new FormationPreview(places, on ? Theme.Accent : Theme.TextSecondary), option);
                else
                    Ui.In<VisualElement>(K.Icon("formation." + f, 40, on ? Theme.Accent : Theme.TextSecondary), option).pickingMode = PickingMode.Ignore;
                // Ключ подписи — из имен пресетов, иначе сам пресет.
                string sayKey = bay.FormationNames.TryGetValue(f, out var said) ? said : f;
                Ui.In<Label>(K.Text(I18n.T("droneFormation." + sayKey), "t-12", on ? "c-accent" : "c-2"), option).pickingMode = PickingMode.Ignore;
            }
        }

        /// Купленные дроны: выбор щелчком, «Надеть» — кнопкой, пока есть свободные.
        void Hangar(VisualElement into, DroneBayView bay)
        {
            Ui.In<Label>(K.Section(I18n.T("ui.droneBay.hangar"), false), into);
            var caption = Ui.In<VisualElement>(K.Box("row", "wrap-row", "mb-8"), into);
            // Фильтр ролей: чипы только для ролей, которые есть у купленного.
            Filter(caption, DroneRoleKind.Unspecified, I18n.T("ui.droneBay.allRoles"));
            // Role chips are collected in type order without duplicates, from types whose id has
            // any entry in Owned.
            var roles = new List<DroneRoleKind>();
            foreach (var t in source.Types)
                if (bay.Owned.ContainsKey(t.Id) && !roles.Contains(t.Role)) roles.Add(t.Role);
            foreach (var role in roles) Filter(caption, role, I18n.T(DroneArt.RoleKey(role)));
            bool any = false;
            foreach (var t in source.Types)
            {
                // Only types with a positive owned count are listed, and the active role filter
                // narrows them further.
                if (!bay.Owned.TryGetValue(t.Id, out var have) || have <= 0) continue;
                if (filter != DroneRoleKind.Unspecified && t.Role != filter) continue;
                any = true;
                int fitted = bay.Entry(t.Id)?.Fitted ?? 0;
                string elsewhere;
                bay.FittedElsewhere.TryGetValue(t.Id, out elsewhere);
                // Copies fitted on another ship count as one, whatever the number. For example,
                // have 3, fitted 1 here and fitted elsewhere give 1 free. A result of zero or less
                // hides the Fit button.
                int free = have - fitted - (!string.IsNullOrEmpty(elsewhere) ? 1 : 0);
                var row = Row(into, t);
                string note = fitted > 0 ? I18n.T("ui.droneBay.fittedHere", ("count", fitted)) : "";
                if (!string.IsNullOrEmpty(elsewhere))
                    note += (note.Length > 0 ? "  ·  " : "") + I18n.T("ui.droneBay.fittedOn", ("ship", ShipName(elsewhere)));
                if (free > 0) note += (note.Length > 0 ? "  ·  " : "") + I18n.T("ui.droneBay.free", ("count", free));
                // The note is placed into the row's text column, found by its class, so it sits
                // under the name line.
                Ui.In<Label>(K.Text(note, "c-muted", "t-12", "wrap"), row.Q(null, "db-row__text"));
                string id = t.Id;
                if (free > 0)
                    Ui.In<Button>(K.Button(I18n.T("ui.droneBay.fit"), delegate { source.Fit(id); }, K.Tone.Secondary, K.Size.S).Cls("ml-8"), row);
            }
            if (!any) Ui.In<Label>(K.Empty(I18n.T("ui.droneBay.noneOwned")), into);
        }

        /// <summary>
        /// The chip for the current filter uses the primary tone. Tapping any chip stores its role
        /// and redraws the page.
        /// </summary>
        void Filter(VisualElement into, DroneRoleKind role, string text)
        {
            var chip = Ui.In<Button>(K.Button(text, delegate { filter = role; Refresh(); },
                filter == role ? K.Tone.Primary : K.Tone.Secondary, K.Size.S).Cls("mr-8", "mb-8"), into);
            // Specific roles get their icon inserted before the text. The all-roles chip has text
            // only.
            if (role != DroneRoleKind.Unspecified)
                chip.Insert(0, Ui.Cls<VisualElement>(K.Icon(DroneArt.RoleIcon(role), 22, Color.white), "mr-4"));
        }

        /// <summary>
        /// The row is shared by the hangar and ladder sections and is returned so callers can
        /// append notes and trailing icons or buttons.
        /// </summary>
        VisualElement Row(VisualElement into, DroneTypeView t)
        {
            var row = Ui.In<VisualElement>(K.Box("d-row", "d-row--click", "db-row"), into);
            row.EnableInClassList("d-row--on", t.Id == selected);
            row.EnableInClassList("db-row--premium", t.Premium);
            string id = t.Id;
            row.RegisterCallback<ClickEvent>(e =>
            {
                // Clicks on a button inside the row, such as Fit, do not also change the
                // selection.
                if (e.target is Button) return;
                selected = id;
                sheetOpen = Narrow;
                Refresh();
            });
            var art = Ui.In<VisualElement>(K.Box("db-row__sprite"), row);
            var sprite = DroneArt.Sprite(t);
            if (sprite != null) art.style.backgroundImage = new StyleBackground(sprite);
            var text = Ui.In<VisualElement>(K.Col("grow", "db-row__text"), row);
            // With a zero basis and shrink enabled, the text column takes leftover width and
            // wraps, so trailing buttons stay visible.
            text.style.flexShrink = 1;
            text.style.flexBasis = 0;
            // Значок и название роли рядом с именем.
            var title = Ui.In<VisualElement>(K.Row(), text);
            title.style.alignItems = Align.Center;
            Ui.In<Label>(K.Text(Name(t), "t-14", "t-medium"), title);
            Ui.In<VisualElement>(K.Icon(DroneArt.RoleIcon(t.Role), 24, Color.white).Cls("ml-8"), title);
            Ui.In<Label>(K.Text(I18n.T(DroneArt.RoleKey(t.Role)), "c-2", "t-12", "ml-4"), title);
            return row;
        }

        void Ladder(VisualElement into, DroneBayView bay)
        {
            Ui.In<Label>(K.Section(I18n.T("ui.droneBay.ladder"), false), into);
            // The ladder sorts a copy of the types by MinLevel and then by ordinal Id, so ties
            // keep a fixed order across redraws.
            var order = new List<DroneTypeView>(source.Types);
            order.Sort((a, b) => a.MinLevel != b.MinLevel
                ? a.MinLevel.CompareTo(b.MinLevel)
                : string.CompareOrdinal(a.Id, b.Id));
            foreach (var t in order)
            {
                // A type is locked whenever the pilot level is below its MinLevel, whether or not
                // it is owned.
                bool locked = bay.PilotLevel < t.MinLevel;
                var row = Row(into, t);
                row.EnableInClassList("db-row--locked", locked);
                var text = row.Q(null, "db-row__text");
                // Premium types are priced in the premium currency and all others in money.
                string price = t.Premium
                    ? I18n.Number(t.PricePremium) + " " + PriceUi.Name(Currency.Premium)
                    : I18n.Number(t.PriceMoney) + " " + PriceUi.Name(Currency.Money);
                Ui.In<Label>(K.Text(I18n.T("ui.droneBay.fromLevel", ("level", t.MinLevel)) + "  ·  " + price,
                    locked ? "c-muted" : "c-2", "t-12"), text);
                // The lock icon takes precedence. A check mark appears only for unlocked types
                // with an Owned entry.
                if (locked) Ui.In<VisualElement>(K.Icon("lock", 18, Theme.TextMuted).Cls("ml-8"), row);
                else if (bay.Owned.ContainsKey(t.Id)) Ui.In<VisualElement>(K.Icon("check", 18, Theme.Success).Cls("ml-8"), row);
                if (t.Premium)
                {
                    var badge = Ui.In<VisualElement>(K.Box("db-premium"), row);
                    badge.pickingMode = PickingMode.Ignore;
                }
            }
        }

        void Detail(VisualElement into, DroneBayView bay, DroneTypeView t)
        {
            var card = Ui.In<VisualElement>(K.Card("db-detail", "mb-12"), into);
            card.EnableInClassList("db-detail--premium", t.Premium);
            if (t.Premium) { var ind = Ui.In<VisualElement>(K.Box("db-premium"), card); ind.pickingMode = PickingMode.Ignore; }
            // Портрет рядом с подписью.
            var head = Ui.In<VisualElement>(K.Row("mb-12"), card);
            head.style.alignItems = Align.Center;
            var portrait = Ui.In<VisualElement>(K.Box("db-detail__sprite"), head);
            var portraitSprite = DroneArt.Sprite(t);
            if (portraitSprite != null) portrait.style.backgroundImage = new StyleBackground(portraitSprite);
            var names = Ui.In<VisualElement>(K.Col("grow", "ml-12"), head);
            names.style.flexShrink = 1;
            Ui.In<Label>(K.Text(Name(t), "t-18", "t-medium"), names);
            var role = Ui.In<VisualElement>(K.Row("mt-4"), names);
            role.style.alignItems = Align.Center;
            Ui.In<VisualElement>(K.Icon(DroneArt.RoleIcon(t.Role), 28, Color.white), role);
            Ui.In<Label>(K.Text(I18n.T(DroneArt.RoleKey(t.Role)), "c-accent", "t-13", "ml-4"), role);
            if (t.UniqueRole) Ui.In<Label>(K.Text("  ·  " + I18n.T("ui.droneBay.oncePerShip"), "c-muted", "t-12"), role);
            // The description is shown only when the lookup returns something other than the raw
            // key.
            string desc = I18n.Def("droneDescriptions", t.DescriptionKey);
            if (desc != t.DescriptionKey) Ui.In<Label>(K.Text(desc, "c-2", "t-13", "wrap", "mb-8"), card);

            // Два профиля — показываем оба и переключаем прямо здесь.
            var entry = bay.Entry(t.Id);
            // Exactly two profiles produce side-by-side chips, each with its own stats. In that
            // case the single stats block below is skipped.
            if (t.Profiles.Length == 2)
            {
                Ui.In<Label>(K.Text(I18n.T("ui.droneBay.profiles"), "c-2", "t-13", "mb-4"), card);
                var profiles = Ui.In<VisualElement>(K.Row("mb-8"), card);
                foreach (var profile in t.Profiles)
                {
                    var body = Type(profile);
                    // A fitted drone marks its ActiveProfile as active. An unfitted one treats the
                    // first profile as active.
                    bool active = entry != null ? entry.ActiveProfile == profile : profile == t.Profiles[0];
                    var chip = Ui.In<VisualElement>(K.Box("db-profile", "grow"), profiles);
                    chip.EnableInClassList("db-profile--on", active);
                    string pick = profile;
                    // Switching is offered only for a fitted drone, and only on the inactive chip.
                    if (entry != null && !active)
                    {
                        Ui.OnTap(chip, delegate { source.SwitchProfile(t.Id, pick); });
                        chip.AddToClassList("db-profile--switch");
                    }
                    var named = Ui.In<VisualElement>(K.Row(), chip);
                    named.style.alignItems = Align.Center;
                    if (body != null) Ui.In<VisualElement>(K.Icon(DroneArt.RoleIcon(body.Role), 24, active ? Color.white : new Color(1, 1, 1, 0.5f)), named);
                    Ui.In<Label>(K.Text(Name(body), "t-13", "t-medium", "ml-4"), named);
                    if (body != null && bay.Stats.TryGetValue(profile, out var ps)) Numbers(chip, body, ps);
                    if (entry != null && !active) Ui.In<Label>(K.Text(I18n.T("droneAction.switch"), "c-accent", "t-12", "mt-4"), chip);
                }
                Ui.In<Label>(K.Text(I18n.T("ui.droneBay.fairPlay"), "c-muted", "t-12", "wrap", "mb-8"), card);
            }
            else if (bay.Stats.TryGetValue(t.Id, out var s))
            {
                Numbers(card, t, s);
            }

            // Для ненадетого дрона — разница урона с надетыми дронами той же роли.
            if (entry == null)
                foreach (var other in bay.Entries)
                {
                    var ot = Type(other.DroneId);
                    if (ot == null || ot.Role != t.Role || !bay.Stats.TryGetValue(ot.Id, out var os) || !bay.Stats.TryGetValue(t.Id, out var ns)) continue;
                    if (os.Dps <= 0 || ns.Dps <= 0) continue;
                    Ui.In<Label>(K.Text(I18n.T("ui.droneBay.versus", ("name", Name(ot)), ("delta", Signed(ns.Dps - os.Dps) + " dps")),
                        ns.Dps >= os.Dps ? "c-success" : "c-warning", "t-12", "mb-8"), card);
                }

            var buttons = Ui.In<VisualElement>(K.Row("wrap-row"), card);
            string id = t.Id;
            bool locked = bay.PilotLevel < t.MinLevel;
            // A missing Owned entry leaves owned at 0, which is what enables the Buy branch.
            bay.Owned.TryGetValue(t.Id, out var owned);
            // A fitted drone gets Unfit and, if it has an action, an action button. An owned,
            // unlocked drone gets Fit. An owned but locked drone gets neither, only the level
            // note.
            if (entry != null)
            {
                Ui.In<Button>(K.Button(I18n.T("ui.droneBay.unfit"), delegate { source.Unfit(id); }, K.Tone.Secondary).Cls("mr-8", "mb-8"), buttons);
                if (t.ActionKind.Length > 0)
                {
                    string label = I18n.T("droneAction." + t.ActionKind);
                    if (entry.ActionCooldownMs > 0) label += "  " + Clock(entry.ActionCooldownMs);
                    var act = Ui.In<Button>(K.Button(label, delegate { source.Action(id); },
                        K.Tone.Primary, K.Size.M, "zap").Cls("mr-8", "mb-8"), buttons);
                    // The action is enabled only with no cooldown left and at least one live drone
                    // in the entry.
                    act.SetEnabled(entry.ActionCooldownMs == 0 && entry.Alive > 0);
                }
            }
            else if (owned > 0 && !locked)
            {
                Ui.In<Button>(K.Button(I18n.T("ui.droneBay.fit"), delegate { source.Fit(id); }, K.Tone.Primary).Cls("mr-8", "mb-8"), buttons);
            }
            // Buy opens the shop page and is disabled while the pilot is below the type's level.
            if (owned == 0)
                Ui.In<Button>(K.Button(I18n.T("ui.droneBay.buy"), delegate { App.Shell.Open("trade.shop"); }, K.Tone.Secondary, K.Size.M, "store").Cls("mr-8", "mb-8"), buttons).SetEnabled(!locked);
            if (locked) Ui.In<Label>(K.Text(I18n.T("ui.droneBay.fromLevel", ("level", t.MinLevel)), "c-muted", "t-12"), buttons);
        }

        /// Чипы характеристик типа: урон, дальность, корпус, щит, починка,
        /// сбор, действие, перезапуск. Нули опускаются, корпус показан всегда.
        void Numbers(VisualElement into, DroneTypeView t, DroneStatsView s)
        {
            // DPS, repair and collect use "0.#", so 7.0 shows as "7" and 7.46 as "7.5". Range,
            // hull and shield are cast to long and truncated toward zero.
            if (s.Dps > 0) Ui.In<VisualElement>(K.KeyValue(I18n.T("ui.droneBay.dps"), s.Dps.ToString("0.#", CultureInfo.CurrentCulture)), into);
            if (s.Range > 0) Ui.In<VisualElement>(K.KeyValue(I18n.T("ui.shop.drone.range"), I18n.Number((long)s.Range)), into);
            Ui.In<VisualElement>(K.KeyValue(I18n.T("ui.droneBay.hull"), I18n.Number((long)s.Hull)), into);
            if (s.ShieldBonus > 0) Ui.In<VisualElement>(K.KeyValue(I18n.T("ui.droneBay.shield"), "+" + I18n.Number((long)s.ShieldBonus)), into);
            if (s.RepairPerSecond > 0) Ui.In<VisualElement>(K.KeyValue(I18n.T("ui.droneBay.repair"), "+" + s.RepairPerSecond.ToString("0.#", CultureInfo.CurrentCulture) + "/s"), into);
            if (s.CollectIntervalSeconds > 0) Ui.In<VisualElement>(K.KeyValue(I18n.T("ui.droneBay.collect"), I18n.T("ui.droneBay.everySeconds", ("seconds", s.CollectIntervalSeconds.ToString("0.#", CultureInfo.CurrentCulture)))), into);
            // The switch action is left out here, since profile switching has its own chips in the
            // card.
            if (t.ActionKind.Length > 0 && t.ActionKind != "switch")
            {
                var act = I18n.T("droneAction." + t.ActionKind);
                Ui.In<VisualElement>(K.KeyValue(act, I18n.T("ui.droneBay.actionCost", ("seconds", (long)s.ActionCooldownSeconds), ("energy", (long)s.ActionEnergy))), into);
            }
            if (s.RespawnSeconds > 0) Ui.In<VisualElement>(K.KeyValue(I18n.T("ui.droneBay.respawn"), I18n.Duration((long)s.RespawnSeconds)), into);
        }

        /// Эффект дрона на поле: урон, щит, починка или сбор — что сможет в бою.
        static string Effect(DroneTypeView t, DroneStatsView s, DroneBayEntryView entry)
        {
            var culture = CultureInfo.CurrentCulture;
            if (s.Dps > 0) return I18n.T("ui.droneBay.effectDps", ("value", s.Dps.ToString("0", culture)));
            if (s.ShieldBonus > 0) return I18n.T("ui.droneBay.effectShield", ("value", I18n.Number((long)s.ShieldBonus)));
            if (s.RepairPerSecond > 0) return I18n.T("ui.droneBay.effectRepair", ("value", s.RepairPerSecond.ToString("0.#", culture)));
            if (s.CollectIntervalSeconds > 0) return I18n.T("ui.droneBay.effectCollect", ("seconds", s.CollectIntervalSeconds.ToString("0.#", culture)));
            // Иначе — название действия дрона, если оно есть.
            if (t.ActionKind.Length > 0) return I18n.T("droneAction." + t.ActionKind);
            return "";
        }

        /// Число со знаком; минус — типографский.
        static string Signed(float v) { return (v >= 0 ? "+" : "−") + Mathf.Abs(v).ToString("0.#", CultureInfo.CurrentCulture); }

        /// Превью строя: стрелка корабля в центре и точки посадочных из плана
        /// пресета. Клики проходят насквозь на кнопку пресета.
        public class FormationPreview : VisualElement
        {
            readonly List<Vector2> places;
            readonly Color tint;

            /// <summary>
            /// The list is kept by reference and only read when drawing. The fixed 40×40 size
            /// matches the icon used when no plan exists.
            /// </summary>
            public FormationPreview(List<Vector2> formationPlaces, Color color)
            {
                places = formationPlaces;
                tint = color;
                pickingMode = PickingMode.Ignore;
                style.width = 40;
                style.height = 40;
                generateVisualContent += Draw;
            }

            void Draw(MeshGenerationContext ctx)
            {
                var b = contentRect;
                // Drawing is skipped until layout has given the element a width.
                if (b.width <= 0) return;
                var p = ctx.painter2D;
                float scale = 1;
                // The scale is at least 1 and equals the largest absolute coordinate, so every dot
                // stays inside. For example, width 40 and a maximum coordinate of 3 give unit (20
                // − 5)/3 = 5 px.
                foreach (var place in places) scale = Mathf.Max(scale, Mathf.Abs(place.x), Mathf.Abs(place.y));
                float unit = (b.width / 2 - 5) / scale;
                var at = b.center;
                float len = 5;
                p.fillColor = tint;
                p.BeginPath();
                // The ship marker is an arrowhead pointing up, filled in the tint color.
                p.MoveTo(at + new Vector2(0, -len * 1.3f));
                p.LineTo(at + new Vector2(len, len));
                p.LineTo(at + new Vector2(0, len * 0.45f));
                p.LineTo(at + new Vector2(-len, len));
                p.ClosePath();
                p.Fill();
                foreach (var place in places)
                {
                    // The plan's x axis becomes screen up and its y axis becomes screen right, so
                    // positions ahead of the ship are drawn above the arrow.
                    var to = at + new Vector2(place.y * unit, -place.x * unit);
                    p.BeginPath();
                    p.Arc(to, 2.6f, 0, 360);
                    p.Fill();
                }
            }
        }

        /// Кольцо обратного отсчета на слоте сбитого дрона.
        public class RingGauge : VisualElement
        {
            float value;
            readonly Color color;
            /// <summary>
            /// The fraction is clamped to 0..1 on construction, and Set clamps it the same way
            /// before requesting a repaint.
            /// </summary>
            public RingGauge(float fraction, Color tint) { value = Mathf.Clamp01(fraction); color = tint; generateVisualContent += Draw; }
            public void Set(float fraction) { value = Mathf.Clamp01(fraction); MarkDirtyRepaint(); }

            void Draw(MeshGenerationContext ctx)
            {
                var b = contentRect;
                if (b.width <= 0) return;
                var p = ctx.painter2D;
                var c = b.center;
                // The radius is inset by 3 so the 3-px round-capped stroke stays within the
                // content rectangle.
                float radius = Mathf.Min(b.width, b.height) * 0.5f - 3;
                p.lineWidth = 3;
                p.lineCap = LineCap.Round;
                p.strokeColor = new Color(1, 1, 1, 0.12f);
                p.BeginPath();
                p.Arc(c, radius, 0, 360);
                p.Stroke();
                // A faint full track is always drawn. The colored arc is skipped at zero.
                if (value <= 0) return;
                p.strokeColor = color;
                p.BeginPath();
                // The arc starts at −90°, the top, and sweeps 360 × value degrees. For example,
                // 0.75 ends at 180°.
                p.Arc(c, radius, -90, -90 + 360 * value);
                p.Stroke();
            }
        }

        /// <summary>
        /// Milliseconds are rounded up to whole seconds, negative values clamp to 0, and minutes
        /// are not capped. For example, 61001 ms gives 62 s, shown as "1:02", and 1 ms shows as
        /// "0:01".
        /// </summary>
        static string Clock(long ms)
        {
            long s = Math.Max(0, (ms + 999) / 1000);
            return (s / 60) + ":" + (s % 60).ToString("00");
        }
    }
}
