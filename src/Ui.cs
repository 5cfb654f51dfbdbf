using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>
    /// The small verbs every screen is built with: put an element into a parent, give it classes,
    /// show or hide it, make it tappable. Called as Ui.In(child, parent) or, with
    /// <c>using static Selbevan.Client.Ui</c>, as In(child, parent); <see cref="UiExtensions"/> has
    /// the same verbs in the child.In(parent) form.
    /// </summary>
    public static class Ui
    {
        /// <summary>Adds the child to the parent and hands the child back, so a build reads top-down.</summary>
        public static T In<T>(T child, VisualElement parent) where T : VisualElement
        {
            parent.Add(child);
            return child;
        }

        /// <summary>Adds the classes; empty names are skipped, so a conditional class can be "".</summary>
        public static T Cls<T>(T element, params string[] classes) where T : VisualElement
        {
            if (classes == null)
            {
                return element;
            }
            foreach (var name in classes)
            {
                if (!string.IsNullOrEmpty(name))
                {
                    element.AddToClassList(name);
                }
            }
            return element;
        }

        /// <summary>Takes the element in or out of the layout: display flex or none.</summary>
        public static T Show<T>(T element, bool shown) where T : VisualElement
        {
            element.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
            return element;
        }

        /// <summary>A click or a tap on the element runs the action. The element is marked
        /// pressable (d-row--tap), so a press on it sounds like one on any control.</summary>
        public static T OnTap<T>(T element, Action onTap) where T : VisualElement
        {
            element.AddToClassList("d-row--tap");
            element.RegisterCallback<ClickEvent>(_ => onTap());
            return element;
        }

        /// <summary>A plain box that lets the pointer through to whatever lies beneath it; a
        /// caller that wants it clickable sets pickingMode back to Position.</summary>
        public static VisualElement Layer(params string[] classes)
        {
            return Cls(new VisualElement { pickingMode = PickingMode.Ignore }, classes);
        }

        /// <summary>A fill child of a track, sized to the fraction of its track's width (clamped to 0..1).</summary>
        public static void SetFill(VisualElement fill, float fraction)
        {
            fill.style.width = Length.Percent(Mathf.Clamp01(fraction) * 100f);
        }

        /// <summary>
        /// A countdown or a duration as a clock: 125 s gives "2:05", 3725 s "1:02:05". Fractions
        /// are dropped and anything below zero reads "0:00".
        /// </summary>
        public static string Time(double seconds)
        {
            var total = seconds > 0d ? (long)Math.Floor(seconds) : 0L;
            var hours = total / 3600;
            var minutes = total / 60 % 60;
            var rest = total % 60;
            return hours > 0
                ? hours + ":" + minutes.ToString("00") + ":" + rest.ToString("00")
                : minutes + ":" + rest.ToString("00");
        }

        /// <summary>The time of day, on this machine's own clock, at which a server time falls: "14:30".</summary>
        public static string LocalDayClock(long unixMs)
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(unixMs).ToLocalTime().ToString("HH:mm");
        }
    }
}
