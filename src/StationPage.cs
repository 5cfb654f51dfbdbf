/*
 * Builds the station screen with three tabs: services, with tiles to sell cargo, repair and
 * resupply; market, with price listings per station; and crafting, which hosts the refinery panel.
 * Player state, catalogue, the ship entity and prices come from the GameSession, while the
 * StationStore supplies market entries, the busy flag and notices, and sends ShopActions through
 * Send. Refresh clears and rebuilds the whole page each time. It runs from Show, from the store's
 * Changed event while the page is open, and from a 250 ms Tick that polls the store, the refinery
 * and the ship's hull and shield.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// Station page. The services tab sells all cargo, repairs the ship and resupplies ammo through
    /// shop actions; sell proceeds use the session's estimate. The market tab lists resource prices
    /// here and at the other known stations, and the crafting tab hosts the refinery panel.
    /// </summary>
    public class StationPage : DeckPage
    {
        /// <summary>
        /// Shared with the refinery panel. Its Changed event is the main trigger for redraws, and
        /// its Busy flag disables the shop buttons.
        /// </summary>
        private readonly StationStore store;
        private readonly RefineryPanel refinery;
        /// <summary>
        /// Created on the first Refresh and reused afterwards. It holds the header and, when away,
        /// the nearest-station row.
        /// </summary>
        private VisualElement head;
        /// <summary>
        /// The scroll view's content container, created alongside head. It holds the active tab's
        /// body.
        /// </summary>
        private VisualElement content;
        // The ship's hull and shield that the repair bars show.
        private int drawnHull = -1, drawnShield = -1;
        public override string Id => "station";
        public override string Icon => "anchor";
        /// <summary>
        /// Defaults to services. Any value other than "market" or "crafting" renders the services
        /// tiles.
        /// </summary>
        private string tab = "services";
        public StationPage(GameSession session, SelbevanApp app, StationStore stationStore) : base(session, app)
        {
            store = stationStore;
            refinery = new RefineryPanel(session, store);
            // Rebuilds only while this page is the open shell page, so a hidden page is not
            // redrawn on every store change.
            store.Changed += () => { if (Visible) Refresh(); };
            // Runs every 250 ms on Root's scheduler. Tick itself returns at once while the page is
            // hidden.
            Root.schedule.Execute(Tick).Every(250);
        }
        /// <summary>
        /// An empty tab name keeps the current tab after the base handling runs.
        /// </summary>
        public override void OpenTab(string asked) { base.OpenTab(asked); if (asked.Length > 0) tab = asked; }
        /// <summary>
        /// False when there is no player state yet.
        /// </summary>
        private bool Docked { get { return Session.Player != null && Session.Player.AtStation; } }
        /// <summary>
        /// True only when the shell exists, is open and is showing this page's id.
        /// </summary>
        private bool Visible { get { return App.Shell != null && App.Shell.IsOpen && App.Shell.CurrentId == Id; } }

        // While docked, fetch this station's market even when the Market tab isn't shown.
        public override void Show() { if (Docked) store.RequestMarket(); store.Tick(); Refresh(); }
        /// <summary>
        /// Polls in a fixed order: the store first, then at most one tab-specific check, so a
        /// refresh happens only when the refinery reports a change or the ship's values differ from
        /// what was drawn.
        /// </summary>
        private void Tick()
        {
            // While hidden, neither the store nor the refinery is ticked.
            if (!Visible) return;
            store.Tick();
            // The refinery panel updates live while the crafting tab is shown.
            if (tab == "crafting" && refinery.Tick()) Refresh();
            // A repair reaches the bars through the ship's entity, which renders after the state
            // that redrew the page.
            else if (tab == "services" && Session.HasSelf && (Session.Self.Hull != drawnHull || Session.Self.Shield != drawnShield)) Refresh();
        }
        /// <summary>
        /// Appends a glass tile to into, with a header row holding an icon orb and a title, and
        /// returns the tile so callers can add its body. The local head shadows the field.
        /// </summary>
        private VisualElement Tile(VisualElement into, string icon, string title, Color tint)
        {
            VisualElement tile = Ui.In(K.Box("b-tile", "glass"), into);
            VisualElement head = Ui.In(K.Box("row", Narrow ? "mb-8" : "mb-12"), tile);
            VisualElement orb = Ui.In(K.Box("b-orb"), head);
            Ui.In(K.Icon(icon, 22, tint), orb);
            Ui.In(K.Text(title, "t-18", "t-medium", "ml-12"), head);
            return tile;
        }
        public override void Refresh()
        {
            // First call only: a non-shrinking header area and a growing scroll view are added to
            // Root, and later calls reuse them.
            if (content == null) { head = Ui.In(K.Box("no-shrink"), Root); content = Ui.In(K.Scroll("grow"), Root).contentContainer; }
            // Everything is rebuilt on each call. Only drawnHull and drawnShield survive between
            // calls.
            head.Clear(); content.Clear();
            PlayerState player = Session.Player;
            Catalogue catalogue = Session.Catalogue;
            // With no player or catalogue the page stays empty after the clear above.
            if (player == null || catalogue == null) return;
            bool docked = player.AtStation;
            VisualElement header = Header("", head);
            if (docked)
            {
                string where = StationName(player.NearestStationId);
                // Each element is moved in front of whatever is the header's second child at that
                // moment, so the result depends on the header already having at least two
                // children.
                if (where.Length > 0) Ui.In(K.Text(where, "c-2", "t-14", "nowrap"), header).PlaceBehind(header[1]);
                Ui.In(Ui.Cls(K.Badge(I18n.T("ui.docked"), K.BadgeTone.Success), "ml-12"), header).PlaceBehind(header[1]);
            }
            else NotDocked(head);
            // The market tab renders only its section and stops, so no service tiles are built.
            if (tab == "market") { VisualElement s = Ui.In(K.Box("st-section"), content); Market(s, player, docked); return; }
            if (tab == "crafting")
            {
                VisualElement section = Ui.In(K.Box("st-section"), content);
                refinery.Build(section);
                section.SetEnabled(docked); // only refine while docked
                return;
            }
            // Narrow layouts use a card strip and wide ones a tile grid. Disabling the grid while
            // away makes every tile button inert regardless of its own enabled state.
            VisualElement grid = Narrow ? CardStrip(content, "b-strip") : Ui.In(K.Box("b-tiles"), content);
            grid.SetEnabled(docked);
            bool busy = store.Busy;
            // Font size and button spacing classes depend on the layout width.
            string money = Narrow ? "t-30" : "t-56", sp = Narrow ? "mt-8" : "mt-18";
            // The proceeds figure is the session's estimate, not a sum of the market prices shown
            // on the market tab.
            long cargoUnits = GameSession.CargoUnits(player), sell = Session.SellEstimate();
            VisualElement sellTile = Tile(grid, K.CurrencyIconName(Currency.Money), I18n.T("ui.base.sell"), Theme.ValueCredits);
            if (cargoUnits > 0)
            {
                Ui.In(K.Text(I18n.Number(sell), money, "t-light", "c-credits"), sellTile);
                // The unit count appears twice: formatted in the first part and raw in the "cargo
                // n / capacity" part.
                Ui.In(K.Text(I18n.T("ui.base.units", ("count", I18n.Number(cargoUnits))) + "  ·  " + I18n.T("hud.cargo") + " " + cargoUnits + " / " + player.CargoCapacity, "c-2", "mb-12", "wrap"), sellTile);
                if (player.SellBonusActive) Ui.In(K.Text(I18n.T("territory.sellBonus"), "c-success", "t-12", "wrap", "mb-8"), sellTile);
                List<string> parts = new List<string>();
                // Holdings with zero or negative counts are skipped. Narrow layouts gather "name
                // count" pairs for one joined line, while wide ones add a key-value row per
                // holding.
                foreach (CargoHolding holding in player.Cargo)
                {
                    if (holding.Count <= 0) continue;
                    if (Narrow) parts.Add(Session.NameOf(holding.ResourceId) + " " + I18n.Number(holding.Count));
                    else Ui.In(K.KeyValue(Session.NameOf(holding.ResourceId), I18n.Number(holding.Count), null), sellTile);
                }
                if (parts.Count > 0) Ui.In(K.Text(string.Join("  ·  ", parts), "c-2", "t-13", "wrap"), sellTile);
            }
            else { Ui.In(K.Text("0", money, "t-light", "c-muted"), sellTile); Ui.In(K.Text(I18n.T("ui.base.sellEmpty"), "c-2", "wrap"), sellTile); }
            Ui.In(K.Spacer(), sellTile);
            // Label choice: "working" while a Sell is pending, otherwise sell-for-amount when
            // there is cargo and a positive estimate, otherwise the generic label. For example, 40
            // units estimated at 1200 gives an enabled "sell for 1,200". Cargo with a zero
            // estimate gives the generic label, disabled.
            Ui.In(Ui.Cls(K.Button(busy && store.PendingKind == ShopActionKind.Sell ? I18n.T("ui.station.working") : cargoUnits > 0 && sell > 0 ? I18n.T("actions.sellFor", ("proceeds", I18n.Number(sell))) : I18n.T("ui.sellAll"), () => store.Send(new ShopAction { Kind = ShopActionKind.Sell }), K.Tone.Primary, K.Size.L, K.CurrencyIconName(Currency.Money)), sp), sellTile).SetEnabled(cargoUnits > 0 && sell > 0 && !busy);

            // A price of zero or less means nothing needs repair, shown as a check mark.
            long overhaul = Session.OverhaulPrice();
            VisualElement repairTile = Tile(grid, "rotate-cw", I18n.T("ui.base.repair"), Theme.TextPrimary);
            VisualElement priceLine = Narrow ? Ui.In(K.Box("row-end", "mb-8"), repairTile) : repairTile;
            // The price is tinted in credits colour when the player can afford it and in danger
            // colour otherwise.
            if (overhaul > 0) Ui.In(K.Text(I18n.Number(overhaul), money, "t-light"), priceLine).style.color = player.Money >= overhaul ? Theme.ValueCredits : Theme.Danger;
            else Ui.In(K.Text("✓", money, "t-light", "c-success"), priceLine);
            Ui.In(K.Text(overhaul > 0 ? I18n.T("ui.repairAll") : I18n.T("ui.base.repairDone"), "c-2", Narrow ? "ml-8" : "mb-12", Narrow ? "mb-4" : "c-2"), priceLine);
            // Lost drones and the price of rebuilding them.
            long droneRebuild = Session.DroneRebuildPrice(out int lostDrones);
            // Shown only when both the rebuild price and the lost-drone count are positive.
            if (droneRebuild > 0 && lostDrones > 0) Ui.In(K.Text(I18n.T("premiumService.drone_rebuild") + " · " + lostDrones + " · " + I18n.Number(droneRebuild), "c-muted", "t-12", "wrap", "mb-8"), repairTile);
            if (Session.HasSelf)
            {
                EntityState self = Session.Self;
                // These are the values Tick compares against to spot a repair landing after this
                // redraw.
                drawnHull = self.Hull;
                drawnShield = self.Shield;
                Repair(repairTile, I18n.T("stationServices.hull"), KBar.Tone.Hull, self.Hull, self.MaxHull, ShopActionKind.RepairHull);
                Repair(repairTile, I18n.T("stationServices.shield"), KBar.Tone.Shield, self.Shield, self.MaxShield, ShopActionKind.RepairShield);
            }
            // When energy repair is free, the bar is shown without a price and a note explains it.
            bool repairFree = EnergyRules.EnergyRepairFree(catalogue);
            // When energy repair is free, sold is false, so Repair draws the bar without a price
            // button.
            Repair(repairTile, I18n.T("stationServices.energy"), KBar.Tone.Energy, player.Energy, player.MaxEnergy, ShopActionKind.RepairEnergy, !repairFree);
            if (repairFree && !Narrow) Ui.In(K.Text(I18n.T("shopResult.repair_energy_free"), "c-muted", "t-12", "wrap"), repairTile);
            Ui.In(K.Spacer(), repairTile);
            // Enabled only with a positive overhaul price, enough money and no pending action.
            Ui.In(Ui.Cls(K.Button(I18n.T("ui.repairAll"), () => store.Send(new ShopAction { Kind = ShopActionKind.RepairOverhaul }), K.Tone.Primary, K.Size.L, "rotate-cw"), sp), repairTile).SetEnabled(overhaul > 0 && player.Money >= overhaul && !busy);

            VisualElement ammoTile = Tile(grid, "crosshair", I18n.T("ui.base.ammo"), Theme.TextPrimary);
            int rows = 0;
            List<string> inline = new List<string>();
            // loaded ammo, once per type, grouped by weapon
            HashSet<string> seen = new HashSet<string>();
            List<string> weaponOrder = new List<string>();
            Dictionary<string, List<AmmoInfo>> chosen = new Dictionary<string, List<AmmoInfo>>();
            // Scans both slot sets in order. The seen set makes an ammo id loaded in both sets
            // appear once, unknown ids are dropped, and weapon groups keep first-seen order, with
            // a null weapon grouped under "".
            foreach (Google.Protobuf.Collections.RepeatedField<string> slots in new[] { player.AmmoSlots1, player.AmmoSlots2 })
                foreach (string ammoId in slots)
                {
                    if (string.IsNullOrEmpty(ammoId) || !seen.Add(ammoId)) continue;
                    AmmoInfo info = Session.Ammo(ammoId);
                    if (info == null) continue;
                    string key = info.Weapon ?? "";
                    if (!chosen.TryGetValue(key, out List<AmmoInfo> list)) { chosen[key] = list = new List<AmmoInfo>(); weaponOrder.Add(key); }
                    list.Add(info);
                }
            foreach (string weapon in weaponOrder)
            {
                string weaponName = WeaponName(weapon);
                // Weapon headings appear only in wide layouts with more than one group and a
                // resolvable name. The first heading gets the smaller top margin.
                if (!Narrow && weaponOrder.Count > 1 && weaponName.Length > 0)
                    Ui.In(K.Text(weaponName, "t-label", rows > 0 ? "mt-8" : "mt-4"), ammoTile);
                foreach (AmmoInfo info in chosen[weapon])
                {
                    rows++;
                    // Infinite ammo shows ∞ instead of a count.
                    string count = info.Infinite ? "∞" : I18n.Number(Session.AmmoCount(info.Id));
                    if (Narrow) inline.Add(I18n.Def("ammo", info.NameKey) + " " + count);
                    else Ui.In(K.KeyValue(I18n.Def("ammo", info.NameKey), count, null), ammoTile);
                }
            }
            if (inline.Count > 0) Ui.In(K.Text(string.Join("  ·  ", inline), "c-2", "t-13", "wrap"), ammoTile);
            // Zero rows means no loaded ammo resolved to catalogue info.
            if (rows == 0) Ui.In(K.Text(I18n.T("cargoModule.empty"), "c-2"), ammoTile);
            Ui.In(K.Text(I18n.T("ui.resupplyHint"), "c-muted", "t-12", "wrap", Narrow ? "mt-8" : "mt-12"), ammoTile);
            Ui.In(K.Spacer(), ammoTile);
            // Resupply is enabled whenever no action is pending. Unlike sell and repair, it has no
            // price or amount condition.
            Ui.In(Ui.Cls(K.Button(I18n.T("stationServices.resupply"), () => store.Send(new ShopAction { Kind = ShopActionKind.ResupplyAmmo }), K.Tone.Secondary, K.Size.L, "package"), sp), ammoTile).SetEnabled(!busy);

            // Store notices tagged for the refinery are left for the crafting panel.
            if (store.NoticeText.Length > 0 && !store.NoticeForRefinery) Ui.In(Ui.Cls(K.Notice(store.NoticeTone, store.NoticeText, null), "mt-12"), content);
        }
        // Shown while not docked: the nearest station, its distance and a waypoint to it.
        private void NotDocked(VisualElement into)
        {
            // Picks the station landmark closest to the ship by straight-line distance. A tie
            // keeps the earlier landmark because the comparison is strict. Without a ship entity
            // nearest stays null.
            Landmark nearest = null;
            double best = double.MaxValue;
            if (Session.HasSelf)
                foreach (Landmark landmark in Session.Landmarks)
                {
                    if (landmark.Kind != LandmarkKind.Station) continue;
                    double dx = landmark.X - Session.Self.X, dy = landmark.Y - Session.Self.Y;
                    double distance = Math.Sqrt(dx * dx + dy * dy);
                    if (distance < best) { best = distance; nearest = landmark; }
                }
            VisualElement row = Ui.In(K.Box("row", "st-away", "glass"), into);
            row.style.alignItems = Align.Center;
            Ui.In(Ui.Cls(K.Icon("anchor", 22, Theme.TextSecondary), "mr-12"), row);
            // Let the text column shrink so its widest line doesn't push the button off the edge.
            VisualElement column = Ui.In(K.Col("grow"), row);
            column.style.flexShrink = 1f; column.style.flexBasis = 0f;
            Ui.In(K.Text(I18n.T("ui.station.away.title"), "t-16", "t-medium", "wrap"), column);
            // Without a known station the row ends with a message and no waypoint button.
            if (nearest == null) { Ui.In(K.Text(I18n.T("ui.station.away.none"), "c-2", "t-13", "wrap"), column); return; }
            string name = I18n.Def("sectors", nearest.NameKey);
            // The distance is rounded to a whole number before formatting, so 1234.6 shows as
            // 1,235.
            Ui.In(K.Text(I18n.T("ui.station.away.nearest", ("station", name), ("distance", I18n.Number((long)Math.Round(best)))), "c-2", "t-13", "wrap"), column);
            // Copied into locals so the click handler uses this station's coordinates.
            double waypointX = nearest.X, waypointY = nearest.Y;
            // When the waypoint already points here, the button shows the "set" label in secondary
            // tone. Clicking sets the waypoint again and closes the shell in either case.
            bool marking = App.Nav.IsWaypoint(waypointX, waypointY);
            Ui.In(Ui.Cls(K.Button(I18n.T(marking ? "ui.station.away.waypointSet" : "ui.station.away.waypoint"),
                () => { App.Nav.SetWaypoint(waypointX, waypointY, name); App.Shell.Close(); },
                marking ? K.Tone.Secondary : K.Tone.Primary, K.Size.M, "map-pin"), "ml-12"), row);
        }
        // Display name of a weapon id, given with or without the "weapon." prefix.
        private string WeaponName(string weapon)
        {
            // Returns the first matching weapon's name. An empty result makes the caller skip the
            // heading.
            if (Session.Catalogue != null)
                foreach (WeaponInfo info in Session.Catalogue.Weapons)
                    if (info.Id == weapon || info.Id == "weapon." + weapon) return I18n.Def("weapons", info.NameKey);
            // Returned when there is no catalogue or no match.
            return "";
        }
        private string StationName(string stationId)
        {
            // Empty or unknown ids give "", and callers then fall back to showing the raw id.
            if (string.IsNullOrEmpty(stationId)) return "";
            foreach (Landmark landmark in Session.Landmarks)
                if (landmark.Kind == LandmarkKind.Station && landmark.Id == stationId) return I18n.Def("sectors", landmark.NameKey);
            return "";
        }

        // Market tab: while docked, price cards for this station and then the other stations' prices;
        // while away, every known station's prices.
        private void Market(VisualElement into, PlayerState player, bool docked)
        {
            Ui.In(K.Text(I18n.T("ui.base.market"), "t-18", "t-medium", "mb-4"), into);
            Ui.In(K.Text(I18n.T(docked ? "ui.station.marketHint" : "ui.station.away.market"), "c-2", "wrap", "mb-12"), into);
            // Until market data exists, a placeholder appears: "loading" while docked, "no prices"
            // while away.
            if (!store.HasMarket) { Ui.In(K.Empty(I18n.T(docked ? "ui.marketLoading" : "ui.station.away.noPrices")), into); return; }
            if (!docked)
            {
                // Stations are listed in the store's order, each group sorted, and rows whose
                // resource is unknown are skipped.
                foreach (string stationId in store.MarketStations)
                {
                    List<StationMarketEntry> groupEntries = store.EntriesOf(stationId);
                    Sort(groupEntries);
                    string groupStationName = StationName(stationId);
                    Ui.In(K.Text(groupStationName.Length > 0 ? groupStationName : stationId, "t-16", "t-medium", "mt-12", "mb-8"), into);
                    VisualElement othersGrid = Ui.In(K.Box("st-others"), into);
                    foreach (StationMarketEntry entry in groupEntries)
                    {
                        ResourceInfo resource = Session.Resource(entry.ResourceId);
                        if (resource == null) continue;
                        VisualElement row = Ui.In(K.Box("d-row"), othersGrid);
                        Ui.In(K.Text(I18n.Def("resources", resource.NameKey), "t-14", "t-medium", "grow"), row);
                        if (entry.Demand) Ui.In(Ui.Cls(K.Badge(DemandText(entry, resource), K.BadgeTone.Accent), "mr-8"), row);
                        Ui.In(K.Text(I18n.Number(entry.PricePerUnit), "t-18", "t-light", "c-credits"), row);
                    }
                }
                return;
            }
            // While docked, the nearest station's entries become price cards, each showing how
            // much of that resource is in the hold.
            List<StationMarketEntry> entries = store.EntriesOf(player.NearestStationId);
            Sort(entries);
            VisualElement grid = Ui.In(K.Box("row", "wrap-row"), into);
            int cards = 0;
            foreach (StationMarketEntry entry in entries)
            {
                ResourceInfo resource = Session.Resource(entry.ResourceId);
                if (resource == null) continue;
                cards++;
                Ui.In(PriceCard(entry, resource, Held(player, entry.ResourceId)), grid);
            }
            // Counts only rendered cards, so entries with only unknown resources still produce the
            // empty message.
            if (cards == 0) Ui.In(K.Empty(I18n.T("ui.station.marketEmpty")), into);
            // The other stations' prices, with this station's price where it differs.
            foreach (string otherId in store.MarketStations)
            {
                // The current station already appears as cards above.
                if (otherId == player.NearestStationId) continue;
                List<StationMarketEntry> group = store.EntriesOf(otherId);
                Sort(group);
                string otherName = StationName(otherId);
                Ui.In(K.Text(I18n.T("ui.station.otherStation", ("station", otherName.Length > 0 ? otherName : otherId)), "t-16", "t-medium", "mt-24", "mb-8"), into);
                VisualElement othersGrid = Ui.In(K.Box("st-others"), into);
                foreach (StationMarketEntry entry in group)
                {
                    ResourceInfo resource = Session.Resource(entry.ResourceId);
                    if (resource == null) continue;
                    VisualElement row = Ui.In(K.Box("d-row"), othersGrid);
                    Ui.In(K.Text(I18n.Def("resources", resource.NameKey), "t-14", "t-medium", "grow"), row);
                    if (entry.Demand) Ui.In(Ui.Cls(K.Badge(DemandText(entry, resource), K.BadgeTone.Accent), "mr-8"), row);
                    StationMarketEntry here = store.Entry(player.NearestStationId, entry.ResourceId);
                    // The local price is shown only when this station lists the resource and its
                    // price differs from the other station's.
                    if (here != null && here.PricePerUnit != entry.PricePerUnit) Ui.In(K.Text(I18n.T("ui.station.priceHere", ("price", I18n.Number(here.PricePerUnit))), "c-muted", "t-12", "mr-8"), row);
                    Ui.In(K.Text(I18n.Number(entry.PricePerUnit), "t-18", "t-light", "c-credits"), row);
                }
            }
        }
        /// <summary>
        /// Demand entries come first, then higher prices before lower ones, with an ordinal id
        /// tie-break. For example, demand at 50 sorts before non-demand at 80, and two non-demand
        /// entries at 80 are ordered by id.
        /// </summary>
        private static void Sort(List<StationMarketEntry> entries) => entries.Sort((a, b) =>
        { // demand rows first, then by price, then by id so rows don't jump on refresh
            if (a.Demand != b.Demand) return a.Demand ? -1 : 1;
            int compare = b.PricePerUnit.CompareTo(a.PricePerUnit);
            return compare == 0 ? string.CompareOrdinal(a.ResourceId, b.ResourceId) : compare;
        });
        private static long Held(PlayerState player, string resourceId)
        {
            long held = 0;
            // Adds every holding with the id, so split stacks sum, and the result is 0 when none
            // match.
            foreach (CargoHolding holding in player.Cargo) if (holding.ResourceId == resourceId) held += holding.Count;
            return held;
        }
        /// <summary>
        /// Price as a rounded percentage of the catalogue base sell price, for example 150 against
        /// 120 gives 125. A base of zero or less gives 0.
        /// </summary>
        private static int PercentOfBase(StationMarketEntry entry, ResourceInfo resource) => resource.SellPricePerUnit > 0 ? (int)Math.Round(entry.PricePerUnit * 100.0 / resource.SellPricePerUnit) : 0;
        /// <summary>
        /// A zero percentage falls back to the plain demand label.
        /// </summary>
        private static string DemandText(StationMarketEntry entry, ResourceInfo resource) { int percent = PercentOfBase(entry, resource); return percent > 0 ? I18n.T("stationServices.demandBadge", ("percent", percent)) : I18n.T("ui.demand"); }
        private VisualElement PriceCard(StationMarketEntry entry, ResourceInfo resource, long held)
        {
            VisualElement card = K.Box("b-price", "st-price");
            card.EnableInClassList("st-price--demand", entry.Demand);
            VisualElement head = Ui.In(K.Box("row"), card);
            head.style.alignItems = Align.Center;
            K.ResourceIcon(resource.Id, 26, head);
            Ui.In(K.Text(I18n.Def("resources", resource.NameKey), "t-14", "t-medium", "grow"), head);
            if (entry.Demand) Ui.In(K.Badge(DemandText(entry, resource), K.BadgeTone.Accent), head);
            VisualElement priceLine = Ui.In(K.Box("row-end", "mt-8"), card);
            Ui.In(K.Text(I18n.Number(entry.PricePerUnit), "t-30", "t-light", "c-credits"), priceLine);
            int percent = PercentOfBase(entry, resource);
            // The percentage change appears only for non-demand entries away from the base. For
            // example, 125 shows "+25 %" in success colour and 80 shows "−20 %" in danger colour.
            if (percent > 0 && percent != 100 && !entry.Demand)
                Ui.In(K.Text((percent > 100 ? "+" : "−") + Math.Abs(percent - 100) + " %", percent > 100 ? "c-success" : "c-danger", "t-12", "ml-8", "mb-4"), priceLine);
            Ui.In(K.Text(I18n.T("ui.station.basePrice", ("price", I18n.Number(resource.SellPricePerUnit))), "c-muted", "t-12"), card);
            // The stock fill is clamped to 0..1, and zero capacity gives 0. For example, 30 of 120
            // units gives 0.25, shown as "25 %".
            float fraction = entry.StockCapacity > 0 ? Mathf.Clamp01((float)entry.StockUnits / entry.StockCapacity) : 0;
            KBar bar = Ui.In(Ui.Cls(new KBar(I18n.T("ui.base.stock"), KBar.Tone.Cargo, true, 's'), "mt-12"), card);
            bar.Set(fraction, 1); bar.SetText(I18n.Number(entry.StockUnits) + " / " + I18n.Number(entry.StockCapacity) + "  ·  " + Mathf.RoundToInt(fraction * 100) + " %");
            Ui.In(K.Text(held > 0 ? I18n.T("ui.station.inHold", ("count", I18n.Number(held))) : I18n.T("ui.station.notInHold"), held > 0 ? "c-2" : "c-muted", "t-12", "mt-8"), card);
            return card;
        }
        /// <summary>
        /// Draws one bar per stat and, when the stat is sold and has a positive price, a button
        /// that sends the matching ShopAction.
        /// </summary>
        private void Repair(VisualElement into, string label, KBar.Tone tone, double value, double max, ShopActionKind kind, bool sold = true)
        {
            VisualElement row = Ui.In(K.Box("row", "mb-8"), into);
            // The bar grows from a zero basis and may shrink, so it can't crowd out the price button.
            KBar bar = Ui.In(Ui.Cls(new KBar(label, tone, true, 's'), "grow"), row);
            bar.Set(value, max); bar.style.flexBasis = 0f; bar.style.flexShrink = 1f;
            // The price is only looked up when the service is sold. Otherwise it is treated as 0
            // and only the bar is drawn.
            long price = sold ? Session.RepairPrice(kind) : 0;
            if (price <= 0) return;
            // Affordability and the busy flag are read at build time. Each store change triggers a
            // rebuild, which updates them.
            Ui.In(Ui.Cls(K.Button(I18n.Number(price), () => store.Send(new ShopAction { Kind = kind }), K.Tone.Secondary, K.Size.S, null), "ml-12"), row).SetEnabled(Session.Player.Money >= price && !store.Busy);
        }
    }
}
