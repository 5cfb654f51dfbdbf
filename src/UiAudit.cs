/*
 * Appends one JSON line per call describing the live UI Toolkit panel, for runs started with the
 * -uiaudit switch. Write scans the whole visual tree three times: once for tappable elements under
 * 44 points on a side, once for text that needs more room than its content box, and once for
 * labels of 40 points or more. It ends with the share of the screen the HUD covers. Shown,
 * Tappable and Name filter and label elements for every pass, while F and Json build the JSON text
 * by hand.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    public static class UiAudit
    {
        public static bool On => SelbevanApp.HasArg("-uiaudit");

        /// <summary>Render-tree geometry and clipping, appended as one JSON line per shot: small hit
        /// targets, clipped text, oversized text and the HUD's coverage of the screen.</summary>
        public static void Write(VisualElement root, string file, string shot)
        {
            if (root == null || root.panel == null) return;
            // The point height is read from -pt-height with the invariant culture; when that
            // argument is absent or does not parse, Screen.height is used.
            float height = float.TryParse(SelbevanApp.Arg("-pt-height") ?? "", NumberStyles.Float, CultureInfo.InvariantCulture, out float arg)
                ? arg : Screen.height;
            var screen = root.panel.visualTree.layout;
            // Converts layout units to points. For example, a panel 1080 units tall with a point
            // height of 2160 gives 2, so a 30-unit button reads as 60 points. A zero-height panel
            // falls back to 1.
            float unit = screen.height > 0 ? height / screen.height : 1f;
            var sb = new StringBuilder();
            sb.Append("{\"shot\":").Append(Json(shot)).Append(",\"ptPerUnit\":").Append(F(unit)).Append(",\"small\":[");
            bool first = true;
            // One report per identity: the same target in the same place must not read as several.
            var seenTargets = new HashSet<string>();
            var all = root.panel.visualTree.Query<VisualElement>().ToList();
            foreach (var e in all)
            {
                if (!Shown(e, screen) || !Tappable(e)) continue;
                var w = e.worldBound;
                float w2 = w.width * unit, h2 = w.height * unit;
                // A target is reported when either side is under 44 points, so a 100 by 30 strip
                // still counts.
                if (w2 >= 44f && h2 >= 44f) continue;
                // Positions are rounded to whole units, so tiny layout jitter does not split one
                // target into several keys.
                string key = Name(e) + "|" + Mathf.RoundToInt(w.x) + "|" + Mathf.RoundToInt(w.y);
                if (!seenTargets.Add(key)) continue;
                if (!first) sb.Append(',');
                first = false;
                sb.Append("{\"what\":").Append(Json(Name(e))).Append(",\"w\":").Append(F(w2)).Append(",\"h\":").Append(F(h2))
                  .Append(",\"x\":").Append(F(w.x / Mathf.Max(1f, screen.width))).Append(",\"y\":").Append(F(w.y / Mathf.Max(1f, screen.height))).Append('}');
            }
            sb.Append("],\"clipped\":[");
            first = true;
            foreach (var text in root.panel.visualTree.Query<TextElement>().ToList())
            {
                if (!Shown(text, screen) || string.IsNullOrEmpty(text.text) || text.text.Length < 2) continue;
                var box = text.contentRect;
                if (box.width < 4 || box.height < 4) continue;
                // Wrapping text is measured at its own box width to get the height it needs. Other
                // text is measured unconstrained to get the width it needs. Either result gets two
                // units of slack before it counts as clipped.
                bool wrapping = text.resolvedStyle.whiteSpace == WhiteSpace.Normal;
                var need = wrapping ? text.MeasureTextSize(text.text, box.width, VisualElement.MeasureMode.Exactly, 0, VisualElement.MeasureMode.Undefined)
                                    : text.MeasureTextSize(text.text, 0, VisualElement.MeasureMode.Undefined, 0, VisualElement.MeasureMode.Undefined);
                if (wrapping ? need.y <= box.height + 2f : need.x <= box.width + 2f) continue;
                if (!first) sb.Append(',');
                first = false;
                // Text is cut to 80 characters so a long paragraph cannot swell the line.
                sb.Append("{\"text\":").Append(Json(text.text.Length > 80 ? text.text.Substring(0, 80) : text.text))
                  .Append(",\"what\":").Append(Json(Name(text))).Append(",\"need\":").Append(F(wrapping ? need.y : need.x))
                  .Append(",\"have\":").Append(F(wrapping ? box.height : box.width)).Append(",\"wraps\":").Append(wrapping ? "true" : "false").Append('}');
            }
            sb.Append("],\"big\":[");
            first = true;
            // Every shown label of forty points or more, with its parent and placement.
            foreach (var e in root.panel.visualTree.Query<TextElement>().ToList())
            {
                if (!Shown(e, screen) || string.IsNullOrEmpty(e.text) || e.resolvedStyle.fontSize < 40f) continue;
                if (!first) sb.Append(',');
                first = false;
                var b = e.worldBound;
                sb.Append("{\"text\":").Append(Json(e.text.Length > 30 ? e.text.Substring(0, 30) : e.text)).Append(",\"what\":").Append(Json(Name(e)))
                  .Append(",\"parent\":").Append(Json(e.parent != null ? Name(e.parent) : "")).Append(",\"size\":").Append(F(e.resolvedStyle.fontSize))
                  .Append(",\"pos\":").Append(Json(e.resolvedStyle.position.ToString())).Append(",\"rect\":").Append(Json(F(b.x) + "," + F(b.y) + " " + F(b.width) + "x" + F(b.height))).Append('}');
            }
            sb.Append(']');
            // If the app, HUD or root is missing, the null chain passes null and Cover returns 0.
            sb.Append(",\"hudCover\":").Append(F(Cover(SelbevanApp.Instance?.Hud?.Root, screen))).Append('}');
            File.AppendAllText(file, sb + "\n");
        }

        /// <summary>How much of the screen the HUD's own chrome covers at the current moment: the
        /// share of a 96 by 54 grid of sample points that falls inside a drawn HUD box.</summary>
        private static float Cover(VisualElement hud, Rect screen)
        {
            // A HUD with display none covers nothing.
            if (hud == null || hud.resolvedStyle.display == DisplayStyle.None) return 0f;
            var boxes = new List<Rect>();
            void Collect(VisualElement parent, int depth)
            {
                foreach (var e in parent.Children())
                {
                    if (!Shown(e, screen)) continue;
                    var s = e.resolvedStyle;
                    // An element counts as drawn when it has a background colour with alpha above
                    // 0.08, a background image or sprite, or is any text element.
                    bool drawn = s.backgroundColor.a > 0.08f || s.backgroundImage.texture != null || s.backgroundImage.sprite != null || e is TextElement;
                    // Boxes at least 95 percent of the screen wide, drawn or not, are treated as
                    // containers rather than chrome. The walk descends into them, stopping after
                    // depth 3.
                    if (drawn && e.worldBound.width < screen.width * 0.95f) boxes.Add(e.worldBound);
                    else if (depth < 3) Collect(e, depth + 1);
                }
            }
            Collect(hud, 0);
            int inside = 0, total = 0;
            for (int ix = 0; ix < 96; ix++)
                for (int iy = 0; iy < 54; iy++)
                {
                    // Each sample sits at the centre of its grid cell, 96 by 54 giving 5184
                    // points. The break counts a point once even where boxes overlap.
                    var p = new Vector2(screen.width * (ix + 0.5f) / 96f, screen.height * (iy + 0.5f) / 54f);
                    total++;
                    foreach (var box in boxes) { if (box.Contains(p)) { inside++; break; } }
                }
            return total <= 0 ? 0f : (float)inside / total;
        }

        private static readonly string[] TapClasses = { "btn", "chip", "slot", "tab", "__all", "wheel__item", "k-row--tap", "k-tile", "h-hot", "h-menu", "h-map", "h-chatbtn", "card--tap" };

        /// <summary>Something a player reaches for: a widget, or a styled surface deliberately given
        /// room for a thumb (bare layout flexes and labels never picked up).</summary>
        private static bool Tappable(VisualElement e)
        {
            // Standard input widgets count whenever they are enabled in the hierarchy, whatever
            // their picking mode.
            if (e is Button || e is Toggle || e is Slider || e is SliderInt || e is TextField || e is DropdownField) return e.enabledInHierarchy;
            if (e.pickingMode != PickingMode.Position) return false;
            // Class names are matched by substring, so any class containing "btn" qualifies.
            // Sub-parts marked __label, __icon, __count or __key are excluded so a button's inner
            // pieces are not reported on their own.
            foreach (var cls in e.GetClasses())
                foreach (string tap in TapClasses)
                    if (cls.Contains(tap) && !cls.Contains("__label") && !cls.Contains("__icon") && !cls.Contains("__count") && !cls.Contains("__key")) return true;
            return false;
        }

        private static bool Shown(VisualElement e, Rect screen)
        {
            var b = e.worldBound;
            // Bounds with a NaN width, under one unit on a side, or wholly off the panel are
            // excluded.
            if (float.IsNaN(b.width) || b.width < 1f || b.height < 1f || !b.Overlaps(screen)) return false;
            // Any ancestor that is display none, hidden or under 0.05 opacity hides the element
            // too.
            for (var p = e; p != null; p = p.parent)
            {
                var s = p.resolvedStyle;
                if (s.display == DisplayStyle.None || s.visibility == Visibility.Hidden || s.opacity < 0.05f) return false;
            }
            return true;
        }

        private static string Name(VisualElement e)
        {
            var sb = new StringBuilder(e.GetType().Name);
            foreach (var cls in e.GetClasses())
            {
                sb.Append('.').Append(cls);
                // Classes are appended until the name passes 70 characters, so the last class
                // added may run past that.
                if (sb.Length > 70) break;
            }
            // Text elements get their first 24 characters quoted after the type and classes.
            if (e is TextElement t && !string.IsNullOrEmpty(t.text)) sb.Append(" \"").Append(t.text.Length > 24 ? t.text.Substring(0, 24) : t.text).Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Gives at most one decimal with the invariant culture, so 12.0 becomes "12" and 12.34
        /// becomes "12.3".
        /// </summary>
        private static string F(float v) => v.ToString("0.#", CultureInfo.InvariantCulture);
        /// <summary>
        /// Backslashes are escaped before quotes, so the backslashes added for quotes are not
        /// doubled. Newlines become spaces and null becomes an empty string.
        /// </summary>
        private static string Json(string s) => "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", " ") + "\"";
    }
}
