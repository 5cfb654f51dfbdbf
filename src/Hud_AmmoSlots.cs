/*
 * Drives the ship cockpit HUD for the local player: hull and shield gauges, the two ammo slot rows
 * and their picker, the ability cooldown ring, the dock with its context offers, and the drone
 * bar. UpdateCockpit runs each frame with the frame delta, animates the gauges from session.Self,
 * and then hands off to UpdateSlots. UpdateSlots, UpdateDock and UpdateDroneBar each hash what
 * they would show and rebuild their elements only when that hash changes. Slot edits are never
 * applied locally: AssignSlot sends the whole loadout through session.Shop, and the rows redraw
 * once the player state reflects it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Google.Protobuf.Collections;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;
using PlayerState = Priviria.V1.PlayerState;
using GroupState = Priviria.V1.GroupState;

namespace Selbevan.Client
{
    public partial class Hud
    {
        /// <summary>
        /// Builds one weapon-group cell in the tray: a badge holding the icon, a keyboard hint and
        /// a pad hint, plus an empty row that BuildSlots fills later. Returns the badge, icon and
        /// row so the caller can keep them for SetFiring and slot rendering.
        /// </summary>
        private (VisualElement badge, VisualElement icon, VisualElement row) BuildGroup(string icon, string key, PadButton pad)
        {
            var cell = Ui.Layer("h-grp").In(tray);
            var nippleHost = Ui.Layer("h-gh").In(cell);
            var badge = K.Box("h-gi").In(nippleHost);
            var iconElement = K.Icon(icon, 16, Theme.TextSecondary).In(badge);
            K.Text(key, "h-gh__key", "keyhint").In(nippleHost);
            PadGlyphs.Hint(pad, "h-gh__pad").In(nippleHost);
            var row = Ui.Layer("row").In(cell);
            return (badge, iconElement, row);
        }

        /// <summary>
        /// Per-frame cockpit update. Gauge Tick runs even when there is no self, so animations
        /// still settle, and the slot refresh is skipped when player is null.
        /// </summary>
        private void UpdateCockpit(PlayerState player, float dt)
        {
            if (session.HasSelf)
            {
                var self = session.Self;
                float now = Time.unscaledTime;
                // Negative hull and shield are clamped to zero before anything else, so the
                // percentages and the zero checks below never see values under 0.
                int displayedHull = Mathf.Max(0, self.Hull);
                int shield = Mathf.Max(0, self.Shield);
                // A zero MaxHull yields 0% rather than dividing by zero. For example, 30 of 120
                // hull gives 0.25.
                float hullPct = self.MaxHull > 0
                    ? Mathf.Clamp01((float)displayedHull / self.MaxHull)
                    : 0f;
                float shieldPct = self.MaxShield > 0
                    ? Mathf.Clamp01((float)shield / self.MaxShield)
                    : 0f;

                var tone = Theme.HullColor(hullPct);
                if (hullGauge.Color != tone)
                {
                    hullGauge.Color = tone;
                    hullGauge.MarkDirtyRepaint();
                }

                // A change from no hull to some hull counts as a respawn. The gauges snap and the
                // counters reset instead of animating up from empty, and all hit and break effects
                // are skipped for that frame.
                bool revived = lastHull <= 0 && displayedHull > 0;
                if (revived)
                {
                    hullGauge.Snap(hullPct);
                    shieldGauge.Snap(shieldPct);
                    hullCount.Reset();
                    shieldCount.Reset();
                    shieldDown = false;
                }
                else
                {
                    // Any drop since last frame opens a 0.12 s window in which the number carries
                    // the v-hit class.
                    if (displayedHull < lastHull) hullHitUntil = now + 0.12f;
                    if (shield < lastShield) shieldHitUntil = now + 0.12f;

                    // The shield counts as broken only when the ship has a shield at all and it
                    // went from positive to zero this frame. It counts as back once it is positive
                    // again after a break.
                    bool broke = self.MaxShield > 0 && lastShield > 0 && shield <= 0;
                    bool back = shieldDown && shield > 0;
                    if (broke)
                    {
                        shieldDown = true;
                        shieldBreakUntil = now + 0.7f;
                        shieldGauge.Alarm();
                        if (HudMotion.On) hitFlash = Mathf.Max(hitFlash, Hud.DroneOrderInterval);
                    }
                    else if (back)
                    {
                        shieldDown = false;
                        shieldBackUntil = now + 0.19f;
                        shieldGauge.Glint();
                    }
                }
                // These last values must be stored after the comparisons above, because they are
                // the baseline for next frame's hit, break and revive checks.
                lastHull = displayedHull;
                lastShield = shield;

                hullGauge.Set(hullPct);
                // Low is set only while the ship is alive and under 25% hull. At 0 hull the gauge
                // does not show the low state.
                hullGauge.Low = displayedHull > 0 && hullPct < 0.25f;
                shieldGauge.Set(shieldPct);

                // Step eases the shown number toward the target. The label text is rewritten only
                // on frames where Step reports a change.
                if (hullCount.Step(displayedHull, dt, out long hullShown))
                {
                    hullNum.text = hullShown.ToString();
                    FitNumber(hullNum);
                }
                if (shieldCount.Step(shield, dt, out long shieldShown))
                {
                    shieldNum.text = shieldShown.ToString();
                    FitNumber(shieldNum);
                }

                hullNum.style.color = tone;
                if (hullCap != null)
                    hullCap.style.color = hullPct < 0.5f ? tone : Theme.TextSecondary;

                bool motion = HudMotion.On;
                hullNum.EnableInClassList("v-hit", motion && now < hullHitUntil);
                shieldNum.EnableInClassList("v-hit", motion && now < shieldHitUntil);
                shieldNum.EnableInClassList("v-break", now < shieldBreakUntil);
                shieldNum.EnableInClassList("v-back", motion && now < shieldBackUntil);
                // v-down is applied only after the 0.7 s break window ends, so the break and down
                // styles do not overlap.
                shieldNum.EnableInClassList("v-down", shieldDown && now >= shieldBreakUntil);
            }
            hullGauge.Tick(dt);
            shieldGauge.Tick(dt);

            if (player == null) return;

            if (group1Icon != null)
            {
                SetFiring(group1Icon, group1Glyph, session.Firing);
                SetFiring(group2Icon, group2Glyph, session.Firing2);
            }
            UpdateSlots(player);
        }

        /// <summary>
        /// Marks a group badge as firing and inverts its glyph tint to match.
        /// </summary>
        private static void SetFiring(VisualElement badge, VisualElement glyph, bool firing)
        {
            badge.EnableInClassList("h-gi--firing", firing);
            K.SetIconTint(glyph, firing ? Theme.TextInverse : Theme.TextSecondary);
        }

        /// <summary>
        /// Redraws the ammo rows only when something changed. layout hashes catalogue presence and
        /// the slot ids of both groups, with a fixed 7 mixed in between the groups so the same id
        /// in a different group hashes differently. count hashes the two active indices and every
        /// slotted ammo count. For example, active slots 2 and 1 start count at 2*31+1 = 63. A
        /// layout change forces a full rebuild, while a count-only change just refreshes the
        /// labels.
        /// </summary>
        private void UpdateSlots(PlayerState player)
        {
            int layout = session.Catalogue != null ? 1 : 0;
            long count = player.ActiveAmmoSlot * 31L + player.ActiveAmmoSlot2;
            foreach (string id in player.AmmoSlots1)
            {
                layout = layout * 31 + (string.IsNullOrEmpty(id) ? 0 : id.GetHashCode());
                count = count * 1000003L + session.AmmoCount(id);
            }
            layout = layout * 31 + 7;
            foreach (string id in player.AmmoSlots2)
            {
                layout = layout * 31 + (string.IsNullOrEmpty(id) ? 0 : id.GetHashCode());
                count = count * 1000003L + session.AmmoCount(id);
            }

            bool rebuild = slotsDirty || layout != slotLayout;
            if (!rebuild && count == slotState) return;
            slotsDirty = false;
            slotLayout = layout;
            slotState = count;

            // The phone HUD shows ammo as chips instead, so it skips the slot rows and the picker
            // entirely.
            if (phoneHud)
            {
                RenderAmmoChips(player);
                return;
            }
            if (rebuild)
            {
                BuildSlots(group1Slots, slotViews1, player.AmmoSlots1, false);
                BuildSlots(group2Slots, slotViews2, player.AmmoSlots2, true);
            }
            RefreshSlots(slotViews1, player.ActiveAmmoSlot);
            RefreshSlots(slotViews2, player.ActiveAmmoSlot2);

            // An open picker is redrawn too, so its counts and its list of unslotted ammo stay
            // current.
            if (HudMotion.Shown(picker)) RenderPicker();
        }

        /// <summary>
        /// Updates each slot's count label and active highlight. Infinite ammo uses -1 as its count
        /// so it compares stably.
        /// </summary>
        private void RefreshSlots(List<SlotView> views, int active)
        {
            foreach (var view in views)
            {
                long now = view.Infinite ? -1 : session.AmmoCount(view.AmmoId);
                if (now != view.Shown)
                {
                    // Shown starts at long.MinValue for a newly built view, so the first fill does
                    // not pop. After that, only an increase pulses the number.
                    if (view.Shown != long.MinValue && now > view.Shown)
                        HudMotion.Pulse(view.Count, "n-pop", 90);
                    view.Shown = now;
                    view.Count.text = view.Infinite ? "∞" : I18n.Number(now);
                    view.Root.EnableInClassList("h-slot--empty-ammo", !view.Infinite && now <= 0);
                }
                view.Root.EnableInClassList("h-slot--on", view.Index == active);
            }
        }

        /// <summary>
        /// Ranks an ammo among catalogue ammo for the same weapon by how many of them have a lower
        /// damage multiplier. The rank is clamped to the last Roman numeral. This method reads
        /// session.Catalogue without a null check.
        /// </summary>
        private int AmmoTier(AmmoInfo ammo)
        {
            int tier = 0;
            foreach (var other in session.Catalogue.Ammo)
                if (other.Weapon == ammo.Weapon && other.DamageMultiplier < ammo.DamageMultiplier) tier++;
            return Mathf.Min(tier, Roman.Length - 1);
        }

        /// <summary>
        /// Rebuilds one slot row. Buttons are made up to the last non-empty index: for slots
        /// ["a","","b",""], filled is 2 and indices 0 to 2 are visited. Any id that session.Ammo
        /// cannot resolve is skipped.
        /// </summary>
        private void BuildSlots(VisualElement row, List<SlotView> views,
            IList<string> slots, bool group2)
        {
            row.Clear();
            views.Clear();
            int filled = -1;
            for (int i = 0; i < slots.Count; i++) if (!string.IsNullOrEmpty(slots[i])) filled = i;

            for (int i = 0; i <= filled; i++)
            {
                var ammo = session.Ammo(slots[i]);
                if (ammo == null) continue;
                // index is copied so each click handler keeps its own slot number.
                int index = i;
                HoldFlag held = null;
                var button = new Button(() =>
                {
                    // On touch, a completed hold clears the slot. Consume then suppresses the
                    // click that follows, so the hold does not also select the slot.
                    if (held != null && held.Consume()) return;
                    session.SelectAmmoSlot(index, group2);
                }).Cls("h-slot").In(row);
                button.RemoveFromClassList("unity-button");
                if (SelbevanApp.Touch)
                    held = Hold(button, () => AssignSlot(index, "", group2),
                        () => TouchControlsActive);
                button.RegisterCallback<PointerDownEvent>(
                    e =>
                    {
                        // A right mouse press clears the slot. StopPropagation keeps the press
                        // from reaching anything else.
                        if (e.button != 1) return;
                        e.StopPropagation();
                        AssignSlot(index, "", group2);
                    }, TrickleDown.NoTrickleDown);
                // The key hint is (i+1)%10, so the tenth slot shows 0. Group 2 slots are prefixed
                // with ⇧.
                K.Text((group2 ? "⇧" : "") + ((i + 1) % 10), "h-slot__key", "keyhint").In(button);
                string slotArt = K.DefIcon(ammo.Id, ammo.ArtKey, "ammo");
                // If no icon resolves for the ammo, its Roman tier numeral is shown instead.
                if (slotArt.Length > 0)
                    K.Icon(slotArt, 30, Theme.TextPrimary).Cls("h-slot__art").In(button);
                else
                    K.Text(Roman[AmmoTier(ammo)], "h-slot__tier").In(button);
                var countLabel = K.Text("", "h-slot__count").In(button);
                K.Text(I18n.Def("ammo", ammo.NameKey), "h-slot__name").In(button).pickingMode = PickingMode.Ignore;

                views.Add(new SlotView { Root = button, Count = countLabel, AmmoId = ammo.Id,
                                         Infinite = ammo.Infinite, Index = index });
            }

            // The add button appears only when there is room after the last filled slot.
            if (filled < slots.Count - 1)
            {
                var add = new Button(() => TogglePicker(group2)).Cls("h-slot", "h-slot--add").In(row);
                add.RemoveFromClassList("unity-button");
                K.Icon("plus", 16, Theme.TextMuted).In(add);
            }
        }

        /// <summary>
        /// Pressing the same group's add button while the picker is open closes it. Pressing the
        /// other group's button switches the picker to that group and redraws it.
        /// </summary>
        private void TogglePicker(bool group2)
        {
            bool same = HudMotion.Shown(picker) && pickerGroup2 == group2;
            pickerGroup2 = group2;
            HudMotion.Present(picker, !same);
            if (!same) RenderPicker();
        }

        /// <summary>
        /// Closes both the picker and the ammo sheet.
        /// </summary>
        public void ClosePicker()
        {
            HudMotion.Present(picker, false);
            CloseAmmoSheet();
        }

        /// <summary>
        /// Laser ammo, under either weapon id, belongs to group 1. Every other weapon's ammo
        /// belongs to group 2.
        /// </summary>
        private static bool IsGroup2(AmmoInfo ammo) => ammo.Weapon != "weapon.laser" && ammo.Weapon != "laser";

        /// <summary>
        /// Lists catalogue ammo for the current group that is not already slotted and has stock, or
        /// is infinite. If nothing qualifies, an empty-state message is shown instead.
        /// </summary>
        private void RenderPicker()
        {
            picker.Clear();
            var player = session.Player;
            if (player == null || session.Catalogue == null) return;

            var slots = pickerGroup2 ? player.AmmoSlots2 : player.AmmoSlots1;
            int shown = 0;
            foreach (var ammo in session.Catalogue.Ammo)
            {
                if (IsGroup2(ammo) != pickerGroup2) continue;
                if (slots.Contains(ammo.Id)) continue;
                long count = session.AmmoCount(ammo.Id);
                if (!ammo.Infinite && count <= 0) continue;
                shown++;
                var id = ammo.Id;
                var row = new Button(() =>
                {
                    // Choosing a row fills the first empty slot of the group. When no slot is
                    // empty nothing is assigned, but the picker still closes.
                    int empty = new List<string>(slots).FindIndex(string.IsNullOrEmpty);
                    if (empty >= 0) AssignSlot(empty, id, pickerGroup2);
                    HudMotion.Present(picker, false);
                }).Cls("h-picker__row").In(picker);
                row.RemoveFromClassList("unity-button");
                string resolved = K.DefIcon(ammo.Id, ammo.ArtKey, "ammo");
                if (resolved.Length > 0)
                    K.Icon(resolved, 24, Theme.TextPrimary).Cls("mr-8").In(row);
                else
                    K.Text(Roman[AmmoTier(ammo)], "t-semibold", "t-14").In(row).style.width = 30;
                K.Text(I18n.Def("ammo", ammo.NameKey), "grow", "t-13").In(row);
                K.Text(ammo.Infinite ? "∞" : I18n.Number(count), "c-2", "t-12").In(row);
            }
            if (shown == 0)
                K.Text(I18n.T("inventory.pickerEmpty"), "c-muted", "pad-12").In(picker);

            var anchor = pickerGroup2 ? group2Slots : group1Slots;
            // The picker's left edge is placed relative to the horizontal centre of the group row
            // it belongs to.
            picker.style.left = anchor.worldBound.center.x - 140;
        }

        /// <summary>
        /// Writes one slot, using "" to clear it, then sends the whole loadout to the server. The
        /// edited group is compacted and padded back to its original length. For example, clearing
        /// index 0 of ["a","b","c"] gives ["b","c",""]. An out-of-range index, or having no player,
        /// sends nothing.
        /// </summary>
        private void AssignSlot(int index, string ammoId, bool group2)
        {
            var player = session.Player;
            if (player == null) return;

            var first = new List<string>(player.AmmoSlots1);
            var second = new List<string>(player.AmmoSlots2);
            var target = group2 ? second : first;
            if (index < 0 || index >= target.Count) return;

            target[index] = ammoId;
            target.RemoveAll(string.IsNullOrEmpty);

            int targetCount = (group2 ? player.AmmoSlots2 : player.AmmoSlots1).Count;
            while (target.Count < targetCount) target.Add("");

            // Both groups and the current active indices are sent, so the untouched group and the
            // selections are preserved.
            var action = new ShopAction
            {
                Kind = ShopActionKind.SetAmmoSlots,
                ActiveAmmoSlot = player.ActiveAmmoSlot,
                ActiveAmmoSlot2 = player.ActiveAmmoSlot2
            };
            action.AmmoSlots1.AddRange(first);
            action.AmmoSlots2.AddRange(second);
            session.Shop(action);
        }

        /// <summary>
        /// Hides the ability orb when none is equipped. The ring fills as the cooldown elapses: a
        /// cooldown of 10 with 4 remaining gives 0.6 and the label "4". Unknown abilities and zero
        /// cooldowns show as full.
        /// </summary>
        private void UpdateAbility(PlayerState player)
        {
            bool hasAbility = !string.IsNullOrEmpty(player.EquippedAbilityId);
            Ui.Show(abilityOrb, hasAbility);
            Ui.Show(abilitySep, hasAbility);
            if (!hasAbility) return;

            double cd = 0;
            if (session.Catalogue != null)
            {
                var cat = session.Catalogue.Abilities;
                for (int i = 0; i < cat.Count; i++)
                    if (cat[i].Id == player.EquippedAbilityId) cd = cat[i].CooldownSeconds;
            }
            double remaining = player.AbilityCooldownRemaining;
            abilityRing.Set(cd > 0 ? 1f - (float)(remaining / cd) : 1f);
            abilityTime.text = remaining > 0.05 ? WorldView.Num(Mathf.CeilToInt((float)remaining)) : "";
            // The orb is enabled, and the countdown text cleared, once 0.05 s or less remains.
            abilityOrb.SetEnabled(remaining <= 0.05);
        }

        /// <summary>
        /// Creates the context strip and the dock with its menu and map buttons. The empty
        /// signature makes the first UpdateDock render the offers.
        /// </summary>
        private void BuildDock()
        {
            dockContext = K.Box("h-ctx").In(Root);
            dockContext.pickingMode = PickingMode.Ignore;

            dock = K.Box("h-dock", "glass").In(Root);
            var menu = DockButton("menu", "ui.nav.menu", "Tab", () => app.Shell.ToggleCentre());
            dockMenuBadge = K.Text("", "n-badge").In(menu);
            dockMenuBadge.pickingMode = PickingMode.Ignore;
            Ui.Show(dockMenuBadge, false);
            DockButton("map", "ui.nav.map", "M", () => app.Shell.Open("map"));
            dockSignature = "";
        }

        /// <summary>
        /// Adds a dock button with icon and label. The keyboard hint is shown only on non-touch
        /// devices when a key is given.
        /// </summary>
        private Button DockButton(string icon, string labelKey, string key, Action run)
        {
            var button = new Button(run);
            button.RemoveFromClassList("unity-button");
            button.Cls("h-dock__btn");
            button.In(dock);
            K.Icon(icon, 20, Theme.TextPrimary).In(button);
            K.Text(I18n.T(labelKey), "h-dock__label", "nowrap").In(button);
            if (!SelbevanApp.Touch && key.Length > 0)
                K.Key(key).Cls("h-dock__key").In(button);
            return button;
        }

        /// <summary>
        /// Gathers contextual actions in priority order: station, portal, structure, group. It
        /// keeps only the first one on phone and the first two elsewhere. Nothing is offered while
        /// the player is dead.
        /// </summary>
        private void CollectDockOffers(PlayerState player)
        {
            dockOffers.Clear();
            if (player == null || !session.SelfAlive) return;

            if (player.AtStation)
            {
                string name = "";
                // The station name comes from the landmark matching the nearest station id. The
                // last match wins.
                foreach (var l in session.Landmarks)
                    if (l.Id == player.NearestStationId) name = I18n.Def("sectors", l.NameKey);
                var stationNode = app.Shell.Tree.Find("station");
                dockOffers.Add(new DockOffer("anchor", I18n.T("ui.nav.dock.station"), name, "V",
                    stationNode != null ? app.Badges.CountOf(stationNode) : 0, false,
                    () => app.Shell.Open("station")));
            }
            if (portalId.Length > 0)
            {
                // The ids are copied to locals so each callback keeps the value from this
                // collection.
                string id = portalId;
                dockOffers.Add(new DockOffer("chevron-up", I18n.T("ui.nav.dock.portal"),
                    portalDestination, "F", 0, true, () => session.EnterPortal(id)));
            }
            if (structureOffered)
            {
                ulong id = structId;
                dockOffers.Add(new DockOffer("package", I18n.T("ui.nav.dock.structure"),
                    structureOfferedName, "", 0, false, () => SelectStructure(id)));
            }
            var group = session.Group;
            if (group != null && group.InGroup)
                dockOffers.Add(new DockOffer("users", I18n.T("ui.nav.dock.group"),
                    group.Members.Count.ToString(), "", 0, false, () => app.Shell.Open("social.group")));

            int cap = phoneHud ? 1 : 2;
            if (dockOffers.Count > cap) dockOffers.RemoveRange(cap, dockOffers.Count - cap);
        }

        /// <summary>
        /// Runs the top-priority offer, which is the one collected first.
        /// </summary>
        public void RunDockOffer()
        {
            if (dockOffers.Count > 0) dockOffers[0].Run?.Invoke();
        }

        /// <summary>
        /// Rebuilds the context buttons only when the signature of locale plus each offer's fields
        /// changes. Once a second it repaints the menu badge and clears the signature, which forces
        /// a redraw.
        /// </summary>
        private void UpdateDock(PlayerState player)
        {
            if (dock == null) return;
            if (Time.unscaledTime - dockBadgesAt > 1f)
            {
                dockBadgesAt = Time.unscaledTime;
                CommandShell.PaintBadge(dockMenuBadge, app.Badges.CentreCount(app.Shell.Tree), false);
                dockSignature = "";
            }

            CollectDockOffers(player);
            var shape = new StringBuilder(I18n.Locale);
            foreach (var o in dockOffers) shape.Append('|').Append(o.Icon).Append(o.Title).Append(o.Detail).Append(o.Count);
            if (shape.ToString() == dockSignature) return;
            dockSignature = shape.ToString();

            dockContext.Clear();
            foreach (var o in dockOffers)
            {
                var button = new Button(o.Run).Cls("h-ctx__btn", o.Primary ? "h-ctx__btn--primary" : "glass").In(dockContext);
                button.RemoveFromClassList("unity-button");
                K.Icon(o.Icon, 20, o.Primary ? new Color(0.04f, 0.05f, 0.075f) : Theme.TextPrimary).In(button);
                var text = K.Col("h-ctx__text").In(button);
                K.Text(o.Title, "h-ctx__title", "nowrap").In(text);
                if (o.Detail.Length > 0)
                    K.Text(o.Detail, "h-ctx__detail", "nowrap").In(text);
                if (!TouchControlsActive && o.Key.Length > 0)
                    K.Key(o.Key).Cls("h-ctx__key").In(button);
                // The pad hint goes on the primary offer, or on the first button if none is
                // primary.
                if (o.Primary || dockContext.childCount == 1)
                    PadGlyphs.Hint(PadButton.North, "h-ctx__pad", o.Primary).In(button);
                if (o.Count > 0)
                    K.Text(Badges.Text(o.Count), "n-badge").In(button).pickingMode = PickingMode.Ignore;
            }
        }

        /// <summary>
        /// Evaluated on every access, so the bar appears or disappears as the preview flag and the
        /// current source change.
        /// </summary>
        private IDroneSource droneSource => DronePreview.On ? DroneSources.Current(session) : null;
        public bool DroneBarActive => droneSource != null;

        /// <summary>
        /// Creates the drone bar and the hidden order wheel only when a drone source exists. On
        /// phone the bar is not added to Root. The bar starts far off to the left, and
        /// droneBarShape is reset alongside it.
        /// </summary>
        private void BuildDroneBar()
        {
            if (droneSource == null) return;
            droneBar = K.Box("h-db", "glass");
            if (!phoneHud) droneBar.In(Root);
            droneBar.style.left = -2000;
            droneBarShape = -1;

            wheel = Ui.Layer("h-wheel").In(Root);
            wheel.pickingMode = PickingMode.Position;
            wheel.generateVisualContent += DrawWheel;
            Ui.Show(wheel, false);
            wheelOpen = false;
        }

        /// <summary>
        /// Ticks the source, shows the bar only when drones exist and touch controls are off, and
        /// rebuilds the chips when the hash of drone ids changes. The first child is always the
        /// "all" button, since it is added right after Clear.
        /// </summary>
        private void UpdateDroneBar()
        {
            if (droneSource == null) return;

            droneSource.Tick();
            var bay = droneSource.Bay;
            HudMotion.Present(droneBar, bay.Entries.Count > 0 && !TouchControlsActive);

            int shape = 17;
            foreach (var e in bay.Entries) shape = shape * 31 + e.DroneId.GetHashCode();
            if (shape != droneBarShape)
            {
                droneBarShape = shape;
                droneBar.Clear();
                droneChips.Clear();

                var all = new Button(() => { dronePicked = ""; }).Cls("h-db__all").In(droneBar);
                all.RemoveFromClassList("unity-button");
                K.Icon("users", 24, Theme.TextPrimary).In(all).pickingMode = PickingMode.Ignore;
                K.Text(I18n.T("ui.droneBar.all"), "t-12", "c-2").In(all).pickingMode = PickingMode.Ignore;

                int number = 0;
                foreach (var entry in bay.Entries)
                    droneChips.Add((entry, Chip(entry, ++number)));
            }

            droneBar[0].EnableInClassList("h-db__all--on", dronePicked.Length == 0);
            foreach (var (entry, chip) in droneChips)
            {
                // The current bay entry is used when present. Otherwise the entry captured at
                // build time is used.
                var shipEntry = bay.Entry(entry.DroneId) ?? entry;
                FillChip(chip, shipEntry, bay);
            }

            if (!phoneHud) PlaceBesideCockpit(droneBar);
            if (wheelOpen) PointWheel();
        }

        /// <summary>
        /// Builds one drone chip with sprite, ring, mode icon, count and hull bar. Only the first
        /// four chips whose type has an action get a number hint.
        /// </summary>
        private VisualElement Chip(DroneBayEntryView entry, int number)
        {
            var chip = K.Box("h-db__chip").In(droneBar);
            string id = entry.DroneId;

            var droneType = PreviewType(id);
            var imageLayer = K.Box("h-db__sprite").In(chip);
            var art = droneType != null ? DroneArt.Sprite(droneType) : null;
            if (art != null)
                imageLayer.style.backgroundImage = new StyleBackground(art);

            new DroneBayPage.RingGauge(0f, Theme.Accent).Cls("h-db__ring").In(chip).pickingMode = PickingMode.Ignore;
            K.Icon(DroneArt.OrderIcon(entry.Mode), 14, Theme.TextSecondary).Cls("h-db__mode").In(chip);
            K.Text("", "h-db__count").In(chip);

            bool tappable = droneType != null && droneType.ActionKind.Length > 0 && number <= 4;
            if (tappable) K.Text("^" + number, "h-db__key", "keyhint").In(chip);
            K.Box("h-db__hullfill").In(K.Box("h-db__hull").In(chip));

            chip.RegisterCallback<PointerDownEvent>(e =>
            {
                // A right press runs the drone's bar action. Any other press toggles this drone as
                // the picked one, and picking it again clears the selection back to all.
                if (e.button == 1) { DroneBarAction(id); e.StopPropagation(); return; }
                dronePicked = dronePicked == id ? "" : id;
            }, TrickleDown.NoTrickleDown);
            return chip;
        }
    }
}
