using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using V1 = Priviria.V1;

namespace Selbevan.Client
{
    // """STATS & ACHIEVEMENTS""" — reused by the own Account page and the pilot
    // profile. Everything shown is a number someone else gets too: §§29, 31.
    public static class ProfileParts
    {
        // """KEEPSAKES""" — the full catalogue label, because an id was not a name.
        public static void Showcase(GameSession session, V1.ProfileView view, VisualElement into)
        {
            // Nothing is drawn, not even the heading, when the pilot has no showcase entries.
            if (view.Showcase.Count == 0) return;
            Ui.In(K.Text(I18n.T("ui.profile.showcase"), "t-label", "mt-12", "mb-4"), into);
            foreach (V1.ProfileAchievement owned in view.Showcase)
            {
                // A linear scan with no break, so if the catalogue holds the same id twice the
                // last match wins.
                V1.AchievementInfo found = null;
                if (session.Catalogue != null)
                    foreach (V1.AchievementInfo candidate in session.Catalogue.Achievements)
                        if (candidate.Id == owned.AchievementId) found = candidate;
                // Entries the catalogue cannot name are skipped rather than shown as a bare id;
                // with no catalogue loaded every entry is skipped.
                if (found == null) continue;
                VisualElement row = Ui.In(K.Row("mb-4"), into);
                Ui.In(Ui.Cls(K.Icon("award", 16f, Theme.Accent), "mr-8"), row);
                Ui.In(K.Text(I18n.Def("achievements", found.NameKey), "t-14", "t-medium", "grow", "wrap"), row);
                // A stage count only means something for staged achievements, e.g. "2 / 5";
                // single-stage ones get no badge.
                if (found.Stages.Count > 1)
                    Ui.In(K.Badge(owned.StagesCompleted + " / " + found.Stages.Count, K.BadgeTone.Neutral), row);
            }
        }

        public static void Stats(ProfileStore store, V1.ProfileView view, VisualElement into)
        {
            // An empty stats list leaves the section out entirely, heading included.
            if (view.Stats.Count == 0) return;
            Ui.In(K.Text(I18n.T("ui.profile.stats"), "t-label", "mt-12", "mb-4"), into);
            foreach (V1.StatEntry stat in view.Stats)
                Ui.In(K.KeyValue(store.StatLabel(stat.Key), ProfileStore.StatValue(stat)), into);
        }

        // """THE HEADLINE""" — rank and title first. The section it sat under depends
        // on the viewer, so it lives once and stays in sync instead of being retyped.
        public static void Head(GameSession session, V1.ProfileView view, VisualElement into)
        {
            V1.Catalogue catalogue = session.Catalogue;

            // """STAFF""" — shown wherever the name ~is~ the page, which is why it is
            // here and not in Stats: that call runs on the viewer's own account too,
            // which already knows, and would say it twice. And top, per the designer:
            // this is not a line under the name any more, ~it is~ the name (405).
            if (StaffFrame.Is(view.Badges))
            {
                // The staff row is built, framed and filled only once a badge passes
                // StaffFrame.Is, so a pilot without staff badges gets no empty framed row.
                VisualElement staff = Ui.In(K.Row("staff-host", "mb-8"), into);
                StaffFrame.Set(staff, true, true);
                foreach (string level in view.Badges)
                {
                    // "gm" is not in StaffRanks.Ids, so it is tested separately and drawn with its
                    // own icon and nameplate text.
                    bool gm = level == "gm";
                    // Badges that are neither a staff rank nor "gm" are ignored here.
                    if (!StaffRanks.IsStaff(level) && !gm) continue;
                    if (gm) Ui.In(Ui.Cls(K.Icon("badge-gm", 22f, Color.white), "mr-8"), staff);
                    else Ui.In(Ui.Cls(StaffFrame.Chip(level), "mr-8"), staff);
                    Ui.In(K.Text(gm ? I18n.T("nameplate.gm") : StaffRanks.Name(level), "t-13", "t-medium", "mr-12"), staff);
                }
            }

            if (view.Level > 0)
                Ui.In(K.KeyValue(I18n.T("ui.profile.level"), view.Level.ToString()), into);
            if (!string.IsNullOrEmpty(view.TitleId))
                Ui.In(K.Text(I18n.Def("titles", view.TitleId), "c-2", "t-13", "wrap", "mb-4"), into);

            // Rank is 1-based into the catalogue list; 0 or anything past the end shows no rank
            // row.
            if (catalogue != null && view.Rank >= 1 && view.Rank <= catalogue.Ranks.Count)
            {
                V1.RankInfo rank = catalogue.Ranks[view.Rank - 1];
                VisualElement rankRow = Ui.In(K.KeyValue(I18n.T("account.rank"),
                    I18n.Def("ranks", rank.NameKey)), into);
                // The icon is only added when its art exists, and goes before the last child so it
                // sits ahead of the value.
                if (K.Art("rank-" + rank.Symbol) != null)
                    rankRow.Insert(rankRow.childCount - 1, Ui.Cls(K.Icon("rank-" + rank.Symbol, 18f, Color.white), "mr-8"));
            }
            if (!string.IsNullOrEmpty(view.ClanName))
                // The tag in front, as it appears everywhere else in the game (238).
                Ui.In(K.KeyValue(I18n.T("ui.nav.social.clan"),
                    string.IsNullOrEmpty(view.ClanTag) ? view.ClanName : "[" + view.ClanTag + "] " + view.ClanName), into);
            if (!string.IsNullOrEmpty(view.ShipTypeId))
            {
                string craft = session.NameOf(view.ShipTypeId);
                // The design name is appended only when a design id is present, e.g. "Corvette  ·
                // Striker".
                if (!string.IsNullOrEmpty(view.DesignId)) craft += "  ·  " + session.NameOf(view.DesignId);
                Ui.In(K.KeyValue(I18n.T("ui.profile.ship"), craft), into);
            }
        }
    }
}
