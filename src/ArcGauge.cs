using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>
    /// A cockpit vital: an arc beside the ship, hull on the left and shield on the right, filling
    /// from the bottom up. A loss shows at once, with a pale trail of what was lost running down
    /// behind it; a gain fills up over a moment. Low pulses the fill, Alarm flashes the whole arc
    /// red (the shield breaking), Glint runs a bright sweep over it (the shield coming back).
    /// </summary>
    public class ArcGauge : VisualElement
    {
        private const float RiseRate = 1.6f;     // fractions a second a gain fills
        private const float TrailHold = 0.35f;   // seconds the trail waits before it runs down
        private const float TrailRate = 0.9f;
        private const float AlarmSeconds = 0.7f;
        private const float GlintSeconds = 0.35f;
        private const float HalfSweep = 40f;     // degrees either side of the arc's middle

        public Color Color = Theme.VitalHull;
        public float Thickness = 4f;

        private bool low;
        /// <summary>The fill pulses while set.</summary>
        public bool Low
        {
            get => low;
            set
            {
                if (low == value) return;
                low = value;
                MarkDirtyRepaint();
            }
        }

        /// <summary>True for the shield, drawn on the right; false for the hull, on the left.</summary>
        protected readonly bool Shield;

        private float target;
        private float shown;
        private float trail;
        private float trailWait;
        private float alarmLeft;
        private float glintLeft;

        public ArcGauge(bool shield)
        {
            Shield = shield;
            pickingMode = PickingMode.Ignore;
            AddToClassList("h-gauge");
            AddToClassList(shield ? "h-gauge--shield" : "h-gauge--hull");
            generateVisualContent += Draw;
        }

        /// <summary>The value to show, 0..1.</summary>
        public void Set(float value)
        {
            value = Mathf.Clamp01(value);
            if (Mathf.Approximately(value, target)) return;
            if (value < shown)
            {
                // The loss shows at once; the trail keeps the highest point it fell from.
                trail = Mathf.Max(trail, shown);
                trailWait = TrailHold;
                shown = value;
            }
            target = value;
            MarkDirtyRepaint();
        }

        /// <summary>Jumps to the value with no fill-up and no trail, e.g. on a respawn.</summary>
        public void Snap(float value)
        {
            target = shown = trail = Mathf.Clamp01(value);
            trailWait = 0f;
            MarkDirtyRepaint();
        }

        public void Alarm()
        {
            alarmLeft = AlarmSeconds;
            MarkDirtyRepaint();
        }

        public void Glint()
        {
            glintLeft = GlintSeconds;
            MarkDirtyRepaint();
        }

        /// <summary>Advances the fill, the trail and the flashes; call once a frame.</summary>
        public void Tick(float dt)
        {
            var moving = low;
            if (shown < target)
            {
                shown = Mathf.MoveTowards(shown, target, RiseRate * dt);
                moving = true;
            }
            if (trail > shown)
            {
                if (trailWait > 0f) trailWait -= dt;
                else trail = Mathf.MoveTowards(trail, shown, TrailRate * dt);
                moving = true;
            }
            else
            {
                trail = shown;
            }
            if (alarmLeft > 0f)
            {
                alarmLeft = Mathf.Max(0f, alarmLeft - dt);
                moving = true;
            }
            if (glintLeft > 0f)
            {
                glintLeft = Mathf.Max(0f, glintLeft - dt);
                moving = true;
            }
            if (moving) MarkDirtyRepaint();
        }

        private void Draw(MeshGenerationContext ctx)
        {
            var rect = contentRect;
            if (rect.width <= 0f || rect.height <= 0f) return;
            var p = ctx.painter2D;

            Segment(p, rect, 0f, 1f, new Color(1f, 1f, 1f, 0.1f), Thickness);
            if (trail > shown)
                Segment(p, rect, shown, trail, new Color(1f, 1f, 1f, 0.35f), Thickness);

            var fill = Color;
            if (low)
            {
                // Two pulses a second, between full and 45 % strength.
                var pulse = 0.725f + 0.275f * Mathf.Cos(UnityEngine.Time.unscaledTime * Mathf.PI * 4f);
                fill.a *= pulse;
            }
            if (shown > 0f)
                Segment(p, rect, 0f, shown, fill, Thickness);

            if (alarmLeft > 0f)
            {
                // Flickers three times while it fades.
                var t = alarmLeft / AlarmSeconds;
                var on = Mathf.Repeat(t * 3f, 1f) < 0.5f ? 1f : 0.4f;
                var red = Theme.Danger;
                Segment(p, rect, 0f, 1f, new Color(red.r, red.g, red.b, t * on), Thickness + 2f);
            }
            if (glintLeft > 0f && shown > 0f)
            {
                // A bright band runs from the bottom to the top of the fill.
                var t = 1f - glintLeft / GlintSeconds;
                var head = t * shown;
                Segment(p, rect, Mathf.Max(0f, head - 0.15f), head, new Color(1f, 1f, 1f, 0.9f * (1f - t)), Thickness + 1f);
            }
        }

        /// <summary>Strokes the part of the gauge between two fractions, 0 being the bottom.</summary>
        protected virtual void Segment(Painter2D p, Rect rect, float from, float to, Color color, float width)
        {
            if (to <= from) return;
            // The arc's middle touches the outer edge of the box and its ends its top and bottom.
            var half = rect.height / 2f - width;
            var radius = half / Mathf.Sin(HalfSweep * Mathf.Deg2Rad);
            var outer = width / 2f;
            p.strokeColor = color;
            p.lineWidth = width;
            p.lineCap = LineCap.Round;
            p.BeginPath();
            if (!Shield)
            {
                // Left: from lower-left (180 - 40) clockwise up to upper-left (180 + 40).
                var centre = new Vector2(outer + radius, rect.height / 2f);
                var start = 180f - HalfSweep;
                p.Arc(centre, radius, Angle.Degrees(start + 2f * HalfSweep * from), Angle.Degrees(start + 2f * HalfSweep * to));
            }
            else
            {
                // Right: from lower-right (40) counter-clockwise up to upper-right (-40).
                var centre = new Vector2(rect.width - outer - radius, rect.height / 2f);
                p.Arc(centre, radius, Angle.Degrees(HalfSweep - 2f * HalfSweep * from), Angle.Degrees(HalfSweep - 2f * HalfSweep * to),
                    ArcDirection.CounterClockwise);
            }
            p.Stroke();
        }
    }
}
