/*
 * Builds one player's world nameplate as a fixed tree of child elements and redraws it from a
 * PlateData value in one of three cuts: full plate, single line, or a coloured dot. The
 * constructor creates every child once, and Set then shows, hides and fills them. Set returns
 * early when the data, cut, locale and both static proof values match what it last drew. Because
 * ProofRank and ProofStaffLevel are static, setting them affects every nameplate at its next Set
 * call.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>One player's identity as the world draws them.</summary>
    public class Nameplate : VisualElement
    {
        public static readonly Color Self = Theme.BrandLight;
        public static readonly Color Group = Theme.Success;
        public static readonly Color Clan = new Color(0.435f, 0.765f, 1.000f);
        public static readonly Color Faction = new Color(0.850f, 0.870f, 0.910f);
        public static readonly Color Neutral = new Color(0.660f, 0.700f, 0.760f);
        public static readonly Color Hostile = Theme.Danger;
        /// <summary>
        /// PlateBadge also uses GmColor and StaffColor as badge fills, so a gm plate's emblem and
        /// its badge share a colour.
        /// </summary>
        public static readonly Color GmColor = new Color(0.705f, 0.550f, 1.000f);
        public static readonly Color StaffColor = new Color(0.500f, 0.890f, 0.940f);

        /// <summary>How much of the plate to draw.</summary>
        public enum Cut { Plate, Line, Dot }

        /// <summary>
        /// The full plate draws at most three non-staff badges plus a +N counter. The line cut
        /// draws one badge and no counter.
        /// </summary>
        private const int MaxBadges = 3;

        /// <summary>The proof's rank instead of what the session last rendered, while one is in hand.</summary>
        public static string ProofRank;
        /// <summary>
        /// Both proof values are shared by every plate. Each one substitutes only on plates that
        /// already carry a rank symbol or staff level, so it never adds one to a plate without it.
        /// </summary>
        public static string ProofStaffLevel;

        private readonly VisualElement body;
        private readonly VisualElement crestSlot;
        private readonly VisualElement dot;
        private readonly VisualElement badges;
        private readonly LevelEmblem emblem;
        private readonly RankMarks rankMarks;
        private readonly Label chip;
        private readonly Label tag;
        private readonly Label name;
        private readonly VisualElement friend;
        private readonly VisualElement rankArt;
        private PlateData shownData;
        private Cut shownCut;
        private string shownLocale;
        private string shownProofRank;
        private string shownProofStaff;
        /// <summary>
        /// Holds the inputs last drawn. hasShown stops the first Set from matching the
        /// default-valued cache and skipping the draw.
        /// </summary>
        private bool hasShown;
        private readonly StaffMark staffEnd;
        private readonly VisualElement staffDot;

        /// <summary>The colour a <see cref="PlayerRelation"/> is drawn in.</summary>
        public static Color Of(PlayerRelation relation) => relation switch
        {
            PlayerRelation.Self => Self,
            PlayerRelation.Group => Group,
            PlayerRelation.Clan => Clan,
            PlayerRelation.Friend or PlayerRelation.Faction => Faction,
            PlayerRelation.Hostile => Hostile,
            _ => Neutral,
        };

        /// <summary>
        /// Inside body the children end in this order: emblem, rankMarks, rankArt, chip, then a
        /// column whose line holds crest, tag, name, relation picture and badges. dot, staffEnd and
        /// staffDot sit beside body. Every element ignores picking.
        /// </summary>
        public Nameplate()
        {
            pickingMode = PickingMode.Ignore;
            AddToClassList("np");

            dot = new VisualElement { pickingMode = PickingMode.Ignore };
            dot.AddToClassList("np__dot");
            Add(dot);

            body = new VisualElement { pickingMode = PickingMode.Ignore };
            body.AddToClassList("np__body");
            Add(body);

            emblem = new LevelEmblem(24f);
            emblem.AddToClassList("np__emblem");
            body.Add(emblem);

            chip = Text("np__chip");
            body.Add(chip);

            var col = new VisualElement { pickingMode = PickingMode.Ignore };
            col.AddToClassList("np__col");
            body.Add(col);

            var line = new VisualElement { pickingMode = PickingMode.Ignore };
            line.AddToClassList("np__line");
            col.Add(line);

            crestSlot = new VisualElement { pickingMode = PickingMode.Ignore };
            crestSlot.AddToClassList("np__crest");
            line.Add(crestSlot);

            tag = Text("np__tag");
            line.Add(tag);

            name = Text("np__name");
            line.Add(name);

            friend = Picture("np__friend", art: null);
            line.Add(friend);

            badges = new VisualElement { pickingMode = PickingMode.Ignore };
            badges.AddToClassList("np__badges");
            line.Add(badges);

            rankMarks = new RankMarks();
            rankMarks.AddToClassList("np__rankmarks");
            // chip and col are already in body, so rank marks are inserted right after the emblem
            // rather than appended.
            body.Insert(body.IndexOf(emblem) + 1, rankMarks);

            // Rank in art rather than in strokes; strokes remain the fallback when no art exists.
            rankArt = Picture("np__rankart", art: null);
            body.Insert(body.IndexOf(rankMarks) + 1, rankArt);

            staffEnd = new StaffMark();
            staffEnd.AddToClassList("np__staffend");
            Add(staffEnd);

            staffDot = new VisualElement { pickingMode = PickingMode.Ignore };
            staffDot.AddToClassList("np__staffdot");
            Add(staffDot);
        }

        private static VisualElement Picture(string cls, Texture2D art)
        {
            var result = new VisualElement { pickingMode = PickingMode.Ignore };
            result.AddToClassList(cls);
            if (art != null)
                result.style.backgroundImage = new StyleBackground(art);
            return result;
        }

        private static Label Text(string cls)
        {
            var result = new Label { pickingMode = PickingMode.Ignore };
            result.AddToClassList(cls);
            return result;
        }

        /// <summary>Whether these two cards would draw the same, ignoring position, so that a card holding still is never redrawn.</summary>
        private static bool Same(in PlateData a, in PlateData b)
        {
            // Title and RankName are compared even though Set draws neither. Gm, Staff and
            // StaffLevel are left out because they come from badge ids and StaffUnknown, which are
            // compared.
            if (a.Name != b.Name || a.ClanTag != b.ClanTag || a.CrestShape != b.CrestShape || a.CrestColor != b.CrestColor
                || a.Title != b.Title || a.RankSymbol != b.RankSymbol || a.RankName != b.RankName || a.Level != b.Level
                || a.Color != b.Color || a.Friend != b.Friend || a.Attackable != b.Attackable || a.RelationMark != b.RelationMark
                || a.StaffUnknown != b.StaffUnknown) return false;
            // Badges compare by id, in order, and a null list equals an empty one. A badge whose
            // text or colours change under the same id counts as unchanged.
            int na = a.Badges?.Count ?? 0, nb = b.Badges?.Count ?? 0;
            if (na != nb) return false;
            for (int i = 0; i < na; i++) if (a.Badges[i].Id != b.Badges[i].Id) return false;
            return true;
        }

        public void Set(in PlateData d, Cut cut)
        {
            if (hasShown && cut == shownCut && Same(in d, in shownData) && I18n.Locale == shownLocale
                && ProofRank == shownProofRank && ProofStaffLevel == shownProofStaff) return;
            hasShown = true;
            shownData = d;
            shownCut = cut;
            shownLocale = I18n.Locale;
            shownProofRank = ProofRank;
            shownProofStaff = ProofStaffLevel;

            bool full = cut == Cut.Plate;
            bool compact = cut == Cut.Dot;

            EnableInClassList("np--plate", full);
            EnableInClassList("np--line", cut == Cut.Line);

            Ui.Show(dot, compact);
            Ui.Show(body, !compact);

            dot.style.backgroundColor = d.Color;
            StaffFrame.Set(this, d.Staff && !compact, !full);
            // StaffLevel is the plate's highest staff badge id, or empty. A proof level replaces
            // it only when it is non-empty: a moderator plate with ProofStaffLevel admin shows
            // admin, while a plate with no staff badge stays empty.
            string lvl = d.StaffLevel, stp = ProofStaffLevel;
            if (stp != null && lvl.Length > 0) lvl = stp;
            // The end cap goes only on the full plate, and the staff dot only on the line cut.
            bool staff = full && lvl.Length > 0;
            Ui.Show(staffEnd, staff);
            if (staff) staffEnd.Set(StaffMark.Shape.EndCap, lvl);
            EnableInClassList("np--staffA", staff);
            Ui.Show(staffDot, !full && !compact && lvl.Length > 0);
            if (lvl.Length > 0) staffDot.style.backgroundColor = StaffRanks.Tint(lvl);
            if (compact) return;

            Ui.Show(emblem, full && d.Level > 0);
            bool elite = d.Has("elite") || d.Has("boss");
            // The emblem colour checks gm first, then uses the plate colour for attackable, elite
            // or boss plates, and otherwise the accent. A gm plate keeps GmColor even when
            // attackable.
            if (full) emblem.Set(d.Level, d.Gm ? GmColor : d.Attackable || elite ? d.Color : Theme.Accent, "");

            // The line cut shows the level as a coloured number in place of the emblem. Text and
            // colour are written even while hidden.
            Ui.Show(chip, !full && d.Level > 0);
            chip.text = d.Level.ToString();
            chip.style.color = d.Color;

            // Cleared on each redraw so at most one swatch exists. A crest needs both shape and
            // colour and shows only on the full plate.
            crestSlot.Clear();
            bool crest = full && !string.IsNullOrEmpty(d.CrestShape) && !string.IsNullOrEmpty(d.CrestColor);
            Ui.Show(crestSlot, crest);
            if (crest) crestSlot.Add(new CrestSwatch(d.CrestShape, d.CrestColor, 12f));

            Ui.Show(tag, !string.IsNullOrEmpty(d.ClanTag));
            tag.text = $"[{d.ClanTag}]";

            // Attackable plates prefix the name with a diamond.
            name.text = $"{(d.Attackable ? "◆ " : "")}{d.Name}";
            name.style.color = d.Color;

            // The relation picture shows only when K.Art gives a non-null result for the mark.
            var relationArt = K.Art(d.RelationMark);
            Ui.Show(friend, relationArt != null);
            if (relationArt != null) friend.style.backgroundImage = new StyleBackground(relationArt);

            badges.Clear();
            int total = d.Badges?.Count ?? 0, limit = full ? MaxBadges : 1;
            // Staff rank rides in the nametag colour, so the roster pill is not counted twice.
            var shown = new List<PlateBadge>();
            // Staff badges are filtered out before the limit applies. Five badges including a
            // moderator leave four, so the full plate draws three and adds +1.
            if (d.Badges != null)
                foreach (var b in d.Badges) if (!StaffRanks.IsStaff(b.Id)) shown.Add(b);
            total = shown.Count;
            for (int i = 0; i < total && i < limit; i++)
            {
                var b = shown[i];
                var icon = K.Art(b.Icon);
                // Badge art takes precedence; only badges without art become text labels.
                if (icon != null)
                {
                    badges.Add(Picture("np__badgeart", icon));
                    continue;
                }
                var label = Text("np__badge");
                label.text = b.Text;
                label.style.color = b.Ink;
                // Outlined badges get a 14% tint of Fill behind the text and a 1px Fill border.
                // Other badges get a solid Fill ground.
                if (b.Outline)
                {
                    label.style.backgroundColor = new Color(b.Fill.r, b.Fill.g, b.Fill.b, 0.14f);
                    label.style.borderTopColor = label.style.borderBottomColor = label.style.borderRightColor = label.style.borderLeftColor = b.Fill;
                    label.style.borderTopWidth = label.style.borderBottomWidth = label.style.borderRightWidth = label.style.borderLeftWidth = 1f;
                }
                else label.style.backgroundColor = b.Fill;
                badges.Add(label);
            }
            if (full && total > limit)
            {
                var more = Text("np__more");
                more.text = $"+{total - limit}";
                badges.Add(more);
            }
            Ui.Show(badges, badges.childCount > 0);

            // ProofRank replaces the symbol only when the plate already has one. Rank art is
            // looked up as rank- plus that symbol.
            string rd = ProofRank != null && !string.IsNullOrEmpty(d.RankSymbol) ? ProofRank : d.RankSymbol;
            var sheet = string.IsNullOrEmpty(rd) ? null : K.Art("rank-" + rd);
            Ui.Show(rankArt, full && sheet != null);
            if (sheet != null)
                rankArt.style.backgroundImage = new StyleBackground(sheet);

            // Strokes are the fallback and need a full plate, no art and a rank symbol. They
            // always get the plate's own symbol, not ProofRank. RankMarks.Set ignores repeated
            // values.
            Ui.Show(rankMarks, full && sheet == null && !string.IsNullOrEmpty(d.RankSymbol));
            rankMarks.Set(d.RankSymbol, Theme.Accent);

            // Only the full plate wears a rim, tinted in the player's colour.
            style.borderTopColor = style.borderBottomColor = style.borderRightColor = style.borderLeftColor = full ? new Color(d.Color.r, d.Color.g, d.Color.b, 0.28f) : Color.clear;
        }
    }
}
