/*
 * Drives the HUD's target card, radar sector label, docked-station bar, on-screen touch buttons,
 * waypoint pointers and full-screen bleed layers. Build methods create the elements once. Update
 * methods run each frame from session state, and most rewrite text only when a cached key or value
 * changes. Touch input arrives from outside as TouchDown and TouchUp with a finger id and a panel
 * point. TargetAt maps that point to a registered TouchTarget, each target holds at most one
 * finger, and UpdateTouchControls fires holds once TouchHoldSeconds have passed. The touchTargets
 * map, touchShown, hardwareInput and droneFlyoutUntil are shared between these paths.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;
using Button = UnityEngine.UIElements.Button;

namespace Selbevan.Client
{
    public partial class Hud
    {
        void UpdateTarget()
        {
            // The card is dropped when nothing is targeted, when the targeted entity is not in the
            // session, or when there is no own ship to measure distance from.
            if (session.TargetId == 0 || !session.TryGetEntity(session.TargetId, out EntityState target) || !session.HasSelf)
            {
                // On the phone HUD, while killCue is showing, the card goes through HudMotion.Hide
                // rather than Present(false).
                if (phoneHud && HudMotion.Shown(killCue)) HudMotion.Hide(targetCard);
                else HudMotion.Present(targetCard, false);
                // Both range flags are cleared so no firing state from the lost target carries
                // over to the next one.
                rangeOutFiring = rangeFireWas = false;
                return;
            }
            HudMotion.Present(targetCard, true);
            var name = "";
            // npcName keeps the bare NPC name without the level suffix, for lastTargetName below.
            var npcName = "";
            if (target.Kind == EntityKind.Npc)
            {
                var npc = session.NpcTypeByIndex(target.NpcType);
                if (npc != null)
                {
                    npcName = I18n.Def("npcs", npc.NameKey);
                    // A level above zero is appended after two spaces: level 12 gives "Name   12",
                    // and level 0 gives just "Name".
                    name = npcName + (npc.Level > 0 ? "  " + npc.Level : string.Empty);
                }
            }
            else
            {
                // A drone shows its owner's identity; any other non-NPC entity looks up its own
                // id.
                var owner = target.Kind == EntityKind.Drone ? target.OwnerEntity : target.Id;
                if (session.Identities.TryGetValue(owner, out var identity))
                    name = identity.Name + (identity.Level > 0 ? "  " + identity.Level : string.Empty);
            }
            // Structures replace any name found above; a null display name becomes empty so the
            // generic label below applies.
            if (target.Kind == EntityKind.Structure)
                name = StructureStore.Get(session).DisplayName(target.Id) ?? "";
            targetName.text = name.Length > 0 ? name : I18n.T("hudModule.target");
            lastTargetId = session.TargetId;
            lastTargetName = npcName;
            lastTargetAt = Time.unscaledTime;
            // The actions row appears only for ships that session.IsHostile rejects, and it also
            // widens the floating card from 200 to 250 px below.
            var hostile = target.Kind == EntityKind.Ship && !session.IsHostile(target);
            Ui.Show(targetActions, hostile);
            targetCard.EnableInClassList("h-target--actions", hostile);

            // Hull and shield are summed as long so two large values cannot overflow.
            var vitals = (long)target.Hull + target.Shield;
            // A drop in the sum on the same target starts a 0.12 s flash: 500 falling to 480 at
            // t=10 sets targetHitUntil to 10.12. Switching targets only resets the baseline and
            // does not flash.
            if (session.TargetId == targetSeen && vitals < targetSeenVitals) targetHitUntil = Time.unscaledTime + 0.12f;
            targetSeen = session.TargetId;
            targetSeenVitals = vitals;
            // The flash class is applied only while HudMotion is on.
            targetCard.EnableInClassList("h-target--hit", HudMotion.On && Time.unscaledTime < targetHitUntil);

            // A MaxHull of zero gives an empty bar instead of dividing by zero; 300 of 400 gives
            // 0.75, a 75% width.
            var fill = target.MaxHull > 0 ? Mathf.Clamp01((float)target.Hull / target.MaxHull) : 0f;
            targetHullFill.style.width = Length.Percent(fill * 100f);
            targetHullFill.style.backgroundColor = Theme.HullColor(fill);
            Ui.Show(targetShieldBar, target.MaxShield > 0);
            // With no shield capacity the bar is hidden and its width is forced to zero.
            targetShieldFill.style.width = Length.Percent(target.MaxShield > 0 ? 100f * target.Shield / target.MaxShield : 0f);

            var ddx = target.X - session.Self.X;
            var ddy = target.Y - session.Self.Y;
            var distance = Math.Sqrt(ddx * ddx + ddy * ddy);
            // Straight-line world distance, truncated to whole meters for display.
            var distanceMeters = (int)distance;
            UpdateRange(target, distance);
            // The text is rebuilt only when the whole-meter value changes, so a steady distance
            // makes no new string each frame.
            if (distanceMeters != targetDistanceShown)
            {
                targetDistanceShown = distanceMeters;
                targetDistance.text = distanceMeters + " m";
            }

            // The phone card keeps its layout position; only larger HUDs float it beside the
            // target.
            if (phoneHud) return;
            // Tiny targets are treated as at least 30 world units across, so the card never hugs
            // the target's centre.
            var size = Mathf.Max(app.World.SizeOf(target.Id), 30f);
            var hudPoint = WorldToHud(new Vector2((float)target.X, (float)target.Y));
            // Cards start just off the target's edge and always stay on-screen: flip to the
            // other side near the right edge, clamp vertically.
            var offset = Mathf.Abs(WorldToHud(new Vector2((float)target.X + size * 0.9f, (float)target.Y)).x - hudPoint.x) + 14f;
            var cardWidth = hostile ? 250f : 200f;
            var hudWidth = Root.resolvedStyle.width;
            var placeRight = hudPoint.x + offset;
            // With a HUD width of 1280, a point at x 1100, an offset of 54 and a card width of
            // 200: 1154 + 200 exceeds 1264, so the card moves to 1100 − 54 − 200 = 846.
            if (placeRight + cardWidth > hudWidth - 16f) placeRight = hudPoint.x - offset - cardWidth;
            // The card sits 28 px above the target point, clamped between 16 and height − 90, and
            // is rounded to whole pixels.
            lastTargetCardAt = new Vector2(Mathf.Round(placeRight), Mathf.Round(Mathf.Clamp(hudPoint.y - 28f, 16f, Root.resolvedStyle.height - 90f)));
            targetCard.style.translate = new Translate(lastTargetCardAt.x, lastTargetCardAt.y);
        }

        void BuildRadar()
        {
            var box = Ui.In(K.Box("h-radar", "glass"), Root);
            // The radar is 104 px on phone, 152 on tablet and 168 otherwise; the sector label
            // hangs off Root, not the radar box.
            radar = Ui.In(new Radar(session, phoneHud ? 104 : SelbevanApp.Device == DeviceClass.Tablet ? 152 : 168), box);
            radar.OpenMap = () => app.Shell.Open("map");
            sectorLabel = Ui.In(K.Text("", "h-sector", "shadow"), Root);
        }

        void UpdateRadar()
        {
            // The radar ticks every frame, even before a welcome snapshot exists.
            radar.Tick();
            var snapshot = session.Welcome;
            // Until the welcome snapshot arrives, the label is left as it is.
            if (snapshot == null) return;
            var lost = session.Phase == SessionPhase.Reconnecting;
            var coords = session.HasSelf ? MapPage.Cell(session.Self.X, session.Self.Y) : "";
            var sector = app.Maps.Sector(snapshot.SectorId);
            // The change key is −1 while reconnecting. Otherwise it mixes the hash of the
            // coordinate cell string with the sector id hash, times 3, plus 1 for a PvP sector, so
            // the label text is rebuilt only when one of these changes.
            var state = lost ? -1L : ((long)coords.GetHashCode() * 31 + snapshot.SectorId.GetHashCode()) * 3 + (sector is { pvp_enabled: true } ? 1 : 0);
            if (state == sectorLabelKey) return;
            sectorLabelKey = state;
            // The safe-sector tag takes precedence over the PvP tag.
            var tag = snapshot.SafeSector ? I18n.T("ui.sector.safeShort") : sector is { pvp_enabled: true } ? I18n.T("ui.sector.pvpShort") : "";
            sectorLabel.text = lost
                ? I18n.T("hud.connectionLost")
                : SectorName(snapshot) + (coords.Length > 0 ? "  ·  " + coords : "") + (tag.Length > 0 ? "  ·  " + tag : "");
            sectorLabel.style.color = snapshot.SafeSector && session.Phase != SessionPhase.Reconnecting ? Theme.Success : Theme.TextSecondary;
        }
        /// <summary>
        /// Empty unless the last UpdateContext found the ship inside a portal's radius.
        /// </summary>
        public string CurrentPortalId => portalId;

        /// <summary>
        /// The repair button is always created but is attached only off the phone; the phone bar
        /// gets a dock button that opens the station page instead.
        /// </summary>
        void BuildContext()
        {
            contextBox = Ui.In(Ui.Layer("h-context"), Root);

            stationBar = HudMotion.Reveals(Ui.In(K.Box("h-station", "glass"), contextBox));
            var location = Ui.In(Ui.Layer("h-station__where"), stationBar);
            Ui.In(K.Text(I18n.T("ui.docked"), "c-muted", "t-12"), location);
            stationName = Ui.In(K.Text("", "t-medium", "t-14"), location);
            // The sell label and visibility are filled in each frame by UpdateContext.
            sellButton = Ui.In(K.Button("", () => session.Shop(new ShopAction { Kind = ShopActionKind.Sell }), icon: K.CurrencyIconName(Currency.Money)), stationBar);
            repairButton = K.Button("", () => session.Shop(new ShopAction { Kind = ShopActionKind.RepairOverhaul }), K.Tone.Secondary, icon: "rotate-cw");
            repairButton.style.marginLeft = 8f;
            if (!phoneHud) Ui.In(repairButton, stationBar);

            if (phoneHud)
            {
                var dock = Ui.In(K.Button(I18n.T("ui.nav.dock.station"), () => app.Shell.Open("station"), K.Tone.Secondary, icon: "anchor"), stationBar);
                dock.style.marginLeft = 8f;
            }
        }

        void UpdateContext(PlayerState player)
        {
            // portalId is cleared every call, and the first portal landmark containing the ship
            // wins. portalDestination is only overwritten when one is found.
            portalId = "";
            // The check uses distance ≤ Radius, so the edge counts as inside: a ship 3,4 units
            // from the centre of a radius-5 portal is inside.
            if (session.HasSelf)
                foreach (var landmark in session.Landmarks)
                    if (landmark.Kind == LandmarkKind.Portal && Math.Sqrt(Math.Pow(session.Self.X - landmark.X, 2) + Math.Pow(session.Self.Y - landmark.Y, 2)) <= landmark.Radius)
                    {
                        portalId = landmark.Id;
                        portalDestination = I18n.Def("sectors", landmark.NameKey);
                        break;
                    }

            // A null player counts as not docked.
            var docked = player != null && player.AtStation;
            HudMotion.Present(stationBar, docked);
            Root.EnableInClassList("at-station", docked);
            // Returning early skips the station text, cargo and price work while in space.
            if (!docked) return;

            var stationLabel = "";
            // The loop does not break, so the last landmark with a matching id wins; with no match
            // the name is empty.
            foreach (var landmark in session.Landmarks)
                if (landmark.Id == player.NearestStationId) stationLabel = I18n.Def("sectors", landmark.NameKey);
            stationName.text = stationLabel;
            var cargo = GameSession.CargoUnits(player);
            Ui.Show(sellButton, cargo > 0);
            // The sell button shows only with cargo aboard, and the phone uses a shorter text key.
            if (cargo > 0) K.SetButtonText(sellButton, I18n.T(phoneHud ? "ui.m.sellFor" : "actions.sellFor", ("proceeds", I18n.Number(session.SellEstimate()))));
            var overhaul = session.OverhaulPrice();
            // Repair is hidden whenever the overhaul price is zero.
            Ui.Show(repairButton, overhaul > 0);
            if (overhaul > 0)
                K.SetButtonText(repairButton, I18n.T("stationServices.overhaulFor", ("price", I18n.Number(overhaul))));
        }

        /// <summary>
        /// Runs onHold once a press on the element lasts long enough; releasing, cancelling or
        /// leaving the element stops the wait.
        /// </summary>
        public static HoldFlag Hold(VisualElement element, Action onHold, Func<bool> enabled = null, int milliseconds = 500)
        {
            // The returned flag reports whether the latest press reached onHold, and each new
            // press clears it.
            var flag = new HoldFlag();
            IVisualElementScheduledItem timer = null;
            // Registered for the trickle-down phase, so the press is seen before any child
            // element's own handlers.
            element.RegisterCallback((PointerDownEvent _) =>
            {
                flag.Fired = false;
                // Pausing any earlier timer makes a new press restart the wait rather than stack a
                // second one.
                timer?.Pause();
                // When enabled returns false, the press is ignored, no timer starts and Fired
                // stays false.
                if (enabled != null && !enabled()) return;
                timer = element.schedule.Execute(() => { flag.Fired = true; onHold(); }).StartingIn(milliseconds);
            }, TrickleDown.TrickleDown);
            element.RegisterCallback((PointerUpEvent _) => timer?.Pause(), TrickleDown.TrickleDown);
            element.RegisterCallback((PointerCancelEvent _) => timer?.Pause(), TrickleDown.TrickleDown);
            element.RegisterCallback((PointerLeaveEvent _) => timer?.Pause());
            return flag;
        }
        /// <summary>
        /// True once the controls are built and no keyboard or mouse input has been seen since the
        /// last touch.
        /// </summary>
        public bool TouchControlsActive => touchRoot != null && !hardwareInput;
        /// <summary>
        /// Before the stick exists, this reports 56, the phone radius.
        /// </summary>
        public float StickRadius => stick != null ? stick.Radius : 56f;

        /// <summary>
        /// Every button is anchored by right and bottom offsets around the fire button's centre.
        /// The others sit on a ring at −8°, 28°, 64° and 100°.
        /// </summary>
        void BuildTouchControls()
        {
            hardwareInput = false;
            touchShown = true;
            droneFlyoutUntil = 0f;
            Root.AddToClassList("touch-on");

            stick = Ui.In(new VirtualStick { Radius = phoneHud ? 56f : 68f, Knob = phoneHud ? 24f : 30f, IdleInset = phoneHud ? new Vector2(96f, 96f) : new Vector2(124f, 264f) }, Root);
            touchRoot = Ui.In(Ui.Layer("layer", "t-cluster"), Root);
            var fire = phoneHud ? 76f : 88f;
            var side = phoneHud ? 52f : 60f;
            var ring = phoneHud ? 100f : 112f;
            // right and bottom locate the fire button's centre from the HUD's bottom-right corner:
            // on phone, 16 + 76/2 = 54 for each.
            var right = (phoneHud ? 16f : 24f) + fire / 2f;
            var bottom = (phoneHud ? 16f : WaypointArrivedPx) + fire / 2f;

            // Push a round button's centre out along fan angle `degrees` (0° right, 90° up),
            // `ring` apart from the fire button's centre.
            VisualElement Positioned(VisualElement button, float size, float degrees, bool fire)
            {
                // For example, a phone side button (52 px) at 28° gets right = 54 + 100·cos 28° −
                // 26 ≈ 116.3 and bottom = 54 + 100·sin 28° − 26 ≈ 75.0.
                var radians = degrees * Mathf.Deg2Rad;
                button.style.right = right + (fire ? 0f : ring) * Mathf.Cos(radians) - size / 2f;
                button.style.bottom = bottom + (fire ? 0f : ring) * Mathf.Sin(radians) - size / 2f;
                // Only the fire button is sized and rounded to a circle here; ring buttons get
                // just their position.
                if (fire)
                {
                    button.style.width = size;
                    button.style.height = size;
                    button.style.borderTopLeftRadius = button.style.borderTopRightRadius = button.style.borderBottomLeftRadius = button.style.borderBottomRightRadius = size / 2f;
                }
                return button;
            }

            var fireButton = Positioned(Ui.In(K.Box("t-btn", "t-fire", "glass"), touchRoot), fire, 0f, true);
            fireGlyph = Ui.In(K.Icon("crosshair", 30f, Theme.TextPrimary), fireButton);
            // Starting fire with nothing targeted first cycles to a target, then firing toggles.
            touchFire = Target(fireButton, () => { if (!session.Firing && session.TargetId == 0) session.CycleTarget(); session.SetFiring(!session.Firing); });

            // Drones opens the flyout of drone orders.
            var dronesButton = Positioned(Ui.In(K.Box("t-btn", "glass"), touchRoot), side, -8f, false);
            if (phoneHud && droneState != null) Ui.In(droneState, dronesButton);
            else Ui.In(K.Icon("rocket", 20f, Theme.TextPrimary), dronesButton);
            // A tap opens the flyout for DroneFlyoutSeconds, and a tap while it is open closes it
            // by zeroing the deadline.
            touchDrones = Target(dronesButton, null, () => droneFlyoutUntil = Time.unscaledTime < droneFlyoutUntil ? 0f : Time.unscaledTime + DroneFlyoutSeconds);

            var rocketsButton = Positioned(Ui.In(K.Box("t-btn", "glass"), touchRoot), side, 28f, false);
            rocketGlyph = Ui.In(K.Icon("flame", 22f, Theme.TextPrimary), rocketsButton);
            // Same pattern as the fire button, applied to the secondary fire state.
            touchRockets = Target(rocketsButton, () => { if (!session.Firing2 && session.TargetId == 0) session.CycleTarget(); session.SetFiring2(!session.Firing2); });

            // The ability: a held one boosts while pressed, any other fires on a tap.
            var orb = Positioned(Ui.In(K.Box("t-btn", "t-orb", "glass"), touchRoot), side, 64f, false);
            touchOrb = new OrbView { Orb = orb, Glyph = Ui.In(K.Icon("zap", 22f, Theme.VitalEnergy), orb) };
            var orbRing = side;
            touchOrb.Ring = Ui.In(Ui.Cls(new RingMeter(orbRing) { Color = Theme.VitalEnergy, Thickness = 2.5f, Track = new Color(1f, 1f, 1f, 0.10f) }, "t-orb__ring"), orb);
            touchOrb.Effect = Ui.In(Ui.Cls(new RingMeter(orbRing - 12f) { Color = Theme.TextPrimary, Thickness = 2f, Track = new Color(1f, 1f, 1f, 0f) }, "t-orb__effect"), orb);
            Ui.Show(touchOrb.Effect, false);
            touchOrb.Time = Ui.In(K.Text("", "t-orb__time"), orb);
            // Pressing starts boost only when the session has a hold ability; release always
            // clears boost; a tap also runs AbilityClicked.
            Target(orb, down: () => { if (session.HoldAbility != null) session.SetBoost(true); }, tap: AbilityClicked, released: () => session.SetBoost(false));

            var targetButton = Positioned(Ui.In(K.Box("t-btn", "glass"), touchRoot), side, 100f, false);
            Ui.In(K.Icon("target", 20f, Theme.TextPrimary), targetButton);
            Target(targetButton, () => session.CycleTarget());

            // The drone orders open to the left of the Drones button, pinned to its position.
            touchFlyout = HudMotion.Reveals(Ui.In(Ui.Layer("t-flyout"), touchRoot), "m-rev--right");
            var pivotRadians = -8f * Mathf.Deg2Rad;
            // The flyout's right edge sits 8 px left of the Drones button's left edge, and its
            // bottom lines up with that button's bottom edge.
            touchFlyout.style.right = right + ring * Mathf.Cos(pivotRadians) + side / 2f + 8f;
            touchFlyout.style.bottom = bottom + ring * Mathf.Sin(pivotRadians) - side / 2f;
            // Each order closes the flyout once it has run.
            orderFollow = Order("droneOrder.follow", DroneFollow);
            orderAttack = Order("droneOrder.attack", DroneAttack);
            orderReturn = Order("droneOrder.return", DroneReturn);
        }

        TouchTarget Target(VisualElement element, Action down = null, Action tap = null, Action hold = null, Action released = null)
        {
            var target = new TouchTarget { El = element, Down = down, Tap = tap, Hold = hold, Released = released };
            // Registering an element again replaces its earlier target, since the map is keyed by
            // element.
            touchTargets[element] = target;
            return target;
        }

        TouchTarget Order(string textKey, Action order)
        {
            var button = Ui.In(K.Box("t-order", "glass"), touchFlyout);
            Ui.In(K.Text(I18n.T(textKey), "t-order__label"), button);
            return Target(button, tap: () => { order(); droneFlyoutUntil = 0f; });
        }

        /// <summary>The button under a point of the HUD's own panel space, or null for none.</summary>
        TouchTarget TargetAt(Vector2 panel)
        {
            // Nothing can be hit while the buttons are hidden or the HUD is not in a panel.
            if (!touchShown || Root.panel == null) return null;
            // Pick returns the deepest element, so walking up the parents lets a press on an icon
            // or label count for its button.
            for (var picked = Root.panel.Pick(panel); picked != null; picked = picked.parent)
                if (touchTargets.TryGetValue(picked, out var target)) return target;
            return null;
        }

        /// <summary>A finger went down over a button we own. Returns false so an aim tap past the buttons falls through.</summary>
        public bool TouchDown(int finger, Vector2 panel)
        {
            var target = TargetAt(panel);
            // A button already held by another finger refuses the press, and false lets the touch
            // fall through.
            if (target == null || target.Finger != NoFinger) return false;
            target.Finger = finger;
            // DownAt feeds the hold timing in UpdateTouchControls.
            target.DownAt = Time.unscaledTime;
            target.HoldFired = false;
            target.El.AddToClassList("t-press");
            target.Down?.Invoke();
            return true;
        }

        public void TouchUp(int finger, Vector2 panel, bool cancelled)
        {
            // Only the one target held by this finger is released; an unknown finger does nothing.
            foreach (var target in touchTargets.Values)
            {
                if (target.Finger != finger) continue;
                // A tap needs no cancel, no hold already fired, a tap handler, and the finger
                // still over the same button at release, so sliding off drops the tap.
                var tap = !cancelled && !target.HoldFired && target.Tap != null && TargetAt(panel) == target;
                // The release runs before the tap, so Released handlers such as boost-off come
                // first.
                ReleaseTarget(target);
                if (tap) target.Tap();
                return;
            }
        }

        public void TouchCancelAll()
        {
            // Every held button is released without running any taps.
            foreach (var target in touchTargets.Values)
                if (target.Finger != NoFinger) ReleaseTarget(target);
        }

        void ReleaseTarget(TouchTarget target)
        {
            target.Finger = NoFinger;
            target.El.RemoveFromClassList("t-press");
            target.Released?.Invoke();
        }

        /// <summary>A real touch came in: the on-screen buttons come back.</summary>
        public void TouchWake() => hardwareInput = false;

        /// <summary>Keyboard or mouse input: step the on-screen buttons aside.</summary>
        public void HardwareInputUsed()
        {
            // The phone never steps its buttons aside, and nothing changes before the controls are
            // built.
            if (touchRoot == null || phoneHud) return;
            hardwareInput = true;
        }

        /// <summary>A point of the HUD's panel space could start a move stick (the left part of the play area).</summary>
        public bool InStickZone(Vector2 panel)
        {
            if (stick == null || !TouchControlsActive) return false;
            var bounds = Root.worldBound;
            // Before layout the bounds can be NaN or zero, and then no point starts the stick.
            if (float.IsNaN(bounds.width) || bounds.width <= 0f) return false;
            // The zone is the left 40% of the HUD on phone; elsewhere the fraction comes from
            // DroneOrderInterval.
            return panel.x < bounds.xMin + bounds.width * (phoneHud ? 0.4f : DroneOrderInterval);
        }

        /// <summary>
        /// The panel-space origin is converted into Root's local space before the stick gets it.
        /// </summary>
        public void StickSet(Vector2 panelOrigin, Vector2 offset) => stick?.Set(Root.WorldToLocal(panelOrigin), offset);

        public void StickRelease() => stick?.Release();

        void UpdateTouchControls(PlayerState player)
        {
            var active = TouchControlsActive;
            Root.EnableInClassList("touch-on", active);
            // The buttons show only when touch is active, the ship is alive, and no chat, build
            // panel or structure card is open.
            var show = active && session.SelfAlive && !ChatOpen && !buildOpen && !StructCardOpen;
            if (show != touchShown)
            {
                touchShown = show;
                touchRoot.EnableInClassList("t-off", !show);
                if (show) Ui.Show(touchRoot, true);
                else
                {
                    // On hiding, held fingers are released and the drone flyout is closed.
                    TouchCancelAll();
                    droneFlyoutUntil = 0f;
                    // Hide once the fade ends, so the buttons can't eat a tap mid-fade.
                    touchRoot.schedule.Execute(() => { if (!touchShown) Ui.Show(touchRoot, false); }).StartingIn(220);
                }
            }
            // The stick follows only activity and being alive, so it stays visible while open
            // panels hide the buttons.
            stick.style.opacity = active && session.SelfAlive ? 1f : 0f;
            if (!show) return;

            foreach (var target in touchTargets.Values)
                if (target.Finger != NoFinger && !target.HoldFired && target.Hold != null && Time.unscaledTime - target.DownAt >= TouchHoldSeconds)
                {
                    target.HoldFired = true;
                    target.Hold();
                }
            touchFire.El.EnableInClassList("t-fire--on", session.Firing);
            K.SetIconTint(fireGlyph, session.Firing ? Theme.TextInverse : Theme.TextPrimary);
            touchRockets.El.EnableInClassList("t-btn--on", session.Firing2);
            K.SetIconTint(rocketGlyph, session.Firing2 ? Theme.TextInverse : Theme.TextPrimary);
            // The drones button shows when drones are fitted, or when the drone bar is active with
            // bay entries; a null player hides it.
            var operational = player != null && (droneFittedNow > 0 || (DroneBarActive && droneSource.Bay.Entries.Count > 0));
            Ui.Show(touchDrones.El, operational);
            // Hiding the drones button also closes the flyout, whatever its deadline.
            var open = operational && Time.unscaledTime < droneFlyoutUntil;
            HudMotion.Present(touchFlyout, open);
            touchDrones.El.EnableInClassList("t-btn--open", open);
            // The order highlights are refreshed only while the flyout is open.
            if (!open) return;
            orderFollow.El.EnableInClassList("t-order--on", droneModeNow == DroneMode.Follow);
            orderAttack.El.EnableInClassList("t-order--on", droneModeNow == DroneMode.Attack);
            orderReturn.El.EnableInClassList("t-order--on", droneModeNow == DroneMode.Return);
            // Attack is marked idle when there is no target and it is not already the current
            // mode.
            orderAttack.El.EnableInClassList("t-order--idle", session.TargetId == 0 && droneModeNow != DroneMode.Attack);
            touchFlyout.EnableInClassList("t-flyout--waiting", droneWaitingNow);
        }

        void BuildWaypoint()
        {
            questPointer.Tint = MapGlyphs.ColorOf(MapGlyph.Quest);
            pickedPointer.Tint = MapGlyphs.ColorOf(MapGlyph.Waypoint);
            waypointLayer = Ui.In(new WaypointLayer(new[] { questPointer, pickedPointer }), Root);
            questPointer.Label = Ui.In(K.Text("", "h-wp__label", "shadow"), waypointLayer);
            pickedPointer.Label = Ui.In(K.Text("", "h-wp__label", "shadow"), waypointLayer);
            foreach (var item in new[] { questPointer, pickedPointer })
            {
                // Labels ignore picking so they never block taps on the play area.
                item.Label.pickingMode = PickingMode.Ignore;
                item.Label.style.opacity = 0f;
                // Reset what a previous build left behind.
                item.Placed = false; item.Alpha = 0f;
            }
        }

        void UpdateWaypoint(PlayerState player, float dt)
        {
            // Pointers need a live own ship, a player state and the welcome snapshot; otherwise
            // self falls back to zero and both pointers fade.
            var flying = player != null && session.HasSelf && session.SelfAlive && session.Welcome != null;
            var self = flying ? new Vector2((float)session.Self.X, (float)session.Self.Y) : Vector2.zero;
            var nav = app.Nav;

            var quest = nav.Quest;
            questPointer.Active = flying && quest.Found;
            if (questPointer.Active)
            {
                questPointer.World = new Vector2((float)quest.X, (float)quest.Y);
                questPointer.Point = quest.IsPoint;
            }
            var picked = nav.Picked;
            pickedPointer.Active = flying && picked != null;
            if (pickedPointer.Active)
            {
                var there = new Vector2((float)picked.X, (float)picked.Y);
                // LabelUnits −1 forces a label rewrite when the destination or its name changes,
                // even if the distance happens to match.
                if (there != pickedPointer.World || picked.Name != pickedPointer.Caption) pickedPointer.LabelUnits = -1;
                pickedPointer.World = there;
                pickedPointer.Point = true;
                pickedPointer.Caption = picked.Name;
            }

            PlaceWaypoint(questPointer, flying, self, dt);
            PlaceWaypoint(pickedPointer, flying, self, dt);

            // The layer animates via its repaint tick while waypoints are in view; the drawing stops
            // once both have faded, so an idle frame posts nothing.
            waypointLayer.Breath = HudMotion.On ? Mathf.Repeat(Time.unscaledTime / 2.4f, 1f) : -1f;
            var wants = questPointer.Alpha > 0f || pickedPointer.Alpha > 0f || questPointer.SpotVisible || pickedPointer.SpotVisible;
            // The layer repaints while either pointer shows and for one more frame after both go
            // out, so the faded state gets drawn.
            if (wants || waypointDrawn) waypointLayer.MarkDirtyRepaint();
            waypointDrawn = wants;
        }

        void PlaceWaypoint(WaypointPointer item, bool flying, Vector2 self, float dt)
        {
            var width = Root.resolvedStyle.width;
            var height = Root.resolvedStyle.height;
            var want = false;
            item.SpotVisible = false;
            // No placement happens before layout gives a real size, but the fade below still runs.
            if (item.Active && flying && !float.IsNaN(width) && !float.IsNaN(height) && width > 0f && height > 0f)
            {
                var self2 = WorldToHud(self);
                var target = WorldToHud(item.World);
                var delta = target - self2;
                var distance = delta.magnitude;
                // The box the pointer may sit in; phone pulls in so it clears the top bar
                // and the lower controls.
                var box = phoneHud
                    ? Rect.MinMaxRect(72f, 112f, width - 72f, height - WaypointArrivedPx)
                    : Rect.MinMaxRect(96f, 196f, width - 96f, height - 176f);
                var inside = box.Contains(target);
                item.Spot = target;
                item.SpotVisible = item.Point && inside;
                // A target within WaypointArrivedPx of the ship on screen counts as reached; want
                // stays false and the pointer fades.
                if (distance > WaypointArrivedPx && box.width > 0f && box.height > 0f)
                {
                    want = true;
                    var direction = delta / distance;
                    Vector2 pointer;
                    // When the target is inside the box, the pointer orbits the ship at
                    // WaypointRing px toward it.
                    if (inside) pointer = self2 + direction * WaypointRing;
                    else
                    {
                        var center = new Vector2(Mathf.Clamp(self2.x, box.xMin + 1f, box.xMax - 1f), Mathf.Clamp(self2.y, box.yMin + 1f, box.yMax - 1f));
                        // A ray runs from the ship, clamped 1 px inside the box, to the nearer box
                        // edge. With a box x of 96..1184, a centre x of 640 and direction (1,0),
                        // tx is 544 and ty is MaxValue, so the pointer lands at x 1184. Near-zero
                        // components use MaxValue so that axis never wins.
                        var tx = direction.x > 0.0001f ? (box.xMax - center.x) / direction.x : direction.x < -0.0001f ? (box.xMin - center.x) / direction.x : float.MaxValue;
                        var ty = direction.y > 0.0001f ? (box.yMax - center.y) / direction.y : direction.y < -0.0001f ? (box.yMin - center.y) / direction.y : float.MaxValue;
                        pointer = center + direction * Mathf.Min(tx, ty);
                    }
                    // A quick exponential glide, so the pointer settles instead of snapping.
                    item.Shown = item.Placed ? Vector2.Lerp(item.Shown, pointer, 1f - Mathf.Exp(-14f * dt)) : pointer;
                    item.Placed = true;
                    item.Direction = direction;
                    // The label shows world distance in whole units, and the text changes only
                    // when that number does.
                    var units = (long)(item.World - self).magnitude;
                    if (units != item.LabelUnits)
                    {
                        item.LabelUnits = units;
                        var distanceText = I18n.Number(units) + " m";
                        item.Label.text = item.Caption.Length > 0 ? item.Caption + "  " + distanceText : distanceText;
                    }
                    // Inside the box, the label sits 30 px beyond the pointer; on the edge it sits
                    // 32 px back toward the ship, then is shifted 80 px left and 9 px up.
                    var label = item.Shown + direction * (inside ? 30f : -32f);
                    item.Label.style.translate = new Translate(Mathf.Round(label.x - 80f), Mathf.Round(label.y - 9f));
                }
            }
            // Alpha moves 5 per second, so a full fade takes 0.2 s; reaching zero clears Placed so
            // the next appearance snaps.
            item.Alpha = Mathf.MoveTowards(item.Alpha, want ? 1f : 0f, dt * 5f);
            if (item.Alpha <= 0f) item.Placed = false;
            item.Label.style.opacity = item.Alpha;
        }

        public void DevHit(Vector2 direction)
        {
            // Any shown hits are replaced by one entry for the given direction, passing
            // ulong.MaxValue and 1f.
            hits.Clear();
            hits.Add(ulong.MaxValue, direction, 1f);
        }

        /// <summary>Extends the full-screen layers past the HUD's edges by the given margins.</summary>
        public void SetBleed(float left, float top, float right, float bottom)
        {
            // The margins are stored even when a layer is missing; null layers are skipped.
            bleedOrigin = new Vector2(left, top);
            bleedRight = right;
            bleedBottom = bottom;
            foreach (var layer in new VisualElement[] { vignette, hits })
            {
                if (layer == null) continue;
                layer.style.position = Position.Absolute;
                // Negative insets push each absolute layer past the HUD's edges by exactly the
                // given margins.
                layer.style.left = -left;
                layer.style.top = -top;
                layer.style.right = -right;
                layer.style.bottom = -bottom;
            }
        }
    }
}
