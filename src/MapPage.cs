/*
 * Builds and drives the map page: a full-field sector view, or a galaxy picture while the sectors
 * tab is open, with floating tools, a selection card and a drawer that is a side panel on the
 * desktop and a three-stage bottom sheet on narrow screens. Build creates the element tree once
 * per locale. A 100 ms Tick calls Sync, which rebuilds the drawer, legend and card only when a
 * state signature changes or sideDirty is set. Picks, marker selection, point menus and marker
 * naming all go through ClearSelection, so only one of them is active at a time, and UpdateStrip
 * renders whichever one is set. Store events and button callbacks change this shared state and
 * mark the side dirty instead of redrawing at once.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>The Map page: the sector view as a full-screen field with an overlay
    /// drawer (a staged bottom sheet on narrow screens).
    ///
    /// Tap a point and the ship flies there (SectorMapView.SetMoveTarget); the mouse keeps
    /// the hover readout. Every map action has a labelled button. The drawer lists the
    /// places of the sector nearest first, the active quests, the player's markers and
    /// the sector overview with faction standings.
    /// </summary>
    public class MapPage : DeckPage
    {
        /// <summary>
        /// Supplies the marker list, shared marker, sectors, standings, offers and busy flags; its
        /// events are subscribed in the constructor and never unsubscribed here.
        /// </summary>
        private readonly MapStore store;
        /// <summary>
        /// Id of the open drawer tab; the code checks "here", "markers" and "sectors" through Part,
        /// and OpenTab can set any other id.
        /// </summary>
        private string sheetTab = "here";
        /// <summary>
        /// Locale the element tree was built for; Refresh compares it with I18n.Locale and rebuilds
        /// everything when the language changes, because the labels are translated only at build
        /// time.
        /// </summary>
        private string builtLocale = "";
        /// <summary>
        /// Last state signature Sync rendered the drawer for; a different signature triggers
        /// RebuildSide, RebuildLegend and UpdateStrip.
        /// </summary>
        private string sideSignature = "";
        /// <summary>
        /// Forces the next Sync to rebuild the drawer even when the signature is unchanged; most
        /// handlers set it instead of redrawing directly.
        /// </summary>
        private bool sideDirty = true;
        /// <summary>
        /// Id of the selected player marker, or empty. UpdateStrip resets it when the marker is no
        /// longer in store.Markers.
        /// </summary>
        private string selectedId = "";
        /// <summary>
        /// Marker whose delete button is armed; Sync clears it once armedDeleteUntil has passed.
        /// </summary>
        private string armedDeleteId = "";
        /// <summary>
        /// Price choice and arming state for the marker-pack purchase, kept across drawer rebuilds
        /// so a half-made purchase survives a redraw.
        /// </summary>
        private readonly PriceUi.Choices offerChoices = new PriceUi.Choices();
        private readonly PriceUi.Arming offerArming = new PriceUi.Arming();
        /// <summary>The sector a galaxy card has picked, separate from the one you are
        /// in. Empty for your own.</summary>
        string galaxySector = "";

        // Shell chrome, set by Build. The body is one field; chrome floats on it.
        VisualElement head, host, drawer, drawerOpenButton, strip, noticeBox, layersBox;
        /// <summary>
        /// Footer readouts, the scale bar, the drawer's scroll content (side), the detached legend
        /// container and the tool column.
        /// </summary>
        VisualElement foot, scaleBar, side, legend, toolsBox;
        /// <summary>
        /// Galaxy picture, shown instead of the sector map while the sectors tab is open and the
        /// picture is placed.
        /// </summary>
        GalaxyView galaxy;
        /// <summary>
        /// Null until Build runs, and reset to null when there is no Welcome; several handlers test
        /// it to skip work before the page exists.
        /// </summary>
        SectorMapView map;
        /// <summary>
        /// Place-marker toggle. It is always created, but added to the tool column only on
        /// non-touch devices; Sync still enables and disables it.
        /// </summary>
        Button placeButton;
        /// <summary>
        /// positionLabel and weekLabel are set to null in Build and RebuildSide and not re-created
        /// here, so Sync's null checks skip their updates.
        /// </summary>
        Label cursorLabel, positionLabel, scaleLabel, sheetSummary, weekLabel;
        /// <summary>
        /// Name field of the marker being named; UpdateStrip replaces it on every call and sets it
        /// to null when no naming card is shown.
        /// </summary>
        KInput nameInput;
        /// <summary>
        /// Desktop drawer state, re-applied by SetDrawer at the end of each Build.
        /// </summary>
        bool drawerOpen = true;
        bool layersOpen;
        /// <summary>
        /// While true, the map view reports placement requests instead of moves (its PlaceMode
        /// delegate reads this field).
        /// </summary>
        bool placeMode;
        /// <summary>
        /// True while the naming card is open; namingX/namingY hold the point the new marker will
        /// get.
        /// </summary>
        bool naming;
        double namingX, namingY;
        /// <summary>
        /// Sheet stage on narrow screens: 0 peek, 1 half, 2 full.
        /// </summary>
        int sheetStage;
        /// <summary>
        /// Current pick from the map or the places list; default when nothing is picked, tested by
        /// an empty or null Kind.
        /// </summary>
        SectorMapView.Pick pick;
        /// <summary>
        /// Kind ids ("station", "portal", ...) chosen in the places filter; an empty set means
        /// every kind is shown.
        /// </summary>
        readonly HashSet<string> placeFilter = new HashSet<string>();
        /// <summary>
        /// Quest targets handed to the map view through QuestTargets; refilled by RebuildQuests on
        /// each drawer rebuild.
        /// </summary>
        readonly List<MapQuestSpot> questSpots = new List<MapQuestSpot>();
        /// <summary>
        /// True after a tap on empty space; pointX/pointY hold that spot for the point card's
        /// actions.
        /// </summary>
        bool pointMenu;
        double pointX, pointY;
        /// <summary>
        /// Time.unscaledTime deadlines: 0 for noticeUntil means no notice is pending.
        /// </summary>
        float noticeUntil, armedDeleteUntil;

        /// <summary>
        /// How long a notice stays before Sync removes it, in unscaled seconds.
        /// </summary>
        const float NoticeSeconds = 4f;

        public override string Id => "map";
        public override string Icon => "map";

        /// <summary>For the headless scenario test (test/scenario_test.cs).</summary>
        public MapStore Store => store;

        /// <summary>
        /// Only registers listeners and the timer here; the element tree is built later by Refresh,
        /// once the session has a Welcome.
        /// </summary>
        public MapPage(GameSession session, SelbevanApp app, MapStore store) : base(session, app)
        {
            this.store = store;
            // A store change only marks the drawer dirty; the next Tick redraws it.
            store.Changed += () => sideDirty = true;
            store.ActionResult += OnActionResult;
            // A finished purchase disarms the buy button and redraws; the notice is skipped until
            // the page has been built, because noticeBox does not exist before then.
            store.OfferResult += (text, isError) =>
            {
                offerArming.Clear();
                sideDirty = true;
                if (map != null) ShowNotice(isError ? K.NoticeTone.Warning : K.NoticeTone.Success, text);
            };
            // Tick runs every 100 ms for the page's lifetime and returns at once while the page is
            // hidden or unbuilt.
            Root.schedule.Execute(Tick).Every(100);
        }

        /// <summary>
        /// True only while the shell is open on this page; Tick uses it to avoid rebuilding an
        /// off-screen page.
        /// </summary>
        private bool Visible => App.Shell != null && App.Shell.IsOpen && App.Shell.CurrentId == Id;
        private bool InGroup => Session.Group != null && Session.Group.InGroup;

        /// <summary>
        /// Each visit starts clean: no placement, naming, selection, point menu, layer panel or
        /// notice, with fresh standings and overview requested from the store.
        /// </summary>
        public override void Show()
        {
            placeMode = false;
            naming = false;
            selectedId = "";
            sideDirty = true;
            store.RequestStandings();
            store.RefreshOverview();
            // Refresh builds the tree if needed; when it leaves map null (no Welcome yet) the rest
            // of the reset has nothing to work on.
            Refresh();
            if (map == null) return;
            pick = default;
            pointMenu = false;
            layersOpen = false;
            BuildLayers();
            // A phone opening on the markers or sectors tab starts half open so that tab's list is
            // visible; the "here" tab starts at peek to leave the map uncovered.
            SetStage(Narrow && sheetTab != "here" ? 1 : 0);
            // The view is reset before TakeStructureFocus runs, so a centring asked for by a
            // structure is not undone by the reset.
            map.ResetView();
            map.ClearMoveTarget();
            armedDeleteId = "";
            placeButton.EnableInClassList("k-btn--active", false);
            Ui.Show(noticeBox, false);
            noticeUntil = 0f;
            UpdateStrip();
            TakeStructureFocus();
        }

        /// <summary>A structure handed its place to be looked at here: centre the view on
        /// it and pick its marker.</summary>
        void TakeStructureFocus()
        {
            // The focus is consumed once: it is cleared before the marker search, so a later Show
            // does not centre on it again.
            StructureStore structures = StructureStore.Get(Session);
            if (!structures.HasMapFocus || map == null) return;
            double x = structures.MapFocusX, y = structures.MapFocusY;
            ulong id = structures.MapFocusEntity;
            structures.ClearMapFocus();
            // The sheet drops to peek so the centred structure is not covered.
            SetStage(0);
            map.CentreOn(x, y, 2f);
            // Looks for the structure's marker by entity id; when no marker matches, the view is
            // only centred and nothing is picked.
            foreach (var marker in store.Structures)
            {
                if (marker.EntityId != id) continue;
                Pick(new SectorMapView.Pick
                {
                    Kind = "structure",
                    Id = marker.EntityId.ToString(),
                    X = marker.X, Y = marker.Y,
                    Glyph = MapGlyph.Structure,
                    Name = marker.Name,
                });
                return;
            }
        }

        /// <summary>Dev hook (test/scenario_test.cs): a structure is picked and its card
        /// is showing.</summary>
        public bool DevStructurePicked()
            => pick.Kind == "structure" && strip.resolvedStyle.display != DisplayStyle.None;

        /// <summary>
        /// Redraws the header on every call and rebuilds the whole page first when there is no map
        /// yet or the locale changed.
        /// </summary>
        public override void Refresh()
        {
            // Without a Welcome there is no sector to show; setting map to null makes the next
            // call rebuild from scratch.
            if (Session.Welcome == null) { Root.Clear(); map = null; return; }
            if (map == null || builtLocale != I18n.Locale) Build();
            head.Clear();
            VisualElement bar = Header("", head);
            MapStore.SectorEntry current = store.Sector(Session.Welcome.SectorId);
            // The sector name goes in before the header's second child; for example with children
            // [a, b, c] the result is [a, name, b, c], so bar[2] below is b and the PvP badge
            // lands right after the name.
            Ui.In(K.Text(store.SectorName(Session.Welcome.SectorId), "c-2", "t-14", "ml-12", "nowrap"), bar).PlaceBehind(bar[1]);
            if (current != null && current.pvp_enabled)
                Ui.In(Ui.Cls(K.Badge(I18n.T("sectorOverview.pvpOn"), K.BadgeTone.Danger), "ml-8"), bar).PlaceBehind(bar[2]);
            // Syncs at once so a fresh build does not wait up to 100 ms for Tick.
            Sync();
        }

        /// <summary>
        /// Creates every element of the page. Children of host are added in stacking order: the map
        /// and galaxy first, then the floating overlays, which draw above them.
        /// </summary>
        void Build()
        {
            Root.Clear();
            builtLocale = I18n.Locale;
            // A rebuild throws away the old naming field, so naming is cancelled rather than left
            // pointing at a dead input.
            naming = false;
            head = Ui.In(K.Box("no-shrink"), Root);
            host = Ui.In(K.Box("grow", "map-host"), Root);
            // Building the map through NewMap wires all its events to this page.
            map = NewMap(host);
            map.FillView = Narrow;
            galaxy = Ui.In(new GalaxyView(Session, store), host);
            // Picking the already selected card again clears the choice, so the galaxy falls back
            // to the ship's own sector.
            galaxy.SectorPicked += id =>
            {
                galaxySector = galaxySector == id ? "" : id;
                sideDirty = true;
            };
            Ui.Show(galaxy, false);

            // A row over the field for notices; it collapses when there is nothing to
            // carry, so an idle map stays uncovered.
            VisualElement top = Ui.In(K.Box("map-top"), host);
            // Outside its content a click belongs to the map, not to the overlay.
            top.pickingMode = PickingMode.Ignore;
            // Notices are cleared and filled by ShowNotice and removed by Sync after
            // NoticeSeconds.
            noticeBox = Ui.In(K.Box("no-shrink"), top);
            Ui.Show(noticeBox, false);

            // Labelled icon buttons down the field's edge: zoom, centre on the ship, place
            // a marker and the layer switches. Every button carries a readable name.
            VisualElement toolColumn = toolsBox = Ui.In(K.Box("map-tools"), host);
            // The column ignores clicks itself; only its buttons take them, so taps between the
            // buttons reach the map.
            toolColumn.pickingMode = PickingMode.Ignore;
            // The zoom buttons use reciprocal factors, 1.4 and 1 / 1.4.
            Ui.In(Ui.Cls(K.IconButton("plus", () => map.ZoomBy(1.4f), I18n.T("sectorMap.zoomIn")), "map-tool"), toolColumn);
            Ui.In(Ui.Cls(K.IconButton("minus", () => map.ZoomBy(1f / 1.4f), I18n.T("sectorMap.zoomOut")), "map-tool"), toolColumn);
            Ui.In(Ui.Cls(K.IconButton("crosshair", () =>
            {
                // Narrow screens centre at zoom 1 and wider ones at 2; nothing happens without a
                // ship.
                if (Session.HasSelf) map.CentreOn(Session.Self.X, Session.Self.Y, Narrow ? 1f : 2f);
            }, I18n.T("ui.map.toShip")), "map-tool"), toolColumn);
            placeButton = Ui.Cls(K.IconButton("map-pin", () => SetPlaceMode(!placeMode), I18n.T("sectorMap.placeMarker")), "map-tool");
            // On a touch device a marker is placed by holding on the map, so the toolbar
            // leaves the pin out.
            if (!SelbevanApp.Touch) Ui.In(placeButton, toolColumn);
            // The layers button flips layersOpen and rebuilds the panel, which hides itself when
            // closed.
            Ui.In(Ui.Cls(K.IconButton("sliders-horizontal", () =>
            {
                layersOpen = !layersOpen;
                BuildLayers();
            }, I18n.T("ui.map.layers")), "map-tool"), toolColumn);

            // Filled by BuildLayers only while layersOpen is true.
            layersBox = Ui.In(K.Box("map-layers", "glass-solid"), host);
            Ui.Show(layersBox, false);

            // The drawer overlays the field; it never pushes the ship off the centre of
            // the world.
            drawer = Ui.In(K.Box(Narrow ? "map-sheet" : "map-drawer", "glass-solid"), host);
            // Header row of the drawer or sheet, holding the summary line and the stage or close
            // controls.
            VisualElement drawerHead = Ui.In(K.Box("row", "no-shrink", "map-drawer__bar"), drawer);
            // On the sheet the bar doubles as its stage handle: tap it to open the sheet a
            // step, the chevrons step it up and down.
            sheetSummary = Ui.In(K.Text("", "t-13", "c-2", "nowrap", "grow"), drawerHead);
            // The summary may shrink and clip so a long quest name cannot push the chevrons off
            // the bar.
            sheetSummary.style.flexShrink = 1f;
            sheetSummary.style.overflow = Overflow.Hidden;
            if (Narrow)
            {
                // Clicks on the bar's buttons are ignored here so a chevron press is not also read
                // as a bar tap; a bar tap only lifts the sheet from peek to half.
                drawerHead.RegisterCallback<ClickEvent>(evt =>
                {
                    if (evt.target is Button) return;
                    if (sheetStage == 0) SetStage(1);
                });
                // The chevrons step the stage within 0 to 2; for example full (2) down gives half
                // (1), and peek (0) down stays 0.
                Ui.In(Ui.Cls(K.IconButton("chevron-up",
                    () => SetStage(Mathf.Min(2, sheetStage + 1))), "ml-8"), drawerHead);
                Ui.In(K.IconButton("chevron-down", () => SetStage(Mathf.Max(0, sheetStage - 1))), drawerHead);
            }
            else
            {
                // On the desktop the drawer has a visible close control.
                Ui.In(K.IconButton("chevron-left", () => SetDrawer(false),
                    I18n.T("ui.map.drawerClose")), drawerHead);
            }

            // The scroll view's content container becomes side, which RebuildSide clears and
            // fills; SetStage hides the scroll view itself through side.parent.parent.
            ScrollView scroll = Ui.In(K.Scroll("grow"), drawer);
            side = scroll.contentContainer;

            // Brings a closed drawer back.
            drawerOpenButton = Ui.In(Ui.Cls(
                K.IconButton("menu", () => SetDrawer(true), I18n.T("ui.map.drawerOpen")),
                "map-tool", "map-draweropen"), host);
            Ui.Show(drawerOpenButton, false);

            // The selection card shows what is picked and what can be done with it.
            strip = Ui.In(K.Box("row", "map-card", "glass-solid"), host);
            strip.style.flexWrap = Wrap.Wrap;
            Ui.Show(strip, false);

            // Readouts sit in the field itself, no panel behind them.
            foot = Ui.In(K.Box("row", "map-foot"), host);
            // The readouts ignore clicks so the map under them stays usable.
            foot.pickingMode = PickingMode.Ignore;
            cursorLabel = Ui.In(K.Text("", "c-muted", "t-12", "shadow"), foot);
            cursorLabel.style.marginRight = 20f;
            scaleLabel = Ui.In(K.Text("", "c-muted", "t-12", "shadow", "mr-8"), foot);
            scaleBar = Ui.In(K.Box("map-scale"), foot);

            // The legend is created detached; RebuildSide adds it to the drawer on the "here" tab
            // only.
            legend = K.Box("wrap-row");
            positionLabel = weekLabel = null;
            // Marks the new drawer dirty and re-applies the remembered stage and drawer state to
            // the freshly made elements.
            sideDirty = true;
            SetStage(sheetStage);
            SetDrawer(drawerOpen);
        }

        /// <summary>
        /// Wires a new sector view to this page: placement mode, fly requests, marker naming, quest
        /// targets, marker clicks, picks and taps on empty space.
        /// </summary>
        SectorMapView NewMap(VisualElement into)
        {
            SectorMapView view = Ui.In(new SectorMapView(Session, store), into);
            // The view reads placeMode through this delegate, so toggling the field needs no extra
            // call to the view.
            view.PlaceMode = () => placeMode;
            view.MoveRequested += FlyTo; // point-and-fly
            view.PlaceRequested += BeginNaming;
            view.QuestTargets = QuestTargets;
            view.MarkerClicked += m => Select(m.Id);
            view.Picked += Pick;
            view.EmptyTapped += (x, y) =>
            {
                // With the "map.tapFlies" preference set to 1, a tap on empty space flies at once
                // and skips the point card.
                if (PlayerPrefs.GetInt("map.tapFlies", 0) == 1) { FlyTo(x, y); return; }
                // Any other tap on empty space replaces the current selection with a point card at
                // the tapped spot and drops the sheet to peek.
                ClearSelection();
                pointMenu = true;
                pointX = x;
                pointY = y;
                ShowSheet(false);
                UpdateStrip();
            };
            return view;
        }

        /// <summary>Toggle buttons for the map's render layers.</summary>
        void BuildLayers()
        {
            // Rebuilt from scratch each time so every toggle shows the layer's current value.
            layersBox.Clear();
            Ui.Show(layersBox, layersOpen);
            if (!layersOpen) return;
            Ui.In(Ui.Cls(K.Caption(I18n.T("ui.map.layers")), "mb-8"), layersBox);
            Layer("ui.map.layer.labels", () => map.ShowLabels, v => map.ShowLabels = v);
            Layer("ui.map.layer.grid", () => map.ShowGrid, v => map.ShowGrid = v);
            Layer("ui.map.layer.markers", () => map.ShowMarkers, v => map.ShowMarkers = v);
            Layer("ui.map.layer.structures", () => map.ShowStructures, v => map.ShowStructures = v);
            Layer("ui.map.layer.territories", () => map.ShowTerritories, v => map.ShowTerritories = v);
            Layer("ui.map.layer.enemies", () => map.ShowEnemies, v => map.ShowEnemies = v);
        }

        /// <summary>
        /// Adds one toggle that reads and writes a map layer through the given delegates.
        /// </summary>
        void Layer(string key, System.Func<bool> get, System.Action<bool> set)
        {
            // The button's tone and check icon reflect the value at build time, which is why the
            // click rebuilds the panel.
            bool on = get();
            Ui.In(Ui.Cls(K.Button(I18n.T(key), () =>
            {
                set(!get());
                // The map is redrawn and the side marked dirty, because the legend lists some
                // glyphs only while their layer is on.
                map.Refresh();
                BuildLayers();
                sideDirty = true;
            }, on ? K.Tone.Secondary : K.Tone.Ghost, K.Size.S, on ? "check" : null), "mb-4", "map-layer"), layersBox);
        }

        /// <summary>Open or close the overlay drawer. The field itself never moves.</summary>
        void SetDrawer(bool open)
        {
            // The value is stored even on narrow screens, where the sheet ignores it, so a later
            // desktop build starts from it.
            drawerOpen = open;
            // On a phone the same drawer is a bottom sheet with stages, not an overlay
            // panel with an open switch.
            if (Narrow || drawer == null) return;
            Ui.Show(drawer, open);
            Ui.Show(drawerOpenButton, !open);
            if (open) sideDirty = true;
            if (map != null)
            {
                // On the desktop the view is inset by the open drawer's width.
                map.InsetLeft = open && SelbevanApp.Device == DeviceClass.Desktop ? 332f : 0f;
                map.ResetView();
            }
        }

        /// <summary>What the touch sheet shows: 0 peek, 1 half, 2 full.</summary>
        void SetStage(int stage)
        {
            // The stage is remembered on every screen; the classes below only apply to the narrow
            // sheet.
            sheetStage = stage;
            if (!Narrow || drawer == null) return;
            // Exactly one of map-sheet--0, --1 and --2 is set; for stage 1 only map-sheet--1 stays
            // on.
            for (int i = 0; i < 3; i++) drawer.EnableInClassList("map-sheet--" + i, i == stage);
            // side.parent.parent is the scroll view (content container, viewport, scroll view), so
            // at peek the list is hidden and only the bar shows.
            Ui.Show(side.parent.parent, stage > 0);
            if (stage > 0) sideDirty = true;
        }

        void ShowSheet(bool on)
        {
            // Showing opens the sheet to at least half and keeps it full when it already is;
            // hiding drops it to peek. Wide screens are left as they are.
            if (Narrow) SetStage(on ? Mathf.Max(1, sheetStage) : 0);
        }

        /// <summary>Dev hook (test/scenario_test.cs): the map view, to look at a sector.</summary>
        public SectorMapView View => map;

        /// <summary>Dev hook (test/scenario_test.cs): pick a landmark of this kind as a
        /// selection would.</summary>
        public bool DevPick(LandmarkKind kind)
        {
            // Uses the first landmark of the requested kind; returns false when the sector has
            // none.
            foreach (var lm in Session.Landmarks)
            {
                if (lm.Kind != kind) continue;
                map.CentreOn(lm.X, lm.Y, 2f);
                Pick(new SectorMapView.Pick
                {
                    Kind = "landmark",
                    Id = lm.Id,
                    X = lm.X, Y = lm.Y,
                    Landmark = lm,
                    Glyph = SectorMapView.GlyphOf(lm),
                });
                // Reports true only if the card became visible and the pick stuck, which would
                // fail if that landmark was already picked and Pick toggled it off.
                return strip.resolvedStyle.display != DisplayStyle.None
                    && pick.Kind == "landmark";
            }
            return false;
        }

        /// <summary>Dev hook: mark every anomaly portal's window as unavailable.</summary>
        public void DevAnomaliesUnavailable()
        {
            // Finds anomaly portals by the "@anomaly:" prefix on their destination and clears
            // their window fields in the store's own entries, then redraws the galaxy with
            // Refresh(true).
            foreach (var entry in store.Sectors)
                if (entry.portals != null)
                    foreach (var portal in entry.portals)
                        if ((portal.destination_sector_id ?? "").StartsWith("@anomaly:"))
                        {
                            portal.window_available = false;
                            portal.window_active = false;
                            portal.window_closes_at_unix_ms = 0;
                        }
            galaxy?.Refresh(true);
        }

        /// <summary>Dev hook (test/scenario_test.cs): the galaxy picture is placed.</summary>
        public bool DevGalaxyPlaced() => galaxy != null && galaxy.Placed;

        /// <summary>Dev hook: pick another sector the way a galaxy card does.</summary>
        public void DevGalaxyPick(string sectorId)
        {
            // Sets the chosen sector directly; unlike the galaxy event, it does not toggle off on
            // a repeat.
            galaxySector = sectorId;
            sideDirty = true;
        }

        /// <summary>Dev hook (test/scenario_test.cs): pick an anomaly portal the way a
        /// selection would.</summary>
        public bool DevPickAnomaly()
        {
            // Uses the first anomaly portal among the sector's landmarks, or returns false when
            // there is none.
            foreach (var lm in Session.Landmarks)
            {
                if (!SectorMapView.IsAnomalyPortal(lm)) continue;
                map.CentreOn(lm.X, lm.Y, 2f);
                Pick(new SectorMapView.Pick
                {
                    Kind = "landmark",
                    Id = lm.Id,
                    X = lm.X, Y = lm.Y,
                    Landmark = lm,
                    Glyph = SectorMapView.GlyphOf(lm),
                });
                return pick.Kind == "landmark";
            }
            return false;
        }

        /// <summary>Dev hook (test/scenario_test.cs): drive the touch sheet stages.</summary>
        public void DevSheet(int stage) => SetStage(stage);

        /// <summary>Dev hook (test/scenario_test.cs): tap empty space — the card offers
        /// its point actions.</summary>
        public bool DevTapFree(double x, double y)
        {
            // Takes the same path as a tap on empty space, minus the tap-flies preference and the
            // sheet change.
            ClearSelection();
            pointMenu = true;
            pointX = x;
            pointY = y;
            UpdateStrip();
            // The point card has six children (coordinates, spacer, three actions, close), so four
            // or more means it was built.
            return pointMenu && strip.childCount >= 4;
        }

        /// <summary>Dev hook (test/scenario_test.cs): open the layer switches.</summary>
        public bool DevLayers()
        {
            layersOpen = true;
            BuildLayers();
            // The open panel holds a caption and six layer toggles, so six or more children means
            // the toggles are there.
            return layersBox.childCount >= 6;
        }

        /// <summary>Dev hook (test/scenario_test.cs): close the layers, clear the
        /// selection and reset the view.</summary>
        public void DevReset()
        {
            layersOpen = false;
            BuildLayers();
            ClearSelection();
            UpdateStrip();
            map.ResetView();
        }

        /// <summary>How much of the window the map surface itself occupies (test/scenario_test.cs).</summary>
        public float DevSurfaceShare()
        {
            // Returns the share of the panel's area covered by the map host; Max(1) keeps an
            // unlaid-out panel from dividing by zero.
            if (host == null) return 0f;
            return host.worldBound.width * host.worldBound.height
                 / Mathf.Max(1f, Root.panel.visualTree.worldBound.width * Root.panel.visualTree.worldBound.height);
        }

        /// <summary>
        /// Clears every kind of selection together, so whatever a caller sets next is the only one
        /// active.
        /// </summary>
        void ClearSelection()
        {
            pick = default;
            pointMenu = false;
            selectedId = "";
            naming = false;
        }

        /// <summary>
        /// Picking the same kind and id again clears the pick, so a second tap on a place toggles
        /// its card off.
        /// </summary>
        void Pick(SectorMapView.Pick picked)
        {
            bool same = pick.Kind == picked.Kind && pick.Id == picked.Id;
            ClearSelection();
            if (!same) pick = picked;
            sideDirty = true;
            // The sheet drops to peek only when something is picked, leaving the card in view.
            if (pick.Kind != null && pick.Kind.Length > 0) ShowSheet(false);
            UpdateStrip();
        }

        /// <summary>Whether this sheet tab is the open one.</summary>
        bool Part(string id) => sheetTab == id;

        /// <summary>Open on a sheet tab by its id. An empty id is a plain show.</summary>
        public override void OpenTab(string asked)
        {
            // An empty id keeps the last tab; any other id becomes the open tab and redraws the
            // drawer.
            base.OpenTab(asked);
            if (asked.Length == 0) return;
            sheetTab = asked;
            sideDirty = true;
        }

        /// <summary>
        /// Periodic driver: refreshes only a built, visible page with a Welcome.
        /// </summary>
        void Tick()
        {
            if (map == null || !Visible || Session.Welcome == null) return;
            Sync();
        }

        /// <summary>The galaxy is drawn whole, instead of the sector around you, while the
        /// sectors tab is open and its picture is placed.</summary>
        bool GalaxyShown => galaxy != null && Part("sectors") && galaxy.Placed;

        /// <summary>
        /// Per-tick update: switches between galaxy and map, expires timers, rebuilds the drawer
        /// when its signature changes, and updates the coordinate and scale readouts.
        /// </summary>
        void Sync()
        {
            // While the galaxy is shown the tools, footer, layer panel and selection card go away,
            // since they all act on the sector map.
            bool galaxyNow = GalaxyShown;
            Ui.Show(galaxy, galaxyNow);
            Ui.Show(map, !galaxyNow);
            Ui.Show(toolsBox, !galaxyNow);
            Ui.Show(foot, !galaxyNow);
            if (galaxyNow)
            {
                Ui.Show(layersBox, false);
                Ui.Show(strip, false);
                // The galaxy copies the map's inset so it fits the same free space beside the
                // drawer; its selection falls back to the ship's sector.
                galaxy.InsetLeft = map.InsetLeft;
                galaxy.SelectedId = galaxySector.Length > 0 ? galaxySector : Session.Welcome.SectorId;
                galaxy.Refresh();
            }
            // The sector map is refreshed every tick, even while it is hidden under the galaxy.
            map.Refresh();

            // Expired notices are removed here, so a notice lasts NoticeSeconds plus up to one
            // tick.
            if (noticeUntil > 0f && Time.unscaledTime > noticeUntil) { noticeUntil = 0f; Ui.Show(noticeBox, false); }
            // An armed delete lapses after its three seconds and the drawer is redrawn so the
            // button loses its warning look.
            if (armedDeleteId.Length > 0 && Time.unscaledTime > armedDeleteUntil) { armedDeleteId = ""; sideDirty = true; }

            // Placing markers is blocked inside an instance; ConfirmNaming and BeginNaming check
            // the same flag.
            placeButton.SetEnabled(!store.InInstance);

            // The signature joins every input of the drawer that has no change event here: locale,
            // sector, overview revision, galaxy pick, group, landmark count, shared marker, busy
            // flag and quests. Any difference forces a rebuild.
            string signature = I18n.Locale + "|" + Session.Welcome.SectorId + "|" + store.OverviewRevision + "|" + galaxySector + "|" + InGroup + "|" + Session.Landmarks.Count + "|" + (store.Shared != null) + "|" + store.Busy + "|" + QuestSignature();
            if (sideDirty || signature != sideSignature)
            {
                sideSignature = signature;
                sideDirty = false;
                RebuildSide();
                RebuildLegend();
                // While naming, the card is left alone: UpdateStrip would create a fresh, empty
                // name field and lose what has been typed.
                if (!naming) UpdateStrip();
            }

            if (positionLabel != null)
                positionLabel.text = Session.HasSelf ? Coords(Session.Self.X, Session.Self.Y) : "—";
            // The cursor readout shows the hover point, falls back to the ship's position, and is
            // blank when there is neither.
            cursorLabel.text = map.HasHover ? Coords(map.HoverX, map.HoverY)
                             : (Session.HasSelf ? Coords(Session.Self.X, Session.Self.Y) : "");

            // Scale bar: the smallest step that is at least 60 pixels wide at the
            // current zoom.
            float scale = map.PixelsPerUnit;
            if (scale > 0f)
            {
                // Steps through 250, 500, 1000, 2000 and 5000 units and keeps the first one at
                // least 60 px wide. At 0.1 px per unit, 250 and 500 give 25 and 50 px, so 1000 is
                // kept: a 100 px bar labelled "1.0 km". If none reaches 60 px, the bar shows 5000.
                double spanUnits = 500d;
                foreach (double step in new[] { 250d, 500d, 1000d, 2000d, 5000d })
                {
                    spanUnits = step;
                    if (step * scale >= 60d) break;
                }
                scaleBar.style.width = (float)(spanUnits * scale);
                scaleLabel.text = Km(spanUnits);
            }

            // Updates the week countdown only when a week label exists and standings have arrived.
            if (weekLabel != null && store.Standings != null)
                weekLabel.text = WeekEnds(store.Standings.WeekEndsAtUnixMs);
        }

        /// <summary>
        /// Firing is released before the move order, then the target is marked on the map for the
        /// ship to fly to.
        /// </summary>
        void FlyTo(double x, double y)
        {
            Session.ReleaseAllFiring();
            Session.MoveTo(x, y);
            map.SetMoveTarget(x, y);
        }

        // --- markers: place & share ---

        void SetPlaceMode(bool on)
        {
            // Place mode cannot start inside an instance; the request is turned into a warning and
            // mode off.
            if (on && store.InInstance)
            {
                ShowNotice(K.NoticeTone.Warning, I18n.T("sectorMap.instanced"));
                on = false;
            }
            placeMode = on;
            placeButton.EnableInClassList("k-btn--active", on);
            // Starting place mode drops the selected marker; leaving it cancels any naming in
            // progress.
            if (on) selectedId = ""; else naming = false;
            sideDirty = true;
            UpdateStrip();
        }

        /// <summary>
        /// Opens the naming card for a new marker at the given point, unless the player is in an
        /// instance.
        /// </summary>
        void BeginNaming(double x, double y)
        {
            if (store.InInstance)
            {
                ShowNotice(K.NoticeTone.Warning, I18n.T("sectorMap.instanced"));
                return;
            }
            naming = true;
            namingX = x;
            namingY = y;
            selectedId = "";
            sideDirty = true;
            // The sheet drops to peek so the naming card and the pending point stay visible.
            ShowSheet(false);
            UpdateStrip();
        }

        void ConfirmNaming()
        {
            // The name is trimmed, so a name of only spaces counts as empty.
            string name = nameInput == null ? "" : nameInput.Value.Trim();
            if (name.Length == 0)
            {
                // No modal prompt: on a desktop focus the field, on a touch device mark it
                // as an error instead.
                if (SelbevanApp.Touch) nameInput?.Field.AddToClassList("k-input--error");
                else nameInput?.Field.Focus();
                return;
            }
            // A false return from Place is shown as busy; the naming card stays open so the name
            // can be sent again.
            if (!store.Place(name, namingX, namingY)) { ShowNotice(K.NoticeTone.Warning, I18n.T("ui.map.busy")); return; }
            // Text focus is released before the naming card goes away.
            App.BlurText();
            naming = false;
            // Leaving place mode also sets naming to false and redraws the card.
            SetPlaceMode(false);
        }

        // --- nearby places: markers to pin, stations, gates ---

        void Select(string id)
        {
            // Selecting the selected marker again clears the selection; any pick, point menu or
            // naming is dropped either way.
            string next = selectedId == id ? "" : id;
            ClearSelection();
            selectedId = next;
            sideDirty = true;
            if (selectedId.Length > 0) ShowSheet(false);
            UpdateStrip();
        }

        /// <summary>
        /// Returns the selected marker from the store's current list, or null when nothing is
        /// selected or the marker is gone.
        /// </summary>
        MapMarker Selected()
        {
            foreach (MapMarker marker in store.Markers)
                if (marker.Id == selectedId) return marker;
            return null;
        }

        /// <summary>
        /// Only failures and successful shares produce a notice; other successful actions show
        /// through the store's Changed event.
        /// </summary>
        void OnActionResult(MapStore.MarkerAction action, string error)
        {
            // Results that arrive before the page is built are dropped, since noticeBox does not
            // exist yet.
            if (map == null) return;
            if (error.Length > 0)
            {
                ShowNotice(K.NoticeTone.Danger, error);
                return;
            }
            if (action == MapStore.MarkerAction.Share)
                ShowNotice(K.NoticeTone.Success, I18n.T("ui.map.shared"));
        }

        /// <summary>
        /// A new notice replaces the previous one and restarts the four-second timer.
        /// </summary>
        void ShowNotice(K.NoticeTone tone, string text)
        {
            noticeBox.Clear();
            Ui.In(Ui.Cls(K.Notice(tone, text), "mb-12"), noticeBox);
            Ui.Show(noticeBox, true);
            noticeUntil = Time.unscaledTime + NoticeSeconds;
        }

        /// <summary>The selection card: naming a new marker, a selected marker, a picked
        /// place, a tapped point or the place-mode hint; hidden when there is none.</summary>
        void UpdateStrip()
        {
            // Rebuilt from scratch each call; at most one card shows, in this order: naming,
            // selected marker, pick, point menu, place-mode hint.
            strip.Clear();
            nameInput = null;
            MapMarker marker = Selected();
            // A selection whose marker has left the store is dropped here, so the map and list
            // stop highlighting it.
            if (marker == null) selectedId = "";
            // The map is told the current selection and pending point on every call, so it always
            // matches the card.
            map.SelectedId = selectedId;
            map.Selection = pick;
            map.HasPending = naming;
            map.PendingX = namingX;
            map.PendingY = namingY;
            if (naming)
            {
                // The name length is capped by the store's limit, or -1 is passed when the store
                // reports none.
                nameInput = K.Input("", false, store.NameMaxLength > 0 ? store.NameMaxLength : -1, null)
                    .Small()
                    .Placeholder(I18n.T("sectorMap.markerNamePlaceholder"))
                    .OnSubmit(ConfirmNaming);
                Ui.In(Ui.Cls(nameInput, "grow"), strip);
                nameInput.Field.style.marginBottom = 0f;
                nameInput.style.minWidth = 160f;
                Ui.In(K.Text(Coords(namingX, namingY), "c-muted", "t-12", "ml-12"), strip);
                Ui.In(Ui.Cls(K.Button(I18n.T("sectorMap.markerConfirm"), ConfirmNaming, K.Tone.Primary, K.Size.S, null), "ml-12"), strip);
                Ui.In(Ui.Cls(K.Button(I18n.T("shop.cancel"), () =>
                {
                    naming = false;
                    UpdateStrip();
                }, K.Tone.Ghost, K.Size.S, null), "ml-8"), strip);
                TextField field = nameInput.Field;
                // On non-touch devices the new field is focused through its scheduler, after it
                // has been added to the card; touch devices skip it.
                if (!SelbevanApp.Touch) field.schedule.Execute(() => field.Focus());
            }
            else if (marker != null)
            {
                // Id and position are copied to locals so the buttons act on this marker even if
                // the fields change later.
                string id = marker.Id;
                double x = marker.X, y = marker.Y;
                Ui.In(SocialActions.Plain(marker.Name, "t-14", "t-medium", "nowrap"), strip).style.flexShrink = 1f;
                Ui.In(K.Text(Coords(x, y), "c-muted", "t-12", "ml-12"), strip);
                Ui.In(K.Spacer(), strip);
                string markerName = marker.Name;
                // The waypoint button's label and tone follow whether this spot is the current
                // waypoint when the card is built.
                bool isWaypoint = App.Nav.IsWaypoint(x, y);
                Ui.In(Ui.Cls(K.Button(I18n.T("ui.map.flyTo"), () => FlyTo(x, y), K.Tone.Secondary, K.Size.S, "target"), "mr-8", "mb-4"), strip);
                Ui.In(Ui.Cls(K.Button(I18n.T(isWaypoint ? "ui.map.waypointClear" : "ui.map.waypointSet"),
                    () => App.Nav.SetWaypoint(x, y, markerName),
                    isWaypoint ? K.Tone.Primary : K.Tone.Secondary, K.Size.S, "crosshair"), "mr-8", "mb-4"), strip);
                // Sharing needs a group and an idle store; the card is redrawn when either
                // changes, because both are in Sync's signature.
                Ui.In(Ui.Cls(K.Button(I18n.T("sectorMap.share"), () => Share(id), K.Tone.Secondary, K.Size.S, "users"), "mr-8", "mb-4"), strip)
                    .SetEnabled(InGroup && !store.Busy);
                // Delete goes through a confirm control keyed per marker id, separate from the
                // drawer's own armed delete.
                Ui.In(Ui.Cls(App.Social.Confirm("map.delete." + id, I18n.T("sectorMap.delete"), () => Delete(id), K.Size.S), "mb-4"), strip)
                    .SetEnabled(!store.Busy);
                // The close button reselects the same id, which Select turns into a deselect.
                Ui.In(K.IconButton("x", () => Select(id)), strip);
            }
            else if (!string.IsNullOrEmpty(pick.Kind))
            {
                PickCard();
            }
            else if (pointMenu)
            {
                // The tapped spot is copied to locals so the actions use it even after the point
                // menu is cleared.
                double x = pointX, y = pointY;
                Ui.In(K.Text(Coords(x, y), "c-2", "t-13", "nowrap", "mr-12"), strip);
                Ui.In(K.Spacer(), strip);
                // Each point action clears the card first; flying then sets the map's move target.
                Ui.In(Ui.Cls(K.Button(I18n.T("ui.map.flyHere"), () =>
                {
                    ClearSelection();
                    UpdateStrip();
                    FlyTo(x, y);
                }, K.Tone.Primary, K.Size.M, "target"), "mr-8", "mb-4"), strip);
                // Placing a marker from the point card starts naming there; it is disabled inside
                // an instance.
                Ui.In(Ui.Cls(K.Button(I18n.T("ui.map.legend.marker"), () =>
                {
                    ClearSelection();
                    BeginNaming(x, y);
                }, K.Tone.Secondary, K.Size.M, "map-pin"), "mr-8", "mb-4"), strip).SetEnabled(!store.InInstance);
                Ui.In(Ui.Cls(K.Button(I18n.T("ui.map.waypoint"), () =>
                {
                    ClearSelection();
                    // A waypoint set from a bare point gets an empty name, so the drawer shows its
                    // coordinates instead.
                    App.Nav.SetWaypoint(x, y, "");
                    sideDirty = true;
                    UpdateStrip();
                }, K.Tone.Secondary, K.Size.M, "crosshair"), "mr-8", "mb-4"), strip);
                Ui.In(K.IconButton("x", () =>
                {
                    ClearSelection();
                    UpdateStrip();
                }), strip);
            }
            else if (placeMode)
            {
                // In place mode with nothing else to show, the card only holds the hint.
                Ui.In(K.Icon("map-pin", 16f, Theme.TextSecondary), strip);
                Ui.In(K.Text(I18n.T("ui.map.placeHint"), "c-2", "ml-8"), strip);
            }
            else
            {
                // Nothing to show: the card goes away and the final show below is skipped.
                Ui.Show(strip, false);
                return;
            }
            Ui.Show(strip, true);
        }

        /// <summary>The card of a picked place: its name, distance and what the kind of
        /// place adds, with waypoint, fly-to and (for a station) the station page.</summary>
        void PickCard()
        {
            // A landmark is named by LandmarkName; other picks use their own name, or their
            // coordinates when that is empty.
            double x = pick.X, y = pick.Y;
            Landmark lm = pick.Landmark;
            string name = lm != null ? LandmarkName(lm) : string.IsNullOrEmpty(pick.Name) ? Coords(x, y) : pick.Name;
            Ui.In(Ui.Cls(new MapLegendGlyph(pick.Glyph), "mr-8"), strip);
            // The text column may shrink from zero basis down to 140 px, so the buttons keep their
            // room first.
            VisualElement texts = Ui.In(K.Col("grow"), strip);
            texts.style.flexShrink = 1f;
            texts.style.flexBasis = 0f;
            texts.style.minWidth = 140f;
            Ui.In(SocialActions.Plain(name, "t-16", "t-medium", "wrap"), texts);
            List<string> facts = new List<string>();
            // Distance is straight-line from the ship: a place at (3000, 4000) seen from (0, 0) is
            // 5000 units, shown as "5.0 km". Without a ship there is no distance fact.
            if (Session.HasSelf)
                facts.Add(Km(System.Math.Sqrt(System.Math.Pow(x - Session.Self.X, 2) + System.Math.Pow(y - Session.Self.Y, 2))));
            if (lm != null)
            {
                switch (lm.Kind)
                {
                    case LandmarkKind.Station:
                        List<string> wanted = new List<string>();
                        // Demanded resources are listed by name; a station with none adds no fact.
                        foreach (string resourceId in lm.DemandResourceIds) wanted.Add(Session.NameOf(resourceId));
                        if (wanted.Count > 0)
                            facts.Add(I18n.T("sectorOverview.demand", ("resourceNames", string.Join(", ", wanted))));
                        break;
                    case LandmarkKind.Portal:
                        if (SectorMapView.IsAnomalyPortal(lm))
                        {
                            // Anomaly portals report one of three states: unavailable first, then
                            // open while the window is active, else closed.
                            facts.Add(I18n.T(SectorMapView.Unavailable(lm) ? "ui.map.portalUnavailable"
                                : lm.WindowActive ? "ui.map.portalOpen" : "ui.map.portalClosed"));
                        }
                        else
                        {
                            // Other portals show the destination's entry level, and only when it
                            // is above 0.
                            MapStore.SectorEntry destination = store.Sector(lm.DestinationSectorId);
                            if (destination != null && destination.min_level_to_enter > 0)
                                facts.Add(I18n.T("portal.minLevel", ("level", destination.min_level_to_enter)));
                        }
                        break;
                    case LandmarkKind.Deposit:
                        if (!string.IsNullOrEmpty(lm.ResourceId)) facts.Add(Session.NameOf(lm.ResourceId));
                        break;
                    case LandmarkKind.DangerZone:
                        facts.Add(I18n.T("ui.map.legend.npcZone"));
                        break;
                }
            }
            // Facts are joined by a middle dot; an empty list gives an empty line.
            Ui.In(K.Text(string.Join("  ·  ", facts), "c-muted", "t-12", "wrap"), texts);
            bool isWaypoint = App.Nav.IsWaypoint(x, y);
            // Setting the waypoint uses the card's display name and redraws the drawer and card,
            // because both show the waypoint.
            Ui.In(Ui.Cls(K.Button(I18n.T(isWaypoint ? "ui.map.waypointClear" : "ui.map.waypointSet"), () =>
            {
                App.Nav.SetWaypoint(x, y, name);
                sideDirty = true;
                UpdateStrip();
            }, isWaypoint ? K.Tone.Primary : K.Tone.Secondary, K.Size.S, "crosshair"), "ml-8", "mr-8", "mb-4"), strip);
            Ui.In(Ui.Cls(K.Button(I18n.T("ui.map.flyTo"), () => FlyTo(x, y), K.Tone.Secondary, K.Size.S, "target"), "mr-8", "mb-4"), strip);
            // Only stations get the button that opens the station page.
            if (lm != null && lm.Kind == LandmarkKind.Station)
                Ui.In(Ui.Cls(K.Button(I18n.T("ui.nav.station"), () => App.Shell.Open("station"), K.Tone.Secondary, K.Size.S, "anchor"), "mr-8", "mb-4"), strip);
            // Closing the card clears every selection and redraws the drawer so its highlighted
            // row goes too.
            Ui.In(K.IconButton("x", () =>
            {
                ClearSelection();
                sideDirty = true;
                UpdateStrip();
            }), strip);
        }

        void Delete(string id)
        {
            // The arm is cleared before the removal request, so a refused request does not leave
            // the button armed.
            armedDeleteId = "";
            // A false return from Remove is shown as busy and the selection is kept.
            if (!store.Remove(id)) { ShowNotice(K.NoticeTone.Warning, I18n.T("ui.map.busy")); return; }
            if (selectedId == id) selectedId = "";
            sideDirty = true;
            UpdateStrip();
        }

        void Share(string id)
        {
            // A false return from Share is shown as busy; success is announced later through
            // OnActionResult.
            if (!store.Share(id)) ShowNotice(K.NoticeTone.Warning, I18n.T("ui.map.busy"));
        }

        /// <summary>The offer of extra marker slots, bought as a service.</summary>
        void MarkerOfferRow(VisualElement side)
        {
            // The offer row is skipped until both the offer and the player state are known.
            ServiceOffer offer = store.MarkerPack;
            PlayerState player = Session.Player;
            if (offer == null || player == null) return;
            VisualElement box = Ui.In(K.Box("pr-offer", "mt-12"), side);
            Ui.In(K.Text(I18n.T("premiumService.map_marker_pack"), "t-14", "t-medium", "wrap"), box);
            // The grant count is shown only when the offer names one above 0.
            if (offer.Grants > 0)
                Ui.In(K.Text(I18n.T("ui.prices.markers.offer", ("count", offer.Grants)), "c-2", "t-12", "wrap", "mb-8"), box);
            // The buy control is disabled while an offer purchase is in flight; the first callback
            // redraws on a change of choice, the second sends the purchase.
            Ui.In(PriceUi.ServiceBuy(offer, player, offerChoices, offerArming, "markers", I18n.T("ui.prices.markers.buy"), !store.OfferBusy,
                () => sideDirty = true,
                price =>
                {
                    sideDirty = true;
                    if (!store.BuyMarkerPack(price))
                    {
                        ShowNotice(K.NoticeTone.Warning, I18n.T("ui.map.busy"));
                        return;
                    }
                    // After a purchase is sent, the store's ExpireOffer is scheduled 6100 ms
                    // later.
                    Root.schedule.Execute(store.ExpireOffer).StartingIn(6100);
                }, K.Size.S, null, null), box);
        }

        /// <summary>The first press arms a delete, a second within three seconds does it.</summary>
        void ArmDelete(string id)
        {
            // A second press on the same marker before the deadline deletes it. For example, a
            // press at 10 s arms until 13 s: another at 12.5 s deletes, one at 14 s re-arms until
            // 17 s.
            if (armedDeleteId == id && Time.unscaledTime <= armedDeleteUntil)
            {
                Delete(id);
                return;
            }
            // Arming another marker moves the arm to it, so only one marker is armed at a time.
            armedDeleteId = id;
            armedDeleteUntil = Time.unscaledTime + 3f;
            sideDirty = true;
        }

        /// <summary>
        /// Handed to the map view as a delegate, so the view always reads the list RebuildQuests
        /// last filled.
        /// </summary>
        IReadOnlyList<MapQuestSpot> QuestTargets() => questSpots;

        /// <summary>
        /// Summarises what the quest list and waypoint depend on: each quest id followed by '*'
        /// when tracked or ',' otherwise, the sector count, and the waypoint's name and X. Empty
        /// without a player.
        /// </summary>
        string QuestSignature()
        {
            PlayerState player = Session.Player;
            if (player == null) return "";
            var signature = new System.Text.StringBuilder();
            foreach (ActiveQuest quest in player.ActiveQuests)
                signature.Append(quest.QuestId).Append(quest.Tracked ? '*' : ',');
            signature.Append(store.Sectors.Count)
                .Append(App.Nav.Picked != null ? App.Nav.Picked.Name + App.Nav.Picked.X : "");
            return signature.ToString();
        }

        /// <summary>The active quests with where they lead; each one that has a place
        /// becomes a map target.</summary>
        void RebuildQuests(VisualElement side)
        {
            // The spots are refilled on every drawer rebuild, even when the list itself goes into
            // a detached element, so the map's quest targets stay current on any tab.
            questSpots.Clear();
            var player = Session.Player;
            // With no player or no active quests there is no section and no target.
            if (player == null || player.ActiveQuests.Count == 0) return;
            Ui.In(K.Section(I18n.T("ui.map.questsTitle"), false), side);
            foreach (ActiveQuest progress in player.ActiveQuests)
            {
                QuestInfo info = Session.Quest(progress.QuestId);
                string id = progress.QuestId;
                bool tracked = progress.Tracked;
                // Quests without info are listed by their raw id.
                string questName = info != null ? Session.QuestName(info) : id;

                VisualElement row = Ui.In(K.Box("k-rowitem"), side);
                Ui.In(Dot(tracked ? Theme.Accent : Theme.TextMuted), row);
                VisualElement text = Ui.In(K.Col("grow"), row);
                Ui.In(K.Text(questName, "t-14", "t-medium", "nowrap"), text);

                // A quest whose place is resolved becomes a map target, with a landmark name or
                // coordinates and a fly-to button.
                NavRules.Place place = App.Nav.Resolve(info);
                if (place.Found)
                {
                    double spotX = place.X, spotY = place.Y;
                    string placeName = place.Landmark != null ? LandmarkName(place.Landmark) : Coords(spotX, spotY);
                    questSpots.Add(new MapQuestSpot { QuestId = id, Name = questName, Place = placeName, X = spotX, Y = spotY, Tracked = tracked });
                    Ui.In(K.Text(placeName, "c-muted", "t-12", "nowrap"), text);
                    Ui.In(K.IconButton("target", () => FlyTo(spotX, spotY), I18n.T("ui.map.flyTo")), row);
                }
                else
                {
                    // A quest without a place here is not an error. Say so.
                    Ui.In(K.Text(I18n.T(Spatial(info) ? "ui.map.questElsewhere" : "ui.map.questNoPlace"), "c-muted", "t-12", "nowrap"), text);
                }

                // Tracking toggles: a tracked quest passes an empty id, which untracks it.
                Button track = Ui.In(K.IconButton("crosshair",
                    () => Session.TrackQuest(tracked ? "" : id),
                    I18n.T(tracked ? "quest.untrack" : "quest.track")), row);
                if (tracked) track.AddToClassList("k-btn--active");
            }
        }

        /// <summary>Whether a quest is the kind that names a place.</summary>
        static bool Spatial(QuestInfo info)
            => info != null && (
                info.ConditionKind == QuestConditionKind.DestroyNpcs
             || info.ConditionKind == QuestConditionKind.DeliverResource
             || info.ConditionKind == QuestConditionKind.ReachSector
             || info.ConditionKind == QuestConditionKind.DeliverToStation);

        /// <summary>A landmark's name: its own, a portal's destination added, a deposit's
        /// resource when it has no name, else its coordinates.</summary>
        string LandmarkName(Landmark lm)
        {
            // The base name is the translated name key, or empty when there is none.
            string name = string.IsNullOrEmpty(lm.NameKey) ? "" : I18n.Def("sectors", lm.NameKey);
            // Portals other than anomalies get their destination added: "Gate" becomes "Gate →
            // Vega", and a portal without a name becomes "→ Vega".
            if (lm.Kind == LandmarkKind.Portal && !string.IsNullOrEmpty(lm.DestinationSectorId)
                && !SectorMapView.IsAnomalyPortal(lm))
                name = (name.Length > 0 ? name + " → " : "→ ") + store.SectorName(lm.DestinationSectorId);
            // A landmark that still has no name falls back to its resource's name, and then to its
            // coordinates.
            if (name.Length == 0 && !string.IsNullOrEmpty(lm.ResourceId))
                name = Session.NameOf(lm.ResourceId);
            return name.Length > 0 ? name : Coords(lm.X, lm.Y);
        }

        /// <summary>
        /// Rebuilds the drawer's content for the open tab: the waypoint, quests, places and legend
        /// on "here", the markers on "markers", and the war link and sector cards on "sectors".
        /// </summary>
        void RebuildSide()
        {
            // The position and week labels are not re-created here, so Sync's updates for them
            // stay off.
            side.Clear();
            positionLabel = weekLabel = null;
            Welcome welcome = Session.Welcome;
            if (welcome == null) return;
            store.Sector(welcome.SectorId);
            // The sheet bar's summary line is refreshed on every rebuild, whatever the tab.
            sheetSummary.text = Summary();

            // The waypoint row shows the waypoint's name, or its coordinates when it has none.
            if (Part("here") && App.Nav.Picked != null)
            {
                NavTarget.Waypoint wp = App.Nav.Picked;
                double wx = wp.X, wy = wp.Y;
                VisualElement row = Ui.In(K.Box("k-rowitem"), side);
                Ui.In(Ui.Cls(new MapLegendGlyph(MapGlyph.Waypoint), "mr-8"), row);
                VisualElement texts = Ui.In(K.Col("grow"), row);
                Ui.In(K.Caption(I18n.T("ui.map.waypoint")), texts);
                Ui.In(SocialActions.Plain(wp.Name.Length > 0 ? wp.Name : Coords(wx, wy), "t-14", "t-medium", "nowrap"), texts);
                Ui.In(K.IconButton("target", () => FlyTo(wx, wy), I18n.T("ui.map.flyTo")), row);
                Ui.In(K.IconButton("x", App.Nav.ClearWaypoint, I18n.T("ui.map.waypointClear")), row);
            }
            // Quests always go through RebuildQuests so the quest targets are refreshed; off the
            // "here" tab they are built into a throwaway element.
            RebuildQuests(Part("here") ? side : new VisualElement());

            if (Part("here"))
            {
                // The places list comes before the legend, which Build created detached and
                // RebuildLegend filled.
                Places();

                Ui.In(K.Section(I18n.T("ui.mobile.map.legend"), false), side);
                Ui.In(legend, side);
            }

            if (Part("markers"))
            {
                // The marker allowance; 0 or less hides the limit line below.
                int max = store.MarkerMax;
                // Narrow screens use the compact section heading.
                Ui.In(K.Section(I18n.T("sectorMap.markersTitle"), Narrow), side);
                // The marker another player shared is listed first, with its sender; it can be
                // flown to or made the waypoint but not deleted here.
                MapMarker shared = store.Shared;
                if (shared != null)
                {
                    double x = shared.X, y = shared.Y;
                    string sharedName = shared.Name;
                    VisualElement row = Ui.In(K.Box("k-rowitem"), side);
                    Ui.In(Dot(Theme.Success), row);
                    VisualElement texts = Ui.In(K.Col("grow"), row);
                    Ui.In(SocialActions.Plain(shared.Name, "t-14", "t-medium", "nowrap"), texts);
                    Ui.In(K.Text(I18n.T("ui.map.sharedBy", ("name", store.SharedSender)), "c-success", "t-12", "nowrap"), texts);
                    Ui.In(K.IconButton("target", () => FlyTo(x, y), I18n.T("ui.map.flyTo")), row);
                    Ui.In(K.IconButton("crosshair", () => App.Nav.SetWaypoint(x, y, sharedName), I18n.T("ui.map.waypointSet")), row);
                }
                // Each own marker gets a row with fly-to, waypoint, share and a two-press delete.
                foreach (MapMarker marker in store.Markers)
                {
                    string id = marker.Id;
                    double x = marker.X, y = marker.Y;
                    // Rows select rather than fly: tap the mark, then edit/share/delete;
                    // fly-to and delete keep their own buttons.
                    VisualElement row = Ui.In(K.Box("k-rowitem", "k-rowitem--click"), side);
                    if (id == selectedId) row.AddToClassList("k-rowitem--selected");
                    Ui.In(Dot(Theme.PortalGlow), row);
                    VisualElement texts = Ui.In(K.Col("grow"), row);
                    Ui.In(SocialActions.Plain(marker.Name, "t-14", "t-medium", "nowrap"), texts);
                    Ui.In(K.Text(Coords(x, y), "c-muted", "t-12", "nowrap"), texts);
                    string markerName = marker.Name;
                    Ui.In(K.IconButton("target", () => FlyTo(x, y), I18n.T("ui.map.flyTo")), row);
                    Button waypoint = Ui.In(K.IconButton("crosshair", () => App.Nav.SetWaypoint(x, y, markerName),
                        I18n.T(App.Nav.IsWaypoint(x, y) ? "ui.map.waypointClear" : "ui.map.waypointSet")), row);
                    // The waypoint button is highlighted when this marker's spot is the current
                    // waypoint.
                    if (App.Nav.IsWaypoint(x, y)) waypoint.AddToClassList("k-btn--active");
                    Ui.In(K.IconButton("users", () => Share(id), I18n.T("sectorMap.share")), row)
                        .SetEnabled(InGroup && !store.Busy);
                    // The second press confirms, and the button says so.
                    bool armed = armedDeleteId == id;
                    // The delete button's label switches to the confirm text while armed;
                    // ArmDelete does the two-press check.
                    Button delete = Ui.In(K.IconButton("trash-2", () => ArmDelete(id),
                        I18n.T(armed ? "ui.social.really" : "sectorMap.delete")), row);
                    delete.SetEnabled(!store.Busy);
                    if (armed)
                    {
                        // The armed button gets a translucent danger background (alpha 0.28) and a
                        // danger-tinted icon.
                        delete.style.backgroundColor = new Color(Theme.Danger.r, Theme.Danger.g, Theme.Danger.b, 0.28f);
                        K.SetIconTint(delete[0], Theme.Danger);
                    }
                    row.RegisterCallback<ClickEvent>(evt =>
                    {
                        // Walks from the clicked element up to the row; a Button on the way means
                        // one of the row's own buttons handled the click, so the row does not also
                        // select.
                        VisualElement el = evt.target as VisualElement;
                        while (el != null && el != row)
                        {
                            if (el is Button) return; // a row button chose itself
                            el = el.parent;
                        }
                        Select(id);
                    });
                }

                // Inside an instance only the instance note is shown, with no hints, limit or
                // offer.
                if (store.InInstance)
                    Ui.In(K.Text(I18n.T("sectorMap.instanced"), "c-muted", "t-12", "wrap", "mt-8"), side);
                else
                {
                    // The hint differs by state: an empty list gets the empty message, otherwise a
                    // placing hint that names holding on touch devices.
                    if (store.Markers.Count == 0 && shared == null)
                        Ui.In(K.Empty(I18n.T(Narrow ? "ui.mobile.map.noMarkers" : "ui.map.noMarkersHint")), side);
                    else
                        Ui.In(K.Text(I18n.T(SelbevanApp.Touch ? "ui.mobile.map.holdHint" : "ui.map.markerHint"), "c-muted", "t-12", "wrap", "mt-8"), side);
                    if (max > 0)
                        Ui.In(K.Text(I18n.T("ui.map.markerLimit", ("here", store.Markers.Count), ("max", max)), "c-muted", "t-12", "wrap", "mt-4"), side);
                    // Markers beyond the allowance: a service, never a boost.
                    MarkerOfferRow(side);
                }
                // Markers exist but sharing is off without a group, so the reason is given.
                if (store.Markers.Count > 0 && !InGroup)
                    Ui.In(K.Text(I18n.T("ui.map.shareNeedsGroup"), "c-muted", "t-12", "wrap", "mt-4"), side);
            }

            // Demand lines — every station, not just one.
            bool demandShown = false;
            // Demand lines are only built on the "here" tab; resources without info are skipped,
            // and the section heading is added once, before the first line.
            foreach (var landmark in Session.Landmarks)
            {
                if (landmark.Kind != LandmarkKind.Station || !Part("here")) continue;
                foreach (string resourceId in landmark.DemandResourceIds)
                {
                    ResourceInfo info = Session.Resource(resourceId);
                    if (info == null) continue;
                    if (!demandShown) Ui.In(K.Section(I18n.T("sectorMap.demandTitle"), false), side);
                    demandShown = true;
                    VisualElement row = Ui.In(K.Row("mb-8"), side);
                    Ui.In(Dot(Theme.Token(info.ColorToken)), row);
                    Ui.In(K.Text(I18n.T("sectorMap.demandEntry",
                        ("station", I18n.Def("sectors", landmark.NameKey)),
                        ("resource", I18n.Def("resources", info.NameKey))), "c-2", "nowrap"), row);
                }
            }

            // A shortcut to the war page, which owns the standings.
            if (Part("sectors"))
            {
                // On the sectors tab a button leads to the war page, aligned to the start so it
                // does not stretch.
                Button toWar = Ui.In(Ui.Cls(K.Button(I18n.T("ui.map.toWar"), () => App.Shell.Open("compete.war"), K.Tone.Secondary, K.Size.S, "flag"),
                    "mb-12"), side);
                toWar.style.alignSelf = Align.FlexStart;
            }

            // Everything below is the sector overview, shown only on the sectors tab.
            if (!Part("sectors")) return;

            VisualElement header = Ui.In(K.Row(), side);
            Ui.In(Ui.Cls(K.Section(I18n.T("sectorOverview.title"), Narrow), "grow"), header);
            // The refresh button calls RefreshOverview(true); the overview's revision is in Sync's
            // signature, so its arrival redraws.
            Ui.In(K.IconButton("rotate-cw", () => store.RefreshOverview(true), I18n.T("ui.map.refresh")), header);

            // Sector overview.
            if (store.Overview == MapStore.OverviewState.Failed)
                Ui.In(Ui.Cls(K.Notice(K.NoticeTone.Danger, I18n.T("sectorOverview.loadError")), "mb-8"), side);
            else if (store.Sectors.Count == 0)
                Ui.In(K.Empty(I18n.T("sectorOverview.loading")), side);
            // With the galaxy drawn only the selected sector's card is listed — the ship's
            // sector until a card is picked (GalaxyView.SelectedId).
            string cardSector = galaxySector.Length > 0 ? galaxySector : welcome.SectorId;
            // While the galaxy is drawn, only the card of the picked sector (or the ship's) is
            // listed; otherwise every sector's card, in the store's order, with the ship's own
            // marked.
            foreach (var sector in store.Sectors)
                if (!GalaxyShown || sector.id == cardSector)
                    Ui.In(SectorCard(sector, sector.id == welcome.SectorId, false), side);
        }

        /// <summary>One line on the sheet's bar: the tracked quest and its distance when it
        /// has a place, then the count of places in the sector.</summary>
        string Summary()
        {
            // The quest part is empty unless a quest is tracked; its distance is added when the
            // quest has a place and there is a ship.
            NavTarget nav = App.Nav;
            string quest = "";
            if (nav.TrackedQuest != null)
            {
                quest = Session.QuestName(nav.TrackedQuest);
                if (nav.Quest.Found && Session.HasSelf)
                    quest += "  ·  " + Km(System.Math.Sqrt(
                        System.Math.Pow(nav.Quest.X - Session.Self.X, 2) + System.Math.Pow(nav.Quest.Y - Session.Self.Y, 2)));
            }
            string places = I18n.T("ui.map.places", ("count", Session.Landmarks.Count));
            // For example "Escort  ·  1.2 km   ·   7 places", or just the places count with no
            // tracked quest.
            return quest.Length > 0 ? quest + "   ·   " + places : places;
        }

        /// <summary>The places the sector holds as a list, filtered by kind, nearest
        /// first, each one a point-and-fly target.</summary>
        void Places()
        {
            // Lists the sector's places, the living elite NPCs, structures and markers as one
            // list, sorted by distance from the ship.
            Ui.In(K.Section(I18n.T("ui.map.places", ("count", Session.Landmarks.Count)), false), side);

            // A kind filter as toggles rather than a search box.
            VisualElement chips = Ui.In(K.Box("wrap-row", "mb-8"), side);
            // Each chip toggles its kind in the filter: Add returns false when the kind is already
            // there, and then it is removed.
            void Chip(string id, string key)
            {
                bool on = placeFilter.Contains(id);
                Ui.In(Ui.Cls(K.Button(I18n.T(key), () =>
                {
                    if (!placeFilter.Add(id)) placeFilter.Remove(id);
                    sideDirty = true;
                }, on ? K.Tone.Primary : K.Tone.Secondary, K.Size.S), "mr-4", "mb-4"), chips);
            }
            Chip("station", "ui.map.filter.stations");
            Chip("portal", "ui.map.filter.portals");
            Chip("deposit", "ui.map.filter.deposits");
            Chip("danger", "ui.map.filter.dangers");
            Chip("elite", "ui.map.filter.elites");
            Chip("structure", "ui.map.filter.structures");
            Chip("marker", "ui.map.filter.markers");
            // With no chip on, every kind is shown; otherwise only the chosen kinds.
            bool Shown(string id) => placeFilter.Count == 0 || placeFilter.Contains(id);

            // Without a ship, distances are measured from (0, 0) for the sort, and no distance is
            // shown in the rows.
            double sx = Session.HasSelf ? Session.Self.X : 0;
            double sy = Session.HasSelf ? Session.Self.Y : 0;
            double Range(double x, double y) => System.Math.Sqrt((x - sx) * (x - sx) + (y - sy) * (y - sy));
            // (range, the chart's pick, the name shown, the marker's id — empty for anything
            // that is not one, by which a row is chosen as itself rather than as its pick,
            // since two markers can stand on one spot and share a pick)
            var rows = new List<(double range, SectorMapView.Pick pick, string label, string markerId)>();
            foreach (var lm in Session.Landmarks)
            {
                // Landmarks of other kinds count as "poi"; no chip selects them, so they are
                // listed only while the filter is empty.
                string kind = lm.Kind == LandmarkKind.Station ? "station"
                            : lm.Kind == LandmarkKind.Portal ? "portal"
                            : lm.Kind == LandmarkKind.Deposit ? "deposit"
                            : lm.Kind == LandmarkKind.DangerZone ? "danger" : "poi";
                // Deposits without a name key are left out of the list.
                if (lm.Kind == LandmarkKind.Deposit && string.IsNullOrEmpty(lm.NameKey)) continue; // unnamed deposits
                if (!Shown(kind) && !(kind == "poi" && placeFilter.Count == 0)) continue;
                rows.Add((Range(lm.X, lm.Y), new SectorMapView.Pick
                {
                    Kind = "landmark", Id = lm.Id, X = lm.X, Y = lm.Y, Landmark = lm,
                    Glyph = SectorMapView.GlyphOf(lm),
                }, LandmarkName(lm), ""));
            }
            // ranked NPCs that are still alive
            if (Shown("elite"))
                foreach (var entity in Session.Frame)
                {
                    // Only living NPCs with a rank above 0 are listed; rank 2 gets the boss glyph,
                    // any other rank the elite glyph.
                    if (entity.Kind != EntityKind.Npc || entity.NpcRank == 0 || entity.Hull <= 0) continue;
                    var info = Session.NpcTypeByIndex(entity.NpcType);
                    // An NPC with unknown type gets an empty label.
                    string label = info != null ? I18n.Def("npcs", info.NameKey) : "";
                    rows.Add((Range(entity.X, entity.Y), new SectorMapView.Pick
                    {
                        Kind = "npc", Id = entity.Id.ToString(), X = entity.X, Y = entity.Y,
                        Glyph = entity.NpcRank == 2u ? MapGlyph.Boss : MapGlyph.Elite,
                        Name = label,
                    }, label, ""));
                }
            if (Shown("structure"))
                foreach (var structure in store.Structures)
                    rows.Add((Range(structure.X, structure.Y), new SectorMapView.Pick
                    {
                        Kind = "structure", Id = structure.EntityId.ToString(),
                        X = structure.X, Y = structure.Y, Glyph = MapGlyph.Structure, Name = structure.Name,
                    }, structure.Name, ""));
            // player markers — pickable from the list too
            if (Shown("marker"))
                foreach (var mark in store.Markers)
                    rows.Add((Range(mark.X, mark.Y), new SectorMapView.Pick
                    {
                        Kind = "marker", Id = mark.Id, X = mark.X, Y = mark.Y,
                        Glyph = MapGlyph.Marker, Name = mark.Name,
                    }, mark.Name, mark.Id));
            // Sorted by ascending distance, so the nearest place comes first.
            rows.Sort((a, b) => a.range.CompareTo(b.range));

            // With every row filtered out or none present, an empty note is shown.
            if (rows.Count == 0) Ui.In(K.Empty(I18n.T("ui.map.placesNone")), side);
            foreach (var entry in rows)
            {
                var target = entry;
                VisualElement row = Ui.In(K.Box("k-rowitem", "k-rowitem--click"), side);
                // A marker row is highlighted by the selected marker id; any other row by matching
                // the current pick's kind and id.
                if (target.markerId.Length > 0 ? selectedId == target.markerId : pick.Kind == target.pick.Kind && pick.Id == target.pick.Id)
                    row.AddToClassList("k-rowitem--selected");
                Ui.In(Ui.Cls(new MapLegendGlyph(target.pick.Glyph), "mr-8"), row);
                VisualElement label = Ui.In(SocialActions.Plain(entry.label, "t-14", "nowrap", "grow"), row);
                label.style.flexShrink = 1f;
                label.style.overflow = Overflow.Hidden;
                Ui.In(K.Text(Session.HasSelf ? Km(entry.range) : "", "c-muted", "t-12", "nowrap", "ml-8"), row);
                // A tap centres the map on the row at zoom 2, then selects the marker or picks the
                // place.
                Ui.OnTap(row, () =>
                {
                    // A marker is selected as itself, not as its pick, because two markers
                    // can stand on one point and a pick names the place, not the marker.
                    map.CentreOn(target.pick.X, target.pick.Y, 2f);
                    if (target.markerId.Length > 0) Select(target.markerId);
                    else Pick(target.pick);
                });
            }
        }

        /// <summary>
        /// Builds one sector's card: banner, title and badges, demand, entry level, standings when
        /// contested, and its portals.
        /// </summary>
        VisualElement SectorCard(MapStore.SectorEntry sector, bool here, bool liveShown)
        {
            VisualElement box = K.Card("mb-8");
            // The ship's own sector gets white borders at 40 % alpha on the left, right and
            // bottom.
            if (here) box.style.borderLeftColor =
                box.style.borderRightColor = box.style.borderBottomColor = new Color(1f, 1f, 1f, 0.4f);

            // The sector's own picture, when there is one (Resources/Banners/place-<id>).
            Texture2D banner = Resources.Load<Texture2D>("Banners/place-" + sector.id);
            // The banner is only added when a texture for this sector id exists in Resources.
            if (banner != null)
                Ui.In(K.Box("map-place"), box).style.backgroundImage = new StyleBackground(banner);

            VisualElement titleRow = Ui.In(K.Box("wrap-row"), box);
            titleRow.style.alignItems = Align.Center;
            // Badges follow the title in the same wrapping row.
            Ui.In(K.Text(I18n.Def("sectors", sector.name_key), "t-16", "t-medium", "mr-8", "mb-4"), titleRow);
            Badges(sector, titleRow, here);

            // Demand as one line of resource names.
            if (sector.demand != null && sector.demand.Length > 0)
            {
                List<string> names = new List<string>();
                foreach (string demanded in sector.demand) names.Add(Session.NameOf(demanded));
                Ui.In(K.Text(I18n.T("sectorOverview.demand", ("resourceNames", string.Join(", ", names))), "c-2", "t-12", "wrap", "mt-4"), box);
            }

            // The level needed to enter, or that there is none.
            Ui.In(K.Text(sector.min_level_to_enter <= 0
                ? I18n.T("sectorOverview.noMinLevel")
                : I18n.T("portal.minLevel", ("level", sector.min_level_to_enter)), "c-muted", "t-12", "mt-4"), box);

            // Faction standings of a contested sector, unless the live readout already
            // shows them for the sector you are in.
            if (sector.contested && !(here && liveShown))
            {
                VisualElement well = Ui.In(K.Well("mt-8"), box);
                // The standings are copied into a list of (faction, points) pairs; a null list
                // gives no rows.
                List<(string faction, long points)> rows = new List<(string faction, long points)>();
                if (sector.faction_standings != null)
                    foreach (var s in sector.faction_standings) rows.Add((s.faction_id, s.points));
                Standings(well, sector.controlling_faction_id, rows);
            }

            VisualElement portals = Ui.In(K.Col("mt-8"), box);
            // A sector without portals says so; a portal without a destination gets the
            // no-destination text.
            if (sector.portals == null || sector.portals.Length == 0)
                Ui.In(K.Text(I18n.T("sectorOverview.noPortals"), "c-muted", "t-12"), portals);
            else
                foreach (var portal in sector.portals)
                {
                    VisualElement p = Ui.In(K.Row("mt-4"), portals);
                    Ui.In(K.Text(I18n.Def("sectors", portal.name_key), "c-2", "grow", "nowrap"), p);
                    Ui.In(K.Text(string.IsNullOrEmpty(portal.destination_sector_id)
                        ? I18n.T("sectorOverview.noDestination")
                        : store.SectorName(portal.destination_sector_id), "t-medium", "ml-8"), p);
                }
            return box;
        }

        void Badges(MapStore.SectorEntry sector, VisualElement into, bool here)
        {
            // The "here" badge is first and only on the ship's sector; the PvP badge is always
            // added.
            if (here) Ui.In(Ui.Cls(K.Badge(I18n.T("sectorOverview.here"), K.BadgeTone.Accent), "mr-8", "mb-4"), into);
            // Whether PvP is on in the sector.
            Ui.In(Ui.Cls(K.Badge(I18n.T(sector.pvp_enabled ? "sectorOverview.pvpOn" : "sectorOverview.pvpOff"),
                sector.pvp_enabled ? K.BadgeTone.Warning : K.BadgeTone.Neutral), "mr-8", "mb-4"), into);

            // Price index, only when one is reported.
            if (sector.price_index > 0)
                Ui.In(Ui.Cls(K.Badge(I18n.T("sectorOverview.priceIndex", ("percent", System.Math.Round(sector.price_index))), K.BadgeTone.Neutral), "mr-8", "mb-4"), into);
        }

        /// <summary>Battle standings of a contested sector: the controlling faction first,
        /// then the factions with points, most points first, each named beside its
        /// number.</summary>
        void Standings(VisualElement into, string controllingFactionId, List<(string faction, long points)> rows)
        {
            // The control line comes first: the controlling faction, or uncontrolled when the id
            // is empty.
            Ui.In(K.Text(string.IsNullOrEmpty(controllingFactionId)
                ? I18n.T("sectorOverview.uncontrolled")
                : I18n.T("sectorOverview.controlledBy", ("faction", store.FactionName(controllingFactionId))), "t-medium", "wrap"), into);
            // With no contributions the note replaces the rows.
            if (rows.Count == 0) { Ui.In(K.Text(I18n.T("sectorOverview.noContributions"), "c-muted", "t-12", "wrap", "mt-4"), into); return; }
            // Sorted by points, most first: 120, 40 and 300 list as 300, 120, 40.
            rows.Sort((a, b) => b.points.CompareTo(a.points));
            foreach (var (faction, points) in rows)
            {
                VisualElement row = Ui.In(K.Row("mt-8"), into);
                FactionInfo info = Session.Faction(faction);
                // A faction without info gets a muted dot.
                Ui.In(Dot(info != null ? Theme.Token(info.ColorToken) : Theme.TextMuted), row);
                Ui.In(K.Text(store.FactionName(faction), "c-2", "grow", "nowrap"), row);
                Ui.In(K.Text(I18n.Number(points), "c-credits", "t-medium"), row);
            }
        }

        /// <summary>Legend: the glyphs the map currently draws, explained.</summary>
        void RebuildLegend()
        {
            // Rebuilds the legend from what the sector and layers currently show: some glyphs
            // always, others only when such landmarks, ranked NPCs or areas exist or their layer
            // is on.
            legend.Clear();
            Welcome welcome = Session.Welcome;
            if (welcome == null) return;
            bool hasDeposits = false, hasThreats = false, hasPortals = false;
            // One pass over the landmarks records which of deposits, danger zones and portals
            // occur.
            foreach (var lm in Session.Landmarks)
            {
                hasDeposits |= lm.Kind == LandmarkKind.Deposit;
                hasThreats |= lm.Kind == LandmarkKind.DangerZone;
                hasPortals |= lm.Kind == LandmarkKind.Portal;
            }

            Legend(MapGlyph.Self, "ui.map.legend.self");
            if (InGroup) Legend(MapGlyph.Group, "ui.map.legend.group");
            Legend(MapGlyph.Player, "ui.map.legend.player");
            Legend(MapGlyph.Npc, "ui.map.legend.hostile");
            bool hasElite = false, hasBoss = false;
            // Elites and bosses are listed only while a living NPC of that rank (1 or 2) is in the
            // frame.
            foreach (var entity in Session.Frame)
                if (entity.Kind == EntityKind.Npc && entity.Hull > 0)
                {
                    hasElite |= entity.NpcRank == 1u;
                    hasBoss |= entity.NpcRank == 2u;
                }
            if (hasElite) Legend(MapGlyph.Elite, "ui.map.legend.elite");
            if (hasBoss) Legend(MapGlyph.Boss, "ui.map.legend.boss");
            Legend(MapGlyph.Station, "ui.map.legend.station");
            bool hasProtection = false;
            // The protection glyph appears when any landmark has a protection radius above 0.
            foreach (var lm in Session.Landmarks) hasProtection |= lm.ProtectionRadius > 0;
            if (hasProtection) Legend(MapGlyph.Protection, "ui.map.legend.protection");
            if (hasPortals) Legend(MapGlyph.Portal, "ui.map.legend.portal");
            if (hasDeposits) Legend(MapGlyph.Deposit, "ui.map.legend.deposit");
            if (hasThreats) Legend(MapGlyph.DangerZone, "ui.map.legend.npcZone");
            if (welcome.DangerZoneWidth > 0) Legend(MapGlyph.Hazard, "ui.map.legend.hazard");
            // Enemy areas are listed only when the sector has some and the enemies layer is on.
            if (welcome.NpcAreas.Count > 0 && map.ShowEnemies) Legend(MapGlyph.EnemyArea, "ui.map.legend.enemyArea");
            if (welcome.ViewRadius > 0) Legend(MapGlyph.ViewRange, "ui.map.legend.sight");
            if (map.ShowMarkers) Legend(MapGlyph.Marker, "ui.map.legend.marker");
            if (InGroup && map.ShowMarkers) Legend(MapGlyph.Shared, "ui.map.legend.shared");
            if (questSpots.Count > 0) Legend(MapGlyph.Quest, "ui.map.legend.quest");
            if (App.Nav.Picked != null) Legend(MapGlyph.Waypoint, "ui.map.legend.waypoint");
            // Structures, when the layer is on.
            if (store.Structures.Count > 0 && map.ShowStructures) Legend(MapGlyph.Structure, "ui.map.legend.structure");
            // Territories, when the layer is on.
            if (welcome.Territories.Count > 0 && map.ShowTerritories) Legend(MapGlyph.Territory, "ui.map.legend.territory");
        }

        /// <summary>
        /// Adds one legend row: the glyph and its translated text.
        /// </summary>
        void Legend(MapGlyph glyph, string key)
        {
            VisualElement row = Ui.In(K.Row("mb-4"), legend);
            row.style.marginRight = 18f;
            Ui.In(new MapLegendGlyph(glyph), row);
            Ui.In(K.Text(I18n.T(key), "c-2", "t-12"), row).style.marginLeft = 6f;
        }

        /// <summary>
        /// A small coloured dot used to lead list rows.
        /// </summary>
        static VisualElement Dot(Color color)
        {
            VisualElement dot = K.Box("k-dot");
            dot.style.backgroundColor = color;
            return dot;
        }

        /// <summary>Whole metres below a kilometre, kilometres with one decimal above
        /// (a decimal comma in German).</summary>
        public static string Km(double units)
            => units < 1000 ? System.Math.Round(units).ToString("0") + " m"
                : (units / 1000).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture).Replace('.', I18n.Locale == "de" ? ',' : '.') + " km";

        /// <summary>The grid cell of a point: 2000-unit cells, columns A–Z, rows from 1.</summary>
        public static string Cell(double x, double y)
            => new string((char)('A' + Mathf.Clamp((int)(x / 2000), 0, 25)), 1) + (System.Math.Max(0, (int)(y / 2000)) + 1);

        /// <summary>
        /// Cell followed by the rounded coordinates, for example "C1  ·  4500 / 100".
        /// </summary>
        public static string Coords(double x, double y)
            => Cell(x, y) + "  ·  " + System.Math.Round(x).ToString("0") + " / " + System.Math.Round(y).ToString("0");

        static string WeekEnds(long unixMs)
        {
            // An unset end time (0 or less) gives an empty readout.
            if (unixMs <= 0) return "";
            // Seconds left, never below 0.
            long left = System.Math.Max(0L, (unixMs - System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) / 1000);
            // A day or more shows days and hours: 93784 s is 1 day and 2 hours; less than a day
            // goes through Ui.Time.
            string t = left >= 86400 ? I18n.T("ui.map.daysHours", ("days", left / 86400), ("hours", (left % 86400) / 3600)) : Ui.Time(left);
            return I18n.T("ui.map.weekEnds", ("time", t));
        }
    }
}
