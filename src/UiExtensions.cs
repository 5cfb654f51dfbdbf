using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>
    /// The <see cref="Ui"/> verbs in the element.Verb(...) form, plus the kit's containers made
    /// straight into a parent: parent.Box(), parent.Card(), parent.Section(...)...
    /// (An extension method is not imported as a plain name by <c>using static</c>, so the two
    /// forms live in two classes.)
    /// </summary>
    public static class UiExtensions
    {
        public static T In<T>(this T child, VisualElement parent) where T : VisualElement => Ui.In(child, parent);

        public static T Cls<T>(this T element, params string[] classes) where T : VisualElement => Ui.Cls(element, classes);

        public static T Show<T>(this T element, bool shown) where T : VisualElement => Ui.Show(element, shown);

        public static T OnTap<T>(this T element, Action onTap) where T : VisualElement => Ui.OnTap(element, onTap);

        /// <summary>Switches one class on or off.</summary>
        public static T Tog<T>(this T element, string className, bool on) where T : VisualElement
        {
            element.EnableInClassList(className, on);
            return element;
        }

        public static void SetIconTint(this VisualElement icon, Color tint) => K.SetIconTint(icon, tint);

        public static VisualElement Box(this VisualElement into, params string[] classes) => Ui.In(K.Box(classes), into);

        public static VisualElement Row(this VisualElement into, params string[] classes) => Ui.In(K.Row(classes), into);

        public static VisualElement Col(this VisualElement into, params string[] classes) => Ui.In(K.Col(classes), into);

        public static VisualElement Card(this VisualElement into, params string[] classes) => Ui.In(K.Card(classes), into);

        public static Label Section(this VisualElement into, string text, bool first = false) => Ui.In(K.Section(text, first), into);

        public static ScrollView Scroll(this VisualElement into, params string[] classes) => Ui.In(K.Scroll(classes), into);

        /// <summary>A scroll view; with flex it grows to take the height its parent has left.</summary>
        public static ScrollView Scroll(this VisualElement into, bool flex) => Ui.In(K.Scroll(flex ? "grow" : null), into);
    }
}
