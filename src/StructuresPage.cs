/*
 * Builds a page of the player's own and clan structures, the territories and the structure types
 * that can be built, all read from a StructureStore and the session catalogue. Refresh clears the
 * root and rebuilds everything each time, and store change events fold into one pending rebuild
 * while the page is open. A wide layout shows two columns. A narrow one shows a tab strip (also
 * driven by swipes) over one list and puts its scroll offset back after each rebuild. The
 * removeArmed field carries a two-step remove confirmation across rebuilds, and card buttons call
 * into the store, the session and the app's shell, HUD and world.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    // "Structures": your bases, the territories, and the build flow.
    public class StructuresPage : DeckPage
    {
        /// <summary>
        /// Fetched once per session in the constructor; its Changed event is the trigger for queued
        /// rebuilds.
        /// </summary>
        readonly StructureStore store;
        /// <summary>
        /// Entity id of the structure whose remove confirmation is open, or 0 for none;
        /// StructureCard compares each card's id against it, so at most one card shows the confirm
        /// row.
        /// </summary>
        ulong removeArmed;
        /// <summary>
        /// True while a scheduled rebuild is pending, so a burst of Changed events in one tick
        /// yields one Refresh; the scheduled callback clears it before rebuilding.
        /// </summary>
        bool refreshQueued;

        public override string Id { get { return "structures"; } }
        public override string Icon { get { return "plus"; } }

        /// <summary>
        /// Tab ids; their order in Tabs is the order StepId walks on a swipe.
        /// </summary>
        const string Built = "mine", ToBuild = "build", Territory = "territories";
        static readonly string[] Tabs = { Built, ToBuild, Territory };

        /// <summary>
        /// Selected narrow tab; only the tab strip, the swipe and the empty-list build button
        /// change it, so it survives rebuilds.
        /// </summary>
        string tab = Built;
        /// <summary>
        /// Scroll view from the last narrow build, kept to read its offset on the next one; set to
        /// null whenever the tab changes, so a new tab starts at the top.
        /// </summary>
        ScrollView narrowScroll;

        public StructuresPage(GameSession session, SelbevanApp app) : base(session, app)
        {
            store = StructureStore.Get(session);
            // One server list refresh per UI tick is enough; per packet sorts and
            // rebuilds the page for nothing.
            store.Changed += QueueRefresh;
            PageTouch.Mark(Root);
            // The swipe handler is only attached if the layout is narrow at construction.
            if (Narrow) Swipe(Root, direction =>
            {
                // Swipes are ignored unless this page is the one open in the shell; if StepId
                // gives back the current tab, nothing is rebuilt.
                if (!Showing) return;
                var next = StepId(Tabs, tab, direction);
                if (next == tab) return;
                tab = next;
                narrowScroll = null;
                Refresh();
            });
        }

        bool Showing { get { return App.Shell != null && App.Shell.IsOpen && App.Shell.CurrentId == Id; } }

        /// <summary>
        /// Changes that arrive while the page is hidden are dropped rather than queued; Show
        /// rebuilds from the store's current state anyway.
        /// </summary>
        void QueueRefresh()
        {
            if (!Showing || refreshQueued) return;
            refreshQueued = true;
            // Deferred to the root's scheduler, and Showing is checked again because the page may
            // have been closed before the callback runs.
            Root.schedule.Execute(() =>
            {
                refreshQueued = false;
                if (Showing) Refresh();
            });
        }

        public override void Show()
        {
            // Disarms any pending remove, so reopening the page never shows a stale confirmation.
            removeArmed = 0;
            Refresh();
        }

        /// <summary>
        /// Focuses the first marker in the store and opens the sector map, returning on the first
        /// pass; returns false when there are no markers.
        /// </summary>
        public bool DevShowOnMap()
        {
            foreach (var marker in store.Markers)
            {
                store.FocusOnMap(marker.EntityId, marker.X, marker.Y);
                App.Shell.Open("map.sector");
                return true;
            }
            return false;
        }

        public override void Refresh()
        {
            // With no player or catalogue the page is left completely empty, without even a
            // header.
            Root.Clear();
            var player = Session.Player;
            var catalogue = Session.Catalogue;
            if (player == null || catalogue == null) return;
            Header(I18n.T("ui.page.structures"), Root);
            if (Narrow)
            {
                RefreshNarrow(player, catalogue);
                return;
            }
            // Wide layout: the left column holds your structures and then the territories; the
            // right column holds the build list.
            var row = Ui.In<VisualElement>(K.Box("d-cols"), Root);
            var mine = Ui.In<ScrollView>(K.Scroll("d-col"), row).contentContainer;
            var build = Ui.In<ScrollView>(K.Scroll("d-col", "ml-12"), row).contentContainer;
            Ui.In<Label>(K.Section(I18n.T("ui.struct.page.mine"), first: true), mine);
            Mine(mine, player, I18n.T("ui.struct.page.empty"));
            Ui.In<Label>(K.Section(I18n.T("ui.struct.page.territories")), mine);
            Territories(mine, player);
            Ui.In<Label>(K.Section(I18n.T("ui.struct.build"), first: true), build);
            Build(build, player, catalogue);
        }

        /// <summary>
        /// Labels are split by relation; any label that is neither Own nor Clan is not shown. The
        /// empty text depends only on own structures, so it still appears when only clan structures
        /// exist, and the sector note is always appended last.
        /// </summary>
        void Mine(VisualElement into, PlayerState player, string emptyText)
        {
            var own = new List<StructureLabel>();
            var clan = new List<StructureLabel>();
            foreach (var label in store.Labels)
            {
                var relation = store.RelationOf(label);
                if (relation == StructureStore.Relation.Own) own.Add(label);
                else if (relation == StructureStore.Relation.Clan) clan.Add(label);
            }
            foreach (var label in own) StructureCard(into, label, player, false);
            if (own.Count == 0) Ui.In<Label>(K.Empty(emptyText), into);
            if (clan.Count > 0)
            {
                Ui.In<Label>(K.Section(I18n.T("ui.struct.page.clan")), into);
                foreach (var label in clan) StructureCard(into, label, player, true);
            }
            Ui.In<Label>(K.Text(I18n.T("ui.struct.page.sectorOnly"), "c-muted", "t-12", "wrap", "mt-8"), into);
        }

        void Territories(VisualElement into, PlayerState player)
        {
            foreach (var territory in store.Territories) TerritoryCard(into, territory, player);
            if (store.Territories.Count == 0) Ui.In<Label>(K.Empty(I18n.T("ui.struct.page.noTerritory")), into);
        }

        void Build(VisualElement into, PlayerState player, Catalogue catalogue)
        {
            // A non-zero instance close time in the welcome marks an instanced sector: a warning
            // is shown and every place button in BuildCard is disabled.
            bool instanced = Session.Welcome != null && Session.Welcome.InstanceClosesAtUnixMs != 0;
            if (instanced) Ui.In<VisualElement>(Ui.Cls(K.Notice(K.NoticeTone.Warning, I18n.T("shopResult.structure_sector_instanced")), "mb-12"), into);
            foreach (var info in catalogue.Structures) BuildCard(into, info, player, instanced);
            if (catalogue.Structures.Count == 0) Ui.In<Label>(K.Empty(I18n.T("ui.struct.page.nothingToBuild")), into);
        }

        // One tab wide: the switch up front, one list below. Refresh is rebuilt on
        // the store changing, so the open tab is remembered and the scroll is put
        // back after it.
        void RefreshNarrow(PlayerState player, Catalogue catalogue)
        {
            // Read from the previous ScrollView, which Refresh has already cleared from Root but
            // this field still references; 0 on the first build or after a tab change.
            float scrolled = narrowScroll != null ? narrowScroll.scrollOffset.y : 0f;
            // Counts every label that is not Foreign, so clan structures add to the Mine badge: 2
            // own and 1 clan show "3".
            int own = 0;
            foreach (var label in store.Labels)
                if (store.RelationOf(label) != StructureStore.Relation.Foreign) own++;
            var tabs = Ui.In<KTabs>(Ui.Cls(new KTabs(id => { tab = id; narrowScroll = null; Refresh(); }, block: true), "mb-12"), Root);
            tabs.Add(Built, I18n.T("ui.mp.struct.mine"), own > 0 ? own.ToString() : null);
            tabs.Add(ToBuild, I18n.T("ui.struct.build"), null);
            tabs.Add(Territory, I18n.T("ui.mp.struct.territories"), store.Territories.Count > 0 ? store.Territories.Count.ToString() : null);
            // The remembered tab is reselected with notify off, so restoring it does not run the
            // callback above, which would trigger another rebuild.
            tabs.Select(tab, notify: false);
            narrowScroll = Ui.In<ScrollView>(K.Scroll("grow"), Root);
            var into = narrowScroll.contentContainer;
            if (tab == ToBuild) Build(into, player, catalogue);
            else if (tab == Territory) Territories(into, player);
            else
            {
                Mine(into, player, I18n.T("ui.mp.struct.empty"));
                // Shown only when the count above is 0, so a player who has only clan structures
                // gets no build shortcut.
                if (own == 0)
                    Ui.In<Button>(Ui.Cls(K.Button(I18n.T("ui.struct.build"), () => { tab = ToBuild; narrowScroll = null; Refresh(); }, K.Tone.Secondary, K.Size.M, "plus"), "mt-12"), into).style.alignSelf = Align.FlexStart;
            }
            // The offset is restored on the view's scheduler rather than set straight away, and
            // only when something had been scrolled.
            if (scrolled > 0f)
            {
                // Copied to a local so the callback targets this view even if a later rebuild
                // replaces narrowScroll.
                var view = narrowScroll;
                view.schedule.Execute(() => view.scrollOffset = new Vector2(0, scrolled));
            }
        }

        // ---- your structures --------------------------------------------
        void StructureCard(VisualElement into, StructureLabel label, PlayerState player, bool ofClan)
        {
            var id = label.EntityId;
            // May be null when the store has no info for this type; the fact rows below guard
            // against that.
            var info = store.Info(label.StructureId);
            bool decaying = StructureStore.IsDecaying(label);
            var card = Ui.In<VisualElement>(K.Card("mb-8"), into);
            var title = Ui.In<VisualElement>(K.Box("row"), card);
            // A crest is drawn only when both its shape and its colour are non-empty.
            if (label.CrestShape.Length > 0 && label.CrestColor.Length > 0)
                Ui.In<CrestSwatch>(Ui.Cls(new CrestSwatch(label.CrestShape, label.CrestColor, 22f), "mr-8"), title);
            Ui.In<Label>(K.Text(store.DisplayName(id), "t-16", "t-medium", "grow", "nowrap"), title).style.flexShrink = 1f;
            Ui.In<Label>(Ui.Cls(K.Badge(I18n.T(decaying ? "structureState.decaying" : "structureState.ok"), decaying ? K.BadgeTone.Warning : K.BadgeTone.Success), "ml-8"), title);
            string kind = store.TypeName(label.StructureId);
            // On clan cards, the owner's name follows the type when it is known.
            Ui.In<Label>(K.Text(ofClan && label.OwnerName.Length > 0 ? kind + "  ·  " + label.OwnerName : kind, "c-2", "mt-4"), card);

            if (label.StoreCapacity > 0)
            {
                string resource = label.StoreResourceId.Length > 0 ? Session.NameOf(label.StoreResourceId) : "";
                var bar = Ui.In<KBar>(Ui.Cls(new KBar(I18n.T("ui.struct.store") + (resource.Length > 0 ? "  ·  " + resource : ""), KBar.Tone.Cargo), "mt-12"), card);
                bar.Set(label.StoreUnits, label.StoreCapacity);
                bar.SetText(I18n.Number(label.StoreUnits) + " / " + I18n.Number(label.StoreCapacity));
                double rate = store.HarvestUnitsPerHour(info, label.StoreResourceId);
                // Precedence: no stored resource gives the idle hint, then decaying gives paused,
                // then a positive rate gives the per-hour text, otherwise no note. Rates of 10 or
                // more show whole numbers and lower ones show one decimal, e.g. 2.46 shows as
                // "2.5" in English or "2,5" with the "de" locale; every other locale formats as
                // en-US.
                string rigNote = label.StoreResourceId.Length == 0 ? I18n.T("ui.struct.idleHint")
                               : decaying ? I18n.T("ui.struct.rigPaused")
                               : rate > 0 ? I18n.T("ui.struct.perHour", ("amount", rate.ToString(rate >= 10 ? "0" : "0.0", System.Globalization.CultureInfo.GetCultureInfo(I18n.Locale == "de" ? "de-DE" : "en-US"))), ("name", resource)) : "";
                if (rigNote.Length > 0) Ui.In<Label>(K.Text(rigNote, "c-muted", "t-12", "wrap", "mt-4"), card);
            }
            if (label.AmmoCapacity > 0)
            {
                // Tinted apart from the store bar above.
                var ammo = Ui.In<KBar>(Ui.Cls(new KBar(I18n.T("ui.struct.magazine") + "  ·  " + Session.NameOf(label.AmmoId), KBar.Tone.Accent), "mt-12"), card);
                ammo.Set(label.AmmoCount, label.AmmoCapacity);
                ammo.SetText(I18n.Number(label.AmmoCount) + " / " + I18n.Number(label.AmmoCapacity));
                // A count of zero or below adds the empty-magazine hint in the danger colour.
                if (label.AmmoCount <= 0)
                    Ui.In<Label>(K.Text(I18n.T("ui.struct.ammoEmptyHint"), "c-danger", "t-12", "wrap", "mt-4"), card);
            }
            var stats = Ui.In<VisualElement>(K.Box("mt-8"), card);
            if (info != null && info.UpkeepPerDay > 0) Fact(stats, I18n.T("ui.struct.fact.upkeep"), I18n.Number(info.UpkeepPerDay));
            // Only shown when a paid-until time exists; the label switches to the overdue wording
            // when the store says the upkeep is overdue.
            if (label.UpkeepPaidUntilUnixMs > 0)
                Fact(stats, I18n.T(store.IsOverdue(label) ? "ui.struct.overdueSince" : "ui.struct.paidUntil"), Hud.FormatServerTime(label.UpkeepPaidUntilUnixMs));
            if (info != null && info.Influence > 0) Fact(stats, I18n.T("ui.struct.fact.influence"), "+" + info.Influence);

            var actions = Ui.In<VisualElement>(K.Box("row", "wrap-row", "mt-12"), card);
            // Appears only when money is due, and is disabled while the player holds less than the
            // amount due.
            if (label.UpkeepDueMoney > 0)
                Ui.In<Button>(Ui.Cls(K.Button(I18n.T("ui.struct.payFor", ("amount", I18n.Number(label.UpkeepDueMoney))), () => store.PayUpkeep(id), K.Tone.Primary, K.Size.S, K.CurrencyIconName(Currency.Money)), "mr-8", "mb-4"), actions).SetEnabled(player.Money >= label.UpkeepDueMoney);
            StructureMarker placed;
            // Map buttons appear only when the store has a placed marker for this entity.
            if (store.TryMarker(id, out placed))
            {
                // Coordinates are copied into locals that the button callbacks capture.
                double placedX = placed.X, placedY = placed.Y;
                Ui.In<Button>(Ui.Cls(K.Button(I18n.T("ui.struct.showOnMap"), () =>
                {
                    store.FocusOnMap(id, placedX, placedY);
                    App.Shell.Open("map.sector");
                }, K.Tone.Secondary, K.Size.S, "map"), "mr-8", "mb-4"), actions);
                // Sets a move order to the structure, pulses the target on the world view, selects
                // it in the HUD and closes the shell.
                Ui.In<Button>(Ui.Cls(K.Button(I18n.T("ui.map.flyTo"), () =>
                {
                    Session.MoveTo(placedX, placedY);
                    App.World.PulseMoveTarget(new Vector2((float)placedX, (float)placedY));
                    App.Hud.SelectStructure(id);
                    App.Shell.Close();
                }, K.Tone.Secondary, K.Size.S, "target"), "mr-8", "mb-4"), actions);
            }
            // Confirm and Cancel both reset removeArmed before rebuilding, and Confirm also
            // removes the structure through the store; arming a different card simply overwrites
            // the id.
            if (removeArmed == id)
            {
                Ui.In<VisualElement>(Ui.Cls(K.Notice(K.NoticeTone.Warning, I18n.T("ui.struct.removeTitle"), I18n.T("ui.struct.removeText")), "mt-8"), card);
                var row = Ui.In<VisualElement>(K.Box("row", "mt-8"), card);
                Ui.In<Button>(Ui.Cls(K.Button(I18n.T("ui.struct.removeConfirm"), () => { removeArmed = 0; store.Remove(id); Refresh(); }, K.Tone.Danger, K.Size.S, "trash-2"), "mr-8"), row);
                Ui.In<Button>(K.Button(I18n.T("shop.cancel"), () => { removeArmed = 0; Refresh(); }, K.Tone.Ghost, K.Size.S, null), row);
            }
            else
            {
                Ui.In<Button>(Ui.Cls(K.Button(I18n.T("ui.struct.remove"), () => { removeArmed = id; Refresh(); }, K.Tone.Ghost, K.Size.S, "trash-2"), "mb-4"), actions);
            }
        }

        /// <summary>
        /// Adds one key and value row to a fact list, shared by structure and territory cards.
        /// </summary>
        static void Fact(VisualElement into, string key, string value)
        {
            var row = Ui.In<VisualElement>(K.Box("s-fact"), into);
            Ui.In<Label>(K.Text(key, "s-fact__k"), row);
            Ui.In<Label>(K.Text(value, "s-fact__v"), row);
        }

        void BuildCard(VisualElement into, StructureInfo info, PlayerState player, bool instanced)
        {
            var id = info.Id;
            var card = Ui.In<VisualElement>(K.Card("mb-8"), into);
            var head = Ui.In<VisualElement>(K.Box("row", "mb-8"), card);
            Ui.In<Label>(K.Text(store.TypeName(id), "t-16", "t-medium", "grow"), head);
            Ui.In<VisualElement>(K.Price(info.Price, Currency.Money, player.Money >= info.Price), head);
            Hud.StructureFacts(card, info, store);
            var actions = Ui.In<VisualElement>(K.Box("row", "mt-12"), card);
            // Below the minimum level, a disabled button states the needed level and the place
            // button is never added.
            if (player.Level < info.MinLevel)
            {
                Ui.In<Button>(K.Button(I18n.T("shop.needsLevel", ("level", info.MinLevel)), null, K.Tone.Secondary, K.Size.S, null), actions).SetEnabled(false);
                return;
            }
            // Closes the shell and opens the HUD build flow for this type. It is disabled in an
            // instanced sector or when the player is not alive, but not by price; the price tag
            // only shows affordability.
            Ui.In<Button>(K.Button(I18n.T("ui.struct.choosePlace"), () => { App.Shell.Close(); App.Hud.OpenBuild(id); }, K.Tone.Primary, K.Size.S, "plus"), actions)
                .SetEnabled(!instanced && Session.SelfAlive);
        }

        void TerritoryCard(VisualElement into, TerritoryInfo territory, PlayerState player)
        {
            // A null result means no clan holds the territory, which shows the free badge.
            var control = store.ControlOf(territory.Id);
            var card = Ui.In<VisualElement>(K.Card("mb-8"), into);
            var head = Ui.In<VisualElement>(K.Box("row"), card);
            Ui.In<Label>(K.Text(I18n.Def("sectors", territory.NameKey), "t-16", "t-medium", "grow"), head);
            if (control != null)
            {
                if (control.CrestShape.Length > 0 && control.CrestColor.Length > 0)
                    Ui.In<CrestSwatch>(Ui.Cls(new CrestSwatch(control.CrestShape, control.CrestColor, 20f), "mr-8"), head);
                // The clan tag shows as a success badge when the holding clan is the player's own.
                Ui.In<Label>(K.Badge("[" + control.ClanTag + "]", store.IsOwnClan(control) ? K.BadgeTone.Success : K.BadgeTone.Neutral), head);
            }
            else
            {
                Ui.In<Label>(K.Badge(I18n.T("ui.struct.territoryFree"), K.BadgeTone.Neutral), head);
            }

            var facts = Ui.In<VisualElement>(K.Box("mt-8"), card);
            if (control != null && control.SinceUnixMs > 0)
                Fact(facts, I18n.T("ui.struct.page.heldSince"), Hud.FormatServerTime(control.SinceUnixMs));
            var stationNames = new List<string>();
            // Station ids are matched against every landmark of the Station kind, so names follow
            // the order of the territory's station ids.
            foreach (var id in territory.StationIds)
                foreach (var landmark in Session.Landmarks)
                    if (landmark.Kind == LandmarkKind.Station && landmark.Id == id)
                        stationNames.Add(I18n.Def("sectors", landmark.NameKey));
            if (stationNames.Count > 0)
                Fact(facts, I18n.T("ui.struct.page.stations"), string.Join(", ", stationNames.ToArray()));

            int own = 0, clan = 0, other = 0;
            foreach (var marker in store.Markers)
            {
                double dx = marker.X - territory.X, dy = marker.Y - territory.Y;
                // A squared distance compared against the squared radius avoids a square root, and
                // the edge counts as inside: radius 100 with dx 60 and dy 80 gives 10000, which is
                // not greater than 10000, so the marker counts.
                if (dx * dx + dy * dy > territory.Radius * territory.Radius) continue;
                StructureLabel label; store.TryLabel(marker.EntityId, out label);
                var relation = store.RelationOf(label);
                // Own and Clan get their own counts; any other relation counts as other.
                if (relation == StructureStore.Relation.Own) own++;
                else if (relation == StructureStore.Relation.Clan) clan++;
                else other++;
            }
            Fact(facts, I18n.T("ui.struct.page.inside"), I18n.T("ui.struct.page.insideValue", ("own", own), ("clan", clan), ("others", other)));
            // The sell bonus note appears only while the bonus is active and the player's nearest
            // station belongs to this territory.
            if (player.SellBonusActive && territory.StationIds.Contains(player.NearestStationId))
                Ui.In<Label>(K.Text(I18n.T("territory.sellBonus"), "c-success", "t-12", "wrap", "mt-8"), card);
            Ui.In<Label>(K.Text(I18n.T("ui.struct.page.territoryRule"), "c-muted", "t-12", "wrap", "mt-8"), card);
        }
    }
}
