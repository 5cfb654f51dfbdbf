using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>
    /// A clan crest at a given size: the crest's shape filled with its colour, with a thin dark
    /// edge so a pale crest still reads on glass. The colour is an HTML colour as the catalogue
    /// lists it; the shape one of the catalogue's shape ids, where an unknown id draws a circle.
    /// </summary>
    public class CrestSwatch : VisualElement
    {
        public readonly string Shape;
        public readonly Color Color;

        private readonly float size;

        public CrestSwatch(string shape, string color, float size)
        {
            Shape = shape ?? "";
            Color = ColorUtility.TryParseHtmlString(color ?? "", out var parsed) ? parsed : Theme.TextSecondary;
            this.size = size;
            pickingMode = PickingMode.Ignore;
            AddToClassList("crest");
            style.width = size;
            style.height = size;
            style.flexShrink = 0f;
            generateVisualContent += Draw;
        }

        private void Draw(MeshGenerationContext ctx)
        {
            var p = ctx.painter2D;
            var c = new Vector2(size / 2f, size / 2f);
            // Shapes are authored on a radius of 10 and scaled, leaving room for the edge.
            var r = (size / 2f - 1f) / 10f;
            p.BeginPath();
            switch (Shape)
            {
                case "square":
                    Poly(p, c, r, new Vector2(-8.5f, -8.5f), new Vector2(8.5f, -8.5f), new Vector2(8.5f, 8.5f), new Vector2(-8.5f, 8.5f));
                    break;
                case "diamond":
                    Poly(p, c, r, new Vector2(0f, -10f), new Vector2(10f, 0f), new Vector2(0f, 10f), new Vector2(-10f, 0f));
                    break;
                case "triangle":
                    Poly(p, c, r, new Vector2(0f, -10f), new Vector2(9.5f, 8f), new Vector2(-9.5f, 8f));
                    break;
                case "hexagon":
                    Poly(p, c, r, new Vector2(0f, -10f), new Vector2(8.7f, -5f), new Vector2(8.7f, 5f),
                        new Vector2(0f, 10f), new Vector2(-8.7f, 5f), new Vector2(-8.7f, -5f));
                    break;
                case "shield":
                    p.MoveTo(c + new Vector2(-8.5f, -9f) * r);
                    p.LineTo(c + new Vector2(8.5f, -9f) * r);
                    p.LineTo(c + new Vector2(8.5f, 0f) * r);
                    p.BezierCurveTo(c + new Vector2(8.5f, 5f) * r, c + new Vector2(4f, 8f) * r, c + new Vector2(0f, 10f) * r);
                    p.BezierCurveTo(c + new Vector2(-4f, 8f) * r, c + new Vector2(-8.5f, 5f) * r, c + new Vector2(-8.5f, 0f) * r);
                    p.ClosePath();
                    break;
                case "star":
                    var points = new Vector2[10];
                    for (var i = 0; i < 10; i++)
                    {
                        // Five tips on the full radius, the inner corners at 0.42 of it.
                        var angle = (-90f + i * 36f) * Mathf.Deg2Rad;
                        var reach = i % 2 == 0 ? 10f : 4.2f;
                        points[i] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * reach;
                    }
                    Poly(p, c, r, points);
                    break;
                default:
                    p.Arc(c, 9.5f * r, Angle.Degrees(0f), Angle.Degrees(360f));
                    break;
            }
            p.fillColor = Color;
            p.Fill();
            p.strokeColor = new Color(0.04f, 0.06f, 0.09f, 0.85f);
            p.lineWidth = 1f;
            p.Stroke();
        }

        private static void Poly(Painter2D p, Vector2 centre, float scale, params Vector2[] corners)
        {
            p.MoveTo(centre + corners[0] * scale);
            for (var i = 1; i < corners.Length; i++)
            {
                p.LineTo(centre + corners[i] * scale);
            }
            p.ClosePath();
        }
    }
}
