// Stand-in for the engine's UI Toolkit: panels (one per PanelSettings), the focus controller,
// UIDocument, and the entry points the player uses to click, type and press keys on the screen.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Models UI Toolkit panels: each PanelSettings gets one panel. The roots of UIDocuments join
    /// that panel's tree. Pointer events are routed to the picked or capturing element, and key
    /// events go to the focused element. A press moves focus, and a release on the pressed element
    /// raises a click. PanelHost drives hover, clicks, typing and keys from outside.
    /// </summary>
    public interface IPanel
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
        VisualElement Pick(Vector2 point);
    }

    public class FocusController
    {
        internal FocusController() { }

        public Focusable focusedElement { get; private set; }

        // The focus controller leaves this event alone (no focus navigation).
        public void IgnoreEvent(EventBase evt) => evt.focusIgnored = true;

        internal void SwitchFocus(Focusable next)
        {
            if (next == focusedElement) return;
            var previous = focusedElement;
            if (previous is VisualElement before)
            {
                using var e = FocusOutEvent.GetPooled();
                e.target = before;
                before.SendEvent(e);
            }
            focusedElement = next;
            if (next is VisualElement after)
            {
                using var e = FocusInEvent.GetPooled();
                e.target = after;
                after.SendEvent(e);
            }
        }

        internal void Drop(VisualElement leaving)
        {
            if (focusedElement is VisualElement f && leaving.Contains(f)) focusedElement = null;
        }
    }

    sealed class RuntimePanel : IPanel
    {
        internal static readonly List<RuntimePanel> all = new List<RuntimePanel>();

        readonly Dictionary<int, VisualElement> captures = new Dictionary<int, VisualElement>();
        readonly Dictionary<int, VisualElement> pressed = new Dictionary<int, VisualElement>();

        public RuntimePanel()
        {
            focusController = new FocusController();
            visualTree = new VisualElement { name = "PanelRoot", pickingMode = PickingMode.Ignore };
            visualTree.elementPanel = this;
            all.Add(this);
        }

        public VisualElement visualTree { get; }
        public FocusController focusController { get; }
        internal VisualElement hovered;

        public VisualElement Pick(Vector2 point) => Pick(visualTree, point);

        static VisualElement Pick(VisualElement e, Vector2 point)
        {
            if (e.resolvedStyle.display == DisplayStyle.None) return null;
            var h = e.hierarchy;
            for (int i = h.childCount - 1; i >= 0; i--)
            {
                var hit = Pick(h[i], point);
                if (hit != null) return hit;
            }
            return e.pickingMode == PickingMode.Position && e.visible && e.worldBound.Contains(point) ? e : null;
        }

        internal void Capture(int pointerId, VisualElement e) => captures[pointerId] = e;
        internal VisualElement Captured(int pointerId) => captures.TryGetValue(pointerId, out var e) ? e : null;

        internal void Release(int pointerId, VisualElement e)
        {
            if (Captured(pointerId) != e) return;
            captures.Remove(pointerId);
            using var evt = PointerCaptureOutEvent.GetPooled();
            evt.target = e;
            if (e.panel == this) EventDispatcher.Dispatch(evt, e);
        }

        internal void Forget(VisualElement leaving)
        {
            focusController.Drop(leaving);
            foreach (var pair in new List<KeyValuePair<int, VisualElement>>(captures))
                if (leaving.Contains(pair.Value)) captures.Remove(pair.Key);
            foreach (var pair in new List<KeyValuePair<int, VisualElement>>(pressed))
                if (leaving.Contains(pair.Value)) pressed.Remove(pair.Key);
            if (hovered != null && leaving.Contains(hovered)) hovered = leaving.hierarchy.parent;
        }

        // What the panel does around an event: pointer events without a target go to the element
        // under the point (or the capturing one); a press focuses, a release on the pressed
        // element clicks it and ends the capture.
        internal void Send(EventBase e, VisualElement target)
        {
            var pointer = e as IPointerEvent;
            if (pointer != null && !(e is PointerEnterEvent) && !(e is PointerLeaveEvent) && !(e is ClickEvent))
            {
                var holder = Captured(pointer.pointerId);
                if (holder != null) target = holder;
                else if (target == visualTree && e.target == null) target = Pick(pointer.position) ?? visualTree;
                e.target = target;
            }
            EventDispatcher.Dispatch(e, target);

            if (e is PointerDownEvent down)
            {
                pressed[down.pointerId] = target;
                Focusable next = null;
                for (var f = target; f != null && next == null; f = f.hierarchy.parent)
                    if (f.canGrabFocus) next = f;
                if (!e.isDefaultPrevented) focusController.SwitchFocus(next);
            }
            else if (e is PointerUpEvent up)
            {
                if (pressed.TryGetValue(up.pointerId, out var was))
                {
                    pressed.Remove(up.pointerId);
                    if (was.panel == this && was.Contains(target))
                    {
                        using var click = ClickEvent.At(up.pointerId, up.position, up.button);
                        click.target = was;
                        EventDispatcher.Dispatch(click, was);
                    }
                }
                var holder = Captured(up.pointerId);
                if (holder != null) Release(up.pointerId, holder);
            }
            else if (e is NavigationMoveEvent move && !e.focusIgnored && !e.isDefaultPrevented
                     && (move.direction == NavigationMoveDirection.Next || move.direction == NavigationMoveDirection.Previous))
            {
                MoveFocus(move.direction == NavigationMoveDirection.Next ? 1 : -1);
            }
        }

        // Tab order: the focusable elements in tree order, from the focused one.
        void MoveFocus(int step)
        {
            if (!(focusController.focusedElement is VisualElement current)) return;
            var ring = visualTree.Query<VisualElement>().Where(v => v.canGrabFocus).ToList();
            if (ring.Count == 0) return;
            int at = ring.IndexOf(current);
            int next = at < 0 ? 0 : (at + step + ring.Count) % ring.Count;
            ring[next].Focus();
        }
    }

    public class PanelSettings : ScriptableObject
    {
        internal RuntimePanel panel;

        public Vector2Int referenceResolution { get; set; } = new Vector2Int(1200, 800);
    }

    public class StyleSheet : ScriptableObject { }

    public class UIDocument : MonoBehaviour
    {
        /// <summary>
        /// Documents without PanelSettings all share this one panel, so their roots still end up in
        /// a panel tree here; Unity adds such a document's root to no panel.
        /// </summary>
        static RuntimePanel loose;

        PanelSettings m_PanelSettings;
        VisualElement m_Root;

        public PanelSettings panelSettings
        {
            get => m_PanelSettings;
            set
            {
                m_PanelSettings = value;
                if (m_Root != null) Join();
            }
        }

        // The document's root joins the panel of its PanelSettings.
        public VisualElement rootVisualElement
        {
            get
            {
                if (m_Root == null)
                {
                    m_Root = new VisualElement { name = gameObject != null ? gameObject.name + "-container" : "" };
                    Join();
                }
                return m_Root;
            }
        }

        void Join()
        {
            RuntimePanel panel = m_PanelSettings != null ? m_PanelSettings.panel ??= new RuntimePanel() : loose ??= new RuntimePanel();
            if (m_Root.panel != panel) panel.visualTree.Add(m_Root);
        }

        void OnDestroy() => m_Root?.RemoveFromHierarchy();
    }

    /// <summary>
    /// ScreenToPanel returns the screen position unchanged and ignores its panel argument; Unity's
    /// version also applies the panel's scaling from its PanelSettings.
    /// </summary>
    public static class RuntimePanelUtils
    {
        // The panel has the screen's scale, with its origin at the top left as given.
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition) => screenPosition;

        /// <summary>
        /// Only flips y against the screen height and ignores the panel, so no panel scaling is
        /// applied here, unlike Unity, which also maps into the panel's scaled coordinates.
        /// </summary>
        public static Vector2 CameraTransformWorldToPanel(IPanel panel, Vector3 worldPosition, Camera camera)
        {
            Vector3 screen = camera.WorldToScreenPoint(worldPosition);
            return new Vector2(screen.x, Screen.height - screen.y);
        }
    }

    // The screen as the player sees it: the live panels, and clicks, typing and keys sent to them.
    public static class PanelHost
    {
        public static IReadOnlyList<IPanel> Panels => RuntimePanel.all.ToArray();

        // A click as a mouse makes it: the pointer moves over the element, presses and releases.
        public static void Click(VisualElement element)
        {
            var panel = element.elementPanel;
            if (panel == null) return;
            var at = element.worldBound.center;
            Hover(panel, element, at);
            using (var down = PointerDownEvent.At(0, at, 0)) { down.target = element; element.SendEvent(down); }
            if (element.panel == null) return;
            using (var up = PointerUpEvent.At(0, at, 0)) { up.target = element; element.SendEvent(up); }
        }

        static void Hover(RuntimePanel panel, VisualElement element, Vector2 at)
        {
            var before = new List<VisualElement>();
            for (var e = panel.hovered; e != null; e = e.hierarchy.parent) before.Add(e);
            var after = new List<VisualElement>();
            for (var e = element; e != null; e = e.hierarchy.parent) after.Add(e);
            panel.hovered = element;
            foreach (var e in before)
                if (!after.Contains(e) && e.panel == panel)
                    using (var leave = PointerLeaveEvent.At(0, at, 0)) { leave.target = e; e.SendEvent(leave); }
            for (int i = after.Count - 1; i >= 0; i--)
                if (!before.Contains(after[i]))
                    using (var enter = PointerEnterEvent.At(0, at, 0)) { enter.target = after[i]; after[i].SendEvent(enter); }
        }

        // Typing into a field: it takes the focus, then holds the typed text.
        public static void Type(TextField field, string text)
        {
            field.Focus();
            field.value = text;
        }

        // A key press goes to the focused element (else to the panel), then as navigation for
        // Tab and the arrows.
        internal static void Key(KeyCode keyCode, char character, bool shift, bool ctrl, bool command, NavigationMoveDirection navigation)
        {
            RuntimePanel panel = null;
            foreach (var p in RuntimePanel.all)
                if (p.focusController.focusedElement != null) { panel = p; break; }
            panel ??= RuntimePanel.all.Find(p => p.visualTree.childCount > 0);
            if (panel == null) return;
            var target = panel.focusController.focusedElement as VisualElement ?? panel.visualTree;
            using (var e = KeyDownEvent.GetPooled())
            {
                e.keyCode = keyCode;
                e.character = character;
                e.shiftKey = shift;
                e.ctrlKey = ctrl;
                e.commandKey = command;
                e.target = target;
                target.SendEvent(e);
            }
            if (navigation == NavigationMoveDirection.None) return;
            target = panel.focusController.focusedElement as VisualElement ?? panel.visualTree;
            using (var e = NavigationMoveEvent.GetPooled())
            {
                e.direction = navigation;
                e.target = target;
                target.SendEvent(e);
            }
        }
    }
}
