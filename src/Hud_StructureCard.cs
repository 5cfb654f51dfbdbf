/*
 * Builds and refreshes the build panel's catalogue, facts and verdict, the card for one nearby or
 * picked structure, the territory pills and two chat helpers, all as parts of the Hud. For the
 * card, UpdateStructureCard asks PickStructure which structure counts, then builds a signature
 * string from only the values that change the card's layout. It calls RebuildStructureCard only
 * when that string differs from structSignature, and updates the hull bar and distance text in
 * place on every call. The fields structSelected, structDismissed, structRemoveArmed and
 * structSignature are shared between these methods and the button callbacks. Emptying
 * structSignature is how a callback asks for a rebuild on the next update.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;
using static Selbevan.Client.Ui;

namespace Selbevan.Client
{
    public partial class Hud
    {
    // ---- Build panel ----

    // One catalogue entry: selecting one recosts the placement and rebuilds the capabilities.
    private void RefreshBuildPanel(StructureInfo selected, PlayerState player, bool hasPosition, bool instanced)
    {
        // The catalogue rows are rebuilt from scratch on each call. Each tap closure captures its
        // own typeId, so a row always selects the entry it was drawn for.
        buildTypes.Clear();
        foreach (StructureInfo info in session.Catalogue.Structures)
        {
            string typeId = info.Id;
            VisualElement row = In(K.Box("s-type"), buildTypes);
            if (typeId == buildTypeId) row.AddToClassList("s-type--on");
            OnTap(row, () => SelectBuildType(typeId));
            In(K.Text(structures.TypeName(typeId), "t-14", "t-medium", "grow", "nowrap"), row);
            if (player != null && player.Level < info.MinLevel)
                In(Cls(K.Badge(I18n.T("shop.needsLevel", ("level", info.MinLevel)), K.BadgeTone.Warning), "mr-8"), row);
            In(K.Price(info.Price, Currency.Money, player == null || player.Money >= info.Price), row);
        }

        buildDetail.Clear();
        StructureFacts(buildDetail, selected, structures);

        // Parts: a cheaper placement when the hold can cover them.
        if (selected.PartsCount > 0 && !instanced)
        {
            // The parts toggle appears only when the hold covers the full PartsCount. The saved
            // figure is the full price minus PriceWithParts. Tapping it flips buildWithParts and
            // empties buildSignature.
            long held = structures.PartsHeld(selected);
            string pelt = I18n.Number(selected.PartsCount) + " × " + session.NameOf(selected.PartsResourceId);
            if (held >= selected.PartsCount)
                In(Cls(K.Button(I18n.T(buildWithParts ? "ui.struct.partsOn" : "ui.struct.partsOff",
                        ("parts", pelt),
                        ("saved", I18n.Number(selected.Price - StructureStore.PriceWithParts(selected)))),
                    () => { buildWithParts = !buildWithParts; buildSignature = ""; },
                    buildWithParts ? K.Tone.Primary : K.Tone.Secondary, K.Size.S,
                    buildWithParts ? "check" : "plus"), "mt-8"), buildDetail);
            else
                In(K.Text(I18n.T("ui.struct.partsMissing", ("parts", pelt), ("held", I18n.Number(held))),
                    "c-muted", "t-12", "wrap", "mt-8"), buildDetail);
        }

        Show(buildConfirm, !instanced);
        buildName.SetEnabled(!instanced);
        // A name made only of whitespace counts as unnamed.
        bool named = buildName.Value.Trim().Length > 0;
        K.SetButtonText(buildConfirm, I18n.T("ui.struct.placeFor",
            ("price", I18n.Number(UsesParts(selected) ? StructureStore.PriceWithParts(selected) : selected.Price))));
        // Confirm needs three things: a pinned position, a non-blank name, and buildAwaiting being
        // false. The button text still shows the price while it is disabled.
        buildConfirm.SetEnabled(buildPinned && named && !buildAwaiting);

        // The verdict follows a fixed order: a reported problem first, then a missing pin, then a
        // missing name, and only then the success text. For example, a pinned and named placement
        // with buildProblem set still shows the problem in danger colour.
        if (buildProblem.Length > 0)
        {
            buildVerdict.text = StructureStore.ReasonText(buildProblem, false);
            buildVerdict.style.color = Theme.Danger;
        }
        else if (!buildPinned)
        {
            buildVerdict.text = I18n.T(TouchControlsActive ? "ui.struct.hintTap" : "ui.struct.hintClick");
            buildVerdict.style.color = Theme.TextSecondary;
        }
        else if (!named)
        {
            buildVerdict.text = I18n.T("ui.struct.hintName");
            buildVerdict.style.color = Theme.TextSecondary;
        }
        else
        {
            buildVerdict.text = I18n.T("ui.struct.looksFree");
            buildVerdict.style.color = Theme.Success;
        }
    }

    // The capability facts under the catalogue row.
    public static void StructureFacts(VisualElement into, StructureInfo info, StructureStore store)
    {
        // This local helper appends one key/value row to the caller's container. It is the static
        // counterpart of StructLine.
        void Fact(string key, string value)
        {
            VisualElement row = In(K.Box("s-fact"), into);
            In(K.Text(I18n.T(key), "s-fact__k"), row);
            In(K.Text(value, "s-fact__v"), row);
        }
        // session can be null here, because this method is static. Only the magazine fact reads
        // it, so that fact alone is skipped without a session.
        GameSession session = GameSession.Instance;

        // A fact is drawn only when its value is above zero, so a zero or negative value leaves no
        // empty row.
        if (info.Hull > 0)               Fact("ui.struct.fact.hull", I18n.Number(info.Hull));
        if (info.UpkeepPerDay > 0)       Fact("ui.struct.fact.upkeep", I18n.Number(info.UpkeepPerDay));
        if (info.MaxPerCharacter > 0)
            Fact("ui.struct.fact.limit", I18n.T("ui.struct.limitValue",
                ("here", store.OwnCountHere(info.Id)), ("max", info.MaxPerCharacter), ("clan", info.MaxPerClan)));
        if (info.Influence > 0)          Fact("ui.struct.fact.influence", "+" + info.Influence);

        if (info.Kind == "mining_rig")
        {
            if (info.StoreCapacity > 0)          Fact("ui.struct.fact.store", I18n.T("ui.struct.units", ("amount", I18n.Number(info.StoreCapacity))));
            if (info.HarvestValuePerMinute > 0)  Fact("ui.struct.fact.harvest", I18n.T("ui.struct.valuePerMinute", ("value", I18n.Number(info.HarvestValuePerMinute))));
        }

        if (info.Kind == "turret")
        {
            if (info.Range > 0) Fact("ui.struct.fact.range", ((int)info.Range) + " m");
            if (info.AmmoCapacity > 0 && session != null)
                Fact("ui.struct.fact.magazine", I18n.Number(info.AmmoCapacity) + " × " + session.NameOf(info.AmmoId));
        }

        // Any kind other than mining_rig or turret falls through to the beacon note.
        In(K.Text(I18n.T(info.Kind == "mining_rig" ? "ui.struct.note.rig"
            : info.Kind == "turret"             ? "ui.struct.note.turret"
            : "ui.struct.note.beacon"), "c-muted", "t-12", "wrap", "mt-8"), into);
    }

    // ---- Structure HUD (the reason structures exist) ----

    // Tapping a structure in the world picks it, so its upkeep / storage / ammo
    // are one tap away. False while the build panel is open or nothing is there.
    public bool SelectStructureAt(Vector2 world)
    {
        // While the build panel is open, world taps are left to placement and never pick a
        // structure.
        if (buildOpen) return false;
        ulong hit = app.World.StructureAt(world);
        // A hit id of 0 means no structure lies under the point.
        if (hit == 0) return false;
        SelectStructure(hit);
        return true;
    }

    // Make one structure the answered-for card, also programmatically. On phones
    // the chat and the ammo sheet close first, keeping it one thing at a time.
    public void SelectStructure(ulong id)
    {
        if (phoneHud)
        {
            if (ChatOpen) CloseChat();
            CloseAmmoSheet();
        }
        structSelected  = id;
        structDismissed = 0;
        // Resetting structDismissed lets a structure that was closed earlier show again when it is
        // picked on purpose.
        structSignature = ""; // force a rebuild
    }

    // In reach for the utility actions (collect / load), the server's own bound.
    private static bool InReach(PlayerState player, double distance)
        => player != null && player.CollectRadius > 0 && distance <= player.CollectRadius;

    // The structure the panel is about: the one the player picked (sticky until vanished
    // / cleared), else the nearest in reach.
    private ulong PickStructure(PlayerState player)
    {
        // No live position, no structure panel: a stale one from an earlier spot must not linger.
        if (!session.HasSelf || buildOpen) return 0;

        // A picked structure stays sticky while the world still knows it. Once the world no longer
        // knows it, the pick is cleared and the nearest structure is used instead.
        if (structSelected != 0)
        {
            if (app.World.TryStructure(structSelected, out _, out _)) return structSelected;
            structSelected = 0;
        }

        ulong best = 0; double bestDistance = double.MaxValue;
        bool skippedDismissed = false;
        foreach (EntityState entity in session.Frame)
        {
            if (entity.Kind != EntityKind.Structure) continue;
            // A structure with MaxHull 0 is never treated as a wreck, even at Hull 0.
            if (entity.MaxHull > 0 && entity.Hull <= 0) continue; // their wreck isn't actionable
            double dx = entity.X - session.Self.X, dy = entity.Y - session.Self.Y;
            double dist = Math.Sqrt(dx * dx + dy * dy);
            // Tappable reach rather than the utility reach (collectRadius): wider, and
            // never smaller than the structure itself.
            double reach = Math.Max(player != null ? player.CollectRadius * 1.5 : 0, entity.Amount * 2.5);
            if (dist > reach) continue;
            if (entity.Id == structDismissed) { skippedDismissed = true; continue; }
            // The comparison is strict, so on equal distances the entity met first in the frame
            // wins.
            if (dist < bestDistance) { bestDistance = dist; best = entity.Id; }
        }

        // Left the dismissed structure's reach: it is fresh again.
        if (!skippedDismissed) structDismissed = 0;
        return best;
    }

    private void UpdateStructureCard(PlayerState player)
    {
        ulong pick = PickStructure(player);
        // Switching to another structure disarms a pending removal and forces a rebuild.
        if (pick != structId)
        {
            structId = pick;
            structRemoveArmed = 0;
            structSignature = ""; // force a rebuild
        }
        // A pick of 0 is passed through as well.
        app.World.HighlightStructure(pick);

        // On phones the card answers for the tap, never for mere proximity.
        bool show = pick != 0 && (!TouchControlsActive || structSelected == pick);
        HudMotion.Present(structCard, show);
        // Near but without its card: it is offered by name instead.
        structureOffered = pick != 0 && !show && !buildOpen;
        if (structureOffered)
            structureOfferedName = structures.DisplayName(pick) ?? I18n.T("ui.struct.generic");
        if (!show) return;
        // An armed removal lapses on its own five seconds after arming. Unscaled time keeps a
        // changed time scale from stretching that window.
        if (structRemoveArmed != 0 && UnityEngine.Time.unscaledTime > structRemoveArmedUntil)
        {
            structRemoveArmed = 0;
            structSignature = "";
        }

        bool exists = session.TryGetEntity(pick, out EntityState entity);
        structures.TryLabel(pick, out StructureLabel label);
        // An entity missing from the session gets the maximum distance, so InReach is false for
        // it.
        double distance = exists ? Math.Sqrt(Math.Pow(entity.X - session.Self.X, 2) + Math.Pow(entity.Y - session.Self.Y, 2)) : double.MaxValue;
        bool canUse  = InReach(player, distance);
        bool isWreck = exists && entity.MaxHull > 0 && entity.Hull <= 0;
        StructureStore.Relation relation = structures.RelationOf(label);

        // Only what reshapes the card goes into its signature; hull and distance update in place.
        System.Text.StringBuilder sig = new System.Text.StringBuilder()
            .Append(pick)
            .Append('|').Append(structures.Revision)
            .Append('|').Append((int)relation)
            .Append(canUse).Append(isWreck).Append(exists && entity.MaxHull > 0)
            .Append('|').Append(structRemoveArmed)
            .Append('|').Append(I18n.Locale)
            // Whether it is the current target.
            .Append('|').Append(pick == session.TargetId);
        // These action inputs join the signature only when both a label and a player exist. They
        // cover whether the upkeep is affordable, how much ammo can be loaded, cargo headroom and
        // the overdue flag.
        if (label != null && player != null)
        {
            // The affordable upkeep, the still-loadable magazine, the cargo headroom
            // and the overdue flag the actions answer to.
            sig.Append('|').Append(player.Money >= label.UpkeepDueMoney)
               .Append(structures.LoadableAmmo(label))
               .Append('|').Append(GameSession.CargoUnits(player) < player.CargoCapacity)
               .Append(structures.IsOverdue(label));
        }
        string signature = sig.ToString();

        if (signature != structSignature)
        {
            structSignature = signature;
            RebuildStructureCard(pick, label, relation, player, exists, entity, canUse, isWreck);
        }
        // structHull is null unless the last rebuild created a hull bar, so wrecks and hull-less
        // structures get no update here.
        if (structHull != null && exists && entity.MaxHull > 0) structHull.Set(entity.Hull, entity.MaxHull);
        if (structDistance != null) structDistance.text = exists ? ((int)distance) + " m" : "";
    }

    private void RebuildStructureCard(ulong id, StructureLabel label, StructureStore.Relation relation,
        PlayerState player, bool hasEntity, EntityState entity, bool reach, bool wreck)
    {
        structBody.Clear();
        structHull = null;
        // Clan structures count as own here, so they get the upkeep, collect, load and remove
        // actions too. A structure without a label is never own.
        bool own = relation != StructureStore.Relation.Foreign && label != null;

        // Name, owner, type — the emblem marks it as a clan's in the world and here.
        VisualElement head = In(K.Box("row-top"), structBody);
        // The crest is drawn only when both its shape and its colour are non-empty.
        if (label != null && label.CrestShape.Length > 0 && label.CrestColor.Length > 0)
            In(Cls(new CrestSwatch(label.CrestShape, label.CrestColor, 26f), "mr-8", "mt-4"), head);
        VisualElement titles = In(K.Col("grow"), head);
        titles.style.flexShrink = 1; // the long captain's name ellipsizes, the close stays on screen
        In(K.Text(structures.DisplayName(id), "t-16", "t-medium", "nowrap"), titles);
        string typeName = label != null ? structures.TypeName(label.StructureId) : I18n.T("ui.struct.generic");
        string sub = label != null && label.OwnerName.Length > 0 ? typeName + "  ·  " + label.OwnerName : typeName;
        In(K.Text(sub, "c-2", "t-12", "nowrap", "mt-4"), titles);
        // Closing sets structDismissed, so PickStructure skips this structure until the player
        // leaves its reach. It also clears any explicit pick.
        In(Cls(K.IconButton("x", () => { structDismissed = id; structSelected = 0; }), "t-x"), head);

        VisualElement badges = In(K.Box("row", "mt-8"), structBody);
        // Only one state badge is shown: wreck comes before decaying, and decaying comes before
        // ok. Without a label, no state badge appears at all.
        if (wreck)
            In(Cls(K.Badge(I18n.T("ui.struct.wreck"), K.BadgeTone.Danger), "mr-8"), badges);
        else if (StructureStore.IsDecaying(label))
            In(Cls(K.Badge(I18n.T("structureState.decaying"), K.BadgeTone.Warning), "mr-8"), badges);
        else if (label != null)
            In(Cls(K.Badge(I18n.T("structureState.ok"), K.BadgeTone.Success), "mr-8"), badges);
        if (relation == StructureStore.Relation.Own)
            In(Cls(K.Badge(I18n.T("ui.struct.own"), K.BadgeTone.Neutral), "mr-8"), badges);
        else if (relation == StructureStore.Relation.Clan)
            In(Cls(K.Badge(I18n.T("ui.struct.clan"), K.BadgeTone.Info), "mr-8"), badges);
        In(K.Spacer(), badges);
        // The distance label is kept so that UpdateStructureCard can rewrite its text without a
        // rebuild.
        structDistance = In(K.Text("", "c-2", "t-12"), badges);

        // Hull: the one thing every structure has.
        if (hasEntity && entity.MaxHull > 0 && !wreck)
            structHull = In(Cls(new KBar(I18n.T("stationServices.hull"), KBar.Tone.Hull, true), "mt-12"), structBody);

        // Wrecks and unlabeled structures end after the header and hint, so they show no store,
        // magazine or actions.
        if (wreck || label == null)
        {
            In(K.Text(I18n.T(wreck ? "ui.struct.wreckHint" : "ui.struct.noLabel"), "c-2", "wrap", "mt-12"), structBody);
            return;
        }

        StructureInfo info = structures.Info(label.StructureId);
        bool decaying = StructureStore.IsDecaying(label);

        // Store: fill, resource and what it yields per hour.
        if (label.StoreCapacity > 0)
        {
            string res = label.StoreResourceId.Length > 0 ? session.NameOf(label.StoreResourceId) : "";
            KBar store = In(Cls(new KBar(I18n.T("ui.struct.store") + (res.Length > 0 ? "  ·  " + res : ""), KBar.Tone.Cargo, true), "mt-12"), structBody);
            store.Set(label.StoreUnits, label.StoreCapacity);
            store.SetText(I18n.Number(label.StoreUnits) + " / " + I18n.Number(label.StoreCapacity));
            // Rates of 10 or more show no decimals, and smaller rates show one. For example, 12.6
            // shows as "13", and 4.2 shows as "4.2" in en or "4,2" in de.
            double perHour = structures.HarvestUnitsPerHour(info, label.StoreResourceId);
            // The hint follows a fixed order: no stored resource gives the idle hint, decay gives
            // the paused hint, a positive rate gives the per-hour line, and otherwise no line is
            // added.
            string line = label.StoreResourceId.Length == 0
                    ? I18n.T("ui.struct.idleHint")
                    : decaying
                        ? I18n.T("ui.struct.rigPaused")
                        : perHour > 0
                            ? I18n.T("ui.struct.perHour", ("amount", perHour.ToString(perHour >= 10 ? "0" : "0.0", CultureInfo.GetCultureInfo(I18n.Locale == "de" ? "de-DE" : "en-US"))), ("name", res))
                            : "";
            if (line.Length > 0) In(K.Text(line, "c-muted", "t-12", "wrap", "mt-4"), structBody);
        }

        // Magazine: ammo type and fill.
        if (label.AmmoCapacity > 0)
        {
            string ammoName = session.NameOf(label.AmmoId);
            KBar ammo = In(Cls(new KBar(I18n.T("ui.struct.magazine") + "  ·  " + ammoName, KBar.Tone.Accent, true), "mt-12"), structBody);
            ammo.Set(label.AmmoCount, label.AmmoCapacity);
            ammo.SetText(I18n.Number(label.AmmoCount) + " / " + I18n.Number(label.AmmoCapacity));
            // The empty-magazine warning takes precedence over the foreign-turret note.
            if (label.AmmoCount <= 0)
                In(K.Text(I18n.T("ui.struct.ammoEmptyHint"), "c-danger", "t-12", "wrap", "mt-4"), structBody);
            else if (!own)
                In(K.Text(I18n.T("ui.struct.foreignTurret"), "c-muted", "t-12", "wrap", "mt-4"), structBody);
        }

        // Foreign structures end with an attack button only. The attack also clears
        // structDismissed before setting the target.
        if (!own)
        {
            // Someone else's structure: the one fitting act is to attack it.
            In(Cls(K.Button(I18n.T("ui.struct.attack"), () => { structDismissed = 0; session.SetTarget(id); }, K.Tone.Secondary, K.Size.S, "crosshair"), "mt-12"), structBody);
            return;
        }

        if (info != null && info.UpkeepPerDay > 0)
        {
            StructLine(I18n.T("ui.struct.fact.upkeep"), I18n.Number(info.UpkeepPerDay));
        }
        // The paid-until or overdue line is shown only for a positive timestamp.
        if (label.UpkeepPaidUntilUnixMs > 0)
            StructLine(I18n.T(structures.IsOverdue(label) ? "ui.struct.overdueSince" : "ui.struct.paidUntil"),
                FormatServerTime(label.UpkeepPaidUntilUnixMs));

        // Exactly one PRIMARY act on the card: paying upkeep leads while due,
        // otherwise the storage action does — the rest below, secondary.
        bool primaryUsed = false;
        // The first caller gets Primary and every later caller gets Secondary, so button order
        // decides which one leads. For example, with no upkeep due and units in store, Collect is
        // primary and Load is secondary.
        K.Tone primaryAction()
        {
            if (primaryUsed) return K.Tone.Secondary;
            primaryUsed = true;
            return K.Tone.Primary;
        }
        VisualElement actions = In(K.Box("mt-12"), structBody);
        if (label.UpkeepDueMoney > 0)
        {
            Button pay = In(Cls(K.Button(I18n.T("ui.struct.payFor", ("amount", I18n.Number(label.UpkeepDueMoney))),
                () => structures.PayUpkeep(id), primaryAction(), K.Size.M, K.CurrencyIconName(Currency.Money)), "mb-8"), actions);
            // Paying is gated on money alone, not on reach.
            pay.SetEnabled(player != null && player.Money >= label.UpkeepDueMoney);
        }
        if (label.StoreCapacity > 0 && label.StoreUnits > 0)
        {
            bool room = player != null && GameSession.CargoUnits(player) < player.CargoCapacity;
            Button collect = In(Cls(K.Button(I18n.T("ui.struct.collectFor", ("amount", I18n.Number(label.StoreUnits))),
                () => structures.Collect(id), primaryAction(), K.Size.M, "package"), "mb-8"), actions);
            // Collecting needs both reach and cargo room. The cargo-full hint appears only when
            // reach is what is not missing.
            collect.SetEnabled(reach && room);
            if (reach && !room) In(K.Text(I18n.T("shopResult.cargo_full"), "c-muted", "t-12", "wrap", "mb-8"), actions);
        }

        if (label.AmmoCapacity > 0 && label.AmmoCount < label.AmmoCapacity)
        {
            // When nothing can be loaded from aboard, a note naming the ammo replaces the button.
            int loadable = structures.LoadableAmmo(label);
            if (loadable > 0)
            {
                Button load = In(Cls(K.Button(I18n.T("ui.struct.loadFor", ("amount", I18n.Number(loadable))),
                    () => structures.LoadAmmo(id, loadable), primaryAction(), K.Size.M, "crosshair"), "mb-8"), actions);
                load.SetEnabled(reach);
            }
            else
                In(K.Text(I18n.T("ui.struct.noAmmoAboard", ("name", session.NameOf(label.AmmoId))), "c-muted", "t-12", "wrap", "mb-8"), actions);
        }

        // Helpers toward a structure out of reach: fly next to it with one tap rather
        // than reading coordinates off the map.
        if ((label != null
             && ((label.StoreCapacity > 0 && label.StoreUnits > 0)
                 || (label.AmmoCapacity > 0 && label.AmmoCount < label.AmmoCapacity && structures.LoadableAmmo(label) > 0)))
            && !reach && hasEntity)
        {
            // The coordinates are copied when the card is rebuilt, so the button flies to where
            // the structure was at that moment.
            double sx = entity.X, sy = entity.Y;
            In(K.Text(I18n.T("ui.struct.flyCloser"), "c-muted", "t-12", "wrap", "mb-8"), actions);
            // Firing is released before the move order, and the world pulses the destination as
            // feedback.
            In(Cls(K.Button(I18n.T("ui.map.flyTo"), () => { session.ReleaseAllFiring(); session.MoveTo(sx, sy); app.World.PulseMoveTarget(new Vector2((float)sx, (float)sy)); }, K.Tone.Secondary, K.Size.S, "target"), "mb-8"), actions);
        }

        // Remove: only on a second tap, with a warning shown before the confirm.
        if (structRemoveArmed == id)
        {
            In(Cls(K.Notice(K.NoticeTone.Warning, I18n.T("ui.struct.removeTitle"), I18n.T("ui.struct.removeText")), "mb-8"), actions);
            VisualElement row = In(K.Box("row"), actions);
            // The arming is cleared before Remove is called, so the next rebuild shows the plain
            // remove button again.
            In(Cls(K.Button(I18n.T("ui.struct.removeConfirm"), () => { structRemoveArmed = 0; structSignature = ""; structures.Remove(id); }, K.Tone.Danger, K.Size.S, "trash-2"), "mr-8"), row);
            In(K.Button(I18n.T("shop.cancel"), () => { structRemoveArmed = 0; structSignature = ""; }, K.Tone.Ghost, K.Size.S), row);
        }
        else
            In(K.Button(I18n.T("ui.struct.remove"), () => { structRemoveArmed = id; structRemoveArmedUntil = UnityEngine.Time.unscaledTime + 5f; structSignature = ""; }, K.Tone.Ghost, K.Size.S, "trash-2"), actions);
    }

    /// <summary>
    /// Like the static Fact helper, this appends a key/value row, but always into structBody and
    /// with extra top spacing.
    /// </summary>
    private void StructLine(string key, string value)
    {
        VisualElement row = In(K.Box("s-fact", "mt-8"), structBody);
        In(K.Text(key, "s-fact__k"), row);
        In(K.Text(value, "s-fact__v"), row);
    }

    // A unix-ms moment as local time, formatted for the current locale.
    public static string FormatServerTime(long unixMs)
    {
        // The time is converted to the device's local zone. de shows day.month. followed by
        // hours:minutes, and other locales show a short month name and day with hours:minutes; no
        // year is shown.
        DateTimeOffset local = DateTimeOffset.FromUnixTimeMilliseconds(unixMs).ToLocalTime();
        return local.ToString(I18n.Locale == "de" ? "dd.MM. HH:mm" : "MMM d, HH:mm",
            CultureInfo.GetCultureInfo(I18n.Locale == "de" ? "de-DE" : "en-US"));
    }

    // ---- Territory / logistics rails ----

    private void UpdateTerritoryPills(PlayerState player)
    {
        // Without a top box nothing is drawn, and the pills stay as they were.
        if (topBox == null) return;
        // The pills are recreated when missing or when they no longer sit in the current topBox.
        if (territoryPill == null || territoryPill.parent != topBox)
        {
            territoryPill = Pill(out territoryText, out _, Theme.TextSecondary);
            bonusPill = Pill(out Label bonusText, out _, Theme.Success);
            bonusText.text = I18n.T("territory.sellBonus");
            // The toast box is raised so that the newly added pills do not cover it.
            if (toastBox != null && toastBox.parent == topBox) toastBox.BringToFront();
        }

        // Without a live position the zone is null, which hides the territory pill.
        TerritoryInfo zone = session.HasSelf ? structures.TerritoryAt(session.Self.X, session.Self.Y) : null;
        HudMotion.Present(territoryPill, zone != null);
        if (zone != null)
        {
            TerritoryControl control = structures.ControlOf(zone.Id);
            string name = I18n.Def("sectors", zone.NameKey);
            // A zone with a controlling clan names its tag; otherwise it is shown as open.
            territoryText.text = control != null
                ? I18n.T("ui.struct.territoryHeld", ("name", name), ("clan", control.ClanTag))
                : I18n.T("ui.struct.territoryOpen", ("name", name));
        }
        // The sell-bonus pill does not depend on the zone. It needs the player docked with the
        // bonus active.
        HudMotion.Present(bonusPill, player != null && player.AtStation && player.SellBonusActive);
    }

    // ---- Chat ----

    // Where the composer's quick "send" lands when no channel is open: Sector,
    // unless a non-direct channel is already chosen.
    public ChatChannel QuickChatChannel => chatChannel is ChatChannel.Unspecified or ChatChannel.Direct
        ? ChatChannel.Sector : chatChannel;

    /// <summary>
    /// The chat counts as open exactly while its panel is shown.
    /// </summary>
    public bool ChatOpen => HudMotion.Shown(chatPanel);
    }
}
