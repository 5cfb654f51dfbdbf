/*
 * Builds the daily page from the session's daily status, catalogue and player. It has three parts:
 * a goals card with today's counter, streak badge, progress bar, bonus line and one row per daily
 * quest; a streak card with today's rewards; and a ladder of login reward stages with the reached
 * stage highlighted. Refresh rebuilds everything under Root, as one scrolling column when Narrow
 * and as two columns otherwise. Each part reads Session.Daily on its own, so a missing status
 * shows a notice in the goals and streak cards while the ladder still appears, unhighlighted.
 */
using System;
using System.Collections.Generic;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>Daily login streak and progress.</summary>
    public class DailyPage : DeckPage
    {
        public override string Id => "daily";
        public override string Icon => "calendar";

        public DailyPage(GameSession session, SelbevanApp app) : base(session, app) { }

        public override void Refresh()
        {
            // Clearing first lets Refresh run repeatedly without stacking duplicate elements.
            Root.Clear();
            Header("", Root);
            if (Narrow)
            {
                // Cards go into the scroll view's contentContainer so they scroll together, and
                // the return skips the column layout.
                var list = Ui.In(K.Scroll("grow"), Root).contentContainer;
                Goals(Ui.In(K.Card("mb-12"), list));
                DailyToday(Ui.In(K.Card("mb-12"), list));
                DailyRest(list);
                return;
            }
            // Wide layout puts the goals on the left under a section heading, and the streak card
            // and ladder on the right.
            Columns(Root, out var left, out var right);
            Ui.In(K.Section(I18n.T("ui.goals.today"), true), left);
            Goals(Ui.In(K.Card("mb-8"), left));
            DailyToday(Ui.In(K.Card("mb-8"), right));
            DailyRest(right);
        }

        private void Goals(VisualElement card)
        {
            var status = Session.Daily;
            var cat = Session.Catalogue;
            var player = Session.Player;
            // If any of the three session values is missing, the whole card becomes a single
            // notice.
            if (status == null || cat == null || player == null)
            {
                Ui.In(K.Text(I18n.T("ui.mobile.quests.noDaily"), "c-2", "wrap"), card);
                return;
            }
            // Holds the ids of the player's accepted quests, so rows not yet done can show an
            // "active" badge.
            var active = new HashSet<string>();
            foreach (var a in player.ActiveQuests) active.Add(a.QuestId);
            // progress
            var counter = Ui.In(K.Box("row-end"), card);
            Ui.In(K.Text(status.GoalsCompletedToday + " / " + status.GoalsTotalToday, "t-30", "t-light"), counter);
            Ui.In(K.Text(I18n.T("ui.goals.today"), "c-2", "ml-8", "grow"), counter);
            if (status.GoalStreak > 0)
                Ui.In(K.Badge(I18n.T("ui.goals.streak", ("count", status.GoalStreak)), K.BadgeTone.Accent), counter);
            // The bar appears only when there is a nonzero total to measure against.
            if (status.GoalsTotalToday > 0)
            {
                var bar = Ui.In(Ui.Cls(new KBar("", KBar.Tone.Accent, false, 's'), "mt-8"), card);
                bar.Set(status.GoalsCompletedToday, status.GoalsTotalToday);
            }
            // A bonus already paid today takes precedence; otherwise a hint shows what the next
            // streak day could pay.
            if (status.GoalBonusXpToday > 0)
                Ui.In(K.Text(I18n.T("ui.goals.bonusPaid", ("amount", I18n.Number(status.GoalBonusXpToday))), "c-success", "t-12", "mt-8"), card);
            else if (cat.DailyGoalStreakBonusXp > 0)
            {
                var next = status.GoalStreak + 1;
                // The bonus grows with the streak that would result, capped at the max days, and
                // the cap is at least 1. Example: bonus 50 with streak 2 and max 5 gives next 3
                // and 150. Streak 9 gives min(10, 5) = 5 and 250. A max of 0 is raised to 1 and
                // gives 50.
                var potential = cat.DailyGoalStreakBonusXp * Math.Min(next, Math.Max(1, cat.DailyGoalStreakBonusMaxDays));
                Ui.In(K.Text(I18n.T("ui.goals.bonusHint", ("amount", I18n.Number(potential))), "c-muted", "t-12", "wrap", "mt-8"), card);
            }
            var shown = 0;
            foreach (var id in status.DailyQuestIds)
            {
                QuestInfo q = null;
                // This is a linear scan in which a later duplicate id wins. When nothing matches,
                // q stays null and the row shows the raw id.
                foreach (var c in cat.Quests) if (c.Id == id) q = c;
                // Every listed id counts, even one missing from the catalogue, so shown is simply
                // the size of DailyQuestIds.
                shown++;
                var done = status.CompletedDailyQuestIds.Contains(id);
                var row = Ui.In(K.Row("mt-8"), card);
                Ui.In(K.Icon(done ? "check" : "target", 14f, done ? Theme.Success : Theme.TextMuted), row);
                Ui.In(K.Text(q != null ? Session.QuestName(q) : id, done ? "c-muted" : "c-2", "grow", "nowrap", "ml-8"), row);
                // The optional badge and the season points only appear while the quest is
                // unfinished.
                if (q != null && q.DailyEventBound && !done)
                    Ui.In(Ui.Cls(K.Badge(I18n.T("ui.goals.optional"), K.BadgeTone.Info), "mr-8"), row);
                if (q != null && q.RewardSeasonPoints > 0 && !done)
                    Ui.In(K.Text(I18n.T("ui.goals.seasonPoints", ("amount", I18n.Number(q.RewardSeasonPoints))), "c-muted", "t-12", "mr-8"), row);
                // Row status is chosen in order: done, then accepted, then open.
                if (done)
                    Ui.In(K.Text(I18n.T("ui.goals.done"), "c-success", "t-12"), row);
                else if (active.Contains(id))
                    Ui.In(K.Badge(I18n.T("quest.active"), K.BadgeTone.Accent), row);
                else
                    Ui.In(K.Text(I18n.T("ui.daily.questOpen"), "c-muted", "t-12"), row);
            }
            if (shown == 0)
                Ui.In(K.Text(I18n.T("ui.quest.rotationEmpty"), "c-muted", "t-12", "wrap", "mt-4"), card);
            else
                Ui.In(K.Text(I18n.T("ui.goals.note"), "c-muted", "t-12", "wrap", "mt-8"), card);
            var go = Ui.In(Ui.Cls(K.Button(I18n.T("ui.nav.missions.quests"), () => App.Shell.Open("missions.quests"), K.Tone.Secondary, K.Size.S, "chevron-right"), "mt-12"), card);
            // FlexStart keeps the button at its own width instead of stretching across the card.
            go.style.alignSelf = new StyleEnum<Align>(Align.FlexStart);
        }

        private void DailyToday(VisualElement into)
        {
            var status = Session.Daily;
            Ui.In(K.Caption(I18n.T("ui.daily.title")), into);
            // Without a status, or when the streak does not count, only the title and a notice are
            // shown.
            if (status == null || !status.StreakApplicable)
            {
                Ui.In(K.Text(I18n.T("ui.daily.notCounted"), "c-2", "wrap", "mt-8"), into);
                return;
            }
            if (Narrow)
            {
                var row = Ui.In(K.Row("mt-4"), into);
                Ui.In(K.Text(status.Streak.ToString(), "t-40", "t-light", "mr-8"), row);
                var col = Ui.In(K.Col("grow"), row);
                Ui.In(K.Text(I18n.T("ui.daily.days", ("count", status.Streak)), "c-2", "wrap"), col);
                // Today's rewards show only when RewardedToday is set; otherwise the already-paid
                // notice goes in the text column.
                if (status.RewardedToday)
                {
                    Ui.In(K.Text(I18n.T("ui.daily.today"), "t-12", "c-muted", "mr-8", "no-shrink"), row);
                    DailyRewards(Ui.In(K.Row("no-shrink"), row), status.RewardMoney, status.RewardXp, status.RewardPremium);
                }
                else
                    Ui.In(K.Text(I18n.T("ui.daily.alreadyPaid"), "t-12", "c-muted", "wrap", "mt-4"), col);
                return;
            }
            Ui.In(K.Text(status.Streak.ToString(), "t-72", "t-light"), into);
            Ui.In(K.Text(I18n.T("ui.daily.days", ("count", status.Streak)), "c-2"), into);
            if (status.RewardedToday)
            {
                Ui.In(K.Section(I18n.T("ui.daily.today"), false), into);
                DailyRewards(Ui.In(K.Box("row", "wrap-row"), into), status.RewardMoney, status.RewardXp, status.RewardPremium);
            }
            else
                Ui.In(K.Text(I18n.T("ui.daily.alreadyPaid"), "c-muted", "wrap", "mt-12"), into);
        }

        private void DailyRest(VisualElement into)
        {
            var status = Session.Daily;
            var applicable = status != null && status.StreakApplicable;
            var cat = Session.Catalogue;
            // Without a catalogue or with no stages, no ladder is drawn.
            if (cat != null && cat.DailyLogin.Count > 0)
            {
                Ui.In(K.Section(I18n.T("ui.daily.ladder"), false), into);
                // Index of the last stage whose Day is at most the streak. With stage days 1, 3
                // and 7 and streak 5, the result is 1 (day 3). It stays -1 when the streak does
                // not apply or is below every day, so nothing is highlighted.
                var current = -1;
                if (applicable)
                    for (var i = 0; i < cat.DailyLogin.Count; i++)
                        if (cat.DailyLogin[i].Day <= status.Streak) current = i;
                for (var i = 0; i < cat.DailyLogin.Count; i++)
                {
                    var stage = cat.DailyLogin[i];
                    var kv = Ui.In(K.Box("k-kv"), into);
                    var key = Ui.In(K.Text(I18n.T("ui.daily.fromDay", ("day", stage.Day)), "k-kv__k"), kv);
                    if (i == current) Ui.Cls(key, "c-text", "t-medium");
                    DailyRewards(Ui.In(K.Row("no-shrink"), kv), stage.RewardMoney, stage.RewardXp, stage.RewardPremium);
                }
                Ui.In(K.Text(I18n.T("ui.daily.ladderNote"), "t-12", "c-muted", "wrap", "mt-8"), into);
            }
        }

        /// <summary>
        /// Only positive amounts are drawn, in the order money, premium, then XP, so an all-zero
        /// stage leaves the row empty.
        /// </summary>
        private static void DailyRewards(VisualElement row, long money, long xp, long premium)
        {
            if (money > 0) Ui.In(Ui.Cls(K.Price(money, Currency.Money, true), "mr-8"), row);
            if (premium > 0) Ui.In(Ui.Cls(K.Price(premium, Currency.Premium, true), "mr-8"), row);
            if (xp > 0) Ui.In(K.Text(I18n.T("quest.rewardXp", ("amount", I18n.Number(xp))), "c-2", "t-medium"), row);
        }
    }
}
