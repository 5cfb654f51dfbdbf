// Stand-in for the engine's UI Toolkit: the element tree, classes, focus, scheduling and events.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum PickingMode { Position, Ignore }

    public abstract class Focusable : CallbackEventHandler
    {
        bool m_Focusable;

        public virtual bool focusable { get => m_Focusable; set => m_Focusable = value; }
        public virtual bool canGrabFocus => focusable;
        public abstract FocusController focusController { get; }

        public virtual void Focus()
        {
            if (canGrabFocus) focusController?.SwitchFocus(this);
        }

        public virtual void Blur()
        {
            var fc = focusController;
            if (fc != null && fc.focusedElement == this) fc.SwitchFocus(null);
        }
    }

    public class VisualElement : Focusable
    {
        public enum MeasureMode { Undefined, Exactly, AtMost }

        public struct Hierarchy
        {
            readonly VisualElement owner;
            internal Hierarchy(VisualElement owner) { this.owner = owner; }

            public VisualElement parent => owner.m_Parent;
            public int childCount => owner.m_Children.Count;
            public VisualElement this[int index] => owner.m_Children[index];
            public void Add(VisualElement child) => owner.InsertChild(owner.m_Children.Count, child);
        }

        readonly List<VisualElement> m_Children = new List<VisualElement>();
        readonly List<string> m_Classes = new List<string>();
        VisualElement m_Parent;
        bool m_EnabledSelf = true;
        IStyle m_Style;
        IResolvedStyle m_Resolved;
        VisualElementStyleSheetSet m_StyleSheets;
        Scheduler m_Scheduler;
        string m_Name = "";
        internal RuntimePanel elementPanel;

        public VisualElement() { }

        public string name { get => m_Name; set => m_Name = value ?? ""; }
        public string tooltip { get; set; } = "";
        public object userData { get; set; }
        public PickingMode pickingMode { get; set; } = PickingMode.Position;

        public IStyle style => m_Style ??= new InlineStyle();
        public IResolvedStyle resolvedStyle => m_Resolved ??= new ResolvedStyle(this);
        public VisualElementStyleSheetSet styleSheets => m_StyleSheets ??= new VisualElementStyleSheetSet();

        // No layout engine and no style sheets: the panel's root covers the screen, and an element
        // that its inline style places absolutely (insets, width, height in px or percent) is laid
        // out against the nearest ancestor that has a size. Every other rectangle stays zero.
        public Rect layout =>
            elementPanel != null && elementPanel.visualTree == this ? new Rect(0f, 0f, Screen.width, Screen.height)
            : resolvedStyle.position == Position.Absolute ? Placed() : default;

        Rect Placed()
        {
            var area = default(Rect);
            var origin = Vector2.zero;
            for (var a = m_Parent; a != null; a = a.m_Parent)
            {
                var bound = a.worldBound;
                if (a == m_Parent) origin = bound.position;
                if (bound.width > 0f || bound.height > 0f) { area = bound; break; }
            }
            var s = style;
            Span(s.left, s.right, s.width, area.x, area.width, out float x, out float w);
            Span(s.top, s.bottom, s.height, area.y, area.height, out float y, out float h);
            return new Rect(new Vector2(x, y) - origin, new Vector2(w, h));
        }

        // One axis: where it starts and how long it is; an inset or a size not set is auto.
        static void Span(StyleLength start, StyleLength end, StyleLength size, float from, float length, out float at, out float extent)
        {
            bool hasStart = Given(start, length, out float a), hasEnd = Given(end, length, out float b);
            extent = Given(size, length, out float c) ? c : hasStart && hasEnd ? Math.Max(0f, length - a - b) : 0f;
            at = from + (hasStart ? a : hasEnd ? length - b - extent : 0f);
        }

        static bool Given(StyleLength l, float length, out float pixels)
        {
            bool set = l.keyword == StyleKeyword.Undefined;
            pixels = !set ? 0f : l.value.unit == LengthUnit.Percent ? l.value.value * length / 100f : l.value.value;
            return set;
        }

        /// <summary>
        /// The content rectangle here is the whole layout size, unlike Unity, which takes the
        /// element's padding and border off it.
        /// </summary>
        public Rect contentRect => new Rect(0f, 0f, layout.width, layout.height);
        /// <summary>
        /// World bounds here add up only the layout offsets of the element and its ancestors,
        /// unlike Unity, which also applies each element's transform (translate, scale, rotate).
        /// </summary>
        public Rect worldBound
        {
            get
            {
                var origin = m_Parent != null ? m_Parent.worldBound.position : Vector2.zero;
                var l = layout;
                return new Rect(origin + l.position, l.size);
            }
        }

        /// <summary>
        /// Only the world position is subtracted, unlike Unity, which inverts the element's full
        /// world transform, so scaled or rotated elements give other local points than in Unity.
        /// </summary>
        public Vector2 WorldToLocal(Vector2 p) => p - worldBound.position;

        public Action<MeshGenerationContext> generateVisualContent { get; set; }
        /// <summary>
        /// Does nothing in this stub, unlike Unity, which marks the element so its visual content
        /// is regenerated and generateVisualContent is called on the next repaint.
        /// </summary>
        public void MarkDirtyRepaint() { }

        // -- enabled and visible ----------------------------------------------------------------

        public bool enabledSelf => m_EnabledSelf;
        public bool enabledInHierarchy => m_EnabledSelf && (m_Parent == null || m_Parent.enabledInHierarchy);

        public void SetEnabled(bool value) => m_EnabledSelf = value;

        public bool visible
        {
            get => resolvedStyle.visibility == Visibility.Visible;
            set => style.visibility = value ? Visibility.Visible : Visibility.Hidden;
        }

        public override bool canGrabFocus =>
            focusable && visible && resolvedStyle.display != DisplayStyle.None && enabledInHierarchy;

        public override FocusController focusController => elementPanel?.focusController;

        // -- classes ----------------------------------------------------------------------------

        public void AddToClassList(string className)
        {
            if (!string.IsNullOrEmpty(className) && !m_Classes.Contains(className)) m_Classes.Add(className);
        }

        public void RemoveFromClassList(string className) => m_Classes.Remove(className);
        public bool ClassListContains(string cls) => m_Classes.Contains(cls);
        public IEnumerable<string> GetClasses() => m_Classes.ToArray();

        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className);
            else RemoveFromClassList(className);
        }

        // -- the tree -----------------------------------------------------------------------------

        public Hierarchy hierarchy => new Hierarchy(this);
        public virtual VisualElement contentContainer => this;
        public VisualElement parent => m_Parent;
        public IPanel panel => elementPanel;

        public int childCount => contentContainer == this ? m_Children.Count : contentContainer.childCount;
        public VisualElement this[int key] => contentContainer == this ? m_Children[key] : contentContainer[key];
        public IEnumerable<VisualElement> Children() => contentContainer == this ? m_Children.ToArray() : contentContainer.Children();
        public int IndexOf(VisualElement element) => contentContainer == this ? m_Children.IndexOf(element) : contentContainer.IndexOf(element);
        public VisualElement ElementAt(int index) => this[index];

        public void Add(VisualElement child)
        {
            if (child == null) throw new ArgumentException("Cannot add null child");
            if (contentContainer == this) InsertChild(m_Children.Count, child);
            else contentContainer.Add(child);
        }

        public void Insert(int index, VisualElement element)
        {
            if (element == null) throw new ArgumentException("Cannot insert null child");
            if (contentContainer == this) InsertChild(index, element);
            else contentContainer.Insert(index, element);
        }

        public void Remove(VisualElement element)
        {
            if (contentContainer == this) RemoveChild(element);
            else contentContainer.Remove(element);
        }

        public void RemoveAt(int index) => Remove(this[index]);

        public void Clear()
        {
            if (contentContainer == this) { foreach (var c in m_Children.ToArray()) RemoveChild(c); }
            else contentContainer.Clear();
        }

        public void RemoveFromHierarchy() => m_Parent?.RemoveChild(this);

        public void BringToFront()
        {
            if (m_Parent == null) return;
            m_Parent.m_Children.Remove(this);
            m_Parent.m_Children.Add(this);
        }

        public void PlaceBehind(VisualElement sibling)
        {
            if (sibling == null || m_Parent == null || sibling.m_Parent != m_Parent)
                throw new ArgumentException("Cannot place an element behind one that is not its sibling");
            m_Parent.m_Children.Remove(this);
            m_Parent.m_Children.Insert(m_Parent.m_Children.IndexOf(sibling), this);
        }

        public bool Contains(VisualElement child)
        {
            for (var e = child; e != null; e = e.m_Parent)
                if (e == this) return true;
            return false;
        }

        public T GetFirstAncestorOfType<T>() where T : class
        {
            for (var e = m_Parent; e != null; e = e.m_Parent)
                if (e is T t) return t;
            return null;
        }

        void InsertChild(int index, VisualElement child)
        {
            if (child == this || child.Contains(this)) throw new ArgumentException("Cannot add an element to itself or its descendants");
            if (child.m_Parent == this)
            {
                int at = m_Children.IndexOf(child);
                m_Children.RemoveAt(at);
                if (at < index) index--;
                m_Children.Insert(Math.Min(index, m_Children.Count), child);
                return;
            }
            child.m_Parent?.RemoveChild(child);
            m_Children.Insert(index, child);
            child.m_Parent = this;
            if (elementPanel != null) child.SetPanel(elementPanel);
        }

        void RemoveChild(VisualElement child)
        {
            if (child == null || child.m_Parent != this) throw new ArgumentException("This VisualElement is not my child");
            if (child.elementPanel != null) child.SetPanel(null);
            m_Children.Remove(child);
            child.m_Parent = null;
        }

        internal void SetPanel(RuntimePanel target)
        {
            if (elementPanel == target) return;
            var from = elementPanel;
            if (from != null)
            {
                using (var e = DetachFromPanelEvent.GetPooled()) EventDispatcher.Dispatch(e, this);
                from.Forget(this);
            }
            elementPanel = target;
            foreach (var c in m_Children.ToArray()) c.SetPanel(target);
            if (target != null)
            {
                using (var e = AttachToPanelEvent.GetPooled()) EventDispatcher.Dispatch(e, this);
            }
        }

        // -- events and scheduling ------------------------------------------------------------------

        // Like Unity, events reach only elements that are on a panel.
        public override void SendEvent(EventBase e)
        {
            if (e == null || elementPanel == null) return;
            elementPanel.Send(e, this);
        }

        public IVisualElementScheduler schedule => m_Scheduler ??= new Scheduler(this);

        sealed class Scheduler : IVisualElementScheduler
        {
            readonly VisualElement owner;
            public Scheduler(VisualElement owner) { this.owner = owner; }
            public IVisualElementScheduledItem Execute(Action updateEvent) => new ScheduledItem(owner, updateEvent);
        }

        public override string ToString() => GetType().Name + (m_Name.Length > 0 ? " " + m_Name : "");
    }

    public static class PointerCaptureHelper
    {
        public static void CapturePointer(this IEventHandler handler, int pointerId)
        {
            if (handler is VisualElement e) e.elementPanel?.Capture(pointerId, e);
        }

        public static void ReleasePointer(this IEventHandler handler, int pointerId)
        {
            if (handler is VisualElement e) e.elementPanel?.Release(pointerId, e);
        }

        public static bool HasPointerCapture(this IEventHandler handler, int pointerId) =>
            handler is VisualElement e && e.elementPanel != null && e.elementPanel.Captured(pointerId) == e;
    }

    public sealed class VisualElementStyleSheetSet
    {
        readonly List<StyleSheet> sheets = new List<StyleSheet>();
        public void Add(StyleSheet styleSheet) { if (styleSheet != null && !sheets.Contains(styleSheet)) sheets.Add(styleSheet); }
    }

    // -- queries ----------------------------------------------------------------------------------

    public class UQueryBuilder<T> where T : VisualElement
    {
        readonly VisualElement root;
        readonly string name;
        readonly string className;
        readonly List<Func<T, bool>> filters = new List<Func<T, bool>>();

        internal UQueryBuilder(VisualElement root, string name, string className)
        {
            this.root = root;
            this.name = name;
            this.className = className;
        }

        public UQueryBuilder<T> Where(Func<T, bool> selectorPredicate)
        {
            filters.Add(selectorPredicate);
            return this;
        }

        public List<T> ToList()
        {
            var found = new List<T>();
            Walk(root, found, false);
            return found;
        }

        public T First()
        {
            var found = new List<T>();
            Walk(root, found, true);
            return found.Count > 0 ? found[0] : null;
        }

        public void ForEach(Action<T> funcCall)
        {
            foreach (var e in ToList()) funcCall(e);
        }

        bool Walk(VisualElement e, List<T> found, bool firstOnly)
        {
            if (Matches(e))
            {
                found.Add((T)e);
                if (firstOnly) return true;
            }
            var h = e.hierarchy;
            for (int i = 0; i < h.childCount; i++)
                if (Walk(h[i], found, firstOnly)) return true;
            return false;
        }

        bool Matches(VisualElement e)
        {
            if (e is not T t) return false;
            if (!string.IsNullOrEmpty(name) && e.name != name) return false;
            if (!string.IsNullOrEmpty(className) && !e.ClassListContains(className)) return false;
            foreach (var f in filters)
                if (!f(t)) return false;
            return true;
        }
    }

    public static class UQueryExtensions
    {
        public static VisualElement Q(this VisualElement e, string name = null, string className = null) =>
            new UQueryBuilder<VisualElement>(e, name, className).First();

        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
            new UQueryBuilder<T>(e, name, className).First();

        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, string className = null) =>
            new UQueryBuilder<VisualElement>(e, name, className);

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
            new UQueryBuilder<T>(e, name, className);
    }

    // -- scheduling ------------------------------------------------------------------------------

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    public interface IVisualElementScheduledItem
    {
        void Resume();
        void Pause();
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
    }

    // Run by the frame loop (after Update), only while its element is on a panel.
    sealed class ScheduledItem : IVisualElementScheduledItem
    {
        static readonly List<ScheduledItem> active = new List<ScheduledItem>();
        static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        static bool hooked;

        readonly VisualElement element;
        readonly Action callback;
        long startMs, delayMs, intervalMs, nextMs;

        public ScheduledItem(VisualElement element, Action callback)
        {
            this.element = element;
            this.callback = callback;
            if (!hooked)
            {
                hooked = true;
                EngineHost.AfterUpdate += Tick;
            }
            Resume();
        }

        static long Now => clock.ElapsedMilliseconds;

        bool isActive;

        public void Resume()
        {
            startMs = Now;
            nextMs = startMs + delayMs;
            if (!isActive) active.Add(this);
            isActive = true;
        }

        public void Pause()
        {
            isActive = false;
            active.Remove(this);
        }

        public IVisualElementScheduledItem StartingIn(long delayMs)
        {
            this.delayMs = delayMs;
            nextMs = startMs + delayMs;
            return this;
        }

        public IVisualElementScheduledItem Every(long intervalMs)
        {
            this.intervalMs = intervalMs;
            return this;
        }

        static void Tick()
        {
            long now = Now;
            foreach (var item in active.ToArray())
            {
                if (!item.isActive || item.element.panel == null || now < item.nextMs) continue;
                if (item.intervalMs > 0) item.nextMs = now + item.intervalMs;
                else item.Pause();
                try { item.callback(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
