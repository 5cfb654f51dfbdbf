// Stand-in for the engine's UI input from a gamepad: the D-pad or left stick moves the UI focus and
// South presses the focused button, heard after the scripts' Update.
using UnityEngine.UIElements;

namespace UnityEngine.InputSystem.UI
{
    static class PadNavigation
    {
        static NavigationMoveDirection held;

        internal static void AfterUpdate()
        {
            var pad = Gamepad.current;
            if (pad == null) { held = NavigationMoveDirection.None; return; }

            var direction = Direction(pad);
            bool moved = direction != NavigationMoveDirection.None && direction != held;
            held = direction;
            bool submit = pad.buttonSouth.wasPressedThisFrame;
            if (!moved && !submit) return;

            IPanel panel = null;
            foreach (var p in PanelHost.Panels)
                if (p.focusController.focusedElement != null) { panel = p; break; }
            if (panel == null || !(panel.focusController.focusedElement is VisualElement focused)) return;

            if (moved) Move(panel, focused, direction);
            if (submit && panel.focusController.focusedElement is Button button && button.canGrabFocus && Shown(button)) PanelHost.Click(button);
        }

        // The D-pad first, else the left stick past half way, along its larger axis.
        static NavigationMoveDirection Direction(Gamepad pad)
        {
            var v = pad.dpad.ReadValue();
            if (v == Vector2.zero)
            {
                v = pad.leftStick.ReadValue();
                if (v.magnitude < 0.5f) return NavigationMoveDirection.None;
            }
            if (Mathf.Abs(v.x) > Mathf.Abs(v.y)) return v.x > 0 ? NavigationMoveDirection.Right : NavigationMoveDirection.Left;
            return v.y > 0 ? NavigationMoveDirection.Up : NavigationMoveDirection.Down;
        }

        // The focused element hears the move first; where nothing took it, the focus steps to the
        // neighbouring focusable element in tree order (ordinary elements have no layout to go by).
        static void Move(IPanel panel, VisualElement focused, NavigationMoveDirection direction)
        {
            var e = NavigationMoveEvent.GetPooled();
            e.direction = direction;
            e.target = focused;
            focused.SendEvent(e);
            if (e.isDefaultPrevented || e.focusIgnored || panel.focusController.focusedElement != focused) return;

            var ring = panel.visualTree.Query<VisualElement>().Where(v => v.canGrabFocus && Shown(v)).ToList();
            int at = ring.IndexOf(focused);
            int next = at + (direction == NavigationMoveDirection.Down || direction == NavigationMoveDirection.Right ? 1 : -1);
            if (at >= 0 && next >= 0 && next < ring.Count) ring[next].Focus();
        }

        static bool Shown(VisualElement v)
        {
            for (; v != null; v = v.hierarchy.parent)
                if (v.resolvedStyle.display == DisplayStyle.None) return false;
            return true;
        }
    }
}
