namespace Selbevan.Client
{
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.UIElements;

    /// <summary>
    /// One nameplate's content. Everything the systems decorate the plate with -
    /// reward titles, game-run tags, prestige, bonds - travels in <see cref="Badges"/> as
    /// ids rather than anonymous UI, so the nameplate details window inspects the same
    /// thing the plate draws.
    /// </summary>
    public struct PlateData
    {
        public string Name;
        /// <summary>A clan/powercore's 3-letter tag, drawn after the name. Empty when none.</summary>
        public string ClanTag;
        /// <summary>A clan/powercore's emblem shape and tint (see ClanEmblem.Shape / Tints).</summary>
        public string CrestShape;
        public string CrestColor;
        public string Title;
        /// <summary>A player's rank, e.g. "P3"; drawn as marks after the name.</summary>
        public string RankSymbol;
        public string RankName;
        /// <summary>0 hides the level tag (stations and portals have none).</summary>
        public int Level;
        public Color Color;
        public bool Friend;
        public bool Attackable;
        /// <summary>
        /// The faction's relation glyph from the diplomacy terminal (allied/hostile/…),
        /// shown on every plate of a faction that has posture toward ours. Empty from
        /// callers that cannot know it locally.
        /// </summary>
        public string RelationMark;
        public List<PlateBadge> Badges;

        /// <summary>The active moderator-panel ghost: server-known staff whose game-side
        /// display name this client does not carry.</summary>
        public bool StaffUnknown;

        /// <summary>
        /// True only when a badge with the exact id "gm" is present. The "game_master" staff badge
        /// is a separate id and does not set this.
        /// </summary>
        public bool Gm { get { return Has("gm"); } }

        /// <summary>True for every active staff rank (gm or moderator+) — including a
        /// ghost they could not resolve a rank name for.</summary>
        public bool Staff { get { return Gm || StaffLevel.Length > 0 || StaffUnknown; } }

        /// <summary>The plate's highest staff badge id, or "" — the single source of truth
        /// for which authority a plate carries.</summary>
        public string StaffLevel
        {
            get
            {
                // The empty string is the starting point for the comparison. The result stays
                // empty when no badge is staff.
                string best = "";
                if (Badges != null)
                {
                    foreach (PlateBadge b in Badges)
                    {
                        // A strictly greater level is required, so among badges of equal level the
                        // first one in the list wins.
                        if (StaffRanks.IsStaff(b.Id) && StaffRanks.Level(b.Id) > StaffRanks.Level(best))
                        {
                            best = b.Id;
                        }
                    }
                }
                return best;
            }
        }

        /// <summary>
        /// Matches ids exactly; a null badge list counts as empty.
        /// </summary>
        public bool Has(string id)
        {
            if (Badges != null)
            {
                foreach (PlateBadge b in Badges)
                {
                    if (b.Id == id)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }

    /// <summary>
    /// One small nameplate icon: a glyph in its own colour on the plate's own dark
    /// ground. Glyphs not colours is a hard rule: red means danger, never
    /// "staff", and an icon added later cannot collide with an existing four-colour
    /// text badge. <see cref="Outline"/> draws the glyph as hull outline - the staff
    /// bracketing language.
    /// </summary>
    public struct PlateBadge
    {
        public string Id;
        public string Text;
        public string Icon;
        public Color Fill;
        public Color Ink;
        public bool Outline;

        /// <summary>
        /// A known nameplate badge, or null for an id this client does not carry yet -
        /// an unknown badge is skipped rather than drawn as empty ink.
        /// </summary>
        public static PlateBadge? Of(string id)
        {
            // Every badge carries a Text, so the plate always has a label for it.
            switch (id)
            {
                case "gm":
                    return new PlateBadge
                    {
                        Id = id, Icon = "badge-gm", Text = I18n.T("nameplate.gm"),
                        Fill = Nameplate.GmColor, Ink = new Color(0.10f, 0.06f, 0.20f),
                    };
                case "helper":
                case "moderator":
                case "senior_moderator":
                case "game_master":
                case "admin":
                case "owner":
                    // Fill and ink share one colour because outline badges draw the glyph as a
                    // hull rather than on a solid ground.
                    return new PlateBadge
                    {
                        Id = id, Icon = StaffRanks.Icon(id), Text = StaffRanks.Name(id),
                        Fill = Nameplate.StaffColor, Ink = Nameplate.StaffColor,
                        Outline = true,
                    };
                case "elite":
                    return new PlateBadge
                    {
                        Id = id, Text = I18n.T("nameplate.elite"),
                        Fill = Theme.Warning, Ink = DarkInk,
                    };
                case "boss":
                    return new PlateBadge
                    {
                        Id = id, Text = I18n.T("nameplate.boss"),
                        Fill = Theme.Danger, Ink = White,
                    };
                case "supporter":
                case "event":
                case "champion":
                case "veteran":
                case "founder":
                    // These badges depend on having a translation. Without the key they are
                    // dropped, like unknown ids, rather than shown as a raw key.
                    return I18n.Has("nameplateBadge." + id)
                        ? new PlateBadge
                        {
                            Id = id, Text = I18n.T("nameplateBadge." + id),
                            Fill = Theme.Accent, Ink = DarkInk,
                        }
                        : (PlateBadge?)null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Creates the list only on the first known badge, so a plate with no badges keeps a null
        /// list. Unknown ids are ignored, and repeat ids are added again.
        /// </summary>
        public static void Add(ref PlateData data, string id)
        {
            PlateBadge? badge = Of(id);
            if (!badge.HasValue)
            {
                return;
            }
            if (data.Badges == null)
            {
                data.Badges = new List<PlateBadge>();
            }
            data.Badges.Add(badge.Value);
        }

        static readonly Color DarkInk = new Color(0.10f, 0.07f, 0.02f);
        static readonly Color White = Color.white;
    }

    /// <summary>
    /// The vector rank marks drawn after a player name. Marks, not digits, and each
    /// tier has its own form, so the tiers stay legible by shape rather than only
    /// by colour.
    ///
    /// Kept as a plain element with its own repaint rather than a child of the
    /// plate's VisualTreeAsset, so the nameplate view does not have to track
    /// every plate it has ever drawn.
    /// </summary>
    public class RankMarks : VisualElement
    {
        const float Step = 7f;
        const float High = 10f;

        string symbol = "";
        Color color = Theme.Accent;

        public RankMarks()
        {
            pickingMode = PickingMode.Ignore;
            style.height = High;
            style.flexShrink = 0;
            generateVisualContent += Draw;
        }

        public void Set(string rankSymbol, Color tint)
        {
            rankSymbol = rankSymbol ?? "";
            // Skips the relayout and repaint when nothing has changed, which matters because
            // plates are refreshed often.
            if (rankSymbol == symbol && tint == color)
            {
                return;
            }
            symbol = rankSymbol;
            color = tint;
            // Width follows the mark count so the name keeps its position whether
            // or not a plate carries a rank.
            style.width = Count * Step + 2f;
            MarkDirtyRepaint();
        }

        int Count
        {
            get
            {
                // The last character is the mark count and everything before it names the shape.
                // "P3" gives three plain strokes; a symbol with no trailing digit, or shorter than
                // two characters, gives no marks at all.
                if (symbol.Length >= 2 && char.IsDigit(symbol[symbol.Length - 1]))
                {
                    // The clamp caps the count at four marks, so the element's width never goes
                    // past 30.
                    return Mathf.Clamp(symbol[symbol.Length - 1] - '0', 0, 4);
                }
                return 0;
            }
        }

        void Draw(MeshGenerationContext context)
        {
            int count = Count;
            if (count == 0)
            {
                return;
            }
            // Unrecognised shape names fall through to the plain vertical stroke.
            string glyph = symbol.Substring(0, symbol.Length - 1);
            Painter2D p = context.painter2D;
            p.fillColor = color;
            p.strokeColor = color;
            p.lineWidth = 1.6f;
            p.lineJoin = LineJoin.Round;
            for (int i = 0; i < count; i++)
            {
                // Marks are spaced Step apart starting 4.5 in, which keeps a radius-3.2 mark
                // inside the width set in Set.
                float x = 4.5f + i * Step;
                float cy = High * 0.5f;
                float r = 3.2f;
                p.BeginPath();
                if (glyph == "star")
                {
                    p.MoveTo(new Vector2(x, cy - r));
                    p.LineTo(new Vector2(x + r, cy));
                    p.LineTo(new Vector2(x, cy + r));
                    p.LineTo(new Vector2(x - r, cy));
                    p.ClosePath();
                    // The star shape is filled, while chevrons and strokes are outlined. Both fill
                    // and stroke colours are set above so either branch draws in the tint.
                    p.Fill();
                }
                else if (glyph == "chevron")
                {
                    p.MoveTo(new Vector2(x - r, cy + r * 0.6f));
                    p.LineTo(new Vector2(x, cy - r * 0.6f));
                    p.LineTo(new Vector2(x + r, cy + r * 0.6f));
                    p.Stroke();
                }
                else
                {
                    p.MoveTo(new Vector2(x, cy - r));
                    p.LineTo(new Vector2(x, cy + r));
                    p.Stroke();
                }
            }
        }
    }
}
