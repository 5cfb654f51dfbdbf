using Selbevan.Client;
using UnityEngine.UIElements;
using UnityEngine;
using UnityEngine.InputSystem;
using System.Linq;

namespace Selbevan.Client
{
    /// <summary>
    /// Controller support: flight stays analog on the gamepad, while menus get a focus cursor.
    /// The cursor only moves when the pad does, so mouse and keyboard keep working alongside
    /// a controller.
    /// </summary>
    public class GamepadNav : MonoBehaviour
    {
        static readonly string[] QuickMessages =
        {
            "o7", "ui.quickChat.help", "ui.quickChat.thanks",
            "ui.quickChat.follow", "ui.quickChat.retreat", "ui.quickChat.wellDone"
        };

        SelbevanApp app;
        GameSession session;
        bool steering;
        float lastHeading = float.NaN;
        bool triggerTab;
        float lastSentAt;
        float lastThrust;
        bool firing, firing2; // pad triggers currently holding the guns
        bool dialogFocused;
        bool padInUse;
        Gamepad lastPad; // the pad whose glyphs the HUD is showing
        VisualElement quickChat;
        string focusedNode = "";

        public bool QuickChatOpen => quickChat != null;
        public bool PadInUse => padInUse;

        public void Init(SelbevanApp selbevanApp)
        {
            app = selbevanApp;
            session = app.Session;
        }

        // The topmost visible dialog gets focus on its first usable button.
        static bool FocusFirstButton(VisualElement root)
        {
            if (root == null) return false;
            var dialogs = root.Query(className: "k-dialog").ToList();
            // The walk runs backward because later elements in hierarchy order draw over earlier
            // ones.
            for (int i = dialogs.Count - 1; i >= 0; i--)
            {
                var dialog = dialogs[i];
                // A dialog with no panel has been detached.
                if (dialog.resolvedStyle.display == DisplayStyle.None || dialog.panel == null) continue;
                var button = dialog.Query<Button>().Where(b =>
                        b.enabledInHierarchy && b.resolvedStyle.display != DisplayStyle.None)
                    .First();
                if (button != null)
                {
                    button.focusable = true;
                    button.Focus();
                    return true;
                }
            }
            return false;
        }

        // =============================================================
        // Controller-ness is a pad actually moving, swapping, or being
        // newly connected — not a registered device.
        void TrackInputKind(Gamepad pad)
        {
            // A live controller reads on any deliberate press; the
            // sub-0.1 drift readings a stick reports at rest do not count.
            // This lets go only from a keyboard or a pointer that genuinely
            // moved or clicked.
            bool padPulse = pad != null && pad.wasUpdatedThisFrame &&
                (pad.leftStick.ReadValue().sqrMagnitude > 0.1f ||
                 pad.rightStick.ReadValue().sqrMagnitude > 0.1f ||
                 pad.buttonSouth.isPressed || pad.buttonEast.isPressed ||
                 pad.buttonWest.isPressed || pad.buttonNorth.isPressed ||
                 pad.dpad.ReadValue().sqrMagnitude > 0.1f ||
                 pad.rightTrigger.ReadValue() > 0.3f ||
                 pad.leftTrigger.ReadValue() > 0.3f ||
                 pad.startButton.isPressed);
            var kb = Keyboard.current;
            var mouse = Mouse.current;
            // A squared delta over 4 means the mouse moved more than 2 pixels this frame, so small
            // jitter does not count.
            bool kbPulse = (kb != null && kb.anyKey.wasPressedThisFrame) ||
                (mouse != null && (mouse.delta.ReadValue().sqrMagnitude > 4f ||
                                   mouse.leftButton.wasPressedThisFrame));
            // A disconnect also counts as a change, because the pad becomes null.
            if (padPulse || pad != lastPad)
            {
                lastPad = pad;
                // The HUD glyphs follow the device that spoke.
                PadGlyphs.Follow();
            }
            // Pad mode is sticky: it stays on until the keyboard or mouse pulses, and a pad pulse
            // in the same frame wins.
            bool inUse = padPulse || (!kbPulse && padInUse);
            // The class list is touched only when the mode actually flips.
            if (inUse == padInUse) return;
            padInUse = inUse;
            // Layouts key off this class for the controller visuals.
            app.UiRoot?.EnableInClassList("pad", padInUse);
        }

        void Update()
        {
            var pad = Gamepad.current;
            if (app == null) return;
            // This runs before the null-pad return so that a disconnect still updates lastPad and
            // the glyphs.
            TrackInputKind(pad);
            if (pad == null || app.Shell == null) return;

            if (session.Phase == SessionPhase.Connecting)
            {
                // The login screen's buttons are view-owned. Focus the
                // first one so a pad navigates the login steps too.
                if (padInUse) app.Auth?.FocusFirstAction();
                return;
            }
            // Playing is the only phase in which control belongs to the pilot.
            if (session.Phase != SessionPhase.Playing) return;

            var shell = app.Shell;

            if (quickChat != null)
            {
                ReleaseSteering();
                // Right shoulder opened the quick chat, so it also closes it.
                if (pad.buttonEast.wasPressedThisFrame || pad.rightShoulder.wasPressedThisFrame)
                    CloseQuickChat();
                return;
            }

            // Start / Select open the command centre and the map.
            if (pad.startButton.wasPressedThisFrame) shell.ToggleCentre();
            if (pad.selectButton.wasPressedThisFrame) shell.Toggle("map");

            var dir = pad.leftStick.ReadValue();

            if (shell.IsOpen)
            {
                ReleaseSteering();
                // Shoulders turn the command centre's areas, which makes the
                // triggers the page axis. On the sector map the triggers zoom
                // and the right stick pans, and the shell step only wakes on a
                // real pull.
                if (pad.leftShoulder.wasPressedThisFrame) shell.StepArea(-1);
                if (pad.rightShoulder.wasPressedThisFrame) shell.StepArea(1);

                float pageAxis = pad.rightTrigger.ReadValue() - pad.leftTrigger.ReadValue();
                var canvas = shell.CurrentNode == "map.sector"
                    ? (shell.Tree.Find("map.sector")?.Page as MapPage)?.View : null;
                if (canvas != null)
                {
                    var pan = pad.rightStick.ReadValue();
                    if (pan.sqrMagnitude > 0.04f) canvas.PadPan(pan, Time.unscaledDeltaTime);

                    if (Mathf.Abs(pageAxis) > 0.3f)
                        canvas.PadZoom(Mathf.Pow(1.4f, pageAxis * Time.unscaledDeltaTime * 2.5f));
                    if (pad.buttonWest.wasPressedThisFrame) canvas.PadPick();
                    // Zeroing the axis also re-arms triggerTab below, so leaving the map never
                    // fires a held trigger as a tab step.
                    pageAxis = 0; // the triggers zoom the map instead of stepping tabs
                }
                else ScrollPage(shell, pad.rightStick.ReadValue());

                // Hysteresis means a pull past 0.6 steps one tab, and the trigger must fall under
                // 0.3 before it can step again. Holding a trigger never repeats.
                if (Mathf.Abs(pageAxis) > 0.6f && !triggerTab)
                {
                    triggerTab = true;
                    shell.StepTab(pageAxis > 0 ? 1 : -1);
                }
                else if (Mathf.Abs(pageAxis) < 0.3f) triggerTab = false;

                if (pad.buttonEast.wasPressedThisFrame) shell.Back();

                // Focus is set only when the node changes, so the cursor the pad has moved is not
                // pulled back every frame.
                if (shell.CurrentNode != focusedNode)
                {
                    focusedNode = shell.CurrentNode;
                    shell.FocusFirst();
                }
                return;
            }
            // Clearing this lets a reopened node get its first focus again.
            focusedNode = "";

            if (app.OverlayOpen || app.TextFocused)
            {
                // Never steer through a modal.
                ReleaseSteering();
                // East closes whatever is on top, even in a field.
                if (pad.buttonEast.wasPressedThisFrame) { app.CloseTopDialog(); return; }

                // The game auto-opens dialogs (docking, bounties, reports). Put a pad's
                // focus on the dialog once — otherwise a controller player is stuck until
                // they reach for the mouse.
                if (!dialogFocused)
                    dialogFocused = FocusFirstButton(app.Hud?.Root?.panel?.visualTree);
                return;
            }
            // Clearing this lets the next dialog receive focus.
            dialogFocused = false;

            if (pad.buttonNorth.wasPressedThisFrame) app.Hud.RunDockOffer();

            if (!session.SelfAlive) { ReleaseSteering(); return; }

            // Left stick steers.
            if (dir.magnitude > 0.25f)
            {
                // The y axis is negated, so stick up (0, 1) gives a heading of -π/2 and stick
                // right gives 0.
                float heading = Mathf.Atan2(-dir.y, dir.x);
                // A raw diagonal such as (1, 1) has magnitude 1.41, so thrust is capped at 1.
                float thrust = Mathf.Clamp01(dir.magnitude);
                // && binds tighter than ||, so the first push after a release is sent at once.
                // After that a new heading goes out only when it turns more than 2 degrees or
                // thrust changes, and at most every 0.08 s (about 12 per second). The !steering
                // check also keeps the NaN lastHeading from ever being compared.
                if (!steering || (Mathf.Abs(Mathf.DeltaAngle(heading * Mathf.Rad2Deg, lastHeading * Mathf.Rad2Deg)) > 2f || !Mathf.Approximately(thrust, lastThrust)) && Time.unscaledTime - lastSentAt >= 0.08f)
                {
                    steering = true;
                    lastHeading = heading;
                    lastThrust = thrust;
                    lastSentAt = Time.unscaledTime;
                    session.SetHeading(heading, thrust);
                }
            }
            else ReleaseSteering();

            // Only a pull that started here is released here, so firing held by another device is
            // left alone. A pull with no target picks one first.
            if (pad.rightTrigger.wasPressedThisFrame) { if (session.TargetId == 0) session.CycleTarget(); session.SetFiring(true); firing = true; }
            else if (firing && !pad.rightTrigger.isPressed) { firing = false; session.SetFiring(false); }
            if (pad.leftTrigger.wasPressedThisFrame) { if (session.TargetId == 0) session.CycleTarget(); session.SetFiring2(true); firing2 = true; }
            else if (firing2 && !pad.leftTrigger.isPressed) { firing2 = false; session.SetFiring2(false); }
            if (pad.buttonSouth.wasPressedThisFrame) session.CycleTarget();

            // A held ability follows its button; otherwise West activates one.
            if (session.HoldAbility != null)
            {
                if (pad.buttonWest.wasPressedThisFrame) session.SetBoost(true);
                else if (pad.buttonWest.wasReleasedThisFrame) session.SetBoost(false);
            }
            else if (pad.buttonWest.wasPressedThisFrame) session.ActivateAbility();

            if (pad.dpad.left.wasPressedThisFrame) StepAmmo(-1);
            if (pad.dpad.right.wasPressedThisFrame) StepAmmo(1);
            // Up/down cycle the second gun's magazine, as left/right do the first's.
            if (pad.dpad.up.wasPressedThisFrame) StepAmmo(-1, second: true);
            if (pad.dpad.down.wasPressedThisFrame) StepAmmo(1, second: true);

            // The return skips the drone wheel for this frame.
            if (pad.rightShoulder.wasPressedThisFrame) { OpenQuickChat(); return; }

            var hud = app.Hud;
            if (hud != null && hud.DroneBarActive)
            {
                if (pad.leftShoulder.wasPressedThisFrame) hud.OpenWheel();
                if (pad.leftShoulder.isPressed) hud.DroneWheelAim(pad.rightStick.ReadValue());
                if (pad.leftShoulder.wasReleasedThisFrame) hud.DroneWheelKeyUp();
            }
        }

        void ReleaseSteering()
        {
            // This is called every frame in many branches, but the release is sent only once.
            if (!steering) return;
            steering = false;
            lastHeading = float.NaN;
            session.SetHeading(null, 0);
        }

        void StepAmmo(int direction, bool second = false)
        {
            var slots = second ? session.Player?.AmmoSlots2 : session.Player?.AmmoSlots1;
            if (slots == null || slots.Count == 0) return;
            int count = slots.Count;
            int current = second ? session.Player.ActiveAmmoSlot2 : session.Player.ActiveAmmoSlot;
            for (int i = 0; i < count; i++)
            {
                // Adding count keeps the result non-negative for -1. For example, with count 3 and
                // current 0 it gives 2. Each slot is visited at most once and empty ones are
                // skipped, so if every slot is empty nothing is selected.
                current = (current + direction + count) % count;
                if (!string.IsNullOrEmpty(slots[current])) { session.SelectAmmoSlot(current, second); return; }
            }
        }

        // A shell page taller than the window is driven by swiping it — exactly
        // a mouse wheel. The focused element's enclosing scroll view takes it,
        // else any scroll view on the page that overflows.
        static void ScrollPage(CommandShell shell, Vector2 stick)
        {
            if (Mathf.Abs(stick.y) < 0.25f) return;
            ScrollView view = null;
            for (var el = shell.Root.panel?.focusController?.focusedElement as VisualElement; el != null && view == null; el = el.parent)
                view = el as ScrollView;
            if (view == null)
                view = shell.Root.Query<ScrollView>().Where(v =>
                        v.resolvedStyle.display != DisplayStyle.None &&
                        v.contentContainer.layout.height > v.contentViewport.layout.height + 1f)
                    .First();
            if (view == null) return;
            // At full deflection the page scrolls 900 px per second, and stick up moves toward the
            // top.
            view.scrollOffset += new Vector2(0, -stick.y * 900f * Time.unscaledDeltaTime);
        }

        void OpenQuickChat()
        {
            if (quickChat != null || app.UiRoot == null) return;
            ReleaseSteering();
            quickChat = K.Dialog(I18n.T("ui.quickChat.title"), out var body, out _, CloseQuickChat, 360f);
            Button first = null;
            foreach (var message in QuickMessages)
            {
                // Only keys starting with "ui." are translated, and the text is fixed when the
                // menu opens.
                var text = message.StartsWith("ui.") ? I18n.T(message) : message;
                var b = Ui.In(Ui.Cls(K.Button(text, () =>
                {
                    session.SendChat(app.Hud.QuickChatChannel, text);
                    CloseQuickChat();
                }, K.Tone.Secondary, K.Size.M), "mb-8"), body);
                // ??= keeps the first button, which gets focus.
                first ??= b;
            }
            Ui.In(quickChat, app.UiRoot);
            if (first != null) { first.focusable = true; first.Focus(); }
        }

        void CloseQuickChat()
        {
            quickChat?.RemoveFromHierarchy();
            quickChat = null;
        }
    }
}
