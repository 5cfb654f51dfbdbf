using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    // The stage under every screen: a ship, or for content that has no model of
    // its own a single symbol, set in a field of concentric rings with slim
    // figures pulled out from it on leader lines.
    public class Podium : VisualElement
    {
        public const float StageWidth = 560f;
        public const float StageHeight = 400f;
        public static readonly Vector2 EmblemCentre = new Vector2(280f, 168f);

        public readonly Label Title;
        public readonly Label Sub;
        // The panel the figures pull out from. On the compact screen it sits inside
        // a clipping window at natural size and is scaled — see the constructor.
        public readonly VisualElement Stage;
        public readonly VisualElement Footer;
        // Half-size podium for the embedded design-preview page. Compact keeps the
        // same composition and scales the stage as a whole.
        public readonly bool Compact;
        private readonly float scale;
        // Where screen-placed text goes: the stage itself at full size, a sibling
        // overlay in Compact, which shows unscaled at its own smaller size.
        private readonly VisualElement labelLayer;
        private readonly VisualElement figureRow;
        private readonly VisualElement showpiece;
        private readonly Image glow;
        private bool emblem;
        private Color emblemColor = Color.white;

        private int figures;
        private int titleSize = 72;

        public Podium(float scale = 1f)
        {
            this.scale = scale;
            // Any scale just below 1 counts as compact. The threshold tolerates float error around
            // 1.
            Compact = scale < 0.999f;

            AddToClassList("d-podium");
            if (Compact) AddToClassList("d-podium--compact");
            else RegisterCallback<GeometryChangedEvent>(e =>
            {
                // Only a real width change refits, which avoids a loop from the font-size change
                // this causes. Sub-pixel jitter is ignored.
                if (Mathf.Abs(e.oldRect.width - e.newRect.width) > 1f) FitTitle();
            });
            // A flexbox column positions its items from their natural width. The
            // stage must stay centred even when a long title is forcing the panel
            // to be wider than the stage.
            style.alignItems = Align.Center;

            glow = new Image
            {
                image = Shapes.Glow.texture, scaleMode = ScaleMode.StretchToFill,
                tintColor = new Color(0.42f, 0.60f, 1f, 0.34f),
                pickingMode = PickingMode.Ignore,
            };
            glow.Cls("d-podium__glow").In(this);

            // Written on the screen rather than drawn in the stage: the name is
            // the one thing wider than a stage.
            Title = K.Text("", "d-podium__name").In(this);
            Sub = K.Text("", "d-podium__sub").In(this);

            Stage = new VisualElement();
            Stage.style.width = StageWidth;
            Stage.style.height = StageHeight;
            // Fixed size in both modes; the compact window does the shrinking.
            Stage.style.flexShrink = 0;
            Stage.generateVisualContent += DrawStage;

            if (Compact)
            {
                // A window clipping the full-size stage scaled down by `scale`.
                var window = new VisualElement { pickingMode = PickingMode.Ignore };
                window.style.width = StageWidth * scale;
                window.style.height = StageHeight * scale;
                window.style.flexShrink = 0;
                Add(window);

                Stage.style.position = Position.Absolute;
                Stage.style.left = Stage.style.top = 0;
                // Scaled from the top-left so the stage lines up with the window's origin.
                Stage.style.transformOrigin = new TransformOrigin(0, 0);
                Stage.style.scale = new Scale(new Vector3(scale, scale, 1));
                window.Add(Stage);

                // Screen-placed text gets a sibling overlay that is NOT scaled:
                // it shows at its real size, laid over the scaled stage.
                labelLayer = new VisualElement { pickingMode = PickingMode.Ignore };
                labelLayer.style.position = Position.Absolute;
                labelLayer.style.left = labelLayer.style.top =
                    labelLayer.style.right = labelLayer.style.bottom = 0;
                window.Add(labelLayer);

                figureRow = K.Box("d-figrow").In(this);
            }
            else
            {
                // A weighted spacer above pushes the stage down so the group sits
                // in the middle of a panel taller than its own content height.
                var spacer = new VisualElement { pickingMode = PickingMode.Ignore };
                spacer.style.flexGrow = 1;
                // Keeps at least 70px above the stage when the panel is short.
                spacer.style.minHeight = 70;
                Add(spacer);
                Add(Stage);
                labelLayer = Stage;
            }

            showpiece = new VisualElement { pickingMode = PickingMode.Ignore };
            showpiece.Cls("d-podium__ship").In(Stage);

            Footer = new VisualElement();
            Footer.style.alignSelf = Align.Stretch;
            Footer.style.flexShrink = 0;
            // Less bottom padding in Compact to suit the half-size layout.
            Footer.style.paddingBottom = Compact ? 10 : 26;
            Add(Footer);
        }

        // For a model-free screen whose caption carries the content.
        public void HideTitle()
        {
            Title.Show(false);
            Sub.Show(false);
        }

        // Where a leader-line label sits, in stage coordinates. This is a plain
        // absolute position rather than a flow item pushed down by the stack
        // above it; when not rightOfPoint the text is right-justified against
        // the point.
        public void PlaceLabel(Label label, Vector2 at, bool rightOfPoint)
        {
            label.In(labelLayer);
            // Stage coordinates are multiplied by scale so that in Compact the label lands over
            // the scaled stage's point. The −16 lifts the text so its first line sits about on the
            // point.
            label.style.top = at.y * scale - 16;
            if (rightOfPoint) label.style.left = at.x * scale + 8;
            else
            {
                // Measured from the stage's right edge, so the text ends 8px short of the point
                // whatever its width.
                label.style.right = (StageWidth - at.x) * scale + 8;
                label.style.unityTextAlign = TextAnchor.UpperRight;
            }
        }

        // The screen's name and what it is.
        public void SetTitle(string title, string sub = "")
        {
            Title.text = title;
            // A null subtitle is stored as empty text.
            Sub.text = sub ?? "";
            if (Compact)
            {
                // No 560-wide space to fit it to: a longer name, one step smaller.
                Title.style.fontSize = title.Length <= 18 ? 30 : 24;
                return;
            }
            // Sets the starting size by character count before width fitting refines it. A 12-char
            // name starts at 56.
            titleSize = title.Length <= 10 ? 72 : title.Length <= 14 ? 56 : title.Length <= 18 ? 44 : title.Length <= 24 ? 36 : 30;
            FitTitle();
        }

        // Fit the name to the space that is ACTUAL — the panel may be wider than
        // the stage, so sizing to the stage width alone would be wrong.
        //
        // When even the smallest legible size would not fit, the name moves onto
        // its own line above the stage, and the stage keeps its width and position.
        private bool stacked;
        private void FitTitle()
        {
            if (Compact) return;

            int size = titleSize;
            // Room on one side of the stage, minus a 32px gap and 8px margin. With a 900-wide
            // panel, (900 − 560) / 2 − 40 = 130px. NaN before the first layout pass skips fitting
            // and keeps the nominal size.
            float available = (layout.width - StageWidth) / 2f - 32f - 8f; // 32: breathing gap
            if (!float.IsNaN(available) && available > 0f
                && !string.IsNullOrEmpty(Title.text))
            {
                float wanted = Title.MeasureTextSize(Title.text,
                    0, VisualElement.MeasureMode.Undefined,
                    0, VisualElement.MeasureMode.Undefined).x;
                // What the label actually reports, falling back to the nominal
                // size when it has not been resolved yet.
                float reported = Title.resolvedStyle.fontSize > 0
                    ? Title.resolvedStyle.fontSize : size;
                if (wanted > 0f && reported > 0f)
                {
                    // The natural width scaled to the size being asked for.
                    float atSize = wanted * size / reported;
                    // Shrinks in proportion to the overshoot but never below Floor. With 233px
                    // wanted, 130 available and size 56, this gives floor(56 × 130 / 233) = 31.
                    if (atSize > available) size = Mathf.Max(Floor, Mathf.FloorToInt(size * available / atSize));
                    // Stack when even the floor size would not fit.
                    stacked = atSize * Floor / titleSize > available;
                }
            }

            EnableInClassList("d-podium--stacked", stacked);
            // Capped at 40 even if fitting had chosen smaller, since a stacked name has the full
            // width.
            if (stacked) size = Mathf.Min(titleSize, 40); // alone on its line — no need to be small
            Title.style.fontSize = size;
            // Tighter tracking only from size 56 up.
            Title.style.letterSpacing = size >= 56 ? -3 : -1;
            // Below the name in a normal stack; left to the stylesheet when the
            // name has been given its own line.
            if (stacked) Sub.style.top = StyleKeyword.Null;
            else Sub.style.top = 16 + size * 1.2f + 6;
        }

        // The smallest title size the fitting will go down to.
        private const int Floor = 30;

        // A ship that has a real model uses it.
        public void SetShip(string shipTypeId, DesignInfo design, float size, float centreY = 0.44f)
        {
            // Clears the background image and sizes and places the showpiece first; ShipArt then
            // draws into it.
            SetSprite(null, size, centreY);
            ShipArt.Show(showpiece, shipTypeId, design);
        }

        // A prepared sprite rather than a model — for content that has one but
        // no ship design. A null sprite clears the image.
        public void SetSprite(Sprite sprite, float size, float centreY = 0.44f)
        {
            // A previous ship's accent is removed so that switching to a sprite leaves no leftover
            // from ShipArt.
            showpiece.Q("ship-accent")?.RemoveFromHierarchy();
            showpiece.style.backgroundImage = sprite != null
                ? new StyleBackground(sprite) : new StyleBackground(StyleKeyword.None);
            showpiece.style.width = size;
            showpiece.style.height = size;
            showpiece.style.left = (StageWidth - size) / 2f;
            // centreY is a fraction of stage height. With the 0.44 default, the centre is at y =
            // 176.
            showpiece.style.top = StageHeight * centreY - size / 2f;
        }

        public void SetAccent(Color main, Color detail)
        {
            glow.tintColor = new Color(main.r, main.g, main.b, 0.38f);
            // Only the inner and middle rings follow the accent; the outer ring stays faint white.
            ringInner = new Color(main.r, main.g, main.b, 0.85f);
            ringMiddle = new Color(detail.r, detail.g, detail.b, 0.60f);
            // The rings are generated content, so without a repaint the new colours would not
            // show.
            Stage.MarkDirtyRepaint();
        }

        // The stopgap for content that has no model of its own.
        public void SetEmblem(string icon, Color color)
        {
            emblem = true;
            emblemColor = color;
            showpiece.style.backgroundImage = new StyleBackground(StyleKeyword.None);
            // Each call adds another symbol; earlier ones are not removed.
            var symbol = K.Icon(icon, 72, Color.white).In(Stage);
            symbol.style.position = Position.Absolute;
            symbol.style.left = EmblemCentre.x - 36;
            symbol.style.top = EmblemCentre.y - 36;
            glow.tintColor = new Color(color.r, color.g, color.b, 0.30f);
            Stage.MarkDirtyRepaint();
        }

        // The radius of the disk drawn behind the stopgap symbol.
        public const float EmblemRadius = 78;

        // A slim figure and its leader line. At most four; in Compact the
        // figures simply sit in a row below the stage.
        public void AddFigure(string value, string unit, string caption)
        {
            // A fifth or later figure is dropped silently.
            if (figures >= 4) return;

            if (Compact)
            {
                figures++;
                var col = K.Box("d-figc").In(figureRow);
                var valueRow = K.Box("row-end").In(col);
                K.Text(value, "t-24", "t-light").In(valueRow);
                if (!string.IsNullOrEmpty(unit))
                    K.Text(unit, "c-2", "t-13", "d-figc__unit").In(valueRow);
                K.Text(caption, "c-muted", "t-12").In(col);
                return;
            }

            // Figures alternate sides: 0 and 2 go out to the right, 1 and 3 to the left. The first
            // pair sits high and the second pair low (y 262).
            bool left = figures % 2 == 1;
            bool second = figures >= 2;
            figures++;

            // The leader starts on the emblem disk at a fixed angle.
            float angle = (second ? 28 : -34) * Mathf.Deg2Rad;
            // Mirrors the start point across the disk's vertical axis for left/right figures. At
            // −34° the tip sits about 65px to the side and 44px above the centre; at 28° it sits
            // below the centre.
            var on = EmblemCentre + new Vector2(left ? 1 : -1, 0) * (Mathf.Cos(angle) * EmblemRadius)
                                  + new Vector2(0, Mathf.Sin(angle) * EmblemRadius);

            // The first pair's y reuses EmblemRadius (78) as a row height, not as a radius.
            float y = second ? 262 : EmblemRadius;
            var at = new Vector2(left ? 410 : 150, y);
            AddLeader(on, at, true);

            var fig = new VisualElement { pickingMode = PickingMode.Ignore };
            fig.Cls("d-fig").In(Stage);
            fig.style.top = y - 46;
            if (left) fig.style.left = at.x + 10;
            else
            {
                fig.style.right = StageWidth - at.x + 10;
                fig.style.alignItems = Align.FlexEnd;
            }

            // The unit rides at the end of the value's row, so it never adds
            // height or pushes the caption.
            var digits = K.Box("row-end").In(fig);
            var big = K.Text(value, "d-fig__value").In(digits);
            // A longer value has to come down a size or it runs past the point
            // its leader arrives at.
            if (value.Length > 6) big.style.fontSize = value.Length > 9 ? 20 : 26;
            if (!string.IsNullOrEmpty(unit)) K.Text(unit, "d-fig__unit").In(digits);
            K.Text(caption, "d-fig__label").In(fig);
        }

        // ── Leader lines ─────────────────────────────────────────────────
        // `from` is a point on a ring stroke or just outside an object; the line
        // runs straight toward `to` and turns once — tip → bend → point.

        private readonly System.Collections.Generic.List<(Vector2, Vector2, bool)> leaders = new();
        private Color ringInner = new Color(1, 1, 1, 0.30f);
        private Color ringMiddle = new Color(1, 1, 1, 0.18f);
        private Color ringOuter = new Color(1, 1, 1, 0.10f);

        // For re-laying-out before re-adding.
        public void ClearLeaders()
        {
            leaders.Clear();
            Stage.MarkDirtyRepaint();
        }

        // Placed by the caller, not here, because where a line goes has to do with
        // what else is already on the stage.
        public void AddLeader(Vector2 from, Vector2 to, bool highlighted)
        {
            leaders.Add((from, to, highlighted));
            Stage.MarkDirtyRepaint();
        }

        // ── Rings ───────────────────────────────────────────────────────

        private void DrawStage(MeshGenerationContext ctx)
        {
            var p = ctx.painter2D;
            // The ring centre is fixed in stage units and is independent of EmblemCentre.
            var ringCentre = new Vector2(280, 320);

            // Three concentric ellipses, drawn outside → in.
            Ellipse(p, ringCentre, 236, 50, ringOuter, 1f);
            Ellipse(p, ringCentre, 160, 34, ringMiddle, 1f);
            Ellipse(p, ringCentre, 96, 20, ringInner, 1f);

            if (emblem)
            {
                // A faint wash of the emblem's own tint out to the outer ring,
                // then a stronger one on the disk, then its hairlines.
                var ec = emblemColor;
                p.fillColor = new Color(ec.r, ec.g, ec.b, 0.07f);
                p.BeginPath();
                p.Arc(EmblemCentre, 104, Angle.Degrees(0), Angle.Degrees(360));
                p.Fill();

                p.fillColor = new Color(ec.r, ec.g, ec.b, 0.16f);
                p.BeginPath();
                p.Arc(EmblemCentre, EmblemRadius, Angle.Degrees(0), Angle.Degrees(360));
                p.Fill();

                p.strokeColor = new Color(1f, 1f, 1f, 0.5f);
                p.lineWidth = 1.2f;
                p.BeginPath();
                p.Arc(EmblemCentre, EmblemRadius, Angle.Degrees(0), Angle.Degrees(360));
                p.Stroke();
                p.strokeColor = new Color(1f, 1f, 1f, 0.16f);
                p.lineWidth = 1f;
                p.BeginPath();
                p.Arc(EmblemCentre, 104, Angle.Degrees(0), Angle.Degrees(360));
                p.Stroke();

                // … and a line down to the centre of the rings.
                p.strokeColor = new Color(1f, 1f, 1f, 0.14f);
                p.BeginPath();
                // Starts 26px below the disk's edge and runs to the ring centre (280, 320).
                p.MoveTo(new Vector2(EmblemCentre.x, EmblemCentre.y + EmblemRadius + 26));
                p.LineTo(new Vector2(ringCentre.x, ringCentre.y));
                p.Stroke();
            }

            foreach (var (from, to, highlighted) in leaders)
            {
                var col = highlighted ? Color.white : new Color(1, 1, 1, 0.4f);
                p.strokeColor = col;
                p.lineWidth = highlighted ? 1.4f : 1f;
                p.BeginPath();
                p.MoveTo(from);
                // The bend is placed on the side of `to` that faces `from`, so the final segment
                // is horizontal and 46px long. If to.x equals from.x, the bend goes 46px to the
                // right.
                float sx = to.x > from.x ? -46 : 46; // the bend sits 46px short of the figure
                p.LineTo(new Vector2(to.x + sx, to.y));
                p.LineTo(to);
                p.Stroke();

                // A highlighted tip gets a halo so it reads as a callout.
                if (highlighted)
                {
                    p.fillColor = new Color(1f, 1f, 1f, 0.16f);
                    p.BeginPath();
                    p.Arc(from, 13, Angle.Degrees(0), Angle.Degrees(360));
                    p.Fill();
                }

                // Highlighted tips are white; the rest are dark with a soft rim.
                p.fillColor = highlighted ? Color.white : new Color(0.02f, 0.03f, 0.05f, 0.8f);
                p.BeginPath();
                p.Arc(from, highlighted ? 6.5f : 6f, Angle.Degrees(0), Angle.Degrees(360));
                p.Fill();
                p.strokeColor = highlighted ? Color.white : new Color(1, 1, 1, 0.6f);
                p.lineWidth = 1.5f;
                p.BeginPath();
                p.Arc(from, 6, Angle.Degrees(0), Angle.Degrees(360));
                p.Stroke();
            }
        }

        private static void Ellipse(Painter2D p, Vector2 centre, float rx, float ry, Color color, float width)
        {
            p.strokeColor = color;
            p.lineWidth = width;
            p.BeginPath();
            const int Steps = 72;
            // Runs to Steps inclusive so the last point repeats the first and closes the loop.
            // That makes 73 points and 72 segments of 5° each.
            for (int i = 0; i <= Steps; i++)
            {
                float a = i / (float)Steps * Mathf.PI * 2;
                var pt = centre + new Vector2(Mathf.Cos(a) * rx, Mathf.Sin(a) * ry);
                if (i == 0) p.MoveTo(pt); else p.LineTo(pt);
            }
            p.Stroke();
        }
    }

    // A comparison line: a name, your value, the difference, and a bar — yours
    // filled, `current` (if any) marked on it.
    public class CompareRow : VisualElement
    {
        public CompareRow(string label, string value, double delta, float fraction,
            float currentFraction, string deltaText = null)
        {
            AddToClassList("d-cmp");

            var line = K.Row().In(this);

            K.Text(label, "c-2", "grow", "t-14").In(line);
            K.Text(value, "d-cmp__value").In(line);
            // Callers may pass their own word for the difference, such as "ON"/"OFF".
            var move = K.Text(deltaText ?? (delta > 0 ? "+" + delta.ToString("0.##")
                : delta < 0 ? "−" + System.Math.Abs(delta).ToString("0.##") : "–"), "d-cmp__delta")
                .In(line);
            move.style.color = delta > 0 ? Theme.Success : delta < 0 ? Theme.Danger : Theme.TextMuted;

            var track = K.Box("d-cmp__track").In(this);
            // Fractions outside 0..1 are clamped, so the bar never overflows the track.
            K.Box("d-cmp__fill").In(track).style.width = Length.Percent(Mathf.Clamp01(fraction) * 100f);
            // A negative currentFraction means there is no current value, so no mark is drawn.
            if (currentFraction >= 0f)
                K.Box("d-cmp__mark").In(track).style.left = Length.Percent(Mathf.Clamp01(currentFraction) * 100f);
        }
    }

}
