// Stand-in for the engine's Input System: keyboard, mouse and pointer fed by the player's typed
// commands (InputFeed); gamepads and touchscreens only when a device is added. State is taken once
// a frame, before Update.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.DualShock;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Unlike the engine's Key enum, this one has no numpad digit or operator keys, so F1 to F12
    /// carry other numeric values than they do in the engine.
    /// </summary>
    public enum Key
    {
        None,
        Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash,
        LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta,
        ContextMenu, Escape, LeftArrow, RightArrow, UpArrow, DownArrow,
        Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock,
        NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftCommand = LeftMeta, RightCommand = RightMeta,
    }

    public enum TouchPhase { None, Began, Moved, Ended, Canceled, Stationary }

    public static class InputSystem
    {
        internal static readonly List<InputDevice> devices = new List<InputDevice>();
        static readonly List<(InputDevice device, GamepadState state)> queued = new List<(InputDevice, GamepadState)>();
        static bool hooked;

        // A desktop has a keyboard and a mouse from the start.
        internal static void Hook()
        {
            if (hooked) return;
            hooked = true;
            EngineHost.BeforeUpdate += Update;
            EngineHost.AfterUpdate += UI.PadNavigation.AfterUpdate;
            AddDevice<Keyboard>("Keyboard");
            AddDevice<Mouse>("Mouse");
        }

        /// <summary>
        /// The name argument is ignored here, while the engine gives the new device that name.
        /// </summary>
        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice, new()
        {
            var device = new TDevice();
            device.Added();
            return device;
        }

        // The layout name picks the device kind.
        public static InputDevice AddDevice(string layout, string name = null)
        {
            // The engine looks a layout up by its registered name, but here any layout string that
            // contains one of these words is accepted; for example, "MyGamepadVariant" gives a
            // plain Gamepad. The name argument is ignored.
            InputDevice device =
                layout.Contains("DualShock") || layout.Contains("DualSense") ? new DualShockGamepad() :
                layout.Contains("Gamepad") ? new Gamepad() :
                layout.Contains("Keyboard") ? new Keyboard() :
                layout.Contains("Mouse") ? new Mouse() :
                layout.Contains("Touchscreen") ? new Touchscreen() :
                throw new ArgumentException("Cannot find layout '" + layout + "'");
            device.Added();
            return device;
        }

        public static void RemoveDevice(InputDevice device)
        {
            if (device == null || !devices.Remove(device)) return;
            device.added = false;
            device.Removed();
        }

        // Queued state reaches the device at the next input update (the start of the next frame).
        public static void QueueStateEvent(InputDevice device, GamepadState state)
        {
            Hook();
            queued.Add((device, state));
        }

        static void Update()
        {
            foreach (var d in devices.ToArray()) d.BeginFrame();
            InputFeed.Apply();
            foreach (var (device, state) in queued.ToArray())
                if (device is Gamepad pad && pad.added) pad.Apply(state);
            queued.Clear();
        }
    }

    public abstract class InputControl
    {
        internal virtual void Step() { }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        internal TValue value;
        public virtual TValue ReadValue() => value;
    }

    public class InputDevice : InputControl
    {
        internal bool added;

        public bool wasUpdatedThisFrame { get; internal set; }

        internal void Added()
        {
            added = true;
            InputSystem.Hook();
            InputSystem.devices.Add(this);
            MakeCurrent();
        }

        public virtual void MakeCurrent() { }
        internal virtual void Removed() { }

        internal virtual void BeginFrame()
        {
            wasUpdatedThisFrame = false;
            foreach (var c in controls) c.Step();
        }

        internal readonly List<InputControl> controls = new List<InputControl>();

        internal T Control<T>() where T : InputControl, new()
        {
            var c = new T();
            controls.Add(c);
            return c;
        }
    }

    public class Keyboard : InputDevice
    {
        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        public Keyboard()
        {
            foreach (Key k in Enum.GetValues(typeof(Key)))
                if (k != Key.None && !keys.ContainsKey(k))
                {
                    keys[k] = Control<KeyControl>();
                }
            anyKey = Control<AnyKeyControl>();
            ((AnyKeyControl)anyKey).keyboard = this;
        }

        static Keyboard s_Current;
        /// <summary>
        /// Reading this property runs Hook, which on first use adds a keyboard and a mouse, so here
        /// it returns a keyboard even where no keyboard exists; in the engine the getter only
        /// reports the current device. Pointer.current and Mouse.current behave the same way.
        /// </summary>
        public static Keyboard current { get { InputSystem.Hook(); return s_Current; } }
        public override void MakeCurrent() => s_Current = this;
        internal override void Removed() { if (s_Current == this) s_Current = null; }

        public KeyControl this[Key key] => keys[key];
        public ButtonControl anyKey { get; }
        internal IEnumerable<KeyControl> allKeys => keys.Values;

        // Letters and digits sit where their names say (a US layout).
        public KeyControl FindKeyOnCurrentKeyboardLayout(string displayName)
        {
            if (string.IsNullOrEmpty(displayName)) return null;
            if (displayName.Length == 1 && displayName[0] >= '0' && displayName[0] <= '9')
                return keys[displayName[0] == '0' ? Key.Digit0 : Key.Digit1 + (displayName[0] - '1')];
            return Enum.TryParse(displayName, true, out Key k) && keys.TryGetValue(k, out var c) ? c : null;
        }

        public KeyControl spaceKey => keys[Key.Space];
        public KeyControl enterKey => keys[Key.Enter];
        public KeyControl numpadEnterKey => keys[Key.NumpadEnter];
        public KeyControl tabKey => keys[Key.Tab];
        public KeyControl escapeKey => keys[Key.Escape];
        public KeyControl slashKey => keys[Key.Slash];
        public KeyControl leftShiftKey => keys[Key.LeftShift];
        public KeyControl rightShiftKey => keys[Key.RightShift];
        public KeyControl leftCtrlKey => keys[Key.LeftCtrl];
        public KeyControl rightCtrlKey => keys[Key.RightCtrl];
        public KeyControl leftCommandKey => keys[Key.LeftCommand];
        public KeyControl rightCommandKey => keys[Key.RightCommand];
        public KeyControl upArrowKey => keys[Key.UpArrow];
        public KeyControl downArrowKey => keys[Key.DownArrow];
        public KeyControl leftArrowKey => keys[Key.LeftArrow];
        public KeyControl rightArrowKey => keys[Key.RightArrow];
        public KeyControl aKey => keys[Key.A];
        public KeyControl dKey => keys[Key.D];
        public KeyControl eKey => keys[Key.E];
        public KeyControl fKey => keys[Key.F];
        public KeyControl qKey => keys[Key.Q];
        public KeyControl rKey => keys[Key.R];
        public KeyControl sKey => keys[Key.S];
        public KeyControl wKey => keys[Key.W];
        public KeyControl digit0Key => keys[Key.Digit0];
        public KeyControl digit1Key => keys[Key.Digit1];
        public KeyControl digit2Key => keys[Key.Digit2];
        public KeyControl digit3Key => keys[Key.Digit3];
        public KeyControl digit4Key => keys[Key.Digit4];
        public KeyControl digit5Key => keys[Key.Digit5];
        public KeyControl digit6Key => keys[Key.Digit6];
        public KeyControl digit7Key => keys[Key.Digit7];
        public KeyControl digit8Key => keys[Key.Digit8];
        public KeyControl digit9Key => keys[Key.Digit9];
    }

    public class Pointer : InputDevice
    {
        public Pointer()
        {
            position = Control<Vector2Control>();
            delta = Control<Vector2Control>();
            press = Control<ButtonControl>();
        }

        static Pointer s_Current;
        public static Pointer current { get { InputSystem.Hook(); return s_Current; } }
        public override void MakeCurrent() => s_Current = this;
        internal override void Removed() { if (s_Current == this) s_Current = null; }

        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public ButtonControl press { get; }
    }

    public class Mouse : Pointer
    {
        public Mouse()
        {
            scroll = Control<Vector2Control>();
            leftButton = Control<ButtonControl>();
            rightButton = Control<ButtonControl>();
        }

        static Mouse s_Current;
        public new static Mouse current { get { InputSystem.Hook(); return s_Current; } }
        public override void MakeCurrent() { base.MakeCurrent(); s_Current = this; }
        internal override void Removed() { base.Removed(); if (s_Current == this) s_Current = null; }

        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }

        internal override void BeginFrame()
        {
            base.BeginFrame();
            delta.value = Vector2.zero;
            scroll.value = Vector2.zero;
        }
    }

    public enum GamepadButton
    {
        DpadUp = 0, DpadDown = 1, DpadLeft = 2, DpadRight = 3,
        North = 4, East = 5, South = 6, West = 7,
        LeftStick = 8, RightStick = 9, LeftShoulder = 10, RightShoulder = 11,
        Start = 12, Select = 13,
        LeftTrigger = 32, RightTrigger = 33,
        X = West, Y = North, A = South, B = East,
        Cross = South, Square = West, Triangle = North, Circle = East,
    }

    public class Gamepad : InputDevice
    {
        public Gamepad()
        {
            buttonNorth = Control<ButtonControl>();
            buttonEast = Control<ButtonControl>();
            buttonSouth = Control<ButtonControl>();
            buttonWest = Control<ButtonControl>();
            leftShoulder = Control<ButtonControl>();
            rightShoulder = Control<ButtonControl>();
            leftTrigger = Control<ButtonControl>();
            rightTrigger = Control<ButtonControl>();
            startButton = Control<ButtonControl>();
            selectButton = Control<ButtonControl>();
            leftStick = Control<StickControl>();
            rightStick = Control<StickControl>();
            dpad = Control<DpadControl>();
            dpad.up = Control<ButtonControl>();
            dpad.down = Control<ButtonControl>();
            dpad.left = Control<ButtonControl>();
            dpad.right = Control<ButtonControl>();
        }

        static readonly List<Gamepad> pads = new List<Gamepad>();

        static Gamepad s_Current;
        public static Gamepad current { get { InputSystem.Hook(); return s_Current; } }

        public override void MakeCurrent()
        {
            if (!pads.Contains(this)) pads.Add(this);
            s_Current = this;
        }

        internal override void Removed()
        {
            pads.Remove(this);
            if (s_Current == this) s_Current = pads.Count > 0 ? pads[pads.Count - 1] : null;
        }

        public ButtonControl buttonNorth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public StickControl leftStick { get; }
        public StickControl rightStick { get; }
        public DpadControl dpad { get; }

        internal void Apply(GamepadState s)
        {
            bool Bit(GamepadButton b) => (s.buttons & (1u << (int)b)) != 0;
            static float F(bool on) => on ? 1f : 0f;
            dpad.up.value = F(Bit(GamepadButton.DpadUp));
            dpad.down.value = F(Bit(GamepadButton.DpadDown));
            dpad.left.value = F(Bit(GamepadButton.DpadLeft));
            dpad.right.value = F(Bit(GamepadButton.DpadRight));
            buttonNorth.value = F(Bit(GamepadButton.North));
            buttonEast.value = F(Bit(GamepadButton.East));
            buttonSouth.value = F(Bit(GamepadButton.South));
            buttonWest.value = F(Bit(GamepadButton.West));
            leftShoulder.value = F(Bit(GamepadButton.LeftShoulder));
            rightShoulder.value = F(Bit(GamepadButton.RightShoulder));
            startButton.value = F(Bit(GamepadButton.Start));
            selectButton.value = F(Bit(GamepadButton.Select));
            leftTrigger.value = s.leftTrigger;
            rightTrigger.value = s.rightTrigger;
            leftStick.value = s.leftStick;
            rightStick.value = s.rightStick;
            wasUpdatedThisFrame = true;
        }
    }

    public class Touchscreen : Pointer
    {
        public Touchscreen() { primaryTouch = Control<TouchControl>(); primaryTouch.press = press; }

        static Touchscreen s_Current;
        public new static Touchscreen current { get { InputSystem.Hook(); return s_Current; } }
        public override void MakeCurrent() { base.MakeCurrent(); s_Current = this; }
        internal override void Removed() { base.Removed(); if (s_Current == this) s_Current = null; }

        public TouchControl primaryTouch { get; }
    }

    // The player's typed commands: keys pressed for a frame or held, and mouse taps. Each takes
    // effect at the next input update.
    public static class InputFeed
    {
        sealed class Hold
        {
            public Key key;
            public double seconds;
            public bool down;
            public double until;
        }

        static readonly List<Hold> holds = new List<Hold>();
        static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        static Vector2? tapAt;
        static bool tapDown;
        // The UI hears this frame's keys and taps after the scripts' Update, as in the engine.
        static readonly List<Action> toUi = new List<Action>();

        static InputFeed() => EngineHost.AfterUpdate += () =>
        {
            var due = toUi.ToArray();
            toUi.Clear();
            foreach (var send in due) send();
        };

        static double Now => clock.Elapsed.TotalSeconds;

        public static void Press(Key key, double seconds = 0)
        {
            Devices();
            holds.Add(new Hold { key = key, seconds = seconds });
        }

        // A left button press and release at a screen point (origin at the bottom left).
        public static void Tap(Vector2 screen)
        {
            Devices();
            tapAt = screen;
            tapDown = false;
        }

        static void Devices() => InputSystem.Hook();

        internal static void Apply()
        {
            var keyboard = Keyboard.current;
            if (keyboard != null)
            {
                foreach (var h in holds.ToArray())
                {
                    if (!h.down)
                    {
                        h.down = true;
                        h.until = Now + h.seconds;
                        keyboard[h.key].value = 1f;
                        keyboard.wasUpdatedThisFrame = true;
                        var pressed = h.key;
                        toUi.Add(() => ToPanels(keyboard, pressed));
                    }
                    else if (Now >= h.until)
                    {
                        holds.Remove(h);
                        if (!holds.Exists(o => o.key == h.key)) keyboard[h.key].value = 0f;
                        keyboard.wasUpdatedThisFrame = true;
                    }
                }
            }

            var mouse = Mouse.current;
            if (mouse != null && tapAt.HasValue)
            {
                if (!tapDown)
                {
                    tapDown = true;
                    mouse.delta.value = tapAt.Value - mouse.position.value;
                    mouse.position.value = tapAt.Value;
                    mouse.leftButton.value = mouse.press.value = 1f;
                    mouse.wasUpdatedThisFrame = true;
                    var down = tapAt.Value;
                    toUi.Add(() => ToPanels<UnityEngine.UIElements.PointerDownEvent>(down));
                }
                else
                {
                    mouse.leftButton.value = mouse.press.value = 0f;
                    mouse.wasUpdatedThisFrame = true;
                    var up = tapAt.Value;
                    toUi.Add(() => ToPanels<UnityEngine.UIElements.PointerUpEvent>(up));
                    tapAt = null;
                }
            }
        }

        // The UI hears the key too, as a key press on the focused element.
        static void ToPanels(Keyboard keyboard, Key key)
        {
            bool shift = keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed;
            bool ctrl = keyboard[Key.LeftCtrl].isPressed || keyboard[Key.RightCtrl].isPressed;
            bool command = keyboard.leftCommandKey.isPressed || keyboard.rightCommandKey.isPressed;
            string name = key switch
            {
                Key.Enter => "Return",
                Key.NumpadEnter => "KeypadEnter",
                Key.LeftCtrl => "LeftControl",
                Key.RightCtrl => "RightControl",
                Key.LeftMeta => "LeftCommand",
                Key.RightMeta => "RightCommand",
                >= Key.Digit1 and <= Key.Digit0 => "Alpha" + (key == Key.Digit0 ? 0 : key - Key.Digit1 + 1),
                _ => key.ToString()
            };
            Enum.TryParse(name, out KeyCode code);
            char character =
                key >= Key.A && key <= Key.Z ? (char)((shift ? 'A' : 'a') + (key - Key.A)) :
                key >= Key.Digit1 && key <= Key.Digit9 ? (char)('1' + (key - Key.Digit1)) :
                key == Key.Digit0 ? '0' : key == Key.Space ? ' ' : '\0';
            var navigation =
                key == Key.Tab ? (shift ? UnityEngine.UIElements.NavigationMoveDirection.Previous : UnityEngine.UIElements.NavigationMoveDirection.Next) :
                key == Key.UpArrow ? UnityEngine.UIElements.NavigationMoveDirection.Up :
                key == Key.DownArrow ? UnityEngine.UIElements.NavigationMoveDirection.Down :
                key == Key.LeftArrow ? UnityEngine.UIElements.NavigationMoveDirection.Left :
                key == Key.RightArrow ? UnityEngine.UIElements.NavigationMoveDirection.Right :
                UnityEngine.UIElements.NavigationMoveDirection.None;
            UnityEngine.UIElements.PanelHost.Key(code, character, shift, ctrl, command, navigation);
        }

        // The mouse over the panels: panel y runs down from the top.
        static void ToPanels<T>(Vector2 screen) where T : UnityEngine.UIElements.PointerEventBase<T>, new()
        {
            var at = new Vector2(screen.x, Screen.height - screen.y);
            foreach (var panel in UnityEngine.UIElements.PanelHost.Panels)
                using (var e = UnityEngine.UIElements.PointerEventBase<T>.At(0, at, 0))
                    panel.visualTree.SendEvent(e);
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        const float PressPoint = 0.5f;
        internal float previous;

        public virtual bool isPressed => value >= PressPoint;
        public virtual bool wasPressedThisFrame => isPressed && !(previous >= PressPoint);
        public virtual bool wasReleasedThisFrame => !isPressed && previous >= PressPoint;

        internal override void Step() => previous = value;
    }

    public class KeyControl : ButtonControl { }

    sealed class AnyKeyControl : ButtonControl
    {
        internal Keyboard keyboard;
        bool wasAny;

        bool Any()
        {
            foreach (var k in keyboard.allKeys)
                if (k.isPressed) return true;
            return false;
        }

        public override bool isPressed => Any();
        public override bool wasPressedThisFrame
        {
            get
            {
                foreach (var k in keyboard.allKeys)
                    if (k.wasPressedThisFrame) return true;
                return false;
            }
        }
        public override bool wasReleasedThisFrame => wasAny && !Any();
        public override float ReadValue() => Any() ? 1f : 0f;
        internal override void Step() => wasAny = Any();
    }

    public class Vector2Control : InputControl<Vector2> { }
    public class StickControl : Vector2Control { }

    public class DpadControl : Vector2Control
    {
        public ButtonControl up { get; internal set; }
        public ButtonControl down { get; internal set; }
        public ButtonControl left { get; internal set; }
        public ButtonControl right { get; internal set; }

        public override Vector2 ReadValue() => new Vector2(right.ReadValue() - left.ReadValue(), up.ReadValue() - down.ReadValue());
    }

    public class TouchControl : InputControl
    {
        public ButtonControl press { get; internal set; }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public struct GamepadState
    {
        public uint buttons;
        public Vector2 leftStick;
        public Vector2 rightStick;
        public float leftTrigger;
        public float rightTrigger;

        public GamepadState WithButton(GamepadButton button, bool value = true)
        {
            if (button == GamepadButton.LeftTrigger) leftTrigger = value ? 1f : 0f;
            else if (button == GamepadButton.RightTrigger) rightTrigger = value ? 1f : 0f;
            else if (value) buttons |= 1u << (int)button;
            else buttons &= ~(1u << (int)button);
            return this;
        }
    }
}

namespace UnityEngine.InputSystem.DualShock
{
    public class DualShockGamepad : Gamepad { }
}

namespace UnityEngine.InputSystem.EnhancedTouch
{
    public static class EnhancedTouchSupport
    {
        /// <summary>
        /// This does nothing here, while the package's Enable turns on touch tracking so that
        /// Touch.activeTouches can report touches.
        /// </summary>
        public static void Enable() { }
    }

    // Touches come only from a touchscreen, and none is fed here.
    public struct Touch
    {
        public static IReadOnlyList<Touch> activeTouches => Array.Empty<Touch>();

        public int touchId { get; internal set; }
        public TouchPhase phase { get; internal set; }
        public Vector2 screenPosition { get; internal set; }
    }
}
