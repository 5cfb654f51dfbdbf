using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.EnhancedTouch;

namespace Selbevan.Client
{
    /// <summary>
    /// Keyboard and pointer to game input. Held keys map onto the server's held
    /// controls the way dragging a stick maps onto it: steering is one heading,
    /// quoted on change and refreshed every so often, firing and boosting ride
    /// simple flags.
    /// </summary>
    public class InputController : MonoBehaviour
    {
        private SelbevanApp app;
        private GameSession session;
        private bool steering;
        private bool stickSteering;
        private const float HeadingResendSeconds = 0.08f;
        private float lastThrust;
        /// <summary>
        /// NaN marks that no heading has been sent. Any comparison with NaN fails, so the first
        /// heading always counts as changed.
        /// </summary>
        private float lastHeading = float.NaN;
        private float lastHeadingSentAt;

        public void Init(SelbevanApp selbevanApp, Camera camera)
        {
            app = selbevanApp;
            session = app.Session;
            // A death drops all held steering and boost, so a respawn starts idle.
            session.Died += (loss, killer) => { ReleaseHeld(); };
            if (SelbevanApp.Touch) EnhancedTouchSupport.Enable();
        }

        private void OnApplicationFocus(bool focused)
        {
            if (focused) return;
            // Alt-tab stole keyups and up-touches: release the lot here rather
            // than leave controls held.
            ReleaseHeld();
            if (SelbevanApp.Touch) ResetTouches();
        }

        private void OnApplicationPause(bool paused)
        {
            if (!paused || session == null) return;
            // Mobile pauses the player rather than defocusing it: same story,
            // releases queued on the way out never reach the server.
            ReleaseHeld();
            if (SelbevanApp.Touch) ResetTouches();
        }

        private void ReleaseHeld()
        {
            ReleaseSteering();
            session?.SetBoost(false);
        }

        /// <summary>
        /// Clears every steering source and, if a heading was quoted, tells the
        /// server to stop steering; a fresh press later will re-quote.
        /// </summary>
        private void ReleaseSteering()
        {
            stickSteering = false;
            mouseSteering = false;
            if (!steering) return;
            steering = false;
            lastHeading = float.NaN;
            session.SetHeading(null, 0);
        }

        /// <summary>
        /// Input first, every frame, timed under its own probe.
        /// </summary>
        private void Update()
        {
            using (PerfProbe.Scope _ = PerfProbe.Time("input")) UpdateTimed();
        }

        private void UpdateTimed()
        {
            // Always, even text-focused: a tap outside the field has to be seen
            // to blur it.
            if (session != null && SelbevanApp.Touch) SampleContacts();
            // Outside play every held input is dropped each frame, so nothing carries into the
            // next session phase.
            if (session == null || session.Phase != SessionPhase.Playing)
            {
                steering = stickSteering = mouseSteering = false;
                session?.SetBoost(false);
                if (session != null && SelbevanApp.Touch) ResetTouches();
                return;
            }

            Keyboard keyboard = Keyboard.current;
            Pointer pointer = Pointer.current;
            bool typing = app.TextFocused;
            if (SelbevanApp.Touch)
            {
                // Plug or unplug mid-game reclaims the layout you actually hold.
                WatchInputKind(keyboard, typing);
                // Touchscreens have no click-away: tapping off the UI blurs the
                // field, the way tapping off it dismisses a phone keyboard.
                if (typing && TappedOutsideUi()) app.BlurText();
            }
            // Escape steps back one level at a time: dialog, build, search,
            // chat, text field, the open shell, the target, then the game menu.
            if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
            {
                if (!app.CloseTopDialog())
                {
                    if (app.Hud.BuildOpen) app.Hud.CloseBuild();
                    else if (app.Shell.SearchOpen) app.Shell.CloseSearch();
                    else if (app.Hud.ChatOpen) app.Hud.CloseChat();
                    else if (typing) app.BlurText();
                    else if (app.Shell.IsOpen) app.Shell.Back();
                    else if (session.TargetId != 0) session.ClearTarget();
                    else if (session.Phase == SessionPhase.Playing
                             || session.Phase == SessionPhase.Reconnecting)
                        app.Shell.Open("system.game");
                }
                // Escape may have blurred the field, so typing is read again before Tab and the
                // hotkeys below.
                typing = app.TextFocused;
            }

            if (keyboard != null && session.Phase == SessionPhase.Playing && keyboard.tabKey.wasPressedThisFrame
                && !app.Shell.SearchOpen && (!typing || app.Hud.ChatOpen)
                && !(app.Trade.IsOpen || app.Feedback.IsOpen || app.Admin.IsOpen || app.Demo.IsOpen || app.Players.IsOpen))
            {
                app.Hud.CloseChat();
                app.Shell.ToggleCentre();
            }

            // Hotkeys go up before the typing guard: the navigation surface
            // stays open while the human types, and a bare key never fires
            // into a focused field. Dialogs freeze them the way they freeze
            // every other key here.
            var nav = session.Phase == SessionPhase.Playing && keyboard != null;
            if (nav && !(app.Trade.IsOpen || app.Feedback.IsOpen || app.Admin.IsOpen
                         || app.Demo.IsOpen || app.Players.IsOpen))
                HandleNavKeys(keyboard, typing);

            // Typing, an overlay or death releases held controls every frame, so a key held across
            // that change can't keep steering or boosting.
            if (typing || app.OverlayOpen || !session.SelfAlive)
            {
                ReleaseHeld();
                if (SelbevanApp.Touch) ResetTouches();
                return;
            }

            if (keyboard != null) HandleKeyboard(keyboard);
            if (SelbevanApp.Touch) HandleTouchDevice();
            else if (pointer != null) HandlePointer(pointer);
            if (!SelbevanApp.Touch) DevPointerFrame();
        }

        /// <summary>
        /// The navigation surface's hotkeys. Q/E step through the areas of the
        /// open shell and 1-7 jump straight to a tab; a node's hotkey runs its
        /// action or toggles its surface; Ctrl/Cmd+K and slash open search.
        /// Open dialogs freeze the lot.
        /// </summary>
        private void HandleNavKeys(Keyboard keyboard, bool typing)
        {
            bool chord = keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed
                         || keyboard.leftCommandKey.isPressed || keyboard.rightCommandKey.isPressed;
            // The chord is checked before the typing guard, so Ctrl/Cmd+K opens search even from
            // inside a field.
            if (chord && KeyDown(keyboard, "K")) { app.Shell.OpenSearch(); return; }
            // A bare press into a text field never fires a surface; the chord
            // above still does.
            if (typing || chord) return;

            if (keyboard.slashKey.wasPressedThisFrame && !app.Hud.ChatOpen)
            { app.Shell.OpenSearch(); return; }

            if (app.Shell.IsOpen)
            {
                if (keyboard.qKey.wasPressedThisFrame) app.Shell.StepArea(-1);
                else if (keyboard.eKey.wasPressedThisFrame) app.Shell.StepArea(1);
                for (var i = 0; i < digitKeys.Length; i++)
                {
                    if (keyboard[digitKeys[i]].wasPressedThisFrame) app.Shell.OpenTabNumber(i + 1);
                }
            }

            foreach (var node in app.Shell.Tree.All)
            {
                // The first matching shown node wins, so duplicate hotkeys resolve in tree order.
                if (!(node.Hotkey.Length == 1 && node.Shown() && KeyDown(keyboard, node.Hotkey))) continue;
                if (node.Kind == NavKind.Action) { node.Run?.Invoke(); return; }
                app.Shell.Toggle(node.Id);
                return;
            }
        }

        /// <summary>A letter pressed on the current layout; a key the layout lacks reads as not pressed.</summary>
        private static bool KeyDown(Keyboard keyboard, string letter)
        {
            var key = keyboard.FindKeyOnCurrentKeyboardLayout(letter);
            return key != null && key.wasPressedThisFrame;
        }

        private void HandleKeyboard(Keyboard keyboard)
        {
            float x = 0;
            float y = 0;
            // Screen-style axes, with up as negative y. W plus D gives Atan2(-1, 1), which is -45
            // degrees. Opposite keys cancel to zero and count as released.
            if (keyboard.wKey.isPressed || keyboard.upArrowKey.isPressed) y -= 1;
            if (keyboard.sKey.isPressed || keyboard.downArrowKey.isPressed) y += 1;
            if (keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed) x -= 1;
            if (keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed) x += 1;

            if (x != 0 || y != 0)
            {
                var heading = Mathf.Atan2(y, x);
                // A new press always quotes at once. While held, a changed heading goes out only
                // after HeadingResendSeconds, so rapid key chords can't flood the server. An
                // unchanged heading is never re-sent from here.
                if (!steering
                    || (!Mathf.Approximately(heading, lastHeading)
                        && Time.unscaledTime - lastHeadingSentAt >= HeadingResendSeconds))
                {
                    steering = true;
                    lastHeading = heading;
                    lastHeadingSentAt = Time.unscaledTime;
                    session.SetHeading(heading, 1.0);
                }
            }
            else if (!stickSteering && !mouseSteering)
            {
                ReleaseSteering();
            }

            if (keyboard.spaceKey.wasPressedThisFrame)
            {
                // Space and Q fire only after picking a target when none is set.
                if (session.TargetId == 0) session.CycleTarget();
                session.SetFiring(true);
            }
            else if (keyboard.spaceKey.wasReleasedThisFrame) session.SetFiring(false);

            if (keyboard.qKey.wasPressedThisFrame)
            {
                if (session.TargetId == 0) session.CycleTarget();
                session.SetFiring2(true);
            }
            else if (keyboard.qKey.wasReleasedThisFrame) session.SetFiring2(false);

            // E picks the next target and opens fire on it at once. Spacebar
            // picks one only when nothing is targeted, and fires while held.
            if (keyboard.eKey.wasPressedThisFrame)
            {
                session.CycleTarget();
                if (session.TargetId != 0) session.SetFiring(true);
            }

            if (session.HoldAbility != null)
            {
                // Hold: on while R is down, off the moment it lets go.
                if (keyboard.rKey.wasPressedThisFrame) session.SetBoost(true);
                else if (keyboard.rKey.wasReleasedThisFrame) session.SetBoost(false);
            }
            else if (keyboard.rKey.wasPressedThisFrame) session.ActivateAbility();

            var drone = keyboard.FindKeyOnCurrentKeyboardLayout("Y");
            var droneAttack = keyboard.FindKeyOnCurrentKeyboardLayout("X");
            var droneReturn = keyboard.FindKeyOnCurrentKeyboardLayout("Z");
            var ctrl = keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed;
            if (app.Hud.DroneBarActive)
            {
                // Y drives the drone wheel through press, hold and release;
                // X, Z and H give attack, return and guard orders, and Ctrl
                // with 1-4 runs the bar's actions.
                var droneGuard = keyboard.FindKeyOnCurrentKeyboardLayout("H");
                if (drone != null && drone.wasPressedThisFrame) app.Hud.DroneWheelKeyDown();
                if (drone != null && drone.isPressed) app.Hud.DroneWheelKeyHeld();
                if (drone != null && drone.wasReleasedThisFrame) app.Hud.DroneWheelKeyUp();
                if (droneAttack != null && droneAttack.wasPressedThisFrame)
                    app.Hud.DroneBarOrder(DroneOrder.Attack);
                if (droneReturn != null && droneReturn.wasPressedThisFrame)
                    app.Hud.DroneBarOrder(DroneOrder.Return);
                if (droneGuard != null && droneGuard.wasPressedThisFrame)
                    app.Hud.DroneBarOrder(DroneOrder.Guard);
                if (ctrl)
                {
                    var dronePresets = new[] { keyboard.digit1Key, keyboard.digit2Key, keyboard.digit3Key, keyboard.digit4Key };
                    for (var i = 0; i < dronePresets.Length; i++)
                        if (dronePresets[i].wasPressedThisFrame) app.Hud.DroneBarActionAt(i);
                }
            }
            else
            {
                if (drone != null && drone.wasPressedThisFrame) app.Hud.DroneFollow();
                if (droneAttack != null && droneAttack.wasPressedThisFrame) app.Hud.DroneAttack();
                if (droneReturn != null && droneReturn.wasPressedThisFrame) app.Hud.DroneReturn();
            }

            if (keyboard.fKey.wasPressedThisFrame && app.Hud.CurrentPortalId.Length > 0)
            {
                session.EnterPortal(app.Hud.CurrentPortalId);
            }

            if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)
            {
                app.Hud.OpenChat();
            }

            // 1-0 pick ammo by slot; Shift is passed along with the choice.
            // Ctrl belongs to the drone bar while it is active, so its chord
            // lands there alone.
            bool shift = keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed;
            var digits = new[] { keyboard.digit1Key, keyboard.digit2Key, keyboard.digit3Key,
                keyboard.digit4Key, keyboard.digit5Key, keyboard.digit6Key, keyboard.digit7Key,
                keyboard.digit8Key, keyboard.digit9Key, keyboard.digit0Key };
            for (int i = 0; i < digits.Length; i++)
            {
                // Ctrl with 1-4 goes to the drone bar alone while it is active. Otherwise a digit
                // selects ammo slot i, with 0 being the tenth slot, index 9.
                if (digits[i].wasPressedThisFrame && (!ctrl || !app.Hud.DroneBarActive))
                    session.SelectAmmoSlot(i, shift);
            }
        }

        /// <summary>
        /// Builds this frame's contact list from the enhanced touch API, with
        /// the left mouse button added as one more finger when the mouse counts
        /// as one.
        /// </summary>
        private void SampleContacts()
        {
            var touchscreen = Touchscreen.current != null;
            var mouse = Mouse.current;
            // On a phone with a touchscreen the mouse is ignored as a finger. A tablet, or a
            // device with no touchscreen, folds the left button into the contact list.
            mouseIsFinger = mouse != null && !(touchscreen && SelbevanApp.Device != DeviceClass.Tablet);
            contacts.Clear();
            if (touchscreen)
            {
                foreach (var touch in UnityEngine.InputSystem.EnhancedTouch.Touch.activeTouches)
                {
                    var ended = touch.phase == UnityEngine.InputSystem.TouchPhase.Ended;
                    var cancelled = touch.phase == UnityEngine.InputSystem.TouchPhase.Canceled;
                    // A finger first seen without a Began phase is treated as beginning, so a
                    // touch caught mid-move is still claimed. seenFingers holds the previous
                    // frame's contacts until it is rebuilt below.
                    var began = touch.phase == UnityEngine.InputSystem.TouchPhase.Began
                                || !seenFingers.Contains(touch.touchId);
                    contacts.Add(new Contact { Id = touch.touchId, Screen = touch.screenPosition,
                        Began = began, Ended = ended, Cancelled = cancelled });
                }
            }
            if (mouseIsFinger)
            {
                var button = mouse.leftButton;
                if (button.isPressed || button.wasPressedThisFrame || button.wasReleasedThisFrame)
                    contacts.Add(new Contact { Id = MouseFinger,
                        Screen = mouse.position.ReadValue(),
                        Began = button.wasPressedThisFrame, Ended = button.wasReleasedThisFrame });
            }
            // seenFingers is rebuilt last, so it keeps only contacts still down at the end of this
            // frame. HandleTouchDevice relies on it to detect fingers that vanished.
            seenFingers.Clear();
            foreach (var contact in contacts)
                if (!contact.Ended && !contact.Cancelled) seenFingers.Add(contact.Id);
        }

        /// <summary>Touch devices drive off their own contact list, every id told apart.</summary>
        private void HandleTouchDevice()
        {
            foreach (var contact in contacts) HandleContact(contact);
            // A stick or world finger that dropped out of the contact list without an Ended phase
            // is cancelled, so the stick and follow state can't stay stuck on.
            if (stickFinger != NoFinger && !seenFingers.Contains(stickFinger))
                EndStick(default, true);
            if (worldFinger != NoFinger && !seenFingers.Contains(worldFinger))
                EndWorldTouch(default, true);
            // Fingers on controls that vanished without a release are cancelled.
            for (var i = uiFingers.Count - 1; i >= 0; i--)
            {
                if (seenFingers.Contains(uiFingers[i])) continue;
                app.Hud.TouchUp(uiFingers[i], Vector2.zero, true);
                uiFingers.RemoveAt(i);
            }
            // When no finger at all remains, any stale ids are dropped, so liveFingers can't grow
            // from lost releases.
            if (seenFingers.Count == 0) liveFingers.Clear();
            // A mouse beside the touchscreen drives the pointer path while no
            // world finger is down and the touch controls are hidden.
            var mouse = Mouse.current;
            if (!mouseIsFinger && mouse != null && !app.Hud.TouchControlsActive && worldFinger == NoFinger)
                HandlePointer(mouse);
        }

        private void HandleContact(Contact contact)
        {
            if (contact.Began)
            {
                liveFingers.Add(contact.Id);
                app.Hud.TouchWake();
                var panelPosition = ToPanel(contact.Screen);
                // Each landing finger is claimed by exactly one role, in this order: UI control,
                // then stick, then world. A second finger in the stick zone falls through to the
                // world role, if that role is free.
                if (app.IsPointerOverUi(contact.Screen))
                {
                    app.Hud.TouchDown(contact.Id, panelPosition);
                    uiFingers.Add(contact.Id);
                }
                else if (stickFinger == NoFinger && app.Hud.InStickZone(panelPosition))
                {
                    stickFinger = contact.Id;
                    stickOrigin = panelPosition;
                    stickStartScreen = contact.Screen;
                    stickStartedAt = Time.unscaledTime;
                    stickMoved = false;
                    app.Hud.StickSet(panelPosition, Vector2.zero);
                }
                else if (worldFinger == NoFinger)
                {
                    worldFinger = contact.Id;
                    pressed = true;
                    following = false;
                    pressScreen = contact.Screen;
                    pressedAt = Time.unscaledTime;
                }
            }
            else if (!liveFingers.Contains(contact.Id)) return;

            var done = contact.Ended || contact.Cancelled;
            if (contact.Id == stickFinger)
            {
                if (done) EndStick(contact, contact.Cancelled);
                else DriveStick(contact);
            }
            else if (contact.Id == worldFinger)
            {
                if (done) EndWorldTouch(contact, contact.Cancelled);
                else DriveWorldTouch(contact);
            }
            else if (done && uiFingers.Remove(contact.Id))
                app.Hud.TouchUp(contact.Id, ToPanel(contact.Screen), contact.Cancelled);
            if (done) liveFingers.Remove(contact.Id);
        }

        /// <summary>Inside this fraction of the radius the stick does nothing.</summary>
        private const float StickDeadZone = 0.16f;
        private const float StickFullThrust = 0.72f;
        /// <summary>A stick press shorter than this that never moved counts as a tap.</summary>
        private const float StickTapSeconds = 0.3f;

        /// <summary>
        /// The stick's origin rides behind the finger outside its radius. While
        /// a build is open it nudges the build instead of steering.
        /// </summary>
        private void DriveStick(Contact contact)
        {
            float radius = app.Hud.StickRadius;
            Vector2 rawOffset = ToPanel(contact.Screen) - stickOrigin;
            float rawDistance = rawOffset.magnitude;
            // The origin follows the finger: position and meaning stay in one disc.
            if (rawDistance > radius)
            {
                stickOrigin += rawOffset / rawDistance * (rawDistance - radius);
                rawOffset = rawOffset / rawDistance * radius;
                rawDistance = radius;
            }
            var fraction = rawDistance / radius;
            if (fraction > StickDeadZone) stickMoved = true;
            app.Hud.StickSet(stickOrigin, rawOffset);
            if (app.Hud.BuildOpen)
            {
                // An open build takes the stick over for nudging, so any heading it had quoted is
                // withdrawn first.
                if (stickSteering) ReleaseSteering();
                if (fraction > StickDeadZone)
                    app.Hud.BuildNudge(rawOffset / radius * BuildNudgeSpeed * Time.unscaledDeltaTime);
                return;
            }
            if (fraction <= StickDeadZone)
            {
                if (stickSteering) ReleaseSteering();
                return;
            }
            var heading = Mathf.Atan2(rawOffset.y, rawOffset.x);
            // Past the dead zone the thrust climbs in fifths, reaching full at
            // StickFullThrust and never dropping below a fifth.
            const float StickEdgeScale = StickFullThrust - StickDeadZone;
            const float StickMinThrust = 0.2f;
            // Worked example with StickDeadZone 0.16 and StickFullThrust 0.72: a fraction of 0.44
            // gives (0.44 - 0.16) / 0.56 = 0.5, times 5 is 2.5, rounded up to 3, so the thrust is
            // 0.6. Any fraction of 0.72 or more clamps to 1.
            var thrust = Mathf.Max(StickMinThrust, Mathf.Ceil(Mathf.Clamp01((fraction - StickDeadZone) / StickEdgeScale) * 5) / 5);
            // A send is skipped only when the turn is within 2 degrees and the thrust step is
            // unchanged. Small finger jitter then sends nothing, and any change of step goes out.
            if (stickSteering && Mathf.Abs(Mathf.DeltaAngle(heading * Mathf.Rad2Deg, lastHeading * Mathf.Rad2Deg)) <= 2
                && Mathf.Approximately(thrust, lastThrust))
                return;
            // Even a real change waits out HeadingResendSeconds after the last send, so a fast
            // drag sends at most about twelve headings a second. The first stick send always
            // passes, because stickSteering is still false then.
            if (stickSteering && Time.unscaledTime - lastHeadingSentAt < HeadingResendSeconds)
                return;
            steering = stickSteering = true;
            lastHeading = heading;
            lastThrust = thrust;
            lastHeadingSentAt = Time.unscaledTime;
            session.SetHeading(heading, thrust);
        }

        private void EndStick(Contact contact, bool cancelled)
        {
            stickFinger = NoFinger;
            app.Hud.StickRelease();
            if (stickSteering) ReleaseSteering();
            // A short, stationary press on the stick is a tap on whatever the
            // zone covers: an entity first, else the structure under it.
            if (cancelled || stickMoved || Time.unscaledTime - stickStartedAt >= StickTapSeconds) return;
            if (!TapEntity(stickStartScreen)) app.Hud.SelectStructureAt(app.World.ScreenToWorld(stickStartScreen));
        }

        private void DriveWorldTouch(Contact contact)
        {
            if (!pressed) return;
            if (!following)
            {
                var held = Time.unscaledTime - pressedAt >= FollowHoldSeconds;
                var moved = (ToPanel(contact.Screen) - ToPanel(pressScreen)).magnitude >= TouchFollowMove;
                // Hold-to-follow never starts over a hostile or a collectable within TouchRadius,
                // so a long press on a target still ends as a tap on it.
                if ((held || moved) && HostileNear(pressScreen) == 0
                    && !(CollectableNear(pressScreen, out _)))
                {
                    following = true;
                    // A sentinel far from any screen point, so the first follow update passes the
                    // FollowResendPx check.
                    lastFollowScreen = new Vector2(float.MinValue, float.MinValue);
                    session.ReleaseAllFiring();
                }
            }
            if (!following) return;
            // Follow moves are sent only after the finger has travelled FollowResendPx and
            // HeadingResendSeconds has passed.
            if ((contact.Screen - lastFollowScreen).magnitude < FollowResendPx) return;
            if (Time.unscaledTime - lastFollowSentAt < HeadingResendSeconds) return;
            lastFollowScreen = contact.Screen;
            lastFollowSentAt = Time.unscaledTime;
            var world = app.World.ScreenToWorld(contact.Screen);
            session.MoveTo(world.x, world.y);
        }

        private void EndWorldTouch(Contact contact, bool cancelled)
        {
            worldFinger = NoFinger;
            var wasPressed = pressed;
            var hadFollow = following;
            pressed = following = false;
            // A cancelled touch does nothing on lift. An ended follow sends one final move to the
            // lift point, so the ship ends up exactly where the finger left.
            if (cancelled || !wasPressed) return;
            if (hadFollow)
            {
                var world = app.World.ScreenToWorld(contact.Screen);
                session.MoveTo(world.x, world.y);
                app.World.PulseMoveTarget(world);
                return;
            }
            TapWorld(pressScreen);
        }

        private void ResetTouches()
        {
            if (stickFinger != NoFinger) { stickFinger = NoFinger; app.Hud.StickRelease(); }
            if (worldFinger != NoFinger) { worldFinger = NoFinger; pressed = following = false; }
            if (uiFingers.Count > 0)
            {
                uiFingers.Clear();
                app.Hud.TouchCancelAll();
            }
            liveFingers.Clear();
        }

        /// <summary>
        /// An exact world hit first; failing that, the nearest hostile within
        /// TouchRadius panel units of the tap.
        /// </summary>
        private ulong HostileNear(Vector2 screen)
        {
            var world = app.World.ScreenToWorld(screen);
            var exact = app.World.HostileAt(world);
            if (exact != 0) return exact;
            var panel = ToPanel(screen);
            ulong best = 0;
            float bestDistance = TouchRadius;
            foreach (var e in session.Frame)
            {
                if (!session.IsHostile(e)) continue;
                var distance = (app.World.WorldToPanel(new Vector2((float)e.X, (float)e.Y)) - panel).magnitude;
                // The search starts at TouchRadius, so nothing farther away than that is ever
                // chosen. A tie keeps the later entity in the frame.
                if (distance <= bestDistance) { bestDistance = distance; best = e.Id; }
            }
            return best;
        }

        /// <summary>Collectables are too small to hit reliably by their rim.</summary>
        private bool CollectableNear(Vector2 screen, out EntityState found)
        {
            if (app.World.CollectableAt(app.World.ScreenToWorld(screen), out found)) return true;
            var panel = ToPanel(screen);
            var bestDistance = TouchRadius;
            var any = false;
            foreach (var e in session.Frame)
            {
                if (!GameSession.IsCollectable(e.Kind)) continue;
                var distance = (app.World.WorldToPanel(new Vector2((float)e.X, (float)e.Y)) - panel).magnitude;
                if (distance <= bestDistance) { bestDistance = distance; found = e; any = true; }
            }
            return any;
        }

        /// <summary>
        /// One tap, world side: build first, then attack or collect, then fly.
        /// </summary>
        private void TapWorld(Vector2 screen)
        {
            var world = app.World.ScreenToWorld(screen);
            if (app.Hud.BuildClick(world)) return;
            if (TapEntity(screen)) return;
            ClickWorld(world);
        }

        /// <summary>The entity verbs of a tap: a build click, an attack, a pickup.</summary>
        private bool TapEntity(Vector2 screen)
        {
            var world = app.World.ScreenToWorld(screen);
            // TapWorld has already tried BuildClick before calling here. This repeat matters for
            // the stick-tap path, which calls TapEntity directly.
            if (app.Hud.BuildClick(world)) return true;
            var hostile = HostileNear(screen);
            if (hostile != 0)
            {
                session.Attack(hostile);
                return true;
            }
            if (CollectableNear(screen, out var collectable))
            {
                session.Collect(collectable.Id, collectable.X, collectable.Y);
                app.World.PulseMoveTarget(new Vector2((float)collectable.X, (float)collectable.Y));
                return true;
            }
            return false;
        }

        /// <summary>A press on the world: build, attack, collect, or move to the point.</summary>
        public void ClickWorld(Vector2 world)
        {
            if (app.Hud.BuildClick(world)) return;
            var hostile = app.World.HostileAt(world);
            if (hostile != 0)
            {
                session.Attack(hostile);
                return;
            }
            if (app.World.CollectableAt(world, out var collectable))
            {
                session.Collect(collectable.Id, collectable.X, collectable.Y);
                app.World.PulseMoveTarget(new Vector2((float)collectable.X, (float)collectable.Y));
                return;
            }
            // A plain move also updates structure selection before it flies.
            app.Hud.SelectStructureAt(world);
            // A plain move releases any fire still held.
            session.ReleaseAllFiring();
            session.MoveTo(world.x, world.y);
            app.World.PulseMoveTarget(world);
        }

        // ------------------------------------------------------------------
        // Pointer: a click acts on the world, and a hold or drag that starts
        // on empty space flies toward the cursor.
        // ------------------------------------------------------------------

        /// <summary>A press held this long, or dragged FollowMovePx, turns into follow.</summary>
        private const float FollowHoldSeconds = 0.18f;
        private const float FollowMovePx = 16f;
        private const float FollowResendPx = 8f;
        /// <summary>Cursor hold-to-fly: the desktop match to the touch follow drag.</summary>
        private const float FollowStopDistance = 28f;
        private const float FollowFullThrustDistance = 140f;
        private float lastThrustSent = -1f;
        private bool pressed;
        private bool following;
        private Vector2 pressScreen;
        private Vector2 lastFollowScreen;
        private float pressedAt;
        private float lastFollowSentAt;
        private void HandlePointer(Pointer pointer)
        {
            // While the dev lane is active, the real pointer is ignored, so the two can't
            // interleave press and release.
            if (devPointer.HasValue) return; // the dev lane drives the pointer this frame
            PointerFrame(pointer.position.ReadValue(), pointer.press.wasPressedThisFrame,
                pointer.press.isPressed, pointer.press.wasReleasedThisFrame);
        }

        /// <summary>
        /// The dev pointer: set from outside, it drives the very pointer path a
        /// player's would. Press at the point, hold, move, lift.
        /// </summary>
        public static Vector2? DevPointerAt;
        private Vector2? devPointer;
        private bool devPointerDown;

        private void DevPointerFrame()
        {
            var at = DevPointerAt;
            if (at.HasValue)
            {
                // The first frame with DevPointerAt set counts as the press. When it is cleared, a
                // release is sent at the last point used.
                var began = !devPointerDown;
                devPointerDown = true;
                devPointer = at;
                PointerFrame(at.Value, began, true, false);
            }
            else if (devPointerDown)
            {
                devPointerDown = false;
                PointerFrame(devPointer.Value, false, false, true);
                devPointer = null;
            }
        }

        private void PointerFrame(Vector2 screen, bool pressedNow, bool isDown, bool releasedNow)
        {
            if (pressedNow)
            {
                // Presses that start on the UI belong to it.
                pressed = !app.IsPointerOverUi(screen);
                following = false;
                pressScreen = screen;
                pressedAt = Time.unscaledTime;
            }

            if (!pressed) return;

            // Promote to follow once the hold or drag passes its threshold,
            // unless the press started on a hostile or a collectable.
            if (isDown && !following)
            {
                var held = Time.unscaledTime - pressedAt >= FollowHoldSeconds;
                var moved = (screen - pressScreen).magnitude >= FollowMovePx;
                var overTarget = app.World.HostileAt(app.World.ScreenToWorld(pressScreen)) != 0
                    || app.World.CollectableAt(app.World.ScreenToWorld(pressScreen), out _);
                if ((held || moved) && !overTarget)
                {
                    following = true;
                    lastFollowScreen = new Vector2(float.MinValue, float.MinValue);
                    session.ReleaseAllFiring();
                }
            }

            if (following && isDown && session.HasSelf
                && Time.unscaledTime - lastFollowSentAt >= HeadingResendSeconds)
            {
                var world = app.World.ScreenToWorld(screen);
                var self = session.Self;
                var away = new Vector2(world.x - (float)self.X, world.y - (float)self.Y);
                var distance = away.magnitude;
                // Worked example: at 98 units away, (98 - 28) / 140 = 0.5 thrust. Inside 28 units
                // the thrust is 0 but the heading is kept. Full thrust starts at 168 units.
                var thrust = distance < FollowStopDistance ? 0f
                    : Mathf.Clamp01((distance - FollowStopDistance) / FollowFullThrustDistance);
                thrust = Mathf.Round(thrust * 10) / 10f; // rounded to tenths
                // A cursor on top of the ship has no direction, so the last heading is reused. It
                // is NaN if none was ever sent.
                var heading = distance > 0.01f ? Mathf.Atan2(away.y, away.x) : lastHeading;
                var turned = float.IsNaN(lastHeading)
                    || Mathf.Abs(Mathf.DeltaAngle(heading * Mathf.Rad2Deg, lastHeading * Mathf.Rad2Deg)) > 1.5f;
                // Re-sent only on the first send, a turn over 1.5 degrees, or a change of a tenth
                // in thrust, and always at most once per HeadingResendSeconds.
                if (!mouseSteering || turned || !Mathf.Approximately(thrust, lastThrustSent))
                {
                    lastFollowSentAt = Time.unscaledTime;
                    mouseSteering = steering = true;
                    lastHeading = heading;
                    lastThrustSent = thrust;
                    session.SetHeading(heading, thrust);
                }
            }

            if (releasedNow)
            {
                pressed = false;
                var world = app.World.ScreenToWorld(screen);
                if (following)
                {
                    following = false;
                    mouseSteering = false;
                    steering = false;
                    lastHeading = float.NaN;
                    lastThrustSent = -1f;
                    session.MoveTo(world.x, world.y);
                    app.World.PulseMoveTarget(world);
                }
                else ClickWorld(app.World.ScreenToWorld(pressScreen));
            }
        }

        /// <summary>
        /// Any finger landing wakes the touch controls. On tablets, real
        /// keyboard or mouse input tells the HUD hardware is in use; merely
        /// plugging a device in changes nothing.
        /// </summary>
        private void WatchInputKind(Keyboard keyboard, bool typing)
        {
            var touchscreen = Touchscreen.current;
            if (touchscreen == null) return;
            if (touchscreen.primaryTouch.press.wasPressedThisFrame) app.Hud.TouchWake();
            // Only tablets switch to hardware input.
            if (SelbevanApp.Device != DeviceClass.Tablet) return;

            var hardware = !typing && keyboard != null && keyboard.anyKey.wasPressedThisFrame;
            var mouse = Mouse.current;
            if (mouse != null)
            {
                // More than 2 pixels of mouse travel, a click or a scroll counts as hardware use.
                // A small jolt to the desk doesn't count.
                if (mouse.delta.ReadValue().sqrMagnitude > 4
                    || mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame
                    || mouse.scroll.ReadValue().sqrMagnitude > 0) hardware = true;
            }
            if (hardware) app.Hud.HardwareInputUsed();
        }

        /// <summary>True when a contact began this frame off the UI.</summary>
        private bool TappedOutsideUi()
        {
            foreach (var contact in contacts)
            {
                if (!contact.Began) continue;
                if (!app.IsPointerOverUi(contact.Screen)) return true;
            }
            return false;
        }

        private Vector2 ToPanel(Vector2 screen)
        {
            var panel = app.Hud.Root.panel;
            if (panel == null) return Vector2.zero;
            // Input System screen y runs from the bottom and the panel's y from the top, hence the
            // flip. With no panel, everything maps to the origin.
            return UnityEngine.UIElements.RuntimePanelUtils.ScreenToPanel(panel,
                new Vector2(screen.x, Screen.height - screen.y));
        }

        /// <summary>
        /// int.MinValue can never equal a touch id or MouseFinger.
        /// </summary>
        private const int NoFinger = int.MinValue;
        /// <summary>The id given to the mouse when it counts as a finger.</summary>
        private const int MouseFinger = -1;
        private const float TouchFollowMove = 14f;
        private const float BuildNudgeSpeed = 320f;
        /// <summary>Reach, in panel units, of a tap around a hostile or a collectable.</summary>
        private const float TouchRadius = 24f;
        private int stickFinger = NoFinger;
        private int worldFinger = NoFinger;
        private bool mouseIsFinger;
        private Vector2 stickOrigin;
        private Vector2 stickStartScreen;
        private float stickStartedAt;
        private bool stickMoved;

        private struct Contact
        {
            public int Id;
            public Vector2 Screen;
            public bool Began;
            public bool Ended;
            public bool Cancelled;
        }
        private readonly List<Contact> contacts = new List<Contact>();
        private readonly HashSet<int> liveFingers = new HashSet<int>();
        private readonly HashSet<int> seenFingers = new HashSet<int>();
        /// <summary>Fingers that landed on UI controls.</summary>
        private readonly List<int> uiFingers = new List<int>();

        private static readonly Key[] digitKeys =
        {
            Key.Digit1, Key.Digit2, Key.Digit3, Key.Digit4, Key.Digit5, Key.Digit6, Key.Digit7
        };

        private bool mouseSteering;
    }
}
