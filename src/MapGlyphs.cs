/*
 * Draws map feature glyphs and legend swatches with UI Toolkit's Painter2D, built from a small set
 * of vector primitives. ColorOf maps each glyph to a theme token colour. Draw picks the primitive
 * calls for a glyph and uses that colour unless a tint is passed. The painter's colour and width
 * settings are shared state: each primitive sets the fill or stroke values it needs before
 * drawing, except Line, which strokes with whatever the caller last set. MapLegendGlyph calls Draw
 * inside a 24px element, so a legend row shows the same shape as the map.
 */
namespace Selbevan.Client
{
    using UnityEngine;
    using UnityEngine.UIElements;

    /// <summary>
    /// Vector glyphs for the map canvas, drawn and colored by feature so they always match
    /// their legend icons. Vectors rather than art: rotatable, tintable, and they keep
    /// their weight at every zoom level.
    ///
    /// All geometry is authored at the canvas's 24px reference scale; <c>size</c> is a
    /// multiplier for every glyph.
    /// </summary>
    public static class MapGlyphs
    {
        /// <summary>A theme token colour with alpha applied.</summary>
        public static Color Of(string token, float alpha = 1f)
        {
            // The alpha argument multiplies the token's own alpha rather than replacing it, so a
            // token at 0.8 asked for at 0.5 comes back at 0.4.
            Color c = Theme.Token(token);
            c.a *= alpha;
            return c;
        }

        /// <summary>The accent colour of an icon (legend rows, glyph fills).</summary>
        public static Color ColorOf(MapGlyph glyph)
        {
            // Some glyphs share a token, such as the five danger glyphs, or Protection and
            // ViewRange. PointOfInterest, Player, Structure and any glyph without a case fall to
            // the secondary text colour.
            switch (glyph)
            {
                case MapGlyph.Self:          return Of("--entity-self");
                case MapGlyph.Station:       return Of("--entity-platform");
                case MapGlyph.Protection:    return Of("--world-grid-major");
                case MapGlyph.Portal:
                case MapGlyph.AnomalyPortal:
                case MapGlyph.Territory:     return Of("--info");
                case MapGlyph.Deposit:       return Of("--entity-resource");
                case MapGlyph.DangerZone:
                case MapGlyph.EnemyArea:
                case MapGlyph.Hazard:
                case MapGlyph.Boss:
                case MapGlyph.Hostile:       return Of("--danger");
                case MapGlyph.Npc:           return Of("--entity-hostile");
                case MapGlyph.WorldEvent:
                case MapGlyph.Elite:         return Of("--warning");
                case MapGlyph.Group:
                case MapGlyph.Shared:        return Of("--success");
                case MapGlyph.Quest:         return Of("--accent");
                case MapGlyph.Waypoint:
                case MapGlyph.Marker:        return Of("--text-primary");
                case MapGlyph.ViewRange:     return Of("--world-grid-major");
                default:                     return Of("--text-secondary");
            }
        }

        /// <summary>
        /// Only radii and offsets scale with size, while stroke widths stay fixed in pixels, so a
        /// glyph at size 2 is twice as wide but its lines are no thicker. Rotation is in radians
        /// and only the Self wedge uses it. A glyph without a case draws nothing.
        /// </summary>
        public static void Draw(Painter2D p, MapGlyph glyph, Vector2 at, float size = 1f,
            Color? tint = null, float rotation = 0f)
        {
            // A tint replaces only the glyph's own colour. Parts drawn from fixed tokens keep
            // those colours: the Self ring, the DangerZone and EnemyArea fills, the Group centre
            // and an outline pin's backing.
            Color c = tint ?? ColorOf(glyph);

            switch (glyph)
            {
                case MapGlyph.Self:
                    // The wedge is filled first and the ring stroked after, so the ring lies on
                    // top. At size 1 the wedge tip reaches 7 and the ring sits at 11.
                    Wedge(p, at, rotation, 7f * size, c);
                    Circle(p, at, 11f * size, Of("--entity-self-ring", 0.55f), false, 1f);
                    break;
                case MapGlyph.Station:
                    Circle(p, at, 6.5f * size, c, false, 1.5f);
                    Circle(p, at, 3f * size, c, false, 1.5f);
                    break;
                case MapGlyph.Protection:
                    Circle(p, at, 6.5f * size, c, false, 1f);
                    break;
                case MapGlyph.Portal:
                    DashedCircle(p, at, 6f * size, c, 1.5f);
                    Circle(p, at, 1.5f * size, c, true);
                    break;
                case MapGlyph.AnomalyPortal:
                    DashedCircle(p, at, 6f * size, c, 1.5f);
                    Diamond(p, at, 2.6f * size, c, true);
                    break;
                case MapGlyph.Deposit:
                    Circle(p, at, 6.5f * size, WithAlpha(c, 0.55f), false);
                    Diamond(p, at, 3f * size, c, true);
                    break;
                case MapGlyph.DangerZone:
                    Circle(p, at, 6.5f * size, Of("--danger-quiet"), true);
                    Circle(p, at, 6.5f * size, WithAlpha(c, 0.55f), false);
                    break;
                case MapGlyph.EnemyArea:
                    // Quad takes two corners rather than a centre, so this gives a 14 by 10
                    // rectangle around at, at size 1.
                    Quad(p, at.x - 7f * size, at.y - 5f * size, at.x + 7f * size, at.y + 5f * size, Of("--danger-quiet"));
                    break;
                case MapGlyph.Hazard:
                    Quad(p, at.x - 7f * size, at.y - 4f * size, at.x + 7f * size, at.y + 4f * size, WithAlpha(c, 0.3f));
                    break;
                case MapGlyph.PointOfInterest:
                    Diamond(p, at, 4.5f * size, c, false);
                    break;
                case MapGlyph.WorldEvent:
                    Circle(p, at, 7f * size, c, false, 1.5f);
                    Circle(p, at, 2f * size, c, true);
                    break;
                case MapGlyph.Npc:
                    Circle(p, at, 2.6f * size, c, true);
                    break;
                case MapGlyph.Elite:
                    Circle(p, at, 3f * size, c, true);
                    Circle(p, at, 5.5f * size, c, false, 1.2f);
                    break;
                case MapGlyph.Boss:
                    Circle(p, at, 4f * size, c, true);
                    Circle(p, at, 6.5f * size, c, false, 1.2f);
                    Circle(p, at, 9f * size, WithAlpha(c, 0.6f), false);
                    break;
                case MapGlyph.Player:
                    Circle(p, at, 3f * size, c, true);
                    break;
                case MapGlyph.Hostile:
                    Circle(p, at, 3f * size, c, true);
                    Circle(p, at, 5f * size, c, false);
                    break;
                case MapGlyph.Group:
                    Circle(p, at, 2.6f * size, Of("--text-secondary"), true);
                    Circle(p, at, 6.5f * size, c, false, 1.5f);
                    break;
                case MapGlyph.Structure:
                    Quad(p, at.x - 3.5f * size, at.y - 3.5f * size, at.x + 3.5f * size, at.y + 3.5f * size, c);
                    break;
                case MapGlyph.Territory:
                    DashedRing(p, at, 7f * size, WithAlpha(c, 0.7f));
                    break;
                case MapGlyph.Quest:
                    Diamond(p, at, 6f * size, c, true);
                    break;
                case MapGlyph.Waypoint:
                    Circle(p, at, 6f * size, c, false, 1.5f);
                    p.strokeColor = c;
                    p.lineWidth = 1.5f;
                    // Each arm runs from 3 to 10 units out, crossing the radius-6 ring and leaving
                    // the centre open. Line sets no colour of its own and relies on the values set
                    // just above.
                    Line(p, at + new Vector2(-10, 0) * size, at + new Vector2(-3, 0) * size);
                    Line(p, at + new Vector2(3, 0) * size, at + new Vector2(10, 0) * size);
                    Line(p, at + new Vector2(0, -10) * size, at + new Vector2(0, -3) * size);
                    Line(p, at + new Vector2(0, 3) * size, at + new Vector2(0, 10) * size);
                    break;
                case MapGlyph.Marker:
                case MapGlyph.Shared:
                    Pin(p, at, 6f * size, c, glyph == MapGlyph.Shared);
                    break;
                case MapGlyph.ViewRange:
                    Circle(p, at, 7f * size, c, false);
                    break;
            }
        }

        /// <summary>
        /// Scales the existing alpha, as Of does: 0.55 applied to a colour already at 0.5 gives
        /// 0.275.
        /// </summary>
        public static Color WithAlpha(Color c, float alpha)
        {
            return new Color(c.r, c.g, c.b, c.a * alpha);
        }

        // ----- shared primitives (also used by the canvas drawers) -----------

        public static void Circle(Painter2D p, Vector2 at, float radius, Color color, bool filled,
            float width = 1f)
        {
            // A full 0 to 360 degree arc closes the circle. A filled circle ignores width. An
            // outlined one leaves its stroke colour and width on the painter, where a later Line
            // call will pick them up.
            p.BeginPath();
            p.Arc(at, radius, Angle.Degrees(0), Angle.Degrees(360));
            if (filled)
            {
                p.fillColor = color;
                p.Fill();
            }
            else
            {
                p.strokeColor = color;
                p.lineWidth = width;
                p.Stroke();
            }
        }

        public static void DashedCircle(Painter2D p, Vector2 at, float radius, Color color, float width)
        {
            p.strokeColor = color;
            p.lineWidth = width;
            // Eight dashes at 45 degree spacing, each 26 degrees long, leave 19 degree gaps.
            // Unlike DashedRing, the count does not change with radius.
            const int dashes = 8;
            for (int i = 0; i < dashes; i++)
            {
                p.BeginPath();
                p.Arc(at, radius, Angle.Degrees(i * 45f), Angle.Degrees(i * 45f + 26f));
                p.Stroke();
            }
        }

        public static void DashedRing(Painter2D p, Vector2 at, float radius, Color color)
        {
            // The dash count grows with radius, so dashes keep a similar length. Radius 7 gives
            // round(2.45) = 2, which is clamped up to 8. Radius 100 gives 35. From radius 205
            // upward the count is capped at 72.
            int dashes = Mathf.Clamp(Mathf.RoundToInt(radius * 0.35f), 8, 72);
            float step = 360f / dashes;
            p.strokeColor = color;
            p.lineWidth = 1f;
            for (int i = 0; i < dashes; i++)
            {
                p.BeginPath();
                // Each dash covers 55% of its step. At 35 dashes, a step of about 10.3 degrees
                // holds a 5.7 degree dash.
                p.Arc(at, radius, Angle.Degrees(i * step), Angle.Degrees(i * step + step * 0.55f));
                p.Stroke();
            }
        }

        public static void ArcStroke(Painter2D p, Vector2 at, float radius, float fromDegrees, float toDegrees,
            Color color, float width)
        {
            p.strokeColor = color;
            p.lineWidth = width;
            p.BeginPath();
            p.Arc(at, radius, Angle.Degrees(fromDegrees), Angle.Degrees(toDegrees));
            p.Stroke();
        }

        /// <summary>
        /// The points lie r away along each axis. The outline width is fixed at 1.5 whatever r is.
        /// </summary>
        public static void Diamond(Painter2D p, Vector2 at, float r, Color color, bool filled)
        {
            p.BeginPath();
            p.MoveTo(at + new Vector2(0, -r));
            p.LineTo(at + new Vector2(r, 0));
            p.LineTo(at + new Vector2(0, r));
            p.LineTo(at + new Vector2(-r, 0));
            p.ClosePath();
            if (filled)
            {
                p.fillColor = color;
                p.Fill();
            }
            else
            {
                p.strokeColor = color;
                p.lineWidth = 1.5f;
                p.Stroke();
            }
        }

        public static void Quad(Painter2D p, float x0, float y0, float x1, float y1, Color color)
        {
            // Fills an axis-aligned rectangle between the two corners and never strokes it. Either
            // corner pair traces the same rectangle.
            p.fillColor = color;
            p.BeginPath();
            p.MoveTo(new Vector2(x0, y0));
            p.LineTo(new Vector2(x1, y0));
            p.LineTo(new Vector2(x1, y1));
            p.LineTo(new Vector2(x0, y1));
            p.ClosePath();
            p.Fill();
        }

        public static void Line(Painter2D p, Vector2 from, Vector2 to)
        {
            // Uses the painter's current stroke colour and width, so callers set those first, as
            // Waypoint and DashedLine do.
            p.BeginPath();
            p.MoveTo(from);
            p.LineTo(to);
            p.Stroke();
        }

        public static void DashedLine(Painter2D p, Vector2 from, Vector2 to, Color color)
        {
            Vector2 delta = to - from;
            float length = delta.magnitude;
            // Lines shorter than 1 unit draw nothing, which also keeps the division below from a
            // zero length.
            if (length < 1f)
            {
                return;
            }
            Vector2 dir = delta / length;
            p.strokeColor = color;
            p.lineWidth = 1f;
            // Dash and gap are equal, at least 5 units, and grow on long lines. A 100 unit line
            // gets ten 5 unit dashes, one every 10 units; a 2000 unit line gets 10 unit dashes.
            // Min clips the last dash at the end point.
            float dash = Mathf.Max(5f, length / 200f);
            for (float d = 0; d < length; d += dash * 2f)
            {
                Line(p, from + dir * d, from + dir * Mathf.Min(length, d + dash));
            }
        }

        /// <summary>A pointed wedge (the player marker), noticeably heavier than the icon set.</summary>
        public static void Wedge(Painter2D p, Vector2 at, float rotation, float size, Color color)
        {
            // Side is forward turned a quarter turn. At size 7 the tip lies 7 ahead and the base
            // corners lie 4.2 behind and 4.34 to either side, so the wedge is longer than it is
            // wide.
            Vector2 forward = new Vector2(Mathf.Cos(rotation), Mathf.Sin(rotation));
            Vector2 side = new Vector2(-forward.y, forward.x);
            p.fillColor = color;
            p.BeginPath();
            p.MoveTo(at + forward * size);
            p.LineTo(at - forward * size * 0.6f + side * size * 0.62f);
            p.LineTo(at - forward * size * 0.6f - side * size * 0.62f);
            p.ClosePath();
            p.Fill();
        }

        public static void Pin(Painter2D p, Vector2 at, float size, Color color, bool filled)
        {
            // The head's centre sits 1.1 times size above at, with y growing downward, so at is
            // the pin's tip. The path runs from the tip to the head's lower left, around a 230
            // degree arc, and back to the tip. At size 6 the head's top is 10.8 above the tip.
            Vector2 head = at + new Vector2(0, -size * 1.1f);
            p.BeginPath();
            p.MoveTo(at);
            p.LineTo(head + new Vector2(-size * 0.62f, size * 0.3f));
            p.Arc(head, size * 0.7f, Angle.Degrees(155), Angle.Degrees(385));
            p.LineTo(at);
            p.ClosePath();
            if (filled)
            {
                p.fillColor = color;
                p.Fill();
            }
            else
            {
                // An outline pin is first filled with a mostly opaque dark surface, so map detail
                // does not show through the hollow head.
                p.fillColor = Of("--surface-void", 0.85f);
                p.Fill();
                p.strokeColor = color;
                p.lineWidth = 1.5f;
                p.Stroke();
            }
        }

        /// <summary>A faction crest shape for the legend and the solar system map.</summary>
        public static void FactionMark(Painter2D p, Vector2 at, string colorToken, float radius)
        {
            // Each crest is authored on a 10-unit radius and scaled by radius/10. At radius 20, r
            // is 2 and the triangle's top lies 20 above at. The token chooses both colour and
            // shape; any other token gets a dot of 0.55 times radius.
            Color color = Theme.Token(colorToken);
            float r = radius / 10f;
            p.fillColor = color;
            p.BeginPath();
            switch (colorToken)
            {
                case "--faction-ember": // triangle
                    p.MoveTo(at + new Vector2(0, -10) * r);
                    p.LineTo(at + new Vector2(9.5f, 8) * r);
                    p.LineTo(at + new Vector2(-9.5f, 8) * r);
                    break;
                case "--faction-tide": // hexagon
                    p.MoveTo(at + new Vector2(0, -10) * r);
                    p.LineTo(at + new Vector2(8.5f, -5) * r);
                    p.LineTo(at + new Vector2(8.5f, 5) * r);
                    p.LineTo(at + new Vector2(0, 10) * r);
                    p.LineTo(at + new Vector2(-8.5f, 5) * r);
                    p.LineTo(at + new Vector2(-8.5f, -5) * r);
                    break;
                case "--faction-lumen": // lozenge
                    p.MoveTo(at + new Vector2(0, -10) * r);
                    p.LineTo(at + new Vector2(10, 0) * r);
                    p.LineTo(at + new Vector2(0, 10) * r);
                    p.LineTo(at + new Vector2(-10, 0) * r);
                    break;
                default: // dot
                    p.Arc(at, radius * 0.55f, Angle.Degrees(0), Angle.Degrees(360));
                    break;
            }
            p.ClosePath();
            p.Fill();
        }
    }

    /// <summary>One legend row's swatch: the actual glyph, centred.</summary>
    public class MapLegendGlyph : VisualElement
    {
        public MapLegendGlyph(MapGlyph glyph)
        {
            // A fixed 24 by 24 box that never shrinks and ignores pointer input.
            pickingMode = PickingMode.Ignore;
            style.width = 24f;
            style.height = 24f;
            style.flexShrink = 0;
            // Most glyphs are centred at 12,12. Pins are placed with their tip at y 18, so a head
            // reaching 10.8 above it at size 1 stays inside the box. Boss draws at 0.8, which
            // brings its outer ring from radius 9 to 7.2.
            generateVisualContent += ctx => MapGlyphs.Draw(ctx.painter2D, glyph,
                new Vector2(12f, glyph == MapGlyph.Marker || glyph == MapGlyph.Shared ? 18f : 12f),
                glyph == MapGlyph.Boss ? 0.8f : 1f);
        }
    }
}
