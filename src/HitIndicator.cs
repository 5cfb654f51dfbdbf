using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    // Where the damage came from: a red wash on whichever screen edge faces the shooter, plus a
    // short arc pointing at them.
    public class HitIndicator : VisualElement
    {
        const float Seconds = 1.1f;    // how long a hit lingers before it has faded out
        const float RingRadius = 92f;  // distance of the pointer arc from the reticle
        const float HalfArcDegrees = 26f;

        public Vector2? Centre;        // centre of the ring; null = screen centre

        readonly List<Hit> hits = new List<Hit>();

        public HitIndicator()
        {
            // Ignoring picking keeps the overlay from taking pointer input away from elements
            // beneath it.
            pickingMode = PickingMode.Ignore;
            AddToClassList("layer");
            generateVisualContent += Draw;
        }

        // Damage from one combatant. Repeated damage from the same source refreshes that entry
        // instead of stacking a new one.
        public void Add(ulong source, Vector2 direction, float damageShare)
        {
            // A zero vector cannot be normalised into a bearing.
            if (direction.sqrMagnitude < 0.0001f) return;   // our own point, or perfectly centred
            var existing = hits.Find(h => h.Source == source);
            if (existing == null)
            {
                // At most six sources are kept. The one added earliest is dropped, even if it was
                // refreshed recently.
                if (hits.Count >= 6) hits.RemoveAt(0);
                existing = new Hit { Source = source };
                hits.Add(existing);
            }
            existing.Direction = direction.normalized;
            existing.Left = Seconds;
            // Each hit has a floor of 0.55, and a larger damage share pushes it higher: a share of
            // 0.1 gives 0.95, and 0.2 or more reaches the cap of 1. Max means a lighter follow-up
            // hit never dims an entry that is still showing.
            existing.Strength = Mathf.Clamp(Mathf.Max(existing.Strength, 0.55f + damageShare * 4f), 0.55f, 1f);
        }

        public void Clear()
        {
            if (hits.Count == 0) return;
            hits.Clear();
            MarkDirtyRepaint();
        }

        // Keep every entry pointing at its source while it lingers, so a drifting fight stays true.
        public void Tick(GameSession session, float dt)
        {
            if (hits.Count == 0) return;
            // The loop runs backwards so that RemoveAt does not skip the entry after the one
            // removed.
            for (int i = hits.Count - 1; i >= 0; i--)
            {
                var hit = hits[i];
                hit.Left -= dt;
                if (hit.Left <= 0f)
                {
                    hits.RemoveAt(i);
                    continue;
                }
                if (session.HasSelf && session.TryGetEntity(hit.Source, out var source))
                {
                    var toSource = new Vector2((float)(source.X - session.Self.X), (float)(source.Y - session.Self.Y));
                    // When the source is almost on top of us, the last known bearing is kept
                    // instead of normalising a near-zero vector.
                    if (toSource.sqrMagnitude > 1f) hit.Direction = toSource.normalized;
                }
            }
            // This repaints even after the last entry expires, so the final frame is cleared from
            // the screen.
            MarkDirtyRepaint();
        }

        void Draw(MeshGenerationContext ctx)
        {
            var rect = contentRect;
            if (hits.Count == 0 || rect.width <= 0f || rect.height <= 0f) return;

            // Centre is measured in this element's content coordinates.
            var centre = Centre ?? new Vector2(rect.width / 2f, rect.height / 2f);
            var painter = ctx.painter2D;
            var red = Theme.Danger;

            // One wash per side, the strongest hit from that side wins so several enemies read as
            // one picture instead of blurring into each other.
            float right = 0f, left = 0f, down = 0f, up = 0f;
            foreach (var hit in hits)
            {
                // The wash fades linearly from Strength down to 0 over Seconds.
                float strength = Mathf.Clamp01(hit.Left / Seconds) * hit.Strength;
                right = Mathf.Max(right, Mathf.Max(0f, hit.Direction.x) * strength);
                left = Mathf.Max(left, Mathf.Max(0f, -hit.Direction.x) * strength);
                up = Mathf.Max(up, Mathf.Max(0f, hit.Direction.y) * strength);
                down = Mathf.Max(down, Mathf.Max(0f, -hit.Direction.y) * strength);
            }

            // On a 1920x1080 rect, the band reaches 172.8 inwards.
            float depth = Mathf.Min(rect.width, rect.height) * 0.16f;   // band depth reaching inwards
            Band(ctx, new Vector2(0f, 0f), new Vector2(0f, rect.height), new Vector2(depth, 0f), red, left);
            Band(ctx, new Vector2(rect.width, 0f), new Vector2(rect.width, rect.height), new Vector2(-depth, 0f), red, right);
            Band(ctx, new Vector2(0f, 0f), new Vector2(rect.width, 0f), new Vector2(0f, depth), red, down);
            Band(ctx, new Vector2(0f, rect.height), new Vector2(rect.width, rect.height), new Vector2(0f, -depth), red, up);

            // Pointer ring: a short arc at each source's bearing, plus a little wedge at its bearing.
            foreach (var hit in hits)
            {
                // The factor 1.6 holds the arc at full strength until Left drops to about 0.69 s,
                // so it fades over the last part of the hit's life rather than from the start.
                float life = Mathf.Clamp01(hit.Left / Seconds * 1.6f) * hit.Strength;
                var angle = Mathf.Atan2(hit.Direction.y, hit.Direction.x) * Mathf.Rad2Deg;
                // For the first 0.12 s after a hit, the ring starts 10 further out and shrinks
                // back. At Left 1.1 it is 102, at Left 1.04 about 97, and from Left 0.98 on it
                // stays at 92.
                var radius = RingRadius + 10f * Mathf.Clamp01((hit.Left - (Seconds - 0.12f)) / 0.12f); // pops outward, then settles
                var color = new Color(red.r, red.g, red.b, life);

                painter.lineCap = LineCap.Round;
                painter.strokeColor = new Color(red.r, red.g, red.b, life * 0.25f);
                painter.lineWidth = 12f;
                painter.BeginPath();
                painter.Arc(centre, radius, Angle.Degrees(angle - HalfArcDegrees), Angle.Degrees(angle + HalfArcDegrees), ArcDirection.Clockwise);
                painter.Stroke();

                painter.strokeColor = color;
                painter.lineWidth = 4f;
                painter.BeginPath();
                painter.Arc(centre, radius, Angle.Degrees(angle - HalfArcDegrees), Angle.Degrees(angle + HalfArcDegrees), ArcDirection.Clockwise);
                painter.Stroke();

                var unit = hit.Direction;
                // This is the perpendicular to the bearing, so the wedge base is 18 wide.
                var side = new Vector2(-unit.y, unit.x) * 9f;
                var tip = centre + unit * (radius + 18f);
                var wedge = centre + unit * (radius + 6f);
                painter.fillColor = color;
                painter.BeginPath();
                painter.MoveTo(tip);
                painter.LineTo(wedge + side);
                painter.LineTo(wedge - side);
                painter.ClosePath();
                painter.Fill();
            }
        }

        static void Band(MeshGenerationContext ctx, Vector2 a, Vector2 b, Vector2 inward, Color tint, float alpha)
        {
            // Near-transparent bands are not allocated a mesh at all.
            if (alpha <= 0.01f) return;
            var mesh = ctx.Allocate(4, 12);
            Color32 hot = new Color(tint.r, tint.g, tint.b, alpha * 0.7f);
            Color32 cool = new Color(tint.r, tint.g, tint.b, 0f);
            mesh.SetNextVertex(new Vertex { position = new Vector3(a.x, a.y, Vertex.nearZ), tint = hot });
            mesh.SetNextVertex(new Vertex { position = new Vector3(b.x, b.y, Vertex.nearZ), tint = hot });
            mesh.SetNextVertex(new Vertex { position = new Vector3(b.x + inward.x, b.y + inward.y, Vertex.nearZ), tint = cool });
            mesh.SetNextVertex(new Vertex { position = new Vector3(a.x + inward.x, a.y + inward.y, Vertex.nearZ), tint = cool });
            mesh.SetNextIndex(0); mesh.SetNextIndex(1); mesh.SetNextIndex(2);
            mesh.SetNextIndex(0); mesh.SetNextIndex(2); mesh.SetNextIndex(3);
            // These two triangles repeat the quad with the opposite winding, so it is drawn
            // whichever way round a, b and inward happen to run.
            mesh.SetNextIndex(0); mesh.SetNextIndex(2); mesh.SetNextIndex(1);
            mesh.SetNextIndex(0); mesh.SetNextIndex(3); mesh.SetNextIndex(2);
        }

        class Hit
        {
            public ulong Source;
            public Vector2 Direction;
            public float Left;
            public float Strength;
        }
    }
}
