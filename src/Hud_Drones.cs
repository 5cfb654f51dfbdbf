/*
 * Drives the HUD's drone controls: a chip per bay entry fed from droneSource, a radial command
 * wheel opened by holding a key, and an order box whose follow, attack and return buttons send
 * DroneCommand messages through the session. Wheel input runs DroneWheelKeyDown, then
 * DroneWheelKeyHeld (which opens the wheel after 0.25 s), then DroneWheelKeyUp, which runs the
 * highlighted item or, on a short tap, orders Follow. OpenWheel, PointWheel, SetChoice, RunWheel
 * and DrawWheel share the wheel state: wheelOpen, wheelChoice, aimOverride and wheelItems.
 * UpdateDrones refreshes the box, pips and attack marker from each PlayerState, and
 * OnFlightMessage clears the waiting flag when the server answers. BuildDrones must run before
 * UpdateDrones, because it creates the elements that UpdateDrones writes to.
 */
using Google.Protobuf.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Priviria.V1;
namespace Selbevan.Client
{
    public partial class Hud
    {
        /// <summary>
        /// Updates one bay chip from its entry. The ring shows respawn progress first and action
        /// cooldown second; with neither, it shows zero. Example: RespawnSeconds 10 with 2500 ms
        /// left gives 1 - 2500/10000 = 0.75.
        /// </summary>
        private void FillChip(VisualElement chip, DroneBayEntryView entry,
DroneBayView bay)
        {
            // Child lookups are cached on the chip's userData, so the Q queries run only on the
            // first fill of each chip.
            ChipParts parts = chip.userData as ChipParts;
            if (parts == null) {
                parts = new ChipParts {
                    Count = chip.Q<Label>(null, "h-db__count"),
                    Fill = chip.Q(null, "h-db__hullfill"),
                    Mode = chip.Q(null, "h-db__mode"),
                    Ring = chip.Q<DroneBayPage.RingGauge>(),
                };
                chip.userData = parts;
            }
            // The highlighted chip is the one whose id equals dronePicked.
            chip.EnableInClassList("h-db__chip--on", this.dronePicked == entry.DroneId);
            chip.EnableInClassList("h-db__chip--down", entry.Alive == 0);
            // Comparing against the cached counts rebuilds the label string only when a count has
            // changed.
            if (entry.Alive != parts.Alive || entry.Fitted != parts.Fitted) {
                parts.Alive = entry.Alive;
                parts.Fitted = entry.Fitted;
                parts.Count.text = entry.Alive + "/" + entry.Fitted;
            }
            // A stack with nothing alive shows an empty hull bar whatever LowestHull holds.
            float hull = entry.Alive == 0 ? 0f : entry.LowestHull;
            parts.Fill.style.width = Length.Percent(hull * 100f);
            parts.Fill.style.backgroundColor = Theme.HullColor(hull);
            DroneStatsView stats;
            // When the id has no stats entry, stats stays null, and both branches below check for
            // that.
            bay.Stats.TryGetValue(entry.DroneId, out stats);
            float progress = 0f;
            // Only the first remaining respawn timer is shown, and it needs a known positive
            // respawn time, or the division would be meaningless.
            if (entry.RespawnRemainingMs.Count > 0 && stats != null && stats.RespawnSeconds > 0f) {
                progress = 1f - entry.RespawnRemainingMs[0] / (stats.RespawnSeconds * 1000f);
            } else if (entry.ActionCooldownMs > 0L) {
                float cooldown;
                // Cooldown comes from bay stats when they exist; otherwise it falls back to the
                // drone type's ActionCooldown.
                if (stats != null && stats.ActionCooldownSeconds > 0f) {
                    cooldown = stats.ActionCooldownSeconds;
                } else {
                    DroneTypeView type = this.PreviewType(entry.DroneId);
                    cooldown = type == null ? 0f : type.ActionCooldown;
                }
                if (cooldown > 0f) {
                    // Example: a 4 s cooldown with 1000 ms left gives 1 - 1000/4000 = 0.75.
                    progress = 1f - entry.ActionCooldownMs / (cooldown * 1000f);
                }
            }
            parts.Ring.Set(progress);
            K.SetIconTint(parts.Mode, entry.Mode == DroneOrder.Attack ? Theme.Accent : Theme.TextSecondary);
            Texture2D icon = K.Art(DroneArt.OrderIcon(entry.Mode));
            // When the order icon art is missing, the previous background image stays.
            if (icon != null) {
                parts.Mode.style.backgroundImage = new StyleBackground(icon);
            }
        }

        /// <summary>
        /// Linear search of droneSource.Types that returns the first type with a matching id, or
        /// null. Callers must already have checked that droneSource is not null.
        /// </summary>
        DroneTypeView PreviewType(string id)
        {
            foreach (DroneTypeView t in this.droneSource.Types) {
                if (t.Id == id) {
                    return t;
                }
            }
            return null;
        }

        /// <summary>
        /// Puts the box 14 px right of the cockpit's last child when it fits inside a 16 px right
        /// margin. Otherwise it right-aligns the box to the cockpit's right edge and raises it.
        /// Example: right 600, width 200, root 1280 gives 814 ≤ 1264, so left is 614 and bottom is
        /// 22.
        /// </summary>
        private void PlaceBesideCockpit(VisualElement box)
        {
            if (this.cockpit == null || this.cockpit.childCount == 0) {
                return;
            }
            Rect last = this.cockpit[this.cockpit.childCount - 1].worldBound;
            float width = box.resolvedStyle.width;
            float rootWidth = this.Root.resolvedStyle.width;
            // Resolved sizes are NaN before the first layout pass, so the box keeps its position
            // until layout exists.
            if (float.IsNaN(last.xMax) || float.IsNaN(width) || float.IsNaN(rootWidth) || width <= 0f) {
                return;
            }
            float rootLeft = this.Root.worldBound.xMin;
            float right = last.xMax - rootLeft;
            bool beside = !this.Compact && right + 14f + width <= rootWidth - 16f;
            // Fallback example: right 1200, width 200, root 1280 gives min(1200, 1264) - 200 =
            // 1000, never less than 16.
            box.style.left = beside ? right + 14f : Mathf.Max(16f, Mathf.Min(right, rootWidth - 16f) - width);
            box.style.bottom = beside ? 22f : 128f;
        }

        /// <summary>
        /// Sends the order for dronePicked through droneSource. Attack is refused locally when
        /// there is no target.
        /// </summary>
        public void DroneBarOrder(DroneOrder order)
        {
            if (this.droneSource == null) {
                return;
            }
            if (order == DroneOrder.Attack && this.session.TargetId == 0uL) {
                this.ShowNotice(I18n.T("ui.flight.droneNeedTarget"), false);
                return;
            }
            this.droneSource.Command(order, this.dronePicked);
            // Refusal is read right after Command, so it reflects this call's outcome as
            // droneSource reports it.
            if (this.droneSource.Refusal.Length > 0) {
                this.ShowNotice(DroneArt.RefusalText(this.droneSource.Refusal), true);
            }
        }

        public void DroneBarAction(string droneId)
        {
            if (this.droneSource == null) {
                return;
            }
            this.droneSource.Action(droneId);
            if (this.droneSource.Refusal.Length > 0) {
                this.ShowNotice(DroneArt.RefusalText(this.droneSource.Refusal), true);
            }
        }

        /// <summary>
        /// Index-based entry for bar hotkeys. Indexes outside droneChips are ignored.
        /// </summary>
        public void DroneBarActionAt(int index)
        {
            if (this.droneSource == null || index < 0 || index >=
this.droneChips.Count) {
                return;
            }
            this.DroneBarAction(this.droneChips[index].Entry.DroneId);
        }

        /// <summary>
        /// Records the press time so that Held can time the open and Up can tell a tap from a hold.
        /// </summary>
        public void DroneWheelKeyDown()
        {
            if (this.droneSource == null) {
                return;
            }
            this.wheelKeyDownAt = Time.unscaledTime;
        }

        /// <summary>
        /// A negative wheelKeyDownAt means there was no press, and the wheelOpen check stops the
        /// wheel rebuilding every frame while the key is held.
        /// </summary>
        public void DroneWheelKeyHeld()
        {
            if (this.droneSource == null || this.wheelKeyDownAt < 0f ||
this.wheelOpen) {
                return;
            }
            if (Time.unscaledTime - this.wheelKeyDownAt >= 0.25f) {
                this.OpenWheel();
            }
        }

        /// <summary>
        /// Releasing with the wheel open runs the selection; RunWheel closes the wheel, which
        /// resets wheelKeyDownAt. A release before the wheel opened counts as a tap and orders
        /// Follow.
        /// </summary>
        public void DroneWheelKeyUp()
        {
            if (this.droneSource == null) {
                return;
            }
            if (this.wheelOpen) {
                this.RunWheel();
                return;
            }
            if (this.wheelKeyDownAt >= 0f) {
                this.DroneBarOrder(DroneOrder.Follow);
            }
            this.wheelKeyDownAt = -1f;
        }

        /// <summary>
        /// Stick deflection under 0.5 (squared 0.25) is ignored, so the last aim holds when the
        /// stick recenters.
        /// </summary>
        public void DroneWheelAim(Vector2 direction)
        {
            if (!this.wheelOpen || direction.sqrMagnitude < 0.25f) {
                return;
            }
            this.aimOverride = direction.normalized;
        }

        /// <summary>
        /// Rebuilds the wheel on each open: four fixed orders, then one item for each bay entry
        /// whose type has an ActionKind. Items start at the top and run clockwise.
        /// </summary>
        public void OpenWheel()
        {
            if (this.droneSource == null) {
                return;
            }
            this.wheelOpen = true;
            // Clearing the choice and the aim override lets a new open start with nothing
            // highlighted and follow the mouse again.
            this.wheelChoice = -1;
            this.aimOverride = null;
            this.wheel.Clear();
            this.wheelItems.Clear();
            this.Item(I18n.T(DroneArt.OrderKey(DroneOrder.Follow)), "Y", DroneArt.OrderIcon(DroneOrder.Follow), () => this.DroneBarOrder(DroneOrder.Follow));
            this.Item(I18n.T(DroneArt.OrderKey(DroneOrder.Guard)), "H", DroneArt.OrderIcon(DroneOrder.Guard), () => this.DroneBarOrder(DroneOrder.Guard));
            this.Item(I18n.T(DroneArt.OrderKey(DroneOrder.Attack)), "X", DroneArt.OrderIcon(DroneOrder.Attack), () => this.DroneBarOrder(DroneOrder.Attack));
            this.Item(I18n.T(DroneArt.OrderKey(DroneOrder.Return)), "Z", DroneArt.OrderIcon(DroneOrder.Return), () => this.DroneBarOrder(DroneOrder.Return));
            foreach (DroneBayEntryView entry in this.droneSource.Bay.Entries) {
                DroneTypeView type = this.PreviewType(entry.DroneId);
                if (type == null || type.ActionKind.Length == 0) {
                    continue;
                }
                // Copying the id into a local gives each lambda its own value.
                string id = entry.DroneId;
                // The subtitle shows the cooldown rounded up, for example 1200 ms as "2 s", and
                // otherwise the drone's name.
                string sub = entry.ActionCooldownMs > 0L
                    ? Mathf.CeilToInt(entry.ActionCooldownMs / 1000f) + " s"
                    : I18n.Def("drones", type.NameKey);
                this.Item(I18n.T("droneAction." + type.ActionKind), sub, DroneArt.RoleIcon(type.Role), () => this.DroneBarAction(id));
            }
            Vector2 center = this.WheelCenter();
            for (int i = 0; i < this.wheelItems.Count; i++) {
                // With 5 items, item 0 sits at π/2 (top) and item 1 at π/2 - 2π/5, which is 18°.
                float angle = Mathf.PI / 2f - i * 2f * Mathf.PI / this.wheelItems.Count;
                // Sine is negated because panel y grows downward, which makes decreasing angles
                // run clockwise on screen.
                Vector2 at = center + new Vector2(Mathf.Cos(angle), -Mathf.Sin(angle)) * WheelRadius;
                // wheelItems holds value tuples, so item is a copy and must be written back below.
                var item = this.wheelItems[i];
                item.At = at;
                VisualElement element = Ui.In(K.Box("h-wheel__item"), this.wheel);
                element.style.left = at.x;
                element.style.top = at.y;
                Ui.In(K.Icon(item.Icon, 28f, Theme.TextPrimary), element).pickingMode = PickingMode.Ignore;
                Ui.In(K.Text(item.Label, "h-wheel__label"), element).pickingMode = PickingMode.Ignore;
                Ui.In(K.Text(item.Sub, "h-wheel__sub"), element).pickingMode = PickingMode.Ignore;
                // A per-iteration copy, so each pointer callback selects its own slot.
                int index = i;
                element.RegisterCallback<PointerUpEvent>(_ => {
                    this.wheelChoice = index;
                    this.RunWheel();
                });
                item.Element = element;
                this.wheelItems[i] = item;
            }
            // The center names the picked drone, or "all drones" when none is picked.
            string centerText = this.dronePicked.Length > 0
                ? I18n.Def("drones", this.PreviewType(this.dronePicked)?.NameKey ?? "")
                : I18n.T("ui.droneBar.allDrones");
            VisualElement centerLabel = Ui.In(K.Text(centerText, "h-wheel__center"), this.wheel);
            centerLabel.style.left = center.x;
            centerLabel.style.top = center.y;
            Ui.Show(this.wheel, true);
            // Asks UI Toolkit to regenerate the wheel element's visuals after it is shown.
            this.wheel.MarkDirtyRepaint();
        }

        /// <summary>
        /// Adds a tuple with a zero position and no element; OpenWheel fills in both.
        /// </summary>
        void Item(string label, string sub, string icon, System.Action run)
        {
            this.wheelItems.Add((label, sub, icon, run, Vector2.zero, null));
        }

        /// <summary>
        /// Falls back to 640×360 when root layout is unresolved.
        /// </summary>
        Vector2 WheelCenter()
        {
            float w = this.Root.resolvedStyle.width;
            float h = this.Root.resolvedStyle.height;
            if (float.IsNaN(w) || float.IsNaN(h)) {
                return new Vector2(640f, 360f);
            }
            return new Vector2(w * 0.5f, h * 0.5f);
        }

        /// <summary>
        /// Selects the item whose direction from the center best matches the aim, using the largest
        /// dot product of unit vectors. aimOverride takes precedence over the mouse. A mouse within
        /// 40 px of the center clears the selection.
        /// </summary>
        void PointWheel()
        {
            Vector2 center = this.WheelCenter();
            Vector2 offset;
            if (this.aimOverride.HasValue) {
                offset = this.aimOverride.Value;
            } else {
                Mouse mouse = Mouse.current;
                if (mouse == null) {
                    return;
                }
                Vector2 screen = mouse.position.ReadValue();
                // Screen coordinates have their origin at the bottom left, so y is flipped before
                // the panel conversion and the result is then made relative to the wheel center.
                offset = this.Root.WorldToLocal(RuntimePanelUtils.ScreenToPanel(this.Root.panel, new Vector2(screen.x, Screen.height - screen.y))) - center;
                if (offset.magnitude < 40f) {
                    this.SetChoice(-1);
                    return;
                }
            }
            int best = -1;
            // -2 is below any dot product of unit vectors, so the first item always wins
            // initially. An empty list leaves -1.
            float bestDot = -2f;
            for (int i = 0; i < this.wheelItems.Count; i++) {
                float dot = Vector2.Dot(offset.normalized, (this.wheelItems[i].At - center).normalized);
                if (dot > bestDot) {
                    bestDot = dot;
                    best = i;
                }
            }
            this.SetChoice(best);
        }

        /// <summary>
        /// Does nothing for an unchanged choice. Otherwise it moves the highlight class and
        /// repaints so the highlight arc follows.
        /// </summary>
        void SetChoice(int choice)
        {
            if (choice == this.wheelChoice) {
                return;
            }
            this.wheelChoice = choice;
            for (int i = 0; i < this.wheelItems.Count; i++) {
                this.wheelItems[i].Element?.EnableInClassList("h-wheel__item--on", i == choice);
            }
            this.wheel.MarkDirtyRepaint();
        }

        void RunWheel()
        {
            // Captures the choice before closing, so the action runs after the wheel is hidden. A
            // choice of -1 runs nothing.
            int choice = this.wheelChoice;
            this.CloseWheel();
            if (choice >= 0 && choice < this.wheelItems.Count) {
                this.wheelItems[choice].Run();
            }
        }

        /// <summary>
        /// Resetting wheelKeyDownAt keeps a later key-up from being treated as a tap that sends
        /// Follow. It tolerates a wheel that was never built.
        /// </summary>
        public void CloseWheel()
        {
            this.wheelOpen = false;
            this.wheelKeyDownAt = -1f;
            if (this.wheel == null) {
                return;
            }
            Ui.Show(this.wheel, false);
        }

        /// <summary>
        /// Opens the wheel and selects an item by pointing aimOverride at it, so PointWheel keeps
        /// that selection.
        /// </summary>
        public void DevWheel(int choice)
        {
            this.OpenWheel();
            if (choice >= 0 && choice < this.wheelItems.Count) {
                this.aimOverride = (this.wheelItems[choice].At -
this.WheelCenter()).normalized;
            }
            this.SetChoice(choice);
        }

        /// <summary>
        /// Draws a 64 px dark band at WheelRadius, thin guide rings at 118 and 182, and a highlight
        /// arc over the chosen slice. -90° points up in the y-down panel, matching item 0. Example:
        /// with 4 items and choice 1, the slice is 90 and the midpoint 0, so the arc runs from
        /// -43.5° to 43.5°, on the right where item 1 sits.
        /// </summary>
        void DrawWheel(MeshGenerationContext ctx)
        {
            if (!this.wheelOpen || this.wheelItems.Count == 0) {
                return;
            }
            Painter2D painter = ctx.painter2D;
            Vector2 center = this.WheelCenter();
            painter.lineWidth = 64f;
            painter.strokeColor = new Color(0.04f, 0.06f, 0.1f, 0.78f);
            painter.BeginPath();
            painter.Arc(center, WheelRadius, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
            painter.Stroke();
            painter.lineWidth = 1.5f;
            painter.strokeColor = new Color(1f, 1f, 1f, 0.18f);
            foreach (float radius in new float[] { 118f, 182f }) {
                painter.BeginPath();
                painter.Arc(center, radius, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                painter.Stroke();
            }
            if (this.wheelChoice < 0) {
                return;
            }
            float slice = 360f / this.wheelItems.Count;
            float mid = -90f + this.wheelChoice * slice;
            painter.lineWidth = 64f;
            painter.strokeColor = new Color(Theme.Accent.r, Theme.Accent.g, Theme.Accent.b, 0.32f);
            painter.BeginPath();
            // Shrinking the arc by 1.5° at each end leaves visible gaps between slices.
            painter.Arc(center, WheelRadius, Angle.Degrees(mid - slice / 2f + 1.5f), Angle.Degrees(mid + slice / 2f - 1.5f), ArcDirection.Clockwise);
            painter.Stroke();
        }

        /// <summary>
        /// True when the active ship has at least one fitted drone.
        /// </summary>
        public bool HasDrones
{ get {
    return this.FittedDroneCount(this.session.Player) > 0;
} }

        /// <summary>
        /// Builds the order box and the attack marker and subscribes to server messages once. On
        /// the phone HUD, the box is created but never attached to Root. A left of -2000 keeps the
        /// box offscreen until PlaceDroneBox positions it.
        /// </summary>
        void BuildDrones()
        {
            this.HookFlightMessages();
            this.droneMark = Ui.In(new Hud.DroneTargetMark(), this.Root);
            this.droneBox = K.Box("h-dr", "glass");
            if (!this.phoneHud) {
                Ui.In(this.droneBox, this.Root);
            }
            this.droneState = Ui.In(Ui.Layer("h-dr__state"), this.droneBox);
            this.droneGlyph = Ui.In(K.Icon("rocket", 18f, Theme.TextSecondary), this.droneState);
            this.droneIcon = "rocket";
            this.dronePips = Ui.In(Ui.Layer("h-dr__pips"), this.droneState);
            this.droneFittedNow = 0;
            Ui.In(K.Box("h-dr__sep"), this.droneBox);
            this.droneFollow = this.DroneButton("droneOrder.follow", "Y", this.DroneFollow);
            this.droneAttack = this.DroneButton("droneOrder.attack", "X", this.DroneAttack);
            this.droneReturn = this.DroneButton("droneOrder.return", "Z", this.DroneReturn);
            this.droneBox.style.left = -2000f;
            HudMotion.Reveals(this.droneBox, null);
            this.dronePipFills.Clear();
            // Resetting droneShown stops the attack-ended notice from firing off stale state.
            this.droneShown = DroneMode.Unspecified;
        }

        /// <summary>
        /// Drops Unity's default button styling. The labels ignore picking so that clicks land on
        /// the button.
        /// </summary>
        UnityEngine.UIElements.Button DroneButton(string textKey, string
key, System.Action onClick)
        {
            Button button = new Button(onClick);
            button.RemoveFromClassList("unity-button");
            Ui.In(Ui.Cls(button, "h-dr__btn"), this.droneBox);
            Ui.In(K.Text(I18n.T(textKey), "h-dr__label"), button).pickingMode
= PickingMode.Ignore;
            Ui.In(K.Text(key, "h-dr__key", "keyhint"), button).pickingMode =
PickingMode.Ignore;
            return button;
        }

        public void DroneFollow()
        {
            this.OrderDrones(DroneMode.Follow);
        }

        public void DroneAttack()
        {
            this.OrderDrones(DroneMode.Attack);
        }

        public void DroneReturn()
        {
            this.OrderDrones(DroneMode.Return);
        }

        /// <summary>
        /// Sends a drone order with two throttles: nothing within DroneOrderInterval of the last
        /// send, and nothing while a reply is pending, for up to 2 s. Example: after a send at t=10
        /// with no reply, a press at 12.1 goes through if the interval allows it.
        /// </summary>
        void OrderDrones(DroneMode mode)
        {
            if (this.session.Phase != SessionPhase.Playing
|| !this.HasDrones) {
                return;
            }
            float now = Time.unscaledTime;
            if (now - this.droneSentAt < DroneOrderInterval) {
                return;
            }
            if (this.droneWaiting && now - this.droneSentAt < 2f) {
                return;
            }
            ulong target = 0uL;
            if (mode == DroneMode.Attack) {
                target = this.session.TargetId;
                if (target == 0uL) {
                    this.ShowNotice(I18n.T("ui.flight.droneNeedTarget"), false);
                    return;
                }
            }
            // droneSent and droneSentAt let UpdateDrones suppress the attack-ended notice when the
            // player sent Follow themselves.
            this.droneSentAt = now;
            this.droneSent = mode;
            this.droneWaiting = true;
            this.session.Send(new ClientMessage {
                DroneCommand = new DroneCommand { Mode = mode, TargetEntityId = target }
            });
        }

        /// <summary>
        /// The flag keeps OnFlightMessage from being subscribed twice across rebuilds.
        /// </summary>
        void HookFlightMessages()
        {
            if (this.flightHooked) {
                return;
            }
            this.flightHooked = true;
            this.session.MessageReceived += this.OnFlightMessage;
        }

        /// <summary>
        /// Checks every message for an energy refusal, but only while energy is live. PlayerState
        /// and DroneCommandResult messages end the wait that OrderDrones started.
        /// </summary>
        void OnFlightMessage(ServerMessage msg)
        {
            string energyReason = this.session.Energy.Live ?
EnergyRules.Refusal(msg) : null;
            if (energyReason != null) {
                this.OnEnergyRefused(energyReason);
            }
            switch (msg.PayloadCase) {
                case ServerMessage.PayloadOneofCase.PlayerState:
                    this.droneWaiting = false;
                    this.OnAbilityState(msg.PlayerState);
                    break;
                case ServerMessage.PayloadOneofCase.AbilityActivationResult:
                    this.OnAbilityResult(msg.AbilityActivationResult.Reason);
                    break;
                case ServerMessage.PayloadOneofCase.DroneCommandResult: {
                    this.droneWaiting = false;
                    string reason = msg.DroneCommandResult.Reason;
                    if (string.IsNullOrEmpty(reason)) {
                        break;
                    }
                    // Reasons without a localized key fall back to the generic error text.
                    string key = "droneCommandResult." + reason;
                    this.ShowNotice(I18n.Has(key) ? I18n.T(key) : I18n.T("apiError.UNKNOWN_ERROR"), true);
                    break;
                }
            }
        }

        /// <summary>
        /// Sums Count over the fitted entries belonging to the active ship. A null player gives 0.
        /// </summary>
        int FittedDroneCount(PlayerState player)
        {
            if (player == null) {
                return 0;
            }
            int count = 0;
            RepeatedField<FittedDrone> fitted = player.FittedDrones;
            for (int i = 0; i < fitted.Count; i++) {
                if (fitted[i].ShipTypeId == player.ActiveShipId) {
                    count += fitted[i].Count;
                }
            }
            return count;
        }

        /// <summary>
        /// The box shows only with fitted drones, no touch controls and an inactive drone bar. An
        /// Unspecified mode is treated as Follow. The waiting style expires 2 s after sending even
        /// without a reply.
        /// </summary>
        void UpdateDrones(PlayerState player)
        {
            int fitted = this.FittedDroneCount(player);
            this.droneFittedNow = fitted;
            HudMotion.Present(this.droneBox, (fitted > 0 &&
!this.TouchControlsActive) && !this.DroneBarActive);
            if (fitted == 0) {
                this.droneMark.Hide();
                this.droneShown = DroneMode.Unspecified;

                return;
            }
            DroneMode mode = player.DroneMode == DroneMode.Unspecified ? DroneMode.Follow : player.DroneMode;
            this.droneFollow.EnableInClassList("h-dr__btn--on", mode == DroneMode.Follow);
            this.droneAttack.EnableInClassList("h-dr__btn--on", mode == DroneMode.Attack);
            this.droneReturn.EnableInClassList("h-dr__btn--on", mode == DroneMode.Return);
            // The attack button looks idle when there is no target, unless Attack is already the
            // mode.
            this.droneAttack.EnableInClassList("h-dr__btn--idle", this.session.TargetId == 0uL && mode != DroneMode.Attack);
            bool waiting = this.droneWaiting && Time.unscaledTime - this.droneSentAt < 2f;
            this.droneBox.EnableInClassList("h-dr--waiting", waiting);
            this.droneModeNow = mode;
            this.droneWaitingNow = waiting;
            // Comparing sectors stops a sector change from reading as a dropped attack.
            string sector = this.session.Welcome != null ? this.session.Welcome.SectorId : "";
            // Reports that an attack ended when the shown mode goes from Attack to Follow while
            // the player is alive in the same sector, unless the player sent Follow within the
            // last 2 s.
            if (this.droneShown == DroneMode.Attack && mode == DroneMode.Follow && sector == this.droneSector && this.session.SelfAlive) {
                if (this.droneSent != DroneMode.Follow || !(Time.unscaledTime - this.droneSentAt < 2f)) {
                    this.ShowNotice(I18n.T("ui.flight.droneAttackEnded"), false);
                }
            }
            this.droneShown = mode;
            this.droneSector = sector;
            this.UpdateDronePips(player, fitted);
            this.UpdateDroneMark(player, mode);
            this.PlaceDroneBox();
        }

        /// <summary>
        /// Rebuilds the pips only when the fitted count changes. Own drones from the frame are
        /// sorted by Id, so each pip tracks a stable drone. Pips beyond the live drones are dimmed
        /// to 0.4 and empty. Example: hull 30 of 120 fills 25%.
        /// </summary>
        void UpdateDronePips(PlayerState player, int fitted)
        {
            if (this.dronePipFills.Count != fitted) {
                this.dronePips.Clear();
                this.dronePipFills.Clear();
                int b = 0;
                while (b < fitted) {
                    VisualElement pip = Ui.In(K.Box("h-dr__pip"), this.dronePips);
                    this.dronePipFills.Add(Ui.In(K.Box("h-dr__fill"), pip));
                    b = b + 1;
                }
            }
            this.ownDrones.Clear();
            foreach (EntityState entity in this.session.Frame) {
                if (entity.Kind == EntityKind.Drone && entity.OwnerEntity == this.session.SelfId) {
                    this.ownDrones.Add(entity);
                }
            }
            this.ownDrones.Sort((x, y) => x.Id.CompareTo(y.Id));
            for (int i = 0; i < this.dronePipFills.Count; i++) {
                VisualElement fill = this.dronePipFills[i];
                bool present = i < this.ownDrones.Count;
                float hull = present && this.ownDrones[i].MaxHull > 0
                    ? Mathf.Clamp01((float) this.ownDrones[i].Hull / (float) this.ownDrones[i].MaxHull)
                    : 0f;
                fill.style.width = Length.Percent(hull * 100f);
                fill.style.backgroundColor = Theme.HullColor(hull);
                fill.parent.style.opacity = present ? 1f : 0.4f;
            }
            // The icon comes from the first fitted entry on the active ship with a positive count;
            // within the catalogue, the last match with a non-empty icon wins.
            string icon = "rocket";
            if (this.session.Catalogue != null) {
                RepeatedField<FittedDrone> fittedDrones = player.FittedDrones;
                RepeatedField<DroneInfo> catalogue = this.session.Catalogue.Drones;
                for (int i = 0; i < fittedDrones.Count; i++) {
                    FittedDrone drone = fittedDrones[i];
                    if (drone.ShipTypeId != player.ActiveShipId || drone.Count <= 0) {
                        continue;
                    }
                    for (int j = 0; j < catalogue.Count; j++) {
                        if (catalogue[j].Id == drone.DroneId && !string.IsNullOrEmpty(catalogue[j].Icon)) {
                            icon = catalogue[j].Icon;
                        }
                    }
                    break;
                }
            }
            // The texture swaps only when the icon name changes, and missing art keeps the old
            // glyph.
            if (icon != this.droneIcon) {
                this.droneIcon = icon;
                Texture2D art = K.Art(icon);
                if (art != null) {
                    this.droneGlyph.style.backgroundImage = new StyleBackground(art);
                }
            }
        }

        /// <summary>
        /// The marker shows only in Attack mode with a target the session can resolve. unit is HUD
        /// pixels per world unit, measured by mapping a point one unit to the right. Example: size
        /// 60 and unit 1 give max(22, 60 × 1 × 0.5 + 12) = 42.
        /// </summary>
        void UpdateDroneMark(PlayerState player, DroneMode mode)
        {
            EntityState target;
            if (mode != DroneMode.Attack || player.DroneTargetEntityId == 0uL
|| !this.session.TryGetEntity(player.DroneTargetEntityId, out target)) {
                this.droneMark.Hide();
                return;
            }
            Vector2 world = new Vector2((float) target.X, (float) target.Y);
            Vector2 at = this.WorldToHud(world);
            float unit = (this.WorldToHud(world + Vector2.right) -
at).magnitude;
            float diameter = Mathf.Max(22f,
((float) (this.app.World.SizeOf(target.Id))) * unit * 0.5f + 12f);
            this.droneMark.Set(at, diameter);
        }

        /// <summary>
        /// Works like PlaceBesideCockpit, but Compact aligns the box to the cockpit's first child
        /// and always stacks it above. Otherwise h-dr--above is set only when the box does not fit
        /// beside the cockpit.
        /// </summary>
        void PlaceDroneBox()
        {
            if (this.cockpit == null || this.cockpit.childCount == 0) {
                return;
            }
            Rect last = this.cockpit[this.cockpit.childCount - 1].worldBound;
            float width = this.droneBox.resolvedStyle.width;
            float rootWidth = this.Root.resolvedStyle.width;
            if (float.IsNaN(last.xMax) || float.IsNaN(width) || float.IsNaN(rootWidth) || width <= 0f) {
                return;
            }
            float rootLeft = this.Root.worldBound.xMin;
            if (this.Compact) {
                this.droneBox.style.left = Mathf.Max(16f, this.cockpit[0].worldBound.xMin - rootLeft);
                this.droneBox.EnableInClassList("h-dr--above", true);
                return;
            }
            float right = last.xMax - rootLeft;
            bool beside = right + 14f + width <= rootWidth - 16f;
            this.droneBox.style.left = beside ? right + 14f : Mathf.Max(16f, Mathf.Min(right, rootWidth - 16f) - width);
            this.droneBox.EnableInClassList("h-dr--above", !beside);
        }

        /// <summary>
        /// The energy note goes on Root for the phone HUD and on the tray otherwise. An
        /// energyTickAt of -1 marks that no tick is running.
        /// </summary>
        void BuildEnergy()
        {
            this.energyTick = Ui.In(Ui.Layer("e-tick"), this.energyLine);

            this.energyNote = Ui.In(K.Text("", "e-note"), this.phoneHud ?
this.Root : this.tray);
            this.energyNote.pickingMode = PickingMode.Ignore;
            this.energyLive = false;
            this.energyTickAt = -1f;
            this.Root.RemoveFromClassList("e-live");
        }

        /// <summary>
        /// Holds the refusal text for 2 s from now.
        /// </summary>
        void OnEnergyRefused(string reason)
        {
            this.energyRefusedUntil = Time.unscaledTime + 2f;
            this.energyRefusal = EnergyRules.RefusalText(reason);
        }
    }
}
