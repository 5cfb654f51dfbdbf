using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using V1 = Priviria.V1;

namespace Selbevan.Client
{
    // """STAFF IDENTITY""" — one table for every place a name is read, so the G M and
    // the six staff ranks are not hard-coded a second time in the HUD (310).
    public static class StaffRanks
    {
        // Lowest first, and the widget trusts that order when it picks the
        // strongest of several.
        public static readonly string[] Ids =
            { "helper", "moderator", "senior_moderator", "game_master", "admin", "owner" };

        public static bool IsStaff(string id) { return System.Array.IndexOf(Ids, id ?? "") >= 0; }
        /// <summary>
        /// Returns -1 for unknown ids and for an empty or null one, which is what lets any real
        /// rank beat the empty start in Highest.
        /// </summary>
        public static int Level(string id) { return System.Array.IndexOf(Ids, id ?? ""); }

        public static string Icon(string id) { return "badge-" + id; }

        // Slab fill and its arrow, in the G M palette the game already used (176).
        public static Color Tint(string id)
        {
            switch (id)
            {
                case "helper":
                    return new Color(0.16f, 0.70f, 0.68f);
                case "moderator":
                    return new Color(0.24f, 0.50f, 0.95f);
                case "senior_moderator":
                    return new Color(0.20f, 0.36f, 0.82f);
                case "game_master":
                    return new Color(0.20f, 0.66f, 0.36f);
                case "admin":
                    return new Color(0.52f, 0.33f, 0.92f);
                case "owner":
                    return new Color(0.91f, 0.72f, 0.23f);
                default:
                    // An unknown id falls back to the frame tone, so a new rank still gets a
                    // colour.
                    return StaffFrame.Tone;
            }
        }

        // Translated, under its own scope, so the lookup order never decides the
        // word shown.
        public static string Name(string id)
        {
            // Falls back to the raw id when there is no translation.
            return I18n.Has("nameplateBadge." + id) ? I18n.T("nameplateBadge." + id) : id;
        }

        // A single mark instead of several slabs when a player holds more than one.
        public static string Highest(IEnumerable<string> badges)
        {
            // Stays empty when no badge is a staff rank; callers test the length rather than null.
            string best = "";
            if (badges != null)
                foreach (string id in badges)
                    if (IsStaff(id) && Level(id) > Level(best)) best = id;
            return best;
        }
    }

    // """STAFF IDENTITY""" — the rank mark: one glyph on a tinted shape (407). The
    // mark draws itself rather than stacking the game's own borders, which would
    // have produced a box ~inside~ a box.
    public class StaffMark : VisualElement
    {
        public enum Shape { EndCap, Hex, Pennant }

        private static readonly Color Gold = new Color(0.90f, 0.77f, 0.42f);
        private static readonly Color Metal = new Color(0.80f, 0.80f, 0.86f);
        private static readonly Color OwnerInk = new Color(0.16f, 0.10f, 0.03f);

        private readonly VisualElement glyph;
        private Shape shape;
        private string level = "";

        public StaffMark()
        {
            pickingMode = PickingMode.Ignore;
            AddToClassList("staff-mark");
            glyph = new VisualElement { pickingMode = PickingMode.Ignore };
            glyph.AddToClassList("staff-mark__glyph");
            Add(glyph);
            generateVisualContent += Draw;
        }

        public void Set(Shape kind, string staffLevel)
        {
            // Repeat calls with the same shape and level do no restyling and no repaint.
            if (kind == shape && staffLevel == level) return;
            shape = kind; level = staffLevel ?? "";
            // The shape classes are exclusive, so all of them are cleared before the current one
            // is added.
            foreach (string old in new[] { "a", "b", "c" }) RemoveFromClassList("staff-mark--" + old);
            AddToClassList("staff-mark--" + (kind == Shape.Hex ? "b" : kind == Shape.EndCap ? "a" : "c"));
            Texture2D art = K.Art("glyph-" + level);
            // With no art for the level, the background is reset to the stylesheet value instead
            // of keeping the previous glyph.
            glyph.style.backgroundImage = art != null ? new StyleBackground(art) : new StyleBackground(StyleKeyword.Null);
            // """THE OWNER'S GLYPH""" — drawn dark.
            glyph.style.unityBackgroundImageTintColor = level == "owner" ? OwnerInk : Color.white;
            MarkDirtyRepaint();
        }

        private void Draw(MeshGenerationContext ctx)
        {
            Rect r = contentRect;
            // Nothing is drawn before layout gives the mark a size, or while no level is set.
            if (r.width <= 0 || r.height <= 0 || level.Length == 0) return;
            Painter2D p = ctx.painter2D;
            Color tint = StaffRanks.Tint(level);
            // Senior moderator and owner get the gold outline on every shape.
            bool top = level == "senior_moderator" || level == "owner";
            p.lineJoin = LineJoin.Round;
            p.BeginPath();
            if (shape == Shape.EndCap)
            {
                // A half pentagon with a flat back against whatever carries it.
                float cut = Mathf.Min(7f, r.height * 0.30f);
                p.MoveTo(new Vector2(0, 0));
                p.LineTo(new Vector2(r.width - cut, 0));
                p.LineTo(new Vector2(r.width, cut));
                p.LineTo(new Vector2(r.width, r.height - cut));
                p.LineTo(new Vector2(r.width - cut, r.height));
                p.LineTo(new Vector2(0, r.height));
                p.ClosePath();
                p.fillColor = tint;
                p.Fill();
                if (top)
                {
                    p.strokeColor = Gold; p.lineWidth = 1.5f; p.Stroke();
                }
                p.BeginPath();
                // The metal edge sits at x 0.75 so a 1.5-wide stroke stays inside the left border.
                p.MoveTo(new Vector2(0.75f, 1));
                p.LineTo(new Vector2(0.75f, r.height - 1));
                p.strokeColor = Metal; p.lineWidth = 1.5f; p.Stroke();
                return;
            }
            if (shape == Shape.Hex)
            {
                float d = Mathf.Min(r.width, r.height);
                // The radius is pulled in by 6% so the stroke is not clipped; at d 20 it is 8.8.
                float rad = d / 2f - d * 0.06f;
                Vector2 c = r.center;
                for (int i = 0; i < 6; i++)
                {
                    // Starting at minus 90 degrees puts the first vertex at the top, giving a
                    // point-up hex.
                    float a = Mathf.PI / 3f * i - Mathf.PI / 2f;
                    Vector2 v = c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * rad;
                    if (i == 0) p.MoveTo(v); else p.LineTo(v);
                }
                p.ClosePath();
                p.fillColor = tint;
                p.Fill();
                p.strokeColor = top ? Gold : Color.Lerp(tint, Color.white, 0.45f);
                p.lineWidth = Mathf.Max(1.5f, d * 0.09f);
                p.Stroke();
                return;
            }
            // The notch depth is 45% of the width, measured up from the bottom edge.
            float tip = r.width * 0.45f;
            p.MoveTo(new Vector2(0, 0));
            p.LineTo(new Vector2(r.width, 0));
            p.LineTo(new Vector2(r.width, r.height));
            p.LineTo(new Vector2(r.width / 2f, r.height - tip));
            p.LineTo(new Vector2(0, r.height));
            p.ClosePath();
            p.fillColor = tint;
            p.Fill();
            p.strokeColor = top ? Gold : Color.Lerp(tint, Color.black, 0.35f);
            p.lineWidth = 1.2f;
            p.Stroke();
        }
    }

    // """STAFF IDENTITY""" — the plate, the line and the leading mark. A helper's
    // name does not change weight; only ~that he is staff~ does (301, 304, 310).
    public static class StaffFrame
    {
        // Violet: the tone GM chat already used (276).
        public static readonly Color Tone = new Color(0.71f, 0.55f, 1f);
        public const string ToneHex = "#B48CFF";

        public static bool Is(V1.PlayerIdentity identity)
        {
            if (identity == null) return false;
            // The roster: "staff" means a badge, and that covers both ends above GM.
            foreach (string badge in identity.Badges)
                if (StaffRanks.IsStaff(badge) || badge == "gm") return true;
            if (!string.IsNullOrEmpty(identity.StaffBadge)) return true;
            // The IsGm flag is only read when the identity carries no badges at all.
            return identity.Badges.Count == 0 && identity.IsGm;   // pre-badge server
        }

        // """PROFILE""" — the same call where the data is the server's G M flag and
        // a staff badge rather than an identity message (232).
        public static bool Is(bool gm, string staffBadge) { return gm || !string.IsNullOrEmpty(staffBadge); }

        // """STAFF IDENTITY""" — staff by either route: a staff ~rank~ or a ~gm~
        // (310). Badge-only, so the identity message's G M flag cannot come back in.
        public static bool Is(IEnumerable<string> badges)
        {
            if (badges == null) return false;
            foreach (string badge in badges)
                if (StaffRanks.IsStaff(badge) || badge == "gm") return true;
            return false;
        }

        // Wraps a name in a host that carries the staff frame and, for a staff
        // rank, the strongest mark after it (309, 310).
        public static VisualElement Around(VisualElement name, IEnumerable<string> badges)
        {
            // Non-staff names are returned unwrapped and unchanged.
            if (!Is(badges)) return name;
            var wrap = new VisualElement();
            wrap.AddToClassList("staff-name");
            wrap.style.alignSelf = Align.FlexStart;
            wrap.style.flexShrink = 1f;
            // The host carries the placement rows the canvas and the module card
            // put on their own names, because they now sit on it.
            foreach (string row in new[] { "mt-4", "mb-4", "mb-12", "grow" })
                if (name.ClassListContains(row)) { name.RemoveFromClassList(row); wrap.AddToClassList(row); }
            wrap.Add(name);
            Set(wrap, true, true);
            string level = StaffRanks.Highest(badges);
            // The marked class is switched off when the badges hold only "gm" and no staff rank,
            // since then there is no chip.
            wrap.EnableInClassList("staff-name--marked", level.Length > 0);
            if (level.Length > 0) Ui.In(Chip(level), wrap);
            return wrap;
        }

        // A chip for one staff ranking, drawn as an end cap.
        public static StaffMark Chip(string level)
        {
            var chip = new StaffMark();
            chip.AddToClassList("staff-chip");
            chip.Set(StaffMark.Shape.EndCap, level);
            return chip;
        }

        public static void Set(VisualElement host, bool staff, bool slim)
        {
            // One frame per host: it is found by class and reused, so repeat calls never stack
            // frames.
            VisualElement frame = host.Q<VisualElement>(null, "staff-frame");
            if (!staff) { frame?.RemoveFromHierarchy(); return; }
            if (frame == null)
            {
                frame = new VisualElement { pickingMode = PickingMode.Ignore };
                frame.AddToClassList("staff-frame");
                host.Add(frame);
            }
            frame.EnableInClassList("staff-frame--slim", slim);
            frame.EnableInClassList("staff-frame--full", !slim);
        }

        // """TEXT""" — the same plate for a name the game prints rather than draws
        // (303): a mark with thin spaces inside, so it reads as a backdrop.
        public static string Rich(string escapedName)
        {
            // The "30" after the hex colour is an alpha byte, giving a translucent backdrop; thin
            // spaces pad the name inside it.
            return "<mark=" + ToneHex + "30>" + "\u2009" + escapedName + "\u2009" + "</mark>";
        }
    }
}
