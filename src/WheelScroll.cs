using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>
    /// The mouse wheel over any scroll view of the UI, at the pilot's own speed (Options >
    /// Controls, 50 % to 200 %). The wheel goes to the nearest scroll view under the pointer; a
    /// sideways strip turns the wheel's up and down into left and right.
    /// </summary>
    public static class WheelScroll
    {
        private const string Key = "ui.wheelSpeed";
        /// <summary>Pixels a wheel unit moves at 100 %: the engine's own default step.</summary>
        private const float Step = 18f;

        public static float Speed { get; private set; } = 1f;

        public static void Set(float speed)
        {
            Speed = Mathf.Clamp(speed, 0.5f, 2f);
            PlayerPrefs.SetFloat(Key, Speed);
            PlayerPrefs.Save();
        }

        /// <summary>Once, on the UI root: the handler trickles down, so it runs before the scroll
        /// view's own and replaces it.</summary>
        public static void Install(VisualElement root)
        {
            Speed = Mathf.Clamp(PlayerPrefs.GetFloat(Key, 1f), 0.5f, 2f);
            root.RegisterCallback<WheelEvent>(OnWheel, TrickleDown.TrickleDown);
        }

        private static void OnWheel(WheelEvent evt)
        {
            for (var node = evt.target as VisualElement; node != null; node = node.parent)
            {
                if (node is ScrollView view)
                {
                    var delta = new Vector2(evt.delta.x, evt.delta.y) * Step * Speed;
                    view.scrollOffset += view.mode == ScrollViewMode.Horizontal
                        ? new Vector2(delta.x + delta.y, 0f)
                        : delta;
                    evt.StopPropagation();
                    return;
                }
            }
        }
    }
}
