using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>
    /// clipboard helpers for copy buttons.
    /// </summary>
    public static class Clip
    {
        public static void Copy(string text)
        {
            // Null copies as empty text, so it clears the clipboard.
            if (text == null) text = "";
            GUIUtility.systemCopyBuffer = text;
        }

        /// <param name="text">what the button copies. read at click time.</param>
        /// <returns>the same button, for inline use next to its caption.</returns>
        public static T Arm<T>(T button, Func<string> text) where T : VisualElement
        {
            // Runs on pointer down in the trickle-down phase, ahead of the button's bubble-up
            // handlers.
            button.RegisterCallback<PointerDownEvent>(_ => Copy(text()), TrickleDown.TrickleDown);
            return button;
        }
    }
}
