/*
 * Draws a filled faction symbol, chosen by Symbol and coloured by Tone, on a square element of
 * fixed size. Set stores the three values, swaps a per-faction style class and asks for a repaint.
 * Draw then builds the symbol's path through painter2D.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>
    /// A faction's mark at a given size: its symbol's shape in its colour, so a faction stays
    /// recognisable without relying on colour alone. Empty (but keeping its size) until Set.
    /// </summary>
    public class FactionMark : VisualElement
    {
        public string Symbol { get; private set; } = "";
        public string FactionId { get; private set; } = "";
        public Color Tone { get; private set; } = Color.clear;

        /// <summary>
        /// The drawing scale: Draw uses it rather than the laid-out rect, so the shape follows only
        /// the size given here.
        /// </summary>
        private readonly float size;

        public FactionMark(float size)
        {
            this.size = size;
            pickingMode = PickingMode.Ignore;
            AddToClassList("faction-mark");
            style.width = size;
            style.height = size;
            // Keeps the mark at full size when a row runs short of space.
            style.flexShrink = 0f;
            generateVisualContent += Draw;
        }

        public void Set(string symbol, Color tone, string factionId)
        {
            symbol ??= "";
            factionId ??= "";
            // Unchanged values skip the class swap and the repaint.
            if (symbol == Symbol && tone == Tone && factionId == FactionId) return;
            // Drops the old faction's class first, so at most one faction-mark-- class is on the
            // element at a time.
            if (FactionId.Length > 0) RemoveFromClassList("faction-mark--" + FactionId);
            Symbol = symbol;
            Tone = tone;
            FactionId = factionId;
            if (FactionId.Length > 0) AddToClassList("faction-mark--" + FactionId);
            MarkDirtyRepaint();
        }

        private void Draw(MeshGenerationContext ctx)
        {
            // Tone starts as Color.clear, so nothing is drawn before Set, and a fully transparent
            // tone draws nothing.
            if (Tone.a <= 0f) return;
            var p = ctx.painter2D;
            var at = new Vector2(size / 2f, size / 2f);
            // Authored on a radius of 10, the same shapes the map's legend uses.
            var r = size / 20f;
            p.fillColor = Tone;
            p.BeginPath();
            switch (Symbol)
            {
                case "triangle":
                    p.MoveTo(at + new Vector2(0f, -10f) * r);
                    p.LineTo(at + new Vector2(9.5f, 8f) * r);
                    p.LineTo(at + new Vector2(-9.5f, 8f) * r);
                    break;
                case "hexagon":
                    p.MoveTo(at + new Vector2(0f, -10f) * r);
                    p.LineTo(at + new Vector2(8.5f, -5f) * r);
                    p.LineTo(at + new Vector2(8.5f, 5f) * r);
                    p.LineTo(at + new Vector2(0f, 10f) * r);
                    p.LineTo(at + new Vector2(-8.5f, 5f) * r);
                    p.LineTo(at + new Vector2(-8.5f, -5f) * r);
                    break;
                case "lozenge":
                case "diamond":
                    p.MoveTo(at + new Vector2(0f, -10f) * r);
                    p.LineTo(at + new Vector2(10f, 0f) * r);
                    p.LineTo(at + new Vector2(0f, 10f) * r);
                    p.LineTo(at + new Vector2(-10f, 0f) * r);
                    break;
                default:
                    // Any other symbol, the empty one included, is drawn as a circle of radius 7
                    // on the same scale, which is 8.4 at size 24.
                    p.Arc(at, 7f * r, Angle.Degrees(0f), Angle.Degrees(360f));
                    break;
            }
            p.ClosePath();
            p.Fill();
        }
    }
}
