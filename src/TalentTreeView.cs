using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>A spec rendered as a grid: each branch is a horizontal lane whose height is proportional to its deepest tier column, with the tiers labelled across the top and prerequisite lines drawn between the nodes.</summary>
    public class TalentTreeView : VisualElement
    {
        private const float TierStrip = 26f;

        /// <summary>Past this a rank is a count ("tl-pips__text"), not a run.</summary>
        private const int MaxPips = 8;

        public readonly ScrollView Scroll;
        private readonly VisualElement canvas;
        private readonly VisualElement lines;
        private readonly List<(Vector2 from, Vector2 to, bool lit)> edges = new List<(Vector2 from, Vector2 to, bool lit)>();
        private readonly bool single;
        private VisualElement field;
        private float rowWeight = 1f;
        private float discRadius = 44f;
        private float discLift = 14f;
        private int tierCount = 1;
        private readonly List<VisualElement> nodeElements = new List<VisualElement>();

        /// <param name="nodes">Every node with its state.</param>
        /// <param name="selectedId">The node the side panel is about.</param>
        /// <param name="onSelect">Called with the node's id on a tap.</param>
        /// <param name="single">A single-branch spec: marked with its own class and always laid out compact.</param>
        public TalentTreeView(IReadOnlyList<TalentNode> nodes, string selectedId, Action<string> onSelect, bool single = false)
        {
            this.single = single;
            AddToClassList("tl-tree");
            if (single) AddToClassList("tl-tree--single");

            Scroll = K.Scroll().In(this);
            canvas = K.Box("tl-canvas").In(Scroll.contentContainer);

            var tiers = new List<int>();
            var branches = new List<string>();
            foreach (var n in nodes)
            {
                if (!tiers.Contains(n.Info.Tier)) tiers.Add(n.Info.Tier);
                if (!branches.Contains(n.Info.Branch)) branches.Add(n.Info.Branch);
            }
            tiers.Sort();

            // The deepest column in each branch fixes that branch's height, so every branch shares one scale and a short one is short on purpose rather than stretched out to look full.
            var cells = new float[branches.Count];
            var grouped = new Dictionary<(int b, int t), List<TalentNode>>();
            foreach (var n in nodes)
            {
                // A cell is keyed by position in the first-seen branch order and the sorted tier
                // order, so both indices are always found.
                var cell = (branches.IndexOf(n.Info.Branch), tiers.IndexOf(n.Info.Tier));
                if (!grouped.TryGetValue(cell, out var row)) grouped[cell] = row = new List<TalentNode>();
                row.Add(n);
                // Tracks the tallest cell seen so far in this branch: a cell with three nodes
                // gives its lane a height of 3.
                cells[cell.Item1] = Mathf.Max(cells[cell.Item1], row.Count);
            }
            rowWeight = 0f;
            foreach (var c in cells) rowWeight += c;
            // Every lane size is divided by this, so an empty spec falls back to 1 rather than 0.
            if (rowWeight <= 0f) rowWeight = 1f;

            var tierStrip = K.Box("tl-tiers").In(canvas);
            for (var i = 0; i < tiers.Count; i++)
                K.Text(I18n.T("ui.talents.tier", ("tier", tiers[i])), "tl-tiers__label").In(tierStrip)
                         .style.left = Length.Percent((i + .5f) / tiers.Count * 100f);

            var body = K.Box("tl-body").In(canvas);
            var y = 0f;
            var laneExtents = new List<(float top, float height)>();
            for (var b = 0; b < branches.Count; b++)
            {
                laneExtents.Add((y, cells[b]));
                // A lane only shows where the branch sits and its progress; it never takes taps, so they reach the nodes.
                var lane = K.Box("tl-lane").In(body);
                lane.pickingMode = PickingMode.Ignore;
                lane.style.top = Length.Percent(y / rowWeight * 100f);
                lane.style.height = Length.Percent(cells[b] / rowWeight * 100f);
                var bg = K.Box("tl-lane__bg").In(lane);
                bg.pickingMode = PickingMode.Ignore;
                var ranks = 0;
                var max = 0;
                // Ranks are capped at each node's maximum so an overspent node cannot push the
                // branch past its total.
                foreach (var n in nodes) if (n.Info.Branch == branches[b]) { ranks += Mathf.Min(n.Rank, n.Info.MaxRank); max += n.Info.MaxRank; }
                var key = "talentBranches." + branches[b];
                K.Text(I18n.Has(key) ? I18n.T(key) : I18n.T("ui.talents.otherBranch"), "tl-lane__name").In(bg);
                // The done badge needs max above zero; a branch whose nodes all have a zero
                // maximum shows the ranks line instead.
                if (max > 0 && ranks >= max) K.Badge(I18n.T("ui.talents.branchDone"), K.BadgeTone.Success).Cls("tl-lane__done").In(bg);
                else K.Text(I18n.T("ui.talents.branchRanks", ("ranks", ranks), ("max", max)), "tl-lane__sub").In(bg);
                y += cells[b];
            }

            // The field holds the line overlay and the node buttons, positioned by percentage of its size.
            field = K.Box("tl-field").In(body);
            // Clamped to at least 1 so Fit never divides by zero when there are no tiers.
            tierCount = Mathf.Max(1, tiers.Count);
            field.pickingMode = PickingMode.Ignore;

            lines = new VisualElement { pickingMode = PickingMode.Ignore };
            lines.Cls("tl-lines").In(field);
            lines.generateVisualContent += Draw;

            var nodeAt = new Dictionary<string, Vector2>();
            foreach (var c in grouped)
            {
                var (top, height) = laneExtents[c.Key.Item1];
                for (var i = 0; i < c.Value.Count; i++)
                {
                    // Both coordinates are fractions of the field. x is the middle of the tier
                    // column; y spreads the cell's nodes evenly inside their lane. With two nodes
                    // in a lane of height 2 starting at 1, out of rowWeight 4, the first sits at
                    // (1 + 0.25 × 2) / 4 = 0.375.
                    var at = new Vector2((c.Key.Item2 + .5f) / tiers.Count, (top + (i + .5f) / c.Value.Count * height) / rowWeight);
                    nodeAt[c.Value[i].Info.Id] = at;
                }
            }

            var byId = new Dictionary<string, TalentNode>();
            // With a duplicate id the last node wins, both here and in nodeAt.
            foreach (var n in nodes) byId[n.Info.Id] = n;
            foreach (var n in nodes)
            {
                // Every node was placed above, so this lookup cannot miss.
                var to = nodeAt[n.Info.Id];
                foreach (var prereq in n.Info.Requires)
                {
                    // A prerequisite that is not among the shown nodes draws no line.
                    if (!nodeAt.TryGetValue(prereq, out var from)) continue;
                    // Lit once the prerequisite is maxed, so the path you can walk reads differently from the one you cannot.
                    var parent = byId[prereq];
                    edges.Add((from, to, parent.Rank >= parent.Info.MaxRank));
                }
                var el = Node(n, n.Info.Id == selectedId, onSelect).In(field);
                nodeElements.Add(el);
                el.style.left = Length.Percent(to.x * 100f);
                el.style.top = Length.Percent(to.y * 100f);
            }

            // Fit once the scroll has its real size, then refit when the field's width changes.
            Scroll.RegisterCallback<GeometryChangedEvent>(_ => Fit());
            // Refit only on a width change of more than a pixel; a refit that only moves height,
            // or a sub-pixel jitter, would otherwise feed back into another layout pass.
            field.RegisterCallback<GeometryChangedEvent>(evt => { if (Mathf.Abs(evt.oldRect.width - evt.newRect.width) > 1f) Fit(); });
        }

        private static VisualElement Node(TalentNode node, bool selected, Action<string> onSelect)
        {
            var info = node.Info;
            var root = K.Box("tl-node");
            root.AddToClassList(node.State switch
            {
                TalentNodeState.Locked => "tl-node--locked",
                TalentNodeState.Ready => "tl-node--ready",
                TalentNodeState.Maxed => "tl-node--maxed",
                _ => "tl-node--open",
            });
            if (node.Rank > 0) root.AddToClassList("tl-node--invested");
            if (selected) root.AddToClassList("tl-node--sel");
            var id = info.Id;
            root.OnTap(() => onSelect(id));

            var disc = K.Box("tl-node__disc").In(root);
            // The halo is decoration only and never takes taps.
            K.Box("tl-node__halo").In(disc).pickingMode = PickingMode.Ignore;
            // Icon colour: inverse on a maxed disc, muted when locked and untouched, secondary when open and untouched, primary otherwise.
            var tint = node.State == TalentNodeState.Maxed ? Theme.TextInverse
                : node.State == TalentNodeState.Locked && node.Rank <= 0 ? Theme.TextMuted
                : node.State == TalentNodeState.Open && node.Rank <= 0 ? Theme.TextSecondary : Theme.TextPrimary;
            var iconName = K.DefIcon(info.Id, IconName(info.Icon));
            var glyph = K.Icon(iconName, 34f, tint).Cls("tl-node__icon").In(disc);
            glyph.style.width = StyleKeyword.Null;
            glyph.style.height = StyleKeyword.Null;
            if (node.State == TalentNodeState.Locked) K.Icon("lock", 11f, Theme.TextSecondary).In(K.Box("tl-node__mark").In(disc));
            else if (node.State == TalentNodeState.Ready) K.Icon("plus", 12f, Theme.TextInverse).In(K.Box("tl-node__mark", "tl-node__mark--ready").In(disc));

            K.Text(I18n.Def("talents", info.NameKey), "tl-node__name").In(root);
            Pips(node.Rank, info.MaxRank).In(root);
            return root;
        }

        /// <summary>One segment per point up to MaxPips, a count label past that: the dot row is only readable at six or eight and becomes noise at a hundred.</summary>
        public static VisualElement Pips(int rank, int maxRank)
        {
            var wrap = K.Box("tl-pips");
            wrap.pickingMode = PickingMode.Ignore;
            // A rank over its maximum, or a zero or negative maximum, also falls back to the
            // count, because the dots could not show it.
            if (maxRank > MaxPips || rank > maxRank || maxRank <= 0)
            {
                K.Text(I18n.T("ui.talents.rankOf", ("rank", rank), ("max", maxRank)), "tl-pips__text").In(wrap);
                return wrap;
            }
            for (var i = 0; i < maxRank; i++)
            {
                var p = K.Box("tl-pip").In(wrap);
                p.pickingMode = PickingMode.Ignore;
                if (i < rank) p.AddToClassList("tl-pip--on");
            }
            return wrap;
        }

        /// <summary>A spec can name an icon that has no art; the question mark stands in for it instead of an empty disc.</summary>
        public static string IconName(string icon) => string.IsNullOrEmpty(icon) || K.Art(icon) == null ? "circle-question-mark" : icon;

        private void Fit()
        {
            var available = Scroll.layout.height;
            // Before the first layout the height is NaN or zero; fitting then would size
            // everything from nothing.
            if (float.IsNaN(available) || available <= 0f) return;
            // Compact whenever a lane unit gets under 172 px of height or the scroll is under 640
            // px wide; a single-branch spec is always compact whatever its size.
            var compact = single || (available - TierStrip) / rowWeight < 172f || Scroll.layout.width < 640f;
            EnableInClassList("tl-tree--compact", compact);
            // The disc and the lift above it match the node layout, so the centres the lines are drawn on lie on the middle of each disc.
            discRadius = compact ? 30f : 44f;
            discLift = compact ? 12f : 14f;
            // The tier strip plus a fixed height per unit of rowWeight: 156 px a row at full size,
            // 112 px compact.
            var even = TierStrip + rowWeight * (compact ? 112f : 156f);
            // The canvas fills the scroll less one pixel so it does not force a scrollbar, but
            // never goes below the even height, where it scrolls instead of squeezing. With three
            // rows, compact gives 26 + 3 × 112 = 362.
            canvas.style.height = Mathf.Max(available - 1f, even);

            // The node width is the default tile width, narrowed to the tier column once the field's width is known.
            var band = field != null && field.layout.width > 0f ? field.layout.width / tierCount : float.NaN;
            // Leaves 6 px between neighbouring columns and never grows past the 180 or 200
            // default.
            var width = float.IsNaN(band) ? (compact ? 180f : 200f) : Mathf.Min(compact ? 180f : 200f, band - 6f);
            foreach (var el in nodeElements)
            {
                el.style.width = width;
                // Offset by half its width, so the left percentage marks the node's centre rather
                // than its edge.
                el.style.marginLeft = -width / 2f;
                // A name may wrap between words, but one word wider than the tile has no safe break, so the font is shrunk to fit the widest word.
                var name = el.Q<Label>(className: "tl-node__name");
                if (name == null || string.IsNullOrEmpty(name.text)) continue;
                // Cleared first so a size shrunk for a narrower layout does not stick when there
                // is room again.
                name.style.fontSize = StyleKeyword.Null;
                var size = compact ? 12f : 14f;
                // Measured word by word, each on a single line.
                var widest = 0f;
                foreach (var part in name.text.Split(' '))
                    widest = Mathf.Max(widest, name.MeasureTextSize(part, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x);
                // The resolved size still holds the last computed value and may lag the reset; the
                // compact or full default is used only when nothing has resolved yet.
                var from = name.resolvedStyle.fontSize > 0f ? name.resolvedStyle.fontSize : size;
                var room = width - 8f;
                // Shrinks in proportion to the overflow and floors to a whole size, never below 9.
                // A 24 px word in 16 px of room at 14 gives floor(14 × 16 / 24) = 9.
                if (widest > room && widest > 0f) name.style.fontSize = Mathf.Max(9f, Mathf.Floor(from * room / widest));
            }
            lines.MarkDirtyRepaint();
        }

        private void Draw(MeshGenerationContext ctx)
        {
            var size = lines.contentRect;
            // Nothing to draw until the overlay has a real size.
            if (size.width < 1f || size.height < 1f) return;
            var p = ctx.painter2D;
            p.lineCap = LineCap.Round;
            // Trimmed to the disc's edge so the line does not cross a solid button.
            var inset = discRadius + 9f;
            // Drawn twice: the lit path last, so it is not buried under the locked ones it crosses.
            for (var pass = 0; pass < 2; pass++)
                foreach (var e in edges)
                {
                    // Pass 0 draws only unlit edges, pass 1 only lit ones.
                    if (e.lit != (pass == 1)) continue;
                    // Coordinates come back from fractions into pixels, raised by discLift, since
                    // the disc centre sits above the node's anchor.
                    var from = new Vector2(e.from.x * size.width, e.from.y * size.height - discLift);
                    var to = new Vector2(e.to.x * size.width, e.to.y * size.height - discLift);
                    p.strokeColor = e.lit ? new Color(1f, 1f, 1f, .85f) : new Color(1f, 1f, 1f, .16f);
                    p.lineWidth = e.lit ? 2f : 1.5f;
                    p.BeginPath();
                    // Only a forward gap wide enough for both trims plus a little room gets the
                    // horizontal S-curve; same-tier, backward or very close pairs take the
                    // straight segment below.
                    if (to.x - from.x > inset * 2f + 4f)
                    {
                        // Between tiers the line leaves and enters each disc horizontally, bending in the middle.
                        var p0 = new Vector2(from.x + inset, from.y);
                        var p1 = new Vector2(to.x - inset, to.y);
                        p.MoveTo(p0);
                        // A dead-level pair needs no bend.
                        if (Mathf.Abs(p0.y - p1.y) < .5f) p.LineTo(p1);
                        else { var mid = (p0.x + p1.x) * .5f; p.BezierCurveTo(new Vector2(mid, p0.y), new Vector2(mid, p1.y), p1); }
                    }
                    else
                    {
                        var d = to - from;
                        // Discs that overlap or touch leave nothing to draw once both ends are
                        // trimmed, so the edge is skipped.
                        if (d.magnitude <= inset * 2f) continue;
                        d.Normalize();
                        p.MoveTo(from + d * inset);
                        p.LineTo(to - d * inset);
                    }
                    p.Stroke();
                }
        }
    }
}
