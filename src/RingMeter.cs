using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>
    /// A round progress ring: a faint full track and, over it, an arc from twelve o'clock
    /// clockwise to the value. Burst() throws a short ring of light outward, for "ready".
    /// </summary>
    public class RingMeter : VisualElement
    {
        private const float BurstSeconds = 0.45f;

        public Color Color = Theme.TextPrimary;
        public Color Track = new Color(1f, 1f, 1f, 0.1f);
        public float Thickness = 3f;

        /// <summary>The value shown, 0..1.</summary>
        public float Value { get; private set; }

        private readonly float size;
        private float burstLeft;

        public RingMeter(float size)
        {
            this.size = size;
            pickingMode = PickingMode.Ignore;
            AddToClassList("ring-meter");
            style.width = size;
            style.height = size;
            style.flexShrink = 0f;
            generateVisualContent += Draw;
        }

        public void Set(float value)
        {
            value = Mathf.Clamp01(value);
            // A steady value costs no repaint.
            if (Mathf.Approximately(value, Value))
            {
                return;
            }
            Value = value;
            MarkDirtyRepaint();
        }

        public void Burst()
        {
            burstLeft = BurstSeconds;
            MarkDirtyRepaint();
        }

        /// <summary>Runs the burst down; call once a frame while the ring is shown.</summary>
        public void Tick(float dt)
        {
            if (burstLeft <= 0f)
            {
                return;
            }
            burstLeft = Mathf.Max(0f, burstLeft - dt);
            MarkDirtyRepaint();
        }

        private void Draw(MeshGenerationContext ctx)
        {
            var p = ctx.painter2D;
            var centre = new Vector2(size / 2f, size / 2f);
            // The stroke sits inside the box, so a 56 ring with a 2.5 stroke ends at 56.
            var radius = size / 2f - Thickness / 2f;
            p.lineWidth = Thickness;

            if (Track.a > 0f)
            {
                p.strokeColor = Track;
                p.BeginPath();
                p.Arc(centre, radius, Angle.Degrees(0f), Angle.Degrees(360f));
                p.Stroke();
            }

            if (Value > 0f)
            {
                p.strokeColor = Color;
                p.lineCap = Value < 1f ? LineCap.Round : LineCap.Butt;
                p.BeginPath();
                p.Arc(centre, radius, Angle.Degrees(-90f), Angle.Degrees(-90f + 360f * Value));
                p.Stroke();
            }

            if (burstLeft > 0f)
            {
                // 0 at the start of the burst, 1 at its end: the ring grows by a fifth and fades.
                var t = 1f - burstLeft / BurstSeconds;
                p.strokeColor = new Color(Color.r, Color.g, Color.b, Color.a * (1f - t) * 0.8f);
                p.lineWidth = Thickness * (1f + t);
                p.BeginPath();
                p.Arc(centre, radius * (1f + 0.2f * t), Angle.Degrees(0f), Angle.Degrees(360f));
                p.Stroke();
            }
        }
    }
}
