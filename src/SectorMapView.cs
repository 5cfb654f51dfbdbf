using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>The persistent sector map. It lives in the HUD layer, so flying
    /// around the map never leaves "flight" — the ship keeps moving while you
    /// navigate. Built the same way as HexMapView: one vector-glyph layer for
    /// symbols and links, one label layer for text, both redrawn from the session
    /// whenever a frame or a market arrives.</summary>
    public class SectorMapView : VisualElement
    {
        /// <summary>Zoom multiplies by ~1.4 per wheel notch, from 1x (the whole
        /// sector fits) up to 8x.</summary>
        public const float ZoomStep = 1.4f;
        public const float MinZoom = 1f;
        public const float MaxZoom = 8f;

        /// <summary>The sector is divided into 2000-unit cells, lettered west→east
        /// and numbered south→north, so the axes themselves are the coordinates.</summary>
        public const double GridStep = 2000;

        /// <summary>Padding around the sector while fitting it to the view, so
        /// the border frame is not cut off against the view's own edge.</summary>
        private const float Padding = 16f;

        /// <summary>How long a finger must rest before it places a waypoint.</summary>
        private const long HoldMs = 550L;

        private readonly GameSession session;
        private readonly MapStore store;
        private readonly VisualElement labelLayer;
        private int usedLabels;
        private readonly List<Label> labels = new();
        private readonly Dictionary<int, Vector2> pointers = new();
        private readonly Dictionary<string, (double Sums, int Count)> priceSums = new();
        private readonly HashSet<string> groupNames = new();
        private string sectorId = "";
        private float zoom = 1f;
        private double centreX;
        private double centreY;
        private int dragPointer = -1;
        private int dragButton;

        /// <summary>Worldspace point for the pointer currently inside the
        /// view, kept current by PointerMove. The map page reads it so the
        /// Location line can show where the cursor is when a coordinate moves
        /// point by point rather than jumping on PointerDown.</summary>
        public bool HasHover { get; private set; }
        public double HoverX { get; private set; }
        public double HoverY { get; private set; }
        private Vector2 dragStart;
        private double dragCentreX;
        private double dragCentreY;
        private bool dragged;
        public string SelectedId = "";
        public bool ShowTerritories = true;
        public bool ShowStructures = true;
        public bool ShowGrid = true;
        public bool ShowMarkers = true;
        public bool ShowLabels = true;
        public bool ShowEnemies = true;
        private string staticSignature = "";
        private float staticAt = -1f;

        /// <summary>Two fingers in progress, for the pinch: the span between
        /// them when it began and the zoom it began at, so the zoom follows
        /// how the fingers spread rather than compounding every move (0 = no
        /// pinch).</summary>
        private float pinchDistance;
        private float pinchZoom;

        /// <summary>How far a pointer must move before it counts as a pan rather
        /// than a tap, and how close a tap must land to a symbol to hit it; a
        /// finger is given more room than a mouse.</summary>
        private static readonly float DragSlop = SelbevanApp.Touch ? 12f : 6f;
        private static readonly float MarkerHitRadius = SelbevanApp.Touch ? 26f : 14f;

        private IVisualElementScheduledItem holdTimer;

        /// <summary>The map page is asked, not polled in a loop: while this is set
        /// the next refresh fits the view and recenters on the ship.</summary>
        private bool fillPending;

        /// <summary>The map page opts in while pilot mode is out; the test does
        /// not, so its centre stays wherever it is put.</summary>
        public bool FillView;

        /// <summary>Refused input — a move into the border delta or past the sector edge —
        /// turns the frame red for a moment, explaining why "X did nothing" in
        /// the same place as the working case rather than in a transient toast.</summary>
        private float rejectedUntil;

        /// <summary>When set and true, a left click places a waypoint instead of
        /// flying there.</summary>
        public System.Func<bool> PlaceMode;

        private bool hasTarget;
        private double targetX;
        private double targetY;
        private float targetSetAt;

        /// <summary>Where the server's movement finisher is heading, so a click
        /// the client would have refused is sent and explains itself. The map
        /// page fills these in; the standalone test has no destination to
        /// report, so it keeps the local refusal.</summary>
        public bool HasPending;
        public double PendingX;
        public double PendingY;

        /// <summary>Open-quest objectives to show on the map, supplied by the map page.</summary>
        public System.Func<IReadOnlyList<MapQuestSpot>> QuestTargets;

        /// <summary>A selected entity or structure, ringed on the map.</summary>
        public Pick Selection;

        /// <summary>The layer redrawn with every frame: entities and the ship.</summary>
        private readonly VisualElement liveLayer;

        public event Action<double, double> MoveRequested;
        public event Action<double, double> PlaceRequested;

        /// <summary>Fired when a real waypoint's marker is clicked, so the map
        /// page can open its share and delete actions — the base map has no
        /// service of its own to know what a click should mean (FFG M2).</summary>
        public event Action<MapMarker> MarkerClicked;

        /// <summary>Everything the map offers an action for, in one shape.</summary>
        public struct Pick
        {
            public string Kind;
            public string Id;
            public double X;
            public double Y;
            public Landmark Landmark;

            /// <summary>What the marker draws as, for the Pick card's glyph —
            /// structure, friend, enemy, NPC (FFG U2 pick card), so a picked
            /// structure is not shown as a deposit or a spot.</summary>
            public MapGlyph Glyph;
            public string Name;
        }

        /// <summary>Nothing else below it claimed the click — a move is the fallback
        /// action, not the only one — so the map page can open the pick card
        /// and its wait.</summary>
        public event Action<Pick> Picked;

        /// <summary>A touch tap on open playable space, with its sector position,
        /// when nothing under the finger claimed it.</summary>
        public event Action<double, double> EmptyTapped;

        public SectorMapView(GameSession session, MapStore store)
        {
            this.session = session;
            this.store = store;
            style.position = Position.Absolute;
            style.left = style.top = style.right = style.bottom = 0;

            liveLayer = new VisualElement { pickingMode = PickingMode.Ignore };
            liveLayer.style.position = Position.Absolute;
            liveLayer.style.left = liveLayer.style.top = liveLayer.style.right = liveLayer.style.bottom = 0;
            liveLayer.generateVisualContent += DrawLive;
            Add(liveLayer);

            labelLayer = new VisualElement { pickingMode = PickingMode.Ignore };
            labelLayer.style.position = Position.Absolute;
            labelLayer.style.left = labelLayer.style.top = labelLayer.style.right = labelLayer.style.bottom = 0;
            Add(labelLayer);

            generateVisualContent += Draw;
            RegisterCallback<PointerDownEvent>(OnPointerDown);
            RegisterCallback<PointerMoveEvent>(OnPointerMove);
            RegisterCallback<PointerUpEvent>(evt => EndPointer(evt.pointerId, evt.localPosition, false, evt));
            RegisterCallback<PointerCancelEvent>(evt => EndPointer(evt.pointerId, evt.localPosition, true, evt));
            RegisterCallback<PointerLeaveEvent>(_ => HasHover = false);
            RegisterCallback<WheelEvent>(evt =>
            {
                // A wheel scrolled up (negative delta) zooms in by one step, and down zooms out by
                // the inverse. The event is stopped so scroll views behind the map do not also
                // scroll.
                ZoomBy(evt.delta.y < 0f ? ZoomStep : 1f / ZoomStep, evt.localMousePosition);
                evt.StopPropagation();
            });
            RegisterCallback<GeometryChangedEvent>(_ => Refresh());
        }

        private bool Ready(out Welcome welcome)
        {
            welcome = session.Welcome;
            var rect = contentRect;
            // The view is ready only when the session has a welcome with a positive sector size
            // and the view is larger than 32 px each way. Every drawing and input path depends on
            // this, so Scale never divides by zero.
            return welcome != null && welcome.SectorWidth > 0 && welcome.SectorHeight > 0
                && rect.width > 32f && rect.height > 32f;
        }

        /// <summary>The map is pinned to the top of the right pane and is as
        /// tall as that pane, so it already occupies the whole of the HUD —
        /// there is nothing above it to write a menu over. InsetLeft is zero
        /// and is kept as the seam: reserving width beside the map means
        /// subtracting here and nowhere else, while the map page's centring
        /// maths is already written against "the middle of the free part".</summary>
        public float InsetLeft;

        /// <summary>
        /// The free width never drops below 48 px, so the fit stays positive however large
        /// InsetLeft is.
        /// </summary>
        private float FreeWidth => Mathf.Max(48f, contentRect.width - InsetLeft);
        private float MiddleX => InsetLeft + FreeWidth / 2f;

        /// <summary>Units to pixels. Zoom 1 fits the whole sector; anything
        /// beyond that is the same fit scaled up. If the sector somehow has no
        /// size yet the draw bails out earlier, on the padding test.</summary>
        private float Scale(Welcome welcome)
        {
            var rect = contentRect;
            float sx = (FreeWidth - Padding * 2) / (float)welcome.SectorWidth;
            float sy = (rect.height - Padding * 2) / (float)welcome.SectorHeight;
            return Mathf.Min(sx, sy) * zoom;
        }

        private Vector2 ToScreen(double x, double y, float scale)
        {
            var rect = contentRect;
            // World y maps directly to screen y, so larger y is further down the screen.
            return new Vector2(
                MiddleX + (float)(x - centreX) * scale,
                rect.height / 2f + (float)(y - centreY) * scale);
        }

        private void ToWorld(Vector2 point, float scale, out double x, out double y)
        {
            var rect = contentRect;
            // ToWorld is the exact inverse of ToScreen at the same scale. Both must use the same
            // centre and MiddleX.
            x = centreX + (point.x - MiddleX) / scale;
            y = centreY + (point.y - rect.height / 2f) / scale;
        }

        /// <summary>Screen pixels per sector unit at the current zoom — exposed so
        /// a renderer laid over the same fit (the scanner on the status bar) can
        /// share this mapping instead of re-deriving it (FFG U3 scanner).</summary>
        public float PixelsPerUnit
        {
            get { return Ready(out var w) ? Scale(w) : 0f; }
        }

        public void ResetView()
        {
            zoom = 1f;
            var welcome = session.Welcome;
            // The centre only resets when a welcome exists. Otherwise the old centre is kept.
            if (welcome != null) { centreX = welcome.SectorWidth / 2.0; centreY = welcome.SectorHeight / 2.0; }
            fillPending = FillView;
            Refresh();
        }

        private void ApplyFill(Welcome welcome)
        {
            fillPending = false;
            var rect = contentRect;
            float fit = (FreeWidth - Padding * 2) / (float)welcome.SectorWidth;
            float fitY = (rect.height - Padding * 2) / (float)welcome.SectorHeight;
            // The zoom that fills the view is the ratio of the two axis fits, because Scale
            // already multiplies the smaller fit by zoom. For example, with a width fit of 0.1
            // px/unit and a height fit of 0.05, Scale at zoom 1 is 0.05 and the width has bars
            // beside it. A zoom of 0.1 / 0.05 = 2 makes the scale 0.1, so the width is filled and
            // the height overflows and can be panned. The clamp keeps this within 1x..8x.
            zoom = Mathf.Clamp(Mathf.Max(fit, fitY) / Mathf.Min(fit, fitY), MinZoom, MaxZoom);
            // The fill centres on the ship when one exists, and ClampCentre then keeps the sector
            // edge inside the frame.
            if (session.HasSelf) { centreX = session.Self.X; centreY = session.Self.Y; }
            ClampCentre(welcome);
        }

        public Vector3 DevView => new Vector3((float)centreX, (float)centreY, zoom);

        /// <summary>A stick panning the map recenters it, not the ship — the
        /// same rate scaled by the current zoom so a zoomed-in map crosses at
        /// a sensible speed.</summary>
        public void PadPan(Vector2 stick, float seconds)
        {
            ShowPadCross();
            // The stick dead zone is a magnitude of 0.2 (0.04 squared). The cross is shown even
            // inside the dead zone.
            if (stick.sqrMagnitude < 0.04f || !Ready(out var welcome)) return;
            float scale = Scale(welcome);
            if (scale <= 0f) return;
            // 520 screen pixels per second at full stick, divided by the scale to give units. The
            // pan crosses the screen at the same speed at any zoom.
            centreX += stick.x * 520f * seconds / scale;
            // The stick's y is subtracted because stick-up is positive, while the map's y grows
            // downward.
            centreY -= stick.y * 520f * seconds / scale;
            ClampCentre(welcome);
            Refresh();
        }

        public void PadZoom(float factor)
        {
            ShowPadCross();
            ZoomBy(factor, new Vector2(MiddleX, contentRect.height / 2f));
        }

        public void PadPick()
        {
            ShowPadCross();
            // A pad pick clicks the view's middle with the left button, where the cross is drawn.
            Click(new Vector2(MiddleX, contentRect.height / 2f), 0);
        }

        private VisualElement padCross;

        private void ShowPadCross()
        {
            if (padCross == null)
            {
                padCross = new VisualElement { pickingMode = PickingMode.Ignore };
                padCross.AddToClassList("map-padcross");
                Add(padCross);
            }
            padCross.style.left = MiddleX - 14f;
            padCross.style.top = contentRect.height / 2f - 14f;
            padCross.style.display = DisplayStyle.Flex;
        }

        /// <summary>Zoom around a screen point (for the wheel) or around the
        /// view's middle (for the buttons).</summary>
        public void ZoomBy(float factor, Vector2? around = null)
        {
            if (!Ready(out var welcome)) return;
            float newZoom = Mathf.Clamp(zoom * factor, MinZoom, MaxZoom);
            // Zooms that the clamp leaves unchanged stop here, without moving the centre or
            // refreshing.
            if (Mathf.Approximately(newZoom, zoom)) return;
            if (around.HasValue)
            {
                // The world point under the pointer is read before and after the zoom change. The
                // centre is then shifted by the difference, so the spot under the wheel or pinch
                // stays under it. This must happen before ClampCentre, which may pull the centre
                // back at the sector edge.
                ToWorld(around.Value, Scale(welcome), out double wx, out double wy);
                zoom = newZoom;
                ToWorld(around.Value, Scale(welcome), out double nx, out double ny);
                centreX -= nx - wx;
                centreY -= ny - wy;
            }
            else zoom = newZoom;
            ClampCentre(welcome);
            Refresh();
        }

        private void ClampCentre(Welcome welcome)
        {
            var rect = contentRect;
            float scale = Scale(welcome);
            if (scale <= 0f) return;
            double halfX = (FreeWidth / 2f - Padding) / scale;
            double halfY = (rect.height / 2f - Padding) / scale;
            // halfX is how many sector units half the free width shows, less the padding. When the
            // view shows the whole width (2 * halfX >= SectorWidth), the centre is pinned to the
            // middle. Otherwise it is kept between halfX and SectorWidth - halfX, so the sector
            // edge never leaves the padded frame. For example, a 10000-wide sector with halfX 2500
            // allows centreX from 2500 to 7500.
            centreX = halfX * 2 >= welcome.SectorWidth ? welcome.SectorWidth / 2.0 : Math.Min(Math.Max(centreX, halfX), welcome.SectorWidth - halfX);
            centreY = halfY * 2 >= welcome.SectorHeight ? welcome.SectorHeight / 2.0 : Math.Min(Math.Max(centreY, halfY), welcome.SectorHeight - halfY);
        }

        public void CentreOn(double x, double y, float atLeastZoom = MinZoom)
        {
            if (!Ready(out var welcome)) return;
            // CentreOn only raises the zoom to atLeastZoom. It never zooms out.
            zoom = Mathf.Clamp(Mathf.Max(zoom, atLeastZoom), MinZoom, MaxZoom);
            centreX = x;
            centreY = y;
            ClampCentre(welcome);
            Refresh();
        }

        public void SetMoveTarget(double x, double y)
        {
            hasTarget = true;
            targetX = x;
            targetY = y;
            targetSetAt = Time.unscaledTime;
            Refresh();
        }

        public void ClearMoveTarget()
        {
            hasTarget = false;
        }

        /// <summary>A new frame changed where things are, or a market arrived, or
        /// markers were loaded — redraw both layers at the same scale.</summary>
        public void Refresh()
        {
            var welcome = session.Welcome;
            // A change of sector id resets zoom, centre and move target, and requests a new fill.
            if (welcome != null && welcome.SectorId != sectorId)
            {
                // A different sector means nothing drawn for the old one still
                // applies — start the view again from the whole of it. The fit
                // itself happens below, once the view has a size to fit.
                sectorId = welcome.SectorId;
                zoom = 1f;
                centreX = welcome.SectorWidth / 2.0;
                centreY = welcome.SectorHeight / 2.0;
                hasTarget = false;
                fillPending = FillView;
            }

            // The fill waits until the view is ready, so a map without a layout keeps the request
            // pending.
            if (fillPending && Ready(out var fillWelcome))
                ApplyFill(fillWelcome);

            if (hasTarget && session.HasSelf && welcome != null)
            {
                double dx = targetX - session.Self.X;
                double dy = targetY - session.Self.Y;
                double speed = Math.Sqrt(session.Self.Vx * session.Self.Vx + session.Self.Vy * session.Self.Vy);
                // hasTarget is what sends input — the movement finisher steers the
                // ship — so it must not outlive the move. Arrival is the server's
                // radius, not pixels, and a stop far short of it is still the end of
                // flying there (FFG U3 — the marker and the finisher are one state).
                if (dx * dx + dy * dy < Math.Pow(Math.Max(welcome.ArrivalRadius, 24.0), 2))
                    hasTarget = false;
                else if (Time.unscaledTime - targetSetAt > 1.5f && speed < 1.0)
                    hasTarget = false;
            }

            // Inputs that can change a label's text, placement or visibility, in
            // one string: while nothing here has moved, the label layer is left
            // alone (FFG U3 perf) — formatted strings and font atlasing every
            // frame was the map's whole cost.
            var inputs = $"{sectorId}|{centreX:0.#}|{centreY:0.#}|{zoom:0.###}|{contentRect.width:0}x{contentRect.height:0}-{InsetLeft:0}|{session.Landmarks.Count}|{store.Markers.Count}|{store.Structures.Count}|{store.Shared != null}|{Selection.Kind}{Selection.Id}{SelectedId}|{HasPending}{PendingX:0}|{(SelbevanApp.Instance.Nav.Picked != null ? $"{SelbevanApp.Instance.Nav.Picked.X:0}{SelbevanApp.Instance.Nav.Picked.Y:0}" : "")}|{SelbevanApp.Instance.Nav.Quest.Found}{SelbevanApp.Instance.Nav.Quest.X:0}|{ShowTerritories}{ShowStructures}{ShowGrid}{ShowMarkers}{ShowLabels}{ShowEnemies}|{(session.Player != null ? session.Player.Level : 0)}|{session.WorldEvent is { Active: true }}|{Time.unscaledTime < rejectedUntil}|{I18n.Locale}";
            // Labels and the static layer are rebuilt when any input in the signature changes, and
            // at least every 0.5 s regardless. The timed rebuild picks up values the signature
            // does not include, such as entity positions behind NPC and group labels and portal
            // countdowns. Anything new that changes a label's text or position must be added to
            // the signature, or it will lag by up to half a second.
            if (inputs != staticSignature || Time.unscaledTime - staticAt > 0.5f)
            {
                staticSignature = inputs;
                staticAt = Time.unscaledTime;
                LayoutLabels();
                MarkDirtyRepaint();
            }
            // The icons follow entities every frame; only the text and the
            // strokes behind it stay frozen while the inputs above do.
            liveLayer.MarkDirtyRepaint();
        }

        private void OnPointerDown(PointerDownEvent evt)
        {
            // Only the left (0) and right (1) buttons are handled. Other buttons are not captured
            // and pass through.
            if (evt.button > 1) return; // middle button does nothing here
            evt.StopPropagation();
            // Capturing the pointer keeps move and up events arriving when the pointer leaves the
            // view mid-drag.
            this.CapturePointer(evt.pointerId);
            pointers[evt.pointerId] = evt.localPosition;

            // A second pointer turns the gesture into a pinch. dragPointer is cleared so neither
            // finger's release counts as a tap, and the hold timer is paused so a long press
            // cannot fire mid-pinch.
            if (pointers.Count == 2)
            {
                pinchDistance = PointerSpread(out _);
                pinchZoom = zoom;
                dragPointer = -1; // two fingers are a pinch, not a drag or a tap
                holdTimer?.Pause();
            }
            else
            {
                dragPointer = evt.pointerId;
                dragButton = evt.button;
                dragStart = evt.localPosition;
                dragCentreX = centreX;
                dragCentreY = centreY;
                dragged = false;
                holdTimer?.Pause();

                if (SelbevanApp.Touch && evt.button == 0)
                {
                    int pointer = evt.pointerId;
                    Vector2 at = evt.localPosition;
                    // Position and id are copied into locals for the hold callback. The timer is
                    // paused on each new press, release and pinch.
                    holdTimer = schedule.Execute(() => Hold(pointer, at)).StartingIn(HoldMs);
                }
            }
        }

        private void Hold(int pointer, Vector2 at)
        {
            // A hold only places a waypoint if the same single finger is still down and has not
            // moved past the slop. A finger that started panning, or a second finger arriving,
            // cancels it silently.
            if (dragPointer != pointer || dragged || pointers.Count != 1) return;
            if (!Ready(out var welcome)) return;
            // dragged is set before reporting, so lifting the finger after a hold does not also
            // run Click.
            dragged = true;
            ToWorld(at, Scale(welcome), out double worldX, out double worldY);
            // Held over the playable area is a deliberate placement — the same
            // thing a right-click does, kept separate in the map page so a
            // finger that moved by accident is never mistaken for a place.
            if (worldX >= 0 && worldY >= 0 && worldX <= welcome.SectorWidth && worldY <= welcome.SectorHeight)
                PlaceRequested?.Invoke(worldX, worldY);
            else
            {
                rejectedUntil = Time.unscaledTime + 0.3f;
                MarkDirtyRepaint();
            }
        }

        private void OnPointerMove(PointerMoveEvent evt)
        {
            var local = evt.localPosition;
            bool ready = Ready(out var hoverWelcome);
            if (ready)
            {
                ToWorld(local, Scale(hoverWelcome), out double hx, out double hy);
                HasHover = hx >= 0 && hy >= 0 && hx <= hoverWelcome.SectorWidth && hy <= hoverWelcome.SectorHeight;
                HoverX = hx;
                HoverY = hy;
            }

            if (!pointers.ContainsKey(evt.pointerId)) return;
            pointers[evt.pointerId] = local;
            if (!ready) return;

            // pinchDistance is 0 outside a pinch. It is also 0 if the two fingers went down on the
            // same pixel, and that case falls through to the drag code, which ignores the pointer
            // because dragPointer is -1.
            if (pointers.Count == 2 && pinchDistance > 0f)
            {
                float spread = PointerSpread(out var middle);
                // The pinch zoom is the zoom at the start of the pinch times the ratio of the
                // current spread to the starting spread. It is not multiplied move by move, so
                // jitter does not accumulate. For example, starting at zoom 2 with fingers 100 px
                // apart, 150 px gives 3. ZoomBy receives target / zoom because it multiplies the
                // current zoom.
                float target = Mathf.Clamp(pinchZoom * spread / pinchDistance, MinZoom, MaxZoom);
                ZoomBy(target / zoom, middle);
                return;
            }

            if (evt.pointerId != dragPointer || dragButton != 0) return;
            var delta = (Vector2)local - dragStart;
            if (delta.magnitude > DragSlop) dragged = true;
            // Panning is skipped at zoom 1 (with a small float tolerance), since ClampCentre would
            // pin the centre back to the middle anyway. The slop test still runs first, so a moved
            // finger never counts as a tap.
            if (!dragged || zoom <= 1.001f) return;
            float scale = Scale(hoverWelcome);
            // The pan is measured from where the press started, against the centre at that time,
            // not as step-by-step deltas. The map therefore stays under the finger even after
            // ClampCentre has held it at an edge.
            centreX = dragCentreX - delta.x / scale;
            centreY = dragCentreY - delta.y / scale;
            ClampCentre(hoverWelcome);
            Refresh();
        }

        private void EndPointer(int pointerId, Vector2 local, bool cancelled, EventBase evt)
        {
            // Pointers that never went through OnPointerDown are not in the dictionary and are
            // ignored here. This covers middle-button presses and pointers that entered while
            // already pressed.
            if (!pointers.Remove(pointerId)) return;
            evt.StopPropagation();
            if (this.HasPointerCapture(pointerId)) this.ReleasePointer(pointerId);

            // Dropping to one finger ends the pinch. The remaining finger does not become a drag,
            // because dragPointer was cleared when the pinch began.
            if (pointers.Count < 2) pinchDistance = 0f;
            if (pointerId != dragPointer) return;

            dragPointer = -1;
            holdTimer?.Pause();
            // A pointer that panned, held, or was cancelled by the system never produces a click.
            // Only a press and release within DragSlop does.
            if (dragged || cancelled) return;
            Click(local, dragButton);
        }

        /// <summary>How far apart the only two active fingers are, and their
        /// middle — the caller has already established there are two.</summary>
        private float PointerSpread(out Vector2 middle)
        {
            var it = pointers.Values.GetEnumerator();
            it.MoveNext();
            var a = it.Current;
            it.MoveNext();
            var b = it.Current;
            middle = (a + b) / 2f;
            return (a - b).magnitude;
        }

        private void Click(Vector2 local, int button)
        {
            if (!Ready(out var welcome)) return;
            float scale = Scale(welcome);

            // Button 1 (right click) always places a waypoint. A left click places one only when
            // PlaceMode exists and returns true. A place request skips every hit test below.
            bool placeRequest = button == 1 || (PlaceMode != null && PlaceMode());
            if (!placeRequest)
            {
                // A click on a marker symbol reports that instead of placing a
                // waypoint — nearest within reach, markers before landmarks, and
                // a click that hit nothing falls through to place as before
                // (FFG M2: dev tools on a record hit, never on empty space).
                // Touch reaches further: its finger is ~7mm wide and no pointer
                // hover ever shows, so a 14px circle is a target you can only
                // hit by luck (the dev pick card had the same trap).
                if (ShowMarkers)
                {
                    // Hit tests run in a fixed order: markers, then structures, then the nearest
                    // landmark, then elite or boss NPCs. The first match claims the click. Markers
                    // and structures take the first hit within reach, not the nearest.
                    foreach (var marker in store.Markers)
                    {
                        var point = ToScreen(marker.X, marker.Y, scale) - local;
                        if (point.magnitude > MarkerHitRadius)
                            continue;
                        MarkerClicked?.Invoke(marker);
                        return;
                    }
                }
                if (ShowStructures)
                {
                    foreach (var s in store.Structures)
                    {
                        var point = ToScreen(s.X, s.Y, scale) - local;
                        if (point.magnitude > MarkerHitRadius)
                            continue;
                        Picked?.Invoke(new Pick { Kind = "structure", Id = s.EntityId.ToString(), X = s.X, Y = s.Y, Glyph = MapGlyph.Structure, Name = s.Name });
                        return;
                    }
                }
                // The nearest landmark, with a little more reach than a marker
                // symbol gets.
                Landmark nearest = null;
                // Landmarks get 4 px more reach than markers. The strict "<" keeps the first
                // landmark when two are at the same distance.
                float nearestDistance = MarkerHitRadius + 4f;
                foreach (var lm in session.Landmarks)
                {
                    var p = ToScreen(lm.X, lm.Y, scale) - local;
                    var d = p.magnitude;
                    if (d >= nearestDistance) continue;
                    nearestDistance = d;
                    nearest = lm;
                }
                if (nearest != null)
                {
                    Picked?.Invoke(new Pick { Kind = "landmark", Id = nearest.Id, X = nearest.X, Y = nearest.Y, Landmark = nearest, Glyph = GlyphOf(nearest) });
                    return;
                }
                foreach (var entity in session.Frame)
                {
                    // Only living elite and boss NPCs (rank other than 0) can be picked. Plain
                    // pirates, and wrecks with no hull left, fall through to a move.
                    if (entity.Kind != EntityKind.Npc || entity.NpcRank == 0 || entity.Hull <= 0) continue;
                    var p = ToScreen(entity.X, entity.Y, scale) - local;
                    if (p.magnitude > MarkerHitRadius)
                        continue;
                    var npcInfo = session.NpcTypeByIndex(entity.NpcType);
                    Picked?.Invoke(new Pick { Kind = "npc", Id = entity.Id.ToString(), X = entity.X, Y = entity.Y, Glyph = entity.NpcRank == 2 ? MapGlyph.Boss : MapGlyph.Elite, Name = npcInfo != null ? I18n.Def("npcs", npcInfo.NameKey) : "" });
                    return;
                }
            }

            ToWorld(local, scale, out double x, out double y);
            double sectorWidth = welcome.SectorWidth;
            double sectorHeight = welcome.SectorHeight;
            bool inside = x >= 0 && y >= 0 && x <= sectorWidth && y <= sectorHeight;

            if (placeRequest)
            {
                // A place refusal sets the flash but does not request a repaint. The frame turns
                // red on the next Refresh.
                if (inside) PlaceRequested?.Invoke(x, y);
                else { rejectedUntil = Time.unscaledTime + 0.3f; }
                return;
            }

            // A move is refused inside the danger band, measured as the distance to the nearest of
            // the four edges. For example, in a 20000 x 20000 sector with a band of 1500, x = 1000
            // is refused and x = 2000 is accepted. Refusal only paints the red frame. No event is
            // raised.
            double distanceFromEdge = Math.Min(Math.Min(x, sectorWidth - x), Math.Min(y, sectorHeight - y));
            if (!inside || (welcome.DangerZoneWidth > 0 && distanceFromEdge < welcome.DangerZoneWidth))
            {
                rejectedUntil = Time.unscaledTime + 0.3f;
                // Refresh runs here, unlike the place refusal above, so the red frame appears at
                // once. The rejection flag is part of the label signature, which forces a
                // static-layer repaint.
                Refresh();
                return;
            }
            // On touch a tap on open space is reported to the map page, when it
            // listens, instead of flying there.
            if (SelbevanApp.Touch && EmptyTapped != null) { EmptyTapped(x, y); return; }
            MoveRequested?.Invoke(x, y);
        }

        public static MapGlyph GlyphOf(Landmark lm)
        {
            switch (lm.Kind)
            {
                case LandmarkKind.Station: return MapGlyph.Station;
                case LandmarkKind.Portal: return IsAnomalyPortal(lm) ? MapGlyph.AnomalyPortal : MapGlyph.Portal;
                case LandmarkKind.Deposit: return MapGlyph.Deposit;
                case LandmarkKind.DangerZone: return MapGlyph.DangerZone;
                default: return MapGlyph.PointOfInterest;
            }
        }

        /// <summary>Anomaly portals carry the window; the overworld posts use the
        /// server's sentinel destination instead of a window.</summary>
        public static bool IsAnomalyPortal(Landmark lm) => lm.Kind == LandmarkKind.Portal && (lm.WindowClosesAtUnixMs != 0 || lm.WindowActive || (lm.DestinationSectorId ?? "").StartsWith("@"));

        /// <summary>A posted anomaly whose instance is gone or failed
        /// (WorldAnomalySpec.is_available False) — still drawn and named, but
        /// there is nothing behind it to go through.</summary>
        public static bool Unavailable(Landmark lm) => lm.Kind == LandmarkKind.Portal && (lm.DestinationSectorId ?? "").StartsWith("@anomaly:") && !lm.WindowAvailable;

        private void Draw(MeshGenerationContext ctx)
        {
            var painter = ctx.painter2D;
            var rect = contentRect;
            // Two layers: the outer one fills the empty view behind the minimap,
            // the inner one is the sector itself.
            MapGlyphs.Quad(painter, 0, 0, rect.width, rect.height, MapGlyphs.Of("--surface-void", 1f));
            if (!Ready(out var welcome)) return;

            float scale = Scale(welcome);
            double sectorWidth = welcome.SectorWidth;
            double sectorHeight = welcome.SectorHeight;
            var topLeft = ToScreen(0, 0, scale);
            var bottomRight = ToScreen(sectorWidth, sectorHeight, scale);
            MapGlyphs.Quad(painter, topLeft.x, topLeft.y, bottomRight.x, bottomRight.y, MapGlyphs.Of("--surface-base", 1f));

            // The danger band, so the playable area is legible (V8 fill/danger-quiet).
            double border = welcome.DangerZoneWidth;
            // The band is drawn only when the two bands together leave an inner area. Otherwise
            // inner0 and inner1 would cross and the four quads would overlap.
            if (border > 0 && border * 2 < Math.Min(sectorWidth, sectorHeight))
            {
                var inner0 = ToScreen(border, border, scale);
                var inner1 = ToScreen(sectorWidth - border, sectorHeight - border, scale);
                var danger = MapGlyphs.Of("--danger-quiet", 1f);
                // Four quads cover the top and bottom strips at full width, and the left and right
                // strips between them. No corner is painted twice, so the translucent colour does
                // not double there.
                MapGlyphs.Quad(painter, topLeft.x, topLeft.y, bottomRight.x, inner0.y, danger);
                MapGlyphs.Quad(painter, topLeft.x, inner1.y, bottomRight.x, bottomRight.y, danger);
                MapGlyphs.Quad(painter, topLeft.x, inner0.y, inner0.x, inner1.y, danger);
                MapGlyphs.Quad(painter, inner1.x, inner0.y, bottomRight.x, inner1.y, danger);
            }

            // The grid: the cells themselves, so the black is worth looking at —
            // "G4", "D7", "B3" mean something only if you can see G, D and B.
            if (ShowGrid)
            {
                painter.strokeColor = MapGlyphs.Of("--world-grid", 1f);
                painter.lineWidth = 1f;
                for (double x = GridStep; x < sectorWidth; x += GridStep)
                {
                    float screenX = ToScreen(x, 0, scale).x;
                    MapGlyphs.Line(painter, new Vector2(screenX, topLeft.y), new Vector2(screenX, bottomRight.y));
                }
                for (double y = GridStep; y < sectorHeight; y += GridStep)
                {
                    float screenY = ToScreen(0, y, scale).y;
                    MapGlyphs.Line(painter, new Vector2(topLeft.x, screenY), new Vector2(bottomRight.x, screenY));
                }
            }

            bool rejected = Time.unscaledTime < rejectedUntil;
            painter.strokeColor = rejected ? MapGlyphs.Of("--danger", 1f) : MapGlyphs.Of("--world-grid-major", 1f);
            painter.lineWidth = rejected ? 2f : 1f;
            painter.BeginPath();
            painter.MoveTo(topLeft);
            painter.LineTo(new Vector2(bottomRight.x, topLeft.y));
            painter.LineTo(bottomRight);
            painter.LineTo(new Vector2(topLeft.x, bottomRight.y));
            painter.ClosePath();
            painter.Stroke();

            // NPC ground first, so ships and stations draw over it — fade
            // rooms are a background, not a foreground layer (FFG MAP-PATROL).
            if (ShowEnemies)
            {
                int mine = session.Player != null ? session.Player.Level : 0;
                // One entry per ground — the server tags clearances in pairs,
                // but even a single tag is an area. Deduplicated by ground,
                // keeping the worst: the older map's habit of stacking one more
                // fill per pair darkened the quadrants the player actually
                // farms (FFG MAP-PATROL, the same call as the server report).
                areaGrounds.Clear();
                foreach (var area in welcome.NpcAreas)
                {
                    string signature = $"{area.Shape}|{area.X:0}|{area.Y:0}|{area.Width:0}|{area.Height:0}|{area.Radius:0}";
                    // Grounds are keyed by shape and rounded geometry. Among duplicates the entry
                    // with a higher level, or a higher rank, replaces the kept one. A later entry
                    // with a lower level but a higher rank still wins.
                    if (!areaGrounds.TryGetValue(signature, out var kept)
                        || area.Level > kept.Level
                        || area.NpcRank > kept.NpcRank)
                        areaGrounds[signature] = area;
                }
                foreach (var area in areaGrounds.Values)
                {
                    // A ground above the player's level is washed darker: 0.8 against 0.4 for
                    // circles, and 0.55 against 0.22 for rectangles. With no player data, the
                    // level counts as 0.
                    bool locked = area.Level > mine;
                    // Elite ground carries a red band over the clearance
                    // wash, boss ground a gold one (V10 host.pirate.*,
                    // WorldHost.PirateKind) — always drawn, so a red room
                    // reads as "outsiders do real damage" whether or not the
                    // player has ever shocked one.
                    if (area.Shape == NpcAreaShape.Circle)
                    {
                        var c = ToScreen(area.X, area.Y, scale);
                        // Circles are drawn at least 4 px wide, so a small ground stays visible
                        // when zoomed out.
                        float r = Mathf.Max(4f, (float)area.Radius * scale);
                        MapGlyphs.Circle(painter, c, r, MapGlyphs.Of("--danger-quiet", locked ? 0.8f : 0.4f), true);
                        if (area.NpcRank > 0)
                            MapGlyphs.Circle(painter,
                                c, r,
                                MapGlyphs.WithAlpha(MapGlyphs.ColorOf(area.NpcRank == 2 ? MapGlyph.Boss : MapGlyph.Elite), 0.5f),
                                false);
                        continue;
                    }
                    // Rectangular grounds are filled like territories, but only
                    // at quadrant scale — tile grids covering the sector would
                    // blot out the danger band and read as noise. Either way a
                    // grounds fill sits above the border band it may overlap
                    // (FFG MAP-PATROL).
                    if (area.Width * area.Height > 0.4 * welcome.SectorWidth * welcome.SectorHeight) continue;
                    var c0 = ToScreen(area.X, area.Y, scale);
                    var c1 = ToScreen(area.X + area.Width, area.Y + area.Height, scale);
                    MapGlyphs.Quad(painter, c0.x, c0.y, c1.x, c1.y,
                        MapGlyphs.Of("--danger-quiet", locked ? 0.55f : 0.22f));
                }
            }

            // Territory before stations and encounters, so a faction's claim is
            // the background everything else is drawn over.
            if (ShowTerritories)
            {
                foreach (var territory in welcome.Territories)
                {
                    var control = store.ControlOf(territory.Id);
                    var ink = MapGlyphs.ColorOf(MapGlyph.Territory);
                    // A controlled territory uses its crest colour when that colour parses as HTML
                    // colour. Anything else falls back to the territory ink.
                    if (control != null && !string.IsNullOrEmpty(control.CrestColor) && ColorUtility.TryParseHtmlString(control.CrestColor, out var crest)) ink = crest;
                    var c = ToScreen(territory.X, territory.Y, scale);
                    float r = Mathf.Max(6f, (float)territory.Radius * scale);
                    // A controlled territory gets a stronger fill (0.07 against 0.03), so claimed
                    // ground stands out from unclaimed.
                    MapGlyphs.Circle(painter, c, r, MapGlyphs.WithAlpha(ink, control != null ? 0.07f : 0.03f), true);
                    MapGlyphs.DashedRing(painter, c, r, MapGlyphs.WithAlpha(ink, 0.45f));
                }
            }

            foreach (var lm in session.Landmarks)
            {
                var c = ToScreen(lm.X, lm.Y, scale);
                if (lm.ProtectionRadius > 0)
                    MapGlyphs.Circle(painter, c, (float)lm.ProtectionRadius * scale, MapGlyphs.ColorOf(MapGlyph.Protection), false);

                switch (lm.Kind)
                {
                    case LandmarkKind.Station:
                        MapGlyphs.Draw(painter, MapGlyph.Station, c);
                        for (int i = 0; i < lm.DemandResourceIds.Count; i++)
                        {
                            var info = session.Resource(lm.DemandResourceIds[i]);
                            // Demand dots step 8 px leftward from the station for each resource.
                            // Unknown resource ids leave a gap at their index.
                            if (info != null) MapGlyphs.Circle(painter, c + new Vector2(-11f - i * 8f, -11f), 2.5f, Theme.Token(info.ColorToken), true);
                        }
                        break;

                    case LandmarkKind.Portal:
                        // An anomaly portal carries its event window (live.window): the
                        // ring is drawn whether the event is open or closed, so a player
                        // sees the post is there; a closed one is tinted muted, and one
                        // that cannot be entered at all is tinted as a border.
                        if (IsAnomalyPortal(lm))
                            MapGlyphs.Draw(painter, MapGlyph.AnomalyPortal, c, 1f, lm.WindowActive ? null : MapGlyphs.Of(Unavailable(lm) ? "--border-strong" : "--text-muted", 1f), 0f);
                        else
                            MapGlyphs.Draw(painter, MapGlyph.Portal, c);
                        break;

                    case LandmarkKind.Deposit:
                        var resource = string.IsNullOrEmpty(lm.ResourceId) ? null : session.Resource(lm.ResourceId);
                        var ore = resource != null && !string.IsNullOrEmpty(resource.ColorToken) ? Theme.Token(resource.ColorToken) : MapGlyphs.ColorOf(MapGlyph.Deposit);
                        MapGlyphs.Circle(painter, c, Mathf.Max(4f, (float)lm.Radius * scale), MapGlyphs.WithAlpha(ore, 0.3f), false);
                        // A deposit gets a centre diamond only when it has a name. Unnamed
                        // deposits show just their ring.
                        if (!string.IsNullOrEmpty(lm.NameKey)) MapGlyphs.Diamond(painter, c, 3.5f, ore, true);
                        break;

                    case LandmarkKind.DangerZone:
                        float danger = Mathf.Max(5f, (float)lm.Radius * scale);
                        MapGlyphs.Circle(painter, c, danger, MapGlyphs.Of("--danger-quiet", 0.6f), true);
                        MapGlyphs.Circle(painter, c, danger, MapGlyphs.WithAlpha(MapGlyphs.ColorOf(MapGlyph.DangerZone), 0.4f), false);
                        break;

                    case LandmarkKind.PointOfInterest:
                        MapGlyphs.Draw(painter, MapGlyph.PointOfInterest, c);
                        break;
                }
            }

            // An active world event, so the crisis is findable from the map (FFG 2.2.1):
            // its zone ring drawn in the hostile warning colour, since it is an in-world
            // threat rather than a posted service.
            if (session.WorldEvent is { Active: true } worldEvent && worldEvent.Landmark != null)
            {
                var p = ToScreen(worldEvent.Landmark.X, worldEvent.Landmark.Y, scale);
                MapGlyphs.Circle(painter, p, Mathf.Max(9f, (float)worldEvent.Landmark.Radius * scale), MapGlyphs.WithAlpha(MapGlyphs.ColorOf(MapGlyph.WorldEvent), 0.6f), false, 1.5f);
                MapGlyphs.Draw(painter, MapGlyph.WorldEvent, p);
            }

            if (ShowStructures)
            {
                foreach (var structure in store.Structures)
                    // World builds — the same glyph as a landmark structure, the
                    // name carrying the ownership difference.
                    MapGlyphs.Draw(painter, MapGlyph.Structure, ToScreen(structure.X, structure.Y, scale));
            }

            var navTarget = SelbevanApp.Instance.Nav;
            // Open-quest objectives that are not the tracked one, as faint
            // location rings — the filter is the player's, not "active quests"
            // (FFG MAP-QUEST-LAYERING).
            var questTargets = QuestTargets?.Invoke();
            if (questTargets != null)
                foreach (var spot in questTargets)
                    if (!spot.Tracked)
                        MapGlyphs.Circle(painter, ToScreen(spot.X, spot.Y, scale), 12f, MapGlyphs.WithAlpha(MapGlyphs.ColorOf(MapGlyph.Quest), 0.4f), false);

            // The navigation quest's objective, when it is a point in the
            // universe — a ring and a diamond, so what the player is heading
            // for is visible on the map rather than only in a line of text.
            if (navTarget.Quest.Found)
            {
                var p = ToScreen(navTarget.Quest.X, navTarget.Quest.Y, scale);
                MapGlyphs.Circle(painter, p, 13f, MapGlyphs.ColorOf(MapGlyph.Quest), false, 2f);
                if (navTarget.Quest.IsPoint)
                    MapGlyphs.Draw(painter, MapGlyph.Quest, p, 0.8f);
            }

            if (ShowMarkers)
            {
                foreach (var marker in store.Markers)
                {
                    var p = ToScreen(marker.X, marker.Y, scale);
                    MapGlyphs.Draw(painter, MapGlyph.Marker, p);
                    if (marker.Id == SelectedId)
                        MapGlyphs.Circle(painter, p + new Vector2(0f, -6f), 13f, MapGlyphs.Of("--text-primary", 1f), false, 1.5f);
                }
                if (store.Shared != null)
                    MapGlyphs.Draw(painter, MapGlyph.Shared, ToScreen(store.Shared.X, store.Shared.Y, scale));
            }

            // Where the server's finisher is taking the ship — drawn before the
            // client's own click-mark, so a waypoint that was refused still shows
            // as what it became (a destination) without being confused for one
            // the player typed themselves.
            if (HasPending)
            {
                var p = ToScreen(PendingX, PendingY, scale);
                MapGlyphs.DashedCircle(painter, p, 8f, MapGlyphs.Of("--text-primary", 1f), 1.5f);
                MapGlyphs.Circle(painter, p, 2f, MapGlyphs.Of("--text-primary", 1f), true);
            }

            // A selected entity or structure (for a quest objective), so the
            // player can find what they are to fly to (FFG M6).
            if (!string.IsNullOrEmpty(Selection.Kind) && Selection.Kind != "npc")
                MapGlyphs.Circle(painter, ToScreen(Selection.X, Selection.Y, scale), 15f, MapGlyphs.Of("--text-primary", 1f), false, 1.5f);

            if (navTarget.Picked != null)
                MapGlyphs.Draw(painter, MapGlyph.Waypoint, ToScreen(navTarget.Picked.X, navTarget.Picked.Y, scale));
        }

        /// <summary>Entities over the map: friends, enemies, pickups and the
        /// ship whose position everything else is measured from. Redrawn with
        /// every frame; keeping it out of Draw means the grid, danger band and
        /// territory shading are not rebuilt along with the icons (FFG U3 perf).</summary>
        private void DrawLive(MeshGenerationContext ctx)
        {
            var painter = ctx.painter2D;
            if (!Ready(out var welcome)) return;

            float scale = Scale(welcome);
            foreach (var entity in session.Frame)
            {
                // The player's own entity is skipped here and drawn last, so it is on top of
                // everything.
                if (entity.Id == session.SelfId) continue;
                var p = ToScreen(entity.X, entity.Y, scale);
                switch (entity.Kind)
                {
                    case EntityKind.Npc:
                        // NPCs with no hull left are not drawn.
                        if (entity.Hull <= 0) break;
                        // The rank picks the glyph; a plain pirate is drawn a
                        // little smaller than an elite or a boss.
                        MapGlyphs.Draw(
                            painter,
                            entity.NpcRank == 2 ? MapGlyph.Boss : entity.NpcRank == 1 ? MapGlyph.Elite : MapGlyph.Npc,
                            p,
                            entity.NpcRank == 0 ? 0.85f : 1f);

                        // Ring the NPC a quest objective selected.
                        if (Selection.Kind == "npc" && Selection.Id == entity.Id.ToString())
                            MapGlyphs.Circle(painter, p, 15f, MapGlyphs.Of("--text-primary", 1f), false, 1.5f);
                        break;
                    case EntityKind.Ship:
                        if (entity.Hull <= 0) break;
                        // A missing identity leaves identity null, and the ship falls back to the
                        // plain player glyph.
                        session.Identities.TryGetValue(entity.Id, out var identity);
                        var faction = identity != null ? session.Faction(identity.FactionId) : null;
                        if (faction != null) MapGlyphs.FactionMark(painter, p, faction.ColorToken, 5f);
                        else MapGlyphs.Draw(painter, MapGlyph.Player, p, 0.9f);
                        if (session.IsHostile(entity)) MapGlyphs.Circle(painter, p, 7f, MapGlyphs.ColorOf(MapGlyph.Hostile), false);
                        if (identity != null && groupNames.Contains(identity.Name))
                            MapGlyphs.Circle(painter, p, 8.5f, MapGlyphs.ColorOf(MapGlyph.Group), false, 1.5f);
                        break;
                    case EntityKind.Resource:
                        MapGlyphs.Diamond(painter, p, 2.2f, MapGlyphs.Of("--value-cargo", 1f), true);
                        break;
                    case EntityKind.Money:
                        MapGlyphs.Circle(painter, p, 1.8f, MapGlyphs.Of("--value-credits", 1f), true);
                        break;
                    case EntityKind.Lootbox:
                        MapGlyphs.Circle(painter, p, 2.6f, MapGlyphs.Of("--warning", 1f), true);
                        break;
                    case EntityKind.Drone:
                        MapGlyphs.Circle(painter, p, 1.4f, MapGlyphs.Of("--text-muted", 1f), true);
                        break;
                }
            }

            if (!session.HasSelf) return;
            var center = ToScreen(session.Self.X, session.Self.Y, scale);
            var navTarget = SelbevanApp.Instance.Nav;

            // The scanner radius around the ship, outside instances.
            if (welcome.ViewRadius > 0 && welcome.InstanceClosesAtUnixMs == 0)
                MapGlyphs.Circle(painter, center,
                    (float)welcome.ViewRadius * scale,
                    MapGlyphs.ColorOf(MapGlyph.ViewRange), false);

            // A guide line to the navigation target and to a client waypoint the
            // player typed; the server's destination is drawn on the static layer.
            if (navTarget.Quest.Found)
                MapGlyphs.DashedLine(painter, center, ToScreen(navTarget.Quest.X, navTarget.Quest.Y, scale), MapGlyphs.WithAlpha(MapGlyphs.ColorOf(MapGlyph.Quest), 0.45f));
            if (navTarget.Picked != null)
                MapGlyphs.DashedLine(painter, center, ToScreen(navTarget.Picked.X, navTarget.Picked.Y, scale), MapGlyphs.WithAlpha(MapGlyphs.ColorOf(MapGlyph.Waypoint), 0.45f));
            // Where the ship is currently being steered.
            if (hasTarget)
            {
                var p = ToScreen(targetX, targetY, scale);
                MapGlyphs.DashedLine(painter, center, p, MapGlyphs.Of("--text-secondary", 1f));
                MapGlyphs.Circle(painter, p, 3f, MapGlyphs.Of("--text-primary", 1f), true);
            }

            // The player is small on the map at a glance — a filled disc with
            // a heading tick, bigger and brighter than anyone else's mark
            // (V8 player.arrow / radar.player).
            float heading = (float)session.Self.Rotation;
            MapGlyphs.Draw(painter, MapGlyph.Self, center, 1.2f, null, heading);
        }

        /// <summary>Labels sit above the markers they name, which the map can nest
        /// dozens of to a sector. Priority says what survives when they will not all
        /// fit: the thing under the pointer, the ship and the marker fit, then your
        /// own friends, then the sector's shape — its landmarks and danger zones —
        /// then names and grid coordinates, which are only how you locate them.
        ///
        /// The candidates are written in priority order, then placed in one pass;
        /// a label waits two pixels from a finished one rather than printing on top
        /// of it (FFG U3 — fewer overlapping name tags).</summary>
        private void Want(string text, Vector2 at, Color color, int size, Anchor anchor, int rank, bool medium = false)
        {
            if (string.IsNullOrEmpty(text)) return;
            wishes.Add(new Wish { Text = text, At = at, Color = color, Size = size, Anchor = anchor, Rank = rank, Medium = medium });
        }

        private enum Anchor { Above, Below, Centre, Right, TopLeft }

        private const int RankQuest = 0, RankWaypoint = 1, RankStation = 2, RankPortal = 3, RankZone = 4, RankEvent = 5, RankDeposit = 6, RankPoi = 7, RankMarker = 8, RankStructure = 9, RankOther = 10;

        private struct Wish
        {
            public string Text;
            public Vector2 At;
            public Color Color;
            public int Size;
            public int Rank;
            public Anchor Anchor;
            public bool Medium;
        }

        private readonly List<Wish> wishes = new();
        private readonly Dictionary<string, (Vector2 At, bool Boxed, int Min, int Max)> areaLevels = new();
        private readonly Dictionary<string, NpcArea> areaGrounds = new();
        private readonly List<Rect> seated = new();

        private void LayoutLabels()
        {
            // The pool index restarts at 0 on each layout. Labels are reused in the order they are
            // placed.
            usedLabels = 0;
            wishes.Clear();
            seated.Clear();
            if (Ready(out var welcome))
            {
                float scale = Scale(welcome);
                double sectorWidth = welcome.SectorWidth;
                double sectorHeight = welcome.SectorHeight;
                var topLeft = ToScreen(0, 0, scale);

                var mute = MapGlyphs.Of("--text-muted", 1f);
                var faint = MapGlyphs.Of("--text-secondary", 1f);
                var strong = MapGlyphs.Of("--text-primary", 1f);

                // Grid coordinates, on the edges so they never sit on a landmark.
                if (ShowGrid)
                {
                    // Columns are lettered A to Z and capped at 26. Beyond that, columns get no
                    // letter.
                    for (int column = 0; column * GridStep < sectorWidth && column < 26; column++)
                        Place(((char)('A' + column)).ToString(), new Vector2(ToScreen(column * GridStep, 0, scale).x + 5f, topLeft.y + 3f), mute, 10, Anchor.TopLeft, false);
                    // Row labels sit 3 px below each grid line. The line at row * GridStep carries
                    // the number row + 1, so the line at 2000 is labelled 2.
                    for (int row = 1; row * GridStep < sectorHeight; row++)
                        Place((row + 1).ToString(), new Vector2(topLeft.x + 5f, ToScreen(0, row * GridStep, scale).y + 3f), mute, 10, Anchor.TopLeft, false);
                    // The first row has no grid line above it to carry its number,
                    // so its 1 is written at the sector's top edge.
                    if (GridStep < sectorHeight)
                        Place("1", new Vector2(topLeft.x + 5f, topLeft.y + Padding), mute, 10, Anchor.TopLeft, false);
                }

                // Grounds carry their level range (ui.map.levelOne/levelRange).
                // They are shown only while zoomed out and rank below everything
                // else, so a sector's worth of ranges can never displace the
                // labels the player actually navigates by.
                if (ShowLabels && ShowEnemies && zoom <= 2.2f)
                {
                    // One label per ground: pairs of tags share an area, and the
                    // two tag points stacked (or interleaved with the badge and a
                    // territory name) printed as a jumbled knot (FFG MAP-PATROL).
                    areaLevels.Clear();
                    foreach (var area in welcome.NpcAreas)
                    {
                        // Elite and boss grounds are skipped here. Their badge, drawn in Draw,
                        // stands for them.
                        if (area.NpcRank != 0) continue; // an elite grounds is its badge, not its level span
                        string signature = $"{area.Shape}|{area.X:0}|{area.Y:0}|{area.Width:0}|{area.Height:0}|{area.Radius:0}";
                        // A circle's level label sits 0.7 of the radius above its centre, inside
                        // the ring.
                        var anchorPoint = area.Shape == NpcAreaShape.Circle
                            ? new Vector2((float)area.X, (float)(area.Y - area.Radius * 0.7))
                            : new Vector2((float)area.X, (float)area.Y);
                        // Tags sharing a ground merge into one label, spanning the lowest to
                        // highest level. The anchor of the first tag is kept.
                        if (areaLevels.TryGetValue(signature, out var seen))
                            areaLevels[signature] = (seen.At, seen.Boxed, Math.Min(seen.Min, area.Level), Math.Max(seen.Max, area.Level));
                        else
                            areaLevels[signature] = (anchorPoint, area.Shape != NpcAreaShape.Circle, area.Level, area.Level);
                    }
                    foreach (var label in areaLevels.Values)
                        Want(label.Min == label.Max
                                ? I18n.T("ui.map.levelOne", ("level", label.Min))
                                : I18n.T("ui.map.levelRange", ("min", label.Min), ("max", label.Max)),
                            ToScreen(label.At.x, label.At.y, scale) + (label.Boxed ? new Vector2(22f, 6f) : Vector2.zero),
                            MapGlyphs.WithAlpha(MapGlyphs.ColorOf(MapGlyph.EnemyArea), 0.75f),
                            11, label.Boxed ? Anchor.TopLeft : Anchor.Centre, RankOther);
                }

                if (ShowLabels)
                {
                    var navTarget = SelbevanApp.Instance.Nav;

                    // The territory name is the largest thing in the background, so it
                    // takes a slot before any landmark does.
                    if (ShowTerritories)
                        foreach (var territory in welcome.Territories)
                        {
                            string heading = string.IsNullOrEmpty(territory.NameKey) ? "" : I18n.Def("sectors", territory.NameKey);
                            var crown = store.ControlOf(territory.Id);
                            if (crown != null && !string.IsNullOrEmpty(crown.ClanTag))
                                heading += (heading.Length > 0 ? "  ·  " : "") + "[" + crown.ClanTag + "]";
                            float r = Mathf.Max(6f, (float)territory.Radius * scale);
                            // A territory name sits 2 px above its ring, using the same minimum
                            // radius of 6 px as the drawn circle.
                            Want(heading, ToScreen(territory.X, territory.Y, scale) + new Vector2(0f, -r - 2f), MapGlyphs.WithAlpha(MapGlyphs.ColorOf(MapGlyph.Territory), 0.9f), 11, Anchor.Above, RankZone);
                        }

                    // Each station's average price, as a percentage of the
                    // catalogue's sell price. No market yet → no line at all.
                    StationPrices();

                    // The server's clock, since the portal's window edge is a server
                    // timestamp and a drifted wall clock would lie about it.
                    long eventNow = EventStore.For(session).ServerNowMs;

                    foreach (var lm in session.Landmarks)
                    {
                        var p = ToScreen(lm.X, lm.Y, scale);
                        string name = string.IsNullOrEmpty(lm.NameKey) ? "" : I18n.Def("sectors", lm.NameKey);
                        switch (lm.Kind)
                        {
                            case LandmarkKind.Station:
                                // The price suffix is the mean of the percentages gathered in
                                // StationPrices, rounded. A station with no entries gets no
                                // suffix.
                                if (priceSums.TryGetValue(lm.Id, out var averaging) && averaging.Count > 0)
                                    name += "  ·  " + I18n.T("sectorMap.stationPrice", ("percent", Math.Round(averaging.Sums / averaging.Count)));

                                Want(name, p + new Vector2(0f, 11f), strong, 12, Anchor.Below, RankStation, true);
                                break;
                            case LandmarkKind.Portal:
                                // An anomaly portal names whether it is open, and until when — or
                                // that it cannot be entered at all (an instance that will not
                                // make: liveWindows drops those, so `WindowAvailable` is the
                                // only honest reading).
                                if (IsAnomalyPortal(lm))
                                {
                                    // The countdown is whole seconds, using integer division of
                                    // the server-time difference. A window with no close time, or
                                    // one already past, shows the plain "open" text.
                                    long secs = lm.WindowClosesAtUnixMs > 0 ? (lm.WindowClosesAtUnixMs - eventNow) / 1000 : 0;
                                    name += "  ·  " + (Unavailable(lm) ? I18n.T("ui.map.portalUnavailable") : lm.WindowActive ? (secs > 0 ? I18n.T("ui.map.portalOpenFor", ("time", Ui.Time(secs))) : I18n.T("ui.map.portalOpen")) : I18n.T("ui.map.portalClosed"));
                                    Want(name, p + new Vector2(0f, 11f), lm.WindowActive ? MapGlyphs.ColorOf(MapGlyph.AnomalyPortal) : mute, 11, Anchor.Below, RankPortal);
                                }
                                else
                                {
                                    if (!string.IsNullOrEmpty(lm.DestinationSectorId)) name += " → " + store.SectorName(lm.DestinationSectorId);
                                    Want(name, p + new Vector2(0f, 11f), MapGlyphs.ColorOf(MapGlyph.Portal), 11, Anchor.Below, RankPortal);
                                }
                                break;
                            case LandmarkKind.Deposit:
                                Want(name, p + new Vector2(0f, 8f), faint, 11, Anchor.Below, RankDeposit);
                                break;
                            case LandmarkKind.DangerZone:
                                Want(name, p, MapGlyphs.WithAlpha(MapGlyphs.ColorOf(MapGlyph.DangerZone), 0.9f), 11, Anchor.Centre, RankZone);
                                break;
                            case LandmarkKind.PointOfInterest:
                                Want(name, p + new Vector2(0f, 9f), mute, 11, Anchor.Below, RankPoi);
                                break;
                        }
                    }

                    if (session.WorldEvent is { Active: true } activeEvent && activeEvent.Landmark != null)
                    {
                        var p = ToScreen(activeEvent.Landmark.X, activeEvent.Landmark.Y, scale);
                        Want(I18n.Def("events", activeEvent.NameKey), p + new Vector2(0f, -12f), MapGlyphs.ColorOf(MapGlyph.WorldEvent), 11, Anchor.Above, RankEvent, true);
                    }

                    // Elite and boss NPCs are named, with their level, so the
                    // player sees what is out there before engaging.
                    foreach (var entity in session.Frame)
                    {
                        if (entity.Kind != EntityKind.Npc || entity.NpcRank == 0 || entity.Hull <= 0) continue;
                        var npcInfo = session.NpcTypeByIndex(entity.NpcType);
                        if (npcInfo == null) continue;
                        Want(I18n.Def("npcs", npcInfo.NameKey) + (npcInfo.Level > 0 ? "  ·  " + I18n.T("ui.map.level", ("level", npcInfo.Level)) : ""),
                            ToScreen(entity.X, entity.Y, scale) + new Vector2(0f, -12f),
                            MapGlyphs.ColorOf(entity.NpcRank == 2 ? MapGlyph.Boss : MapGlyph.Elite),
                            11, Anchor.Above, RankEvent, entity.NpcRank == 2);
                    }

                    // Group members' ships are named, so a friend is told apart
                    // rather than by colour alone.
                    groupNames.Clear();
                    var group = session.Group;
                    if (group != null && group.InGroup)
                        foreach (var member in group.Members)
                            if (session.Account == null || member.DisplayName != session.Account.display_name) groupNames.Add(member.DisplayName);

                    if (groupNames.Count > 0)
                        foreach (var entity in session.Frame)
                        {
                            // The player's own ship and wrecks are not labelled, even when their
                            // name matches.
                            if (entity.Kind != EntityKind.Ship || entity.Id == session.SelfId || entity.Hull <= 0) continue;
                            if (!session.Identities.TryGetValue(entity.Id, out var identity) || !groupNames.Contains(identity.Name)) continue;
                            Want(identity.Name, ToScreen(entity.X, entity.Y, scale) + new Vector2(0f, -11f), MapGlyphs.ColorOf(MapGlyph.Group), 11, Anchor.Above, RankWaypoint, true);
                        }

                    // Structure names appear only at zoom 2 and above.
                    if (ShowStructures && zoom >= 2f)
                    {
                        foreach (var structure in store.Structures)
                            // Each structure by its own name, once zoomed in.
                            Want(structure.Name,
                                ToScreen(structure.X, structure.Y, scale) + new Vector2(0f, 8f),
                                faint, 10, Anchor.Below, RankStructure);
                    }

                    // Open-quest objectives as location names — the listing above needs
                    // them on the map to match points to places (FFG MAP-QUEST-LAYERING).
                    var questSpots = QuestTargets?.Invoke();
                    if (questSpots != null)
                        foreach (var spot in questSpots)
                            Want(spot.Name, ToScreen(spot.X, spot.Y, scale) + new Vector2(0f, -17f),
                                MapGlyphs.ColorOf(MapGlyph.Quest), 11, Anchor.Above,
                                spot.Tracked ? RankQuest : RankOther, spot.Tracked);

                    if (navTarget.Picked != null && session.HasSelf)
                    {
                        double dx = navTarget.Picked.X - session.Self.X;
                        double dy = navTarget.Picked.Y - session.Self.Y;
                        Want(MapPage.Km(Math.Sqrt(dx * dx + dy * dy)), ToScreen(navTarget.Picked.X, navTarget.Picked.Y, scale) + new Vector2(14f, 0f), MapGlyphs.ColorOf(MapGlyph.Waypoint), 11, Anchor.Right, RankWaypoint, true);
                    }

                    if (ShowMarkers)
                    {
                        foreach (var marker in store.Markers)
                            Want(marker.Name, ToScreen(marker.X, marker.Y, scale) + new Vector2(0f, -16f), strong, 11, Anchor.Above, marker.Id == SelectedId ? RankQuest : RankMarker, marker.Id == SelectedId);
                        if (store.Shared != null)
                            Want(store.SharedSender + ": " + store.Shared.Name, ToScreen(store.Shared.X, store.Shared.Y, scale) + new Vector2(0f, -16f), MapGlyphs.ColorOf(MapGlyph.Shared), 11, Anchor.Above, RankWaypoint, true);
                    }

                    // Where the ship is being steered, named with its distance so the
                    // "keeps your exact spot when it cannot stop" outcome is legible.
                    if (hasTarget && session.HasSelf)
                    {
                        double dx = targetX - session.Self.X;
                        double dy = targetY - session.Self.Y;
                        // The steered-to distance ranks lowest, so it gives way to every other
                        // label.
                        Want(MapPage.Km(Math.Sqrt(dx * dx + dy * dy)), ToScreen(targetX, targetY, scale) + new Vector2(8f, 0f), faint, 11, Anchor.Right, RankOther);
                    }
                }

                Seat();
            }

            // Labels left over from a busier pass are hidden, not removed.
            for (int i = usedLabels; i < labels.Count; i++)
                labels[i].style.display = DisplayStyle.None;
        }

        /// <summary>Want() writes into this buffer; Seat() then paints what fits.
        /// A buffer because the label priority order is decided at the end, not
        /// by who was asked first.</summary>
        private void Seat()
        {
            // Labels are seated in rank order, lower numbers first, so higher-priority labels
            // claim space first. List.Sort is not stable, so labels of equal rank may seat in any
            // order.
            wishes.Sort((a, b) => a.Rank.CompareTo(b.Rank));
            var rect = contentRect;
            foreach (var wish in wishes)
            {
                // Label bounds estimated from text length and font size, through
                // the anchor the label was positioned by in pixels.
                float width = wish.Text.Length * wish.Size * 0.56f + 6f;
                float height = wish.Size + 5f;
                var anchor = wish.At;
                // The box is built from the anchor in the same way Place's translate shifts the
                // label. Above, Below and Centre are centred horizontally. Right and TopLeft start
                // at the anchor.
                float left = wish.Anchor == Anchor.Right || wish.Anchor == Anchor.TopLeft ? anchor.x : anchor.x - width / 2f;
                float top = wish.Anchor == Anchor.Above ? anchor.y - height : wish.Anchor == Anchor.Below || wish.Anchor == Anchor.TopLeft ? anchor.y : anchor.y - height / 2f;

                // Off the view entirely means the label would be parked on the
                // window frame rather than on its subject. Culled before nudging,
                // or a label two pixels outside would be dragged onto the edge.
                if (left + width < 0 || top + height < 0 || left > rect.width || top > rect.height) continue;

                // Kept fully on the view.
                float nudgeX = Mathf.Clamp(left, 4f, Mathf.Max(4f, rect.width - width - 4f)) - left;
                float nudgeY = Mathf.Clamp(top, 4f, Mathf.Max(4f, rect.height - height - 4f)) - top;
                var box = new Rect(left + nudgeX, top + nudgeY, width, height);

                bool clash = false;
                foreach (var placed in seated)
                    if (placed.Overlaps(box)) { clash = true; break; }
                // A clashing label is dropped, not moved. Only lower-priority labels can lose
                // their place, since the seated list holds those placed earlier.
                if (clash) continue;

                seated.Add(box);
                // The nudge is applied to the anchor and not to the box, because Place positions
                // by anchor and translate.
                Place(wish.Text, anchor + new Vector2(nudgeX, nudgeY), wish.Color, wish.Size, wish.Anchor, wish.Medium);
            }
        }

        /// <summary>One pass sums both sides per station (FFG perf: this was a
        /// linear scan per landmark), and a station with no market yet gets no
        /// line — "market not open" is said by the list panel on click, not by
        /// a value the map invented (2265).</summary>
        private void StationPrices()
        {
            priceSums.Clear();
            var market = session.Market;
            if (market == null || session.Catalogue == null) return;
            // A market tagged with another sector's id is ignored. A market with no sector id is
            // accepted for the current sector.
            if (!string.IsNullOrEmpty(market.SectorId)
                && session.Welcome != null && market.SectorId != session.Welcome.SectorId) return;
            foreach (var entry in market.Entries)
            {
                var info = session.Resource(entry.ResourceId);
                if (info == null || info.SellPricePerUnit <= 0) continue;
                // A missing key leaves acc at its default of (0, 0), so the first entry starts the
                // sum.
                priceSums.TryGetValue(entry.StationId, out var acc);
                // Each entry adds its price as a percentage of the catalogue sell price. For
                // example, a price of 120 against a sell price of 100 adds 120. Entries with no
                // catalogue price, or a price of 0 or less, are skipped to avoid dividing by zero.
                priceSums[entry.StationId] = (acc.Sums + entry.PricePerUnit * 100.0 / info.SellPricePerUnit, acc.Count + 1);
            }
        }

        private void Place(string text, Vector2 at, Color color, int size, Anchor anchor, bool medium = false)
        {
            var rect = contentRect;
            // Place skips text more than 60 px beyond either side or 30 px beyond the top or
            // bottom. This applies to the grid letters as well, which bypass Seat.
            if (string.IsNullOrEmpty(text) || at.x < -60f || at.y < -30f || at.x > rect.width + 60f || at.y > rect.height + 30f) return;

            Label label;
            // Labels are pooled: one left from an earlier pass is reused before
            // a new one is made.
            if (usedLabels < labels.Count) label = labels[usedLabels];
            else
            {
                label = new Label { pickingMode = PickingMode.Ignore };
                // Rich text is off, so names from other players and markers are shown exactly as
                // written.
                label.enableRichText = false;

                label.style.position = Position.Absolute;
                label.style.whiteSpace = WhiteSpace.NoWrap;
                label.AddToClassList("shadow");
                labelLayer.Add(label);
                labels.Add(label);
            }

            usedLabels++;
            // Text is assigned only when it changed, so an unchanged label does not re-lay its
            // text.
            if (label.text != text) label.text = text;
            label.style.display = DisplayStyle.Flex;
            label.style.left = at.x;
            label.style.top = at.y;
            label.style.color = color;
            label.style.fontSize = size;
            label.EnableInClassList("t-medium", medium);

            label.style.translate = anchor switch
            {
                Anchor.Above => new Translate(Length.Percent(-50), Length.Percent(-100)),
                Anchor.Below => new Translate(Length.Percent(-50), 0),
                Anchor.Centre => new Translate(Length.Percent(-50), Length.Percent(-50)),
                Anchor.Right => new Translate(0, Length.Percent(-50)),
                _ => new Translate(0, 0),
            };
        }

    }
}
