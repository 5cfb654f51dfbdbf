using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>
    /// The brand lockup: the mark and the wordmark, each a sprite loaded from
    /// Resources (Brand/mark, Brand/wordmark).
    /// </summary>
    public static class Brand
    {
        /// <summary>Width of the wordmark sprite per unit of height.</summary>
        private const float WordmarkRatio = 6.457143f;

        /// <summary>The brand mark.</summary>
        public static VisualElement Mark(params string[] classes)
        {
            var mark = K.Box(classes);
            // Decorative only; pointer events pass through to what lies beneath.
            mark.pickingMode = PickingMode.Ignore;
            var texture = Resources.Load<Texture2D>("Brand/mark");
            // With the sprite missing the element still takes its space, just empty.
            if (texture != null)
                mark.style.backgroundImage = new StyleBackground(texture);
            return mark;
        }

        /// <summary>
        /// The wordmark, at <paramref name="height"/> pixels tall, its width
        /// following the sprite's proportions.
        /// </summary>
        public static VisualElement Wordmark(float height, params string[] classes)
        {
            var word = K.Box(classes);
            word.pickingMode = PickingMode.Ignore;
            var texture = Resources.Load<Texture2D>("Brand/wordmark");
            if (texture != null)
                word.style.backgroundImage = new StyleBackground(texture);
            word.style.height = height;
            // Keeps the sprite's proportions, e.g. a height of 35 gives a width of about 226.
            word.style.width = height * WordmarkRatio;
            // Fixed size: the wordmark must not squeeze in a tight row.
            word.style.flexShrink = 0;
            return word;
        }
    }
}
