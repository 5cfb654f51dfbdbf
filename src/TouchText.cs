/*
 * Keeps a focused text field visible above the software keyboard on touch devices by shifting a
 * guarded surface upward. Guard registers trickle-down focus callbacks once per surface and stores
 * their state in a static dictionary. When a field gains focus, a 100 ms poll starts calling
 * Adjust, which converts the keyboard height to panel units and lifts the surface just far enough
 * to clear it. Losing focus, or finding that focus moved elsewhere, resets the lift and pauses the
 * poll.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    public static class TouchText
    {
        /// <summary>
        /// Gap, in panel units, kept between the field's bottom and the keyboard's top.
        /// </summary>
        const float Margin = 14f;

        static readonly Dictionary<VisualElement, Watch> watches = new Dictionary<VisualElement, Watch>();

        class Watch
        {
            public VisualElement Surface;
            public TextField Field;
            /// <summary>
            /// Current upward shift applied to the surface, in panel units.
            /// </summary>
            public float Lift;
            public IVisualElementScheduledItem Poll;
        }

        public static void Guard(VisualElement surface)
        {
            // Does nothing on non-touch devices, and a surface that is already guarded is not
            // registered twice.
            if (!SelbevanApp.Touch || watches.ContainsKey(surface))
            {
                return;
            }
            Watch watch = new Watch { Surface = surface };
            watches[surface] = watch;
            // Trickle-down lets the surface see focus events aimed at any descendant.
            surface.RegisterCallback<FocusInEvent>(evt =>
            {
                // The event target may be an inner part of a TextField, so FieldOf walks up to the
                // field itself.
                TextField field = FieldOf(evt.target as VisualElement);
                if (field == null)
                {
                    return;
                }
                watch.Field = field;
                // Each watch creates its poll once, and later focus events resume the same poll.
                watch.Poll ??= surface.schedule.Execute(() => Adjust(watch)).Every(100);
                watch.Poll.Resume();
                Adjust(watch);
            }, TrickleDown.TrickleDown);
            surface.RegisterCallback<FocusOutEvent>(evt =>
            {
                // Only the watched field's focus-out releases the lift; focus-out from other
                // elements is ignored.
                if (watch.Field == null || FieldOf(evt.target as VisualElement) != watch.Field)
                {
                    return;
                }
                Release(watch);
            }, TrickleDown.TrickleDown);
        }

        /// <summary>
        /// True while a field inside the guarded surface holds focus.
        /// </summary>
        public static bool Editing(VisualElement surface) => watches.TryGetValue(surface, out Watch w) && w.Field != null;

        /// <summary>
        /// Returns the nearest TextField at or above the element, or null if there is none.
        /// </summary>
        static TextField FieldOf(VisualElement element)
        {
            for (VisualElement e = element; e != null; e = e.parent)
            {
                if (e is TextField field)
                {
                    return field;
                }
            }
            return null;
        }

        static void Release(Watch watch)
        {
            watch.Field = null;
            watch.Poll?.Pause();
            SetLift(watch, 0f);
        }

        static void SetLift(Watch watch, float lift)
        {
            // Changes under half a unit are skipped so the poll does not restyle on every tick.
            if (Mathf.Abs(lift - watch.Lift) < 0.5f)
            {
                return;
            }
            watch.Lift = lift;
            // translate, never margin or padding: flex click targets are fixed
            // at layout time
            watch.Surface.style.translate = lift > 0f
                ? new Translate(0f, -lift)
                : new StyleTranslate(StyleKeyword.Null);
        }

        public static float KeyboardHeight(VisualElement element)
        {
            if (!TouchScreenKeyboard.isSupported || !TouchScreenKeyboard.visible
                || element.panel == null || Screen.height <= 0)
            {
                return 0f;
            }
            float panelH = element.panel.visualTree.layout.height;
            if (float.IsNaN(panelH) || panelH <= 0f)
            {
                return 0f;
            }
            float screenH = TouchScreenKeyboard.area.height;
            if (screenH <= 0f)
            {
                // the platform has not reported the area yet; roughly what the
                // software keyboard takes, and the poll corrects it next tick
                return panelH * (SelbevanApp.Device == DeviceClass.Phone ? 0.58f : 0.45f);
            }
            // Scales screen pixels to panel units; for example, a 900 px keyboard on a 2400 px
            // screen with an 800-unit panel gives 300.
            return screenH * panelH / Screen.height;
        }

        static void Adjust(Watch watch)
        {
            TextField field = watch.Field;
            if (field == null)
            {
                return;
            }
            // Releases the lift if the field left its panel or lost focus without a focus-out
            // reaching the watch.
            if (field.panel == null || field.focusController == null
                || FieldOf(field.focusController.focusedElement as VisualElement) != field)
            {
                Release(watch);
                return;
            }
            float keyboard = KeyboardHeight(field);
            if (keyboard <= 0f)
            {
                SetLift(watch, 0f);
                return;
            }
            float panelH = field.panel.visualTree.layout.height;
            Rect bounds = field.worldBound;
            // worldBound already includes the current lift, so adding the lift back measures the
            // field at its unshifted position.
            float current = bounds.yMin + watch.Lift;
            float needed = bounds.yMax + watch.Lift + Margin - (panelH - keyboard);
            // For example, with panelH 800, keyboard 300, yMin 560 and yMax 600, needed = 600 + 14
            // - 500 = 114, inside the cap of 556, so the field's top never rises within 4 units of
            // the panel's top.
            needed = Mathf.Clamp(needed, 0f, Mathf.Max(0f, current - 4f));
            SetLift(watch, needed);
        }
    }
}
