// Stand-in for the engine's UI Toolkit: events and their trickle-down / bubble-up dispatch.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// GetPooled always makes a new event and Dispose releases nothing, unlike Unity, which takes
    /// events from a pool and returns them to it.
    /// </summary>
    public enum TrickleDown { NoTrickleDown = 0, TrickleDown = 1 }
    public enum NavigationMoveDirection { None, Left, Up, Right, Down, Next, Previous }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public interface IEventHandler
    {
        void SendEvent(EventBase e);
    }

    public abstract class EventBase : IDisposable
    {
        public IEventHandler target { get; set; }

        internal bool bubbles;
        internal bool tricklesDown;
        internal bool isPropagationStopped;
        internal bool isDefaultPrevented;
        // Disabled elements do not hear input events.
        internal bool skipDisabledElements;
        // Set by FocusController.IgnoreEvent: focus navigation leaves the event alone.
        internal bool focusIgnored;

        public void StopPropagation() => isPropagationStopped = true;
        public void PreventDefault() => isDefaultPrevented = true;
        public void Dispose() { }

        private protected void Propagating(bool trickle, bool bubble, bool input)
        {
            tricklesDown = trickle;
            bubbles = bubble;
            skipDisabledElements = input;
        }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        public static T GetPooled() => new T();
    }

    interface IPointerEvent
    {
        int pointerId { get; }
        Vector3 position { get; }
        int button { get; }
        Vector3 localPosition { get; set; }
    }

    public abstract class PointerEventBase<T> : EventBase<T>, IPointerEvent where T : PointerEventBase<T>, new()
    {
        protected PointerEventBase() { Propagating(true, true, true); }

        public int pointerId { get; internal set; }
        public int button { get; internal set; }
        public Vector3 position { get; internal set; }
        public Vector3 localPosition { get; internal set; }
        Vector3 IPointerEvent.localPosition { get => localPosition; set => localPosition = value; }

        // From an IMGUI event, as a pointer press or release of the mouse.
        public static T GetPooled(Event systemEvent) => At(0, systemEvent.mousePosition, systemEvent.button);

        /// <summary>
        /// Only pointer id, button and position are filled in; modifiers, click count and pressure
        /// keep their defaults, unlike Unity's pointer events.
        /// </summary>
        internal static T At(int pointerId, Vector2 position, int button) =>
            new T { pointerId = pointerId, button = button, position = position, localPosition = position };
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed class PointerCancelEvent : PointerEventBase<PointerCancelEvent> { }
    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }

    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent>
    {
        public PointerEnterEvent() { Propagating(false, false, true); }
    }

    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent>
    {
        public PointerLeaveEvent() { Propagating(false, false, true); }
    }

    public sealed class PointerCaptureOutEvent : EventBase<PointerCaptureOutEvent>
    {
        public PointerCaptureOutEvent() { Propagating(true, true, false); }
        public IEventHandler relatedTarget { get; internal set; }
    }

    public sealed class WheelEvent : EventBase<WheelEvent>
    {
        public WheelEvent() { Propagating(true, true, true); }
        public Vector3 delta { get; internal set; }
        /// <summary>
        /// Set once by the sender and not moved into each listener's space as the event propagates,
        /// unlike the pointer position and unlike Unity's mouse events.
        /// </summary>
        public Vector2 localMousePosition { get; internal set; }
    }

    public sealed class KeyDownEvent : EventBase<KeyDownEvent>
    {
        public KeyDownEvent() { Propagating(true, true, true); }
        public KeyCode keyCode { get; internal set; }
        public char character { get; internal set; }
        public bool shiftKey { get; internal set; }
        public bool ctrlKey { get; internal set; }
        public bool commandKey { get; internal set; }
    }

    public sealed class NavigationMoveEvent : EventBase<NavigationMoveEvent>
    {
        public NavigationMoveEvent() { Propagating(true, true, true); }
        public NavigationMoveDirection direction { get; internal set; }
    }

    public sealed class FocusInEvent : EventBase<FocusInEvent>
    {
        public FocusInEvent() { Propagating(true, true, false); }
    }

    public sealed class FocusOutEvent : EventBase<FocusOutEvent>
    {
        public FocusOutEvent() { Propagating(true, true, false); }
    }

    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public Rect oldRect { get; internal set; }
        public Rect newRect { get; internal set; }
    }

    public sealed class AttachToPanelEvent : EventBase<AttachToPanelEvent> { }
    public sealed class DetachFromPanelEvent : EventBase<DetachFromPanelEvent> { }

    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public ChangeEvent() { Propagating(true, true, false); }
        public T newValue { get; private set; }

        /// <summary>
        /// Carries only the new value, whereas Unity's ChangeEvent also holds previousValue.
        /// </summary>
        public static ChangeEvent<T> GetPooled(T newValue) => new ChangeEvent<T> { newValue = newValue };
    }

    public abstract class CallbackEventHandler : IEventHandler
    {
        sealed class Registration
        {
            public Type type;
            public Delegate callback;
            public bool trickle;
            public Action<EventBase> invoke;
        }

        List<Registration> callbacks;

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            if (callback == null) throw new ArgumentException("callback parameter is null");
            callbacks ??= new List<Registration>();
            bool trickle = useTrickleDown == TrickleDown.TrickleDown;
            foreach (var r in callbacks)
                if (r.type == typeof(TEventType) && r.trickle == trickle && r.callback.Equals(callback)) return;
            callbacks.Add(new Registration { type = typeof(TEventType), callback = callback, trickle = trickle, invoke = e => callback((TEventType)e) });
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            if (callbacks == null) return;
            bool trickle = useTrickleDown == TrickleDown.TrickleDown;
            callbacks.RemoveAll(r => r.type == typeof(TEventType) && r.trickle == trickle && r.callback.Equals(callback));
        }

        public abstract void SendEvent(EventBase e);

        internal void InvokeCallbacks(EventBase e, bool trickle)
        {
            if (callbacks == null) return;
            var type = e.GetType();
            foreach (var r in callbacks.ToArray())
            {
                if (r.type != type || r.trickle != trickle || !callbacks.Contains(r)) continue;
                try { r.invoke(e); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }
    }

    static class EventDispatcher
    {
        // Trickle-down from the root to the target, then bubble-up back to the root.
        public static void Dispatch(EventBase e, VisualElement target)
        {
            e.target ??= target;
            var path = new List<VisualElement>();
            for (var p = target.hierarchy.parent; p != null; p = p.hierarchy.parent) path.Add(p);

            if (e.tricklesDown)
                for (int i = path.Count - 1; i >= 0 && !e.isPropagationStopped; i--) Invoke(path[i], e, true);
            if (!e.isPropagationStopped)
            {
                Invoke(target, e, true);
                Invoke(target, e, false);
            }
            if (e.bubbles)
                for (int i = 0; i < path.Count && !e.isPropagationStopped; i++) Invoke(path[i], e, false);
        }

        static void Invoke(VisualElement element, EventBase e, bool trickle)
        {
            if (e.skipDisabledElements && !element.enabledInHierarchy) return;
            // A pointer's local position is in the space of the element that hears it.
            if (e is IPointerEvent pointer) pointer.localPosition = element.WorldToLocal(pointer.position);
            element.InvokeCallbacks(e, trickle);
        }
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not CallbackEventHandler handler) return false;
            handler.RegisterCallback(callback);
            return true;
        }
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }
}
