using System;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// The HUD's round radar: the ship in the middle, heading drawn, and everything inside the
    /// scanner radius around it in the map's own glyphs and colours. The tracked quest's place
    /// and a typed waypoint stay on it even when far: they sit on the rim, in their direction.
    /// A click opens the map.
    /// </summary>
    public class Radar : VisualElement
    {
        /// <summary>The scanner radius when the welcome names none.</summary>
        private const float FallbackRange = 600f;
        /// <summary>Redraws at most this often: blips move smoothly enough, the HUD stays cheap.</summary>
        private const float RepaintSeconds = 1f / 20f;

        /// <summary>Run on a click.</summary>
        public Action OpenMap;

        private readonly GameSession session;
        private readonly float size;
        private float paintedAt = -1f;

        public Radar(GameSession session, float size)
        {
            this.session = session;
            this.size = size;
            AddToClassList("h-radar__disc");
            style.width = size;
            style.height = size;
            style.flexShrink = 0f;
            generateVisualContent += Draw;
            RegisterCallback<ClickEvent>(_ => OpenMap?.Invoke());
        }

        /// <summary>Once a frame.</summary>
        public void Tick()
        {
            var now = UnityEngine.Time.unscaledTime;
            if (now - paintedAt < RepaintSeconds) return;
            paintedAt = now;
            MarkDirtyRepaint();
        }

        private void Draw(MeshGenerationContext ctx)
        {
            var p = ctx.painter2D;
            var centre = new Vector2(size / 2f, size / 2f);
            var rim = size / 2f - 5f;

            // The scope: a dark disc, a half-range ring and a cross.
            MapGlyphs.Circle(p, centre, size / 2f - 1f, MapGlyphs.Of("--surface-void", 0.55f), true);
            MapGlyphs.Circle(p, centre, size / 2f - 1f, Theme.WorldGridMajor, false);
            MapGlyphs.Circle(p, centre, rim / 2f, Theme.WorldGrid, false);
            p.strokeColor = Theme.WorldGrid;
            p.lineWidth = 1f;
            MapGlyphs.Line(p, new Vector2(centre.x - rim, centre.y), new Vector2(centre.x + rim, centre.y));
            MapGlyphs.Line(p, new Vector2(centre.x, centre.y - rim), new Vector2(centre.x, centre.y + rim));

            if (!session.HasSelf) return;
            var self = session.Self;
            var welcome = session.Welcome;
            var range = welcome != null && welcome.ViewRadius > 0 ? (float)welcome.ViewRadius : FallbackRange;
            var scale = rim / range;

            foreach (var e in session.Frame)
            {
                if (e.Id == session.SelfId) continue;
                var offset = new Vector2((float)(e.X - self.X), (float)(e.Y - self.Y)) * scale;
                // Only what the scanner reaches; nothing is pinned to the rim but the goals below.
                if (offset.magnitude > rim) continue;
                var at = centre + offset;
                switch (e.Kind)
                {
                    case EntityKind.Npc:
                        if (e.Hull <= 0) break;
                        MapGlyphs.Circle(p, at, e.NpcRank >= 2 ? 3.6f : e.NpcRank == 1 ? 2.8f : 2.2f, Theme.EntityHostile, true);
                        if (e.NpcRank >= 1) MapGlyphs.Circle(p, at, e.NpcRank >= 2 ? 6f : 4.6f, Theme.EntityHostile, false);
                        break;
                    case EntityKind.Ship:
                        if (e.Hull <= 0) break;
                        MapGlyphs.Circle(p, at, 2.6f, session.IsHostile(e) ? Theme.EntityHostile : Theme.EntityFriendly, true);
                        break;
                    case EntityKind.Drone:
                        MapGlyphs.Circle(p, at, 1.2f, session.IsHostile(e) ? Theme.EntityHostile : Theme.TextMuted, true);
                        break;
                    case EntityKind.Resource:
                        MapGlyphs.Diamond(p, at, 2f, Theme.EntityResource, true);
                        break;
                    case EntityKind.Money:
                        MapGlyphs.Circle(p, at, 1.6f, Theme.ValueCredits, true);
                        break;
                    case EntityKind.Lootbox:
                        MapGlyphs.Circle(p, at, 2.2f, Theme.Warning, true);
                        break;
                }
            }

            var nav = SelbevanApp.Instance != null ? SelbevanApp.Instance.Nav : null;
            if (nav != null)
            {
                if (nav.Quest.Found)
                    MapGlyphs.Draw(p, MapGlyph.Quest, Pinned(centre, rim, (nav.Quest.X - self.X) * scale, (nav.Quest.Y - self.Y) * scale), 0.6f);
                if (nav.Picked != null)
                    MapGlyphs.Draw(p, MapGlyph.Waypoint, Pinned(centre, rim, (nav.Picked.X - self.X) * scale, (nav.Picked.Y - self.Y) * scale), 0.5f);
            }

            MapGlyphs.Draw(p, MapGlyph.Self, centre, 0.8f, null, (float)self.Rotation);
        }

        /// <summary>The point on the radar, or on its rim in the same direction when it lies beyond.</summary>
        private static Vector2 Pinned(Vector2 centre, float rim, double dx, double dy)
        {
            var offset = new Vector2((float)dx, (float)dy);
            if (offset.magnitude > rim) offset = offset.normalized * rim;
            return centre + offset;
        }
    }
}
