using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>
    /// The phone's vital: the cockpit gauge laid flat, a bar that behaves exactly like
    /// <see cref="ArcGauge"/>. The hull fills from the left, the shield from the right, so the
    /// pair side by side mirror each other.
    /// </summary>
    public class ArcBar : ArcGauge
    {
        public ArcBar(bool shield) : base(shield)
        {
            AddToClassList("p-gauge");
            Thickness = 5f;
        }

        protected override void Segment(Painter2D p, Rect rect, float from, float to, Color color, float width)
        {
            if (to <= from) return;
            var y = rect.height / 2f;
            var left = width / 2f;
            var span = rect.width - width;
            if (span <= 0f) return;
            // The shield runs the other way: its 0 is at the right end.
            var a = Shield ? left + span * (1f - from) : left + span * from;
            var b = Shield ? left + span * (1f - to) : left + span * to;
            p.strokeColor = color;
            p.lineWidth = width;
            p.lineCap = LineCap.Round;
            p.BeginPath();
            p.MoveTo(new Vector2(a, y));
            p.LineTo(new Vector2(b, y));
            p.Stroke();
        }
    }
}
