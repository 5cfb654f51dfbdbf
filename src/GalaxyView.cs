/*
 * Draws a galaxy overlay with Painter2D: a pin for each sector placed from its stored coordinates,
 * links between sectors that share a portal, small side pins for anomaly portals, and the Quest
 * route highlighted. Refresh builds a signature from its inputs and, when that changes, when
 * forced, or once half a second has passed, calls Layout and then requests a repaint that runs
 * Draw. Draw and Layout both position things through At and SideAt on the same contentRect, which
 * keeps shapes, pooled labels and click points aligned. Layout records pin centres in hits, and
 * OnClick reads them to raise SectorPicked.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    // The whole-galaxy overlay: every sector at its relative galaxy_x/y, the
    // portals between them, readable state badges, anomaly portals as small
    // side pins, the route to the Quest goal drawn as a highlight, and a click
    // that only names a sector (it never computes a path — that stays the
    // server's job).
    //
    // Everything is drawn with Painter2D; the text sits in a pooled label
    // layer on top.
    public class GalaxyView : VisualElement
    {
        /// <summary>
        /// Radius of a sector circle; it also sets label offsets, and clicks within NodeRadius + 10
        /// = 36 px of a pin centre count as hits.
        /// </summary>
        private const float NodeRadius = 26f;
        private const float SideRadius = 13f;
        /// <summary>
        /// Horizontal padding on both sides of the drawable area, inside InsetLeft; PadY pads the
        /// top and bottom.
        /// </summary>
        private const float PadX = 120f;
        private const float PadY = 96f;
        private readonly GameSession session;
        private readonly MapStore store;

        // Pooled, never rebuilt.
        private readonly List<Label> labels = new List<Label>();
        /// <summary>
        /// Ignores picking so clicks pass through the labels to this element's ClickEvent handler.
        /// </summary>
        private readonly VisualElement labelLayer;
        /// <summary>
        /// Pin centres in content-rect pixels, refilled by each Layout; OnClick tests against
        /// whatever the last Layout stored.
        /// </summary>
        private readonly List<(string sectorId, Vector2 point)> hits = new List<(string, Vector2)>();
        /// <summary>
        /// Number of pooled labels claimed in the current Layout pass; Put advances it and Layout
        /// hides the rest.
        /// </summary>
        private int usedLabels;
        /// <summary>
        /// The last signature drawn. It starts empty, and a built signature always contains
        /// separators, so the first Refresh always lays out.
        /// </summary>
        private string signature = "";
        private float drawnAt = -1f;

        /// <summary>
        /// Compared with sector ids in Draw and included in the signature, so setting it and
        /// calling Refresh redraws the selection ring.
        /// </summary>
        public string SelectedId = "";

        /// Fires with a sector id when the player clicks one.
        public event Action<string> SectorPicked;

        // The left edge this view starts drawing at, i.e. where the map column
        // ends.
        public float InsetLeft;

        public GalaxyView(GameSession session, MapStore store)
        {
            this.session = session;
            this.store = store;
            // Stretches the view over its whole parent.
            style.position = Position.Absolute;
            style.left = style.top = style.right = style.bottom = 0;

            labelLayer = new VisualElement { pickingMode = PickingMode.Ignore };
            labelLayer.style.position = Position.Absolute;
            labelLayer.style.left = labelLayer.style.top = labelLayer.style.right = labelLayer.style.bottom = 0;
            Add(labelLayer);

            // Draw runs on each repaint. A geometry change forces a refresh because At depends on
            // contentRect.
            generateVisualContent += Draw;
            RegisterCallback<ClickEvent>(OnClick);
            RegisterCallback<GeometryChangedEvent>(_ => Refresh(true));
        }

        // Where a sector's pin sits, in content-rect pixels. Spreads the stored
        // 0..1 galaxy coordinates across the area right of the map column
        // (`InsetLeft`) so nothing is placed underneath it.
        private Vector2 At(MapStore.SectorEntry s)
        {
            // Example: width 1000 and InsetLeft 200 give left 320 and width max(60, 1000-320-120)
            // = 560, so galaxy_x 0.5 lands at x = 600. Height 600 gives 408, so galaxy_y 0.25
            // lands at y = 96 + 102 = 198.
            var r = contentRect;
            float left = InsetLeft + PadX;
            // The 60 px floor keeps a positive spread when the area is too small, even though pins
            // may then fall outside the rect.
            float width = Mathf.Max(60f, r.width - left - PadX);
            float height = Mathf.Max(60f, r.height - PadY * 2f);
            return new Vector2(left + (float)s.galaxy_x * width, PadY + (float)s.galaxy_y * height);
        }

        /// <summary>
        /// True if any sector has a positive coordinate. An empty list, or sectors all at 0,0,
        /// reads as unplaced, and Draw and Layout then show only the background.
        /// </summary>
        public bool Placed
        {
            get
            {
                foreach (var sector in store.Sectors) if (sector.galaxy_x > 0 || sector.galaxy_y > 0) return true;
                return false;
            }
        }

        // Cheap when nothing relevant changed.
        public void Refresh(bool force = false)
        {
            var nav = SelbevanApp.Instance.Nav;
            // No part of the signature changes with time, so countdown texts only update through
            // the half-second window or a forced refresh.
            string sig = store.Sectors.Count + "|" + SelectedId + "|" +
                         (session.Welcome != null ? session.Welcome.SectorId : "") + "|" +
                         InsetLeft.ToString("0") + "|" + contentRect.width.ToString("0") + "x" +
                         contentRect.height.ToString("0") + "|" + nav.Quest.FinalSector + "|" +
                         I18n.Locale + "|" + store.OverviewRevision;
            // Skips work only when not forced, the signature is unchanged and the last refresh was
            // under 0.5 s ago.
            if (!force && sig == signature && Time.unscaledTime - drawnAt < 0.5f) return;
            signature = sig;
            drawnAt = Time.unscaledTime;
            // Labels and hit points are rebuilt before the repaint is requested.
            Layout();
            MarkDirtyRepaint();
        }

        // The route to the Quest goal as an ordered id list (from NavTarget —
        // never a client-side galaxy shortest path). Empty when there is no
        // active Quest to point at.
        private List<string> Route()
        {
            var nav = SelbevanApp.Instance.Nav;
            // A route is requested only when the Quest is found and names a final sector.
            string target = nav.Quest.Found ? nav.Quest.FinalSector : null;
            return string.IsNullOrEmpty(target) ? new List<string>() : nav.RouteTo(target);
        }

        private void Draw(MeshGenerationContext ctx)
        {
            var p = ctx.painter2D;
            var r = contentRect;
            // The background is painted even when no sector is placed.
            MapGlyphs.Quad(p, 0, 0, r.width, r.height, MapGlyphs.Of("--surface-void"));
            if (!Placed) return;

            string here = session.Welcome != null ? session.Welcome.SectorId : "";
            var route = Route();
            var drawnLinks = new HashSet<string>();

            foreach (var s in store.Sectors)
            {
                if (s.portals == null) continue;
                foreach (var portal in s.portals)
                {
                    var other = store.Sector(portal.destination_sector_id);
                    if (other == null) continue;
                    // Each pair of connected sectors is drawn once.
                    string a = s.id, b = other.id;
                    // The key is order-independent: portals a→b and b→a both give "a>b", so the
                    // link is stroked once.
                    string key = string.CompareOrdinal(a, b) < 0 ? a + ">" + b : b + ">" + a;
                    if (!drawnLinks.Add(key)) continue;
                    // A link is on the route only when its ends are adjacent entries in the route
                    // list. IndexOf uses the first occurrence of each id.
                    bool onRoute = route.Contains(a) && route.Contains(b) &&
                                   Mathf.Abs(route.IndexOf(a) - route.IndexOf(b)) == 1;
                    p.strokeColor = onRoute ? MapGlyphs.ColorOf(MapGlyph.Quest) : MapGlyphs.Of("--border-strong");
                    p.lineWidth = onRoute ? 3f : 2f;
                    Vector2 pa = At(s), pb = At(other);
                    MapGlyphs.Line(p, pa, pb);
                }
            }

            // Nodes are drawn after every link, so the circles cover the line ends.
            foreach (var s in store.Sectors)
            {
                var pin = At(s);

                // Advertised anomaly destinations as small side pins.
                int sideIndex = 0;
                if (s.portals != null)
                {
                    foreach (var portal in s.portals)
                    {
                        if (!IsAnomaly(portal)) continue;
                        var side = SideAt(pin, sideIndex++);
                        MapGlyphs.DashedLine(p, pin, side, MapGlyphs.Of("--border-strong"));
                        MapGlyphs.Circle(p, side, SideRadius, MapGlyphs.Of("--surface-raised"), true, 1f);
                        // An active window passes no colour override. Otherwise the glyph is muted
                        // when the window is available and uses the border colour when it is not.
                        MapGlyphs.Draw(p, MapGlyph.AnomalyPortal, side, 1.1f,
                            portal.window_active ? (Color?)null : MapGlyphs.Of(portal.window_available ? "--text-muted" : "--border-strong"));
                    }
                }

                bool isHere = s.id == here;
                bool isSelected = s.id == SelectedId;
                MapGlyphs.Circle(p, pin, NodeRadius, MapGlyphs.Of(isHere ? "--surface-overlay" : "--surface-raised"), true, 1f);
                // Ring colour precedence: the current sector first, then PvP (danger), then
                // non-PvP (success), both at 0.8 alpha.
                var ring = isHere ? MapGlyphs.Of("--text-primary") :
                           s.pvp_enabled ? MapGlyphs.WithAlpha(MapGlyphs.Of("--danger"), 0.8f) :
                           MapGlyphs.WithAlpha(MapGlyphs.Of("--success"), 0.8f);
                MapGlyphs.Circle(p, pin, NodeRadius, ring, false, isHere ? 2.5f : 1.5f);

                // The selection ring sits 6 px outside the node circle.
                if (isSelected) MapGlyphs.Circle(p, pin, NodeRadius + 6f, MapGlyphs.Of("--accent-line"), false, 2f);

                // The sector's controlling faction, only when there is one;
                // a plain station glyph otherwise.
                var faction = string.IsNullOrEmpty(s.controlling_faction_id)
                    ? null : session.Faction(s.controlling_faction_id);
                // If the faction id does not resolve to a faction, the plain station glyph is
                // drawn instead.
                if (faction != null) MapGlyphs.FactionMark(p, pin, faction.ColorToken, 11f);
                else MapGlyphs.Draw(p, MapGlyph.Station, pin, 1.1f);

                // The Self marker sits at the upper right, rotated a quarter turn back by π/4. The
                // boss marker sits at the upper left.
                if (isHere) MapGlyphs.Draw(p, MapGlyph.Self, pin + new Vector2(NodeRadius * 0.9f, -NodeRadius * 0.9f), 0.8f, rotation: -Mathf.PI / 4f);
                if (s.boss_alive) MapGlyphs.Draw(p, MapGlyph.Boss, pin - new Vector2(NodeRadius * 0.95f, NodeRadius * 0.95f), 0.7f);
            }
        }

        /// <summary>
        /// A destination id starting with "@" marks an anomaly. A null id is read as empty and so
        /// never counts.
        /// </summary>
        private static bool IsAnomaly(MapStore.SectorPortal portal) =>
            portal != null && (portal.destination_sector_id ?? "").StartsWith("@", StringComparison.Ordinal);

        /// <summary>
        /// Side pins sit 118 px below the node: index 0 at x-78, index 1 at x+78, and each further
        /// pin another 156 px to the right.
        /// </summary>
        private static Vector2 SideAt(Vector2 node, int index) =>
            node + new Vector2(-78f + index * 156f, 118f);

        // Places the pooled labels and the click targets; labels left over
        // from a previous layout are hidden.
        private void Layout()
        {
            usedLabels = 0;
            hits.Clear();
            if (Placed)
            {
                string here = session.Welcome != null ? session.Welcome.SectorId : "";
                // Countdowns use server time in milliseconds and are turned into whole seconds
                // below.
                long now = EventStore.For(session).ServerNowMs;
                var ink = MapGlyphs.Of("--text-primary");
                var ink2 = MapGlyphs.Of("--text-secondary");
                var ink3 = MapGlyphs.Of("--text-muted");
                foreach (var s in store.Sectors)
                {
                    var pin = At(s);
                    hits.Add((s.id, pin));
                    Put(I18n.Def("sectors", s.name_key), pin + new Vector2(0, NodeRadius + 8f), ink, 14, true);
                    // A second line under the name gives the entry level (or none) and the PvP
                    // state. Its colour is the success colour when PvP is off.
                    Put((s.min_level_to_enter > 0 ? I18n.T("portal.minLevel", ("level", s.min_level_to_enter)) : I18n.T("sectorOverview.noMinLevel")) + "  ·  " + I18n.T(s.pvp_enabled ? "sectorOverview.pvpOn" : "sectorOverview.pvpOff"),
                        pin + new Vector2(0, NodeRadius + 27f), s.pvp_enabled ? ink2 : MapGlyphs.Of("--success"), 11, false);
                    string state = s.id == here ? I18n.T("sectorOverview.here") : "";
                    // The "here" and boss texts are joined with a separator only when both are
                    // present. A respawn countdown shows only while the boss is dead and its time
                    // is still ahead.
                    if (s.boss_alive) state = state + (state.Length > 0 ? "  ·  " : "") + I18n.T("ui.galaxy.boss");
                    else if (s.boss_respawn_at_unix_ms > now) state = state + (state.Length > 0 ? "  ·  " : "") +
                        I18n.T("ui.galaxy.bossIn", ("time", Ui.Time((s.boss_respawn_at_unix_ms - now) / 1000)));
                    if (state.Length > 0) Put(state, pin + new Vector2(0, NodeRadius + 43f), s.id == here ? MapGlyphs.Of("--accent") : ink3, 11, s.id == here);

                    // Advertised anomaly destinations as small pins.
                    int sideIndex = 0;
                    if (s.portals == null) continue;
                    foreach (var portal in s.portals)
                    {
                        if (!IsAnomaly(portal)) continue;
                        var side = SideAt(pin, sideIndex++);
                        // Seconds until the window closes, or 0 with no close time. A past close
                        // time goes negative and falls to the texts without a time.
                        long remaining = portal.window_closes_at_unix_ms > 0 ? (portal.window_closes_at_unix_ms - now) / 1000 : 0;
                        // Unavailable comes first. An active window shows "open for" or plain
                        // "open". An inactive one shows "opens in" or "closed".
                        string body = !portal.window_available
                            ? I18n.T("ui.map.portalUnavailable")
                            : portal.window_active ? (remaining > 0 ? I18n.T("ui.map.portalOpenFor", ("time", Ui.Time(remaining))) : I18n.T("ui.map.portalOpen")) :
                            remaining > 0 ? I18n.T("ui.galaxy.opensIn", ("time", Ui.Time(remaining))) : I18n.T("ui.map.portalClosed");
                        Put(I18n.Def("sectors", portal.name_key), side + new Vector2(0, SideRadius + 6f), portal.window_available ? ink2 : ink3, 11, false);
                        Put(body, side + new Vector2(0, SideRadius + 21f),
                            portal.window_active ? MapGlyphs.ColorOf(MapGlyph.AnomalyPortal) : ink3, 11, false);
                    }
                }

                var routeIds = Route();
                // The route banner needs at least two ids. Its count is the number of hops, for
                // example three sectors give 2.
                if (routeIds.Count > 1)
                {
                    var names = new List<string>();
                    foreach (string id in routeIds) names.Add(store.SectorName(id));
                    var r = contentRect;
                    // Centred in the area right of InsetLeft, 44 px above the bottom edge.
                    Put(I18n.T("ui.galaxy.route", ("route", string.Join("  →  ", names)), ("count", routeIds.Count - 1)),
                        new Vector2(InsetLeft + ((r.width - InsetLeft) / 2f), r.height - 44f),
                        MapGlyphs.ColorOf(MapGlyph.Quest), 13, true);
                }
            }
            // Pooled labels that this pass did not reuse are hidden rather than removed.
            for (int i = usedLabels; i < labels.Count; i++) labels[i].style.display = DisplayStyle.None;
        }

        private void Put(string text, Vector2 at, Color color, int size, bool medium)
        {
            // Empty text returns before claiming a label, so it consumes no pool slot.
            if (string.IsNullOrEmpty(text)) return;
            Label label;
            if (usedLabels < labels.Count) label = labels[usedLabels];
            else
            {
                label = new Label { pickingMode = PickingMode.Ignore };
                label.enableRichText = false;
                label.style.position = Position.Absolute;
                label.style.whiteSpace = WhiteSpace.NoWrap;
                // Shifting the label left by half its width centres it on the x coordinate; it
                // hangs down from the y coordinate.
                label.style.translate = new Translate(Length.Percent(-50f), Length.Percent(0f));
                label.AddToClassList("shadow");
                labelLayer.Add(label);
                labels.Add(label);
            }
            usedLabels++;
            // Text is set only when it differs, so an unchanged label is not reassigned.
            if (label.text != text) label.text = text;
            label.style.display = DisplayStyle.Flex;
            label.style.left = at.x;
            label.style.top = at.y;
            label.style.color = color;
            label.style.fontSize = size;
            label.EnableInClassList("t-medium", medium);
        }

        private void OnClick(ClickEvent evt)
        {
            // The click is stopped even when it hits no pin, so it never reaches parent elements.
            evt.StopPropagation();

            // The first pin in sector order within range wins, so overlapping pins go to the
            // earlier sector.
            foreach (var (sectorId, point) in hits)
                if (((Vector2)evt.localPosition - point).magnitude <= NodeRadius + 10f) { SectorPicked?.Invoke(sectorId); return; }
        }
    }
}
