/*
 * Draws the player's achievements page from the session's player state and catalogue, rebuilding
 * everything under Root on each Refresh. A wide screen gets two scroll columns: achievement cards
 * on the left, the worn title and the title list on the right. A narrow screen gets one scroll
 * list, with the title list in a sheet opened by a row. Changing the title goes through SetTitle,
 * which sends a request and marks it pending; OnMessage takes the server's answer and sets a timed
 * notice. Scheduled callbacks redraw the page once the pending deadline or the notice window has
 * passed, and the shared flags and timers drive every redraw.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// The player's own standing: every achievement they've earned or are working on, and the title
    /// they wear. On a wide screen the progress columns sit beside the title card; on a phone
    /// they stack, with the title behind a row and the titles in a sheet.
    /// </summary>
    public class AchievementsPage : DeckPage
    {
        /// <summary>
        /// Picks the danger or success tone for the notice; true when the server returned a
        /// non-empty reason.
        /// </summary>
        bool noticeError;

        /// <summary>
        /// Unscaled time after which the notice stops being drawn; the text itself stays set.
        /// </summary>
        float noticeUntil;
        /// <summary>
        /// Set while a title request awaits its result; it disables the title buttons and makes
        /// SetTitle ignore new taps.
        /// </summary>
        bool pending;
        /// <summary>
        /// Deadline after which a pending request counts as stale and is dropped, so a lost reply
        /// can't lock the buttons for good.
        /// </summary>
        float pendingUntil;

        /// <summary>
        /// Used both as the pending timeout and as how long a notice stays up.
        /// </summary>
        const float PendingSeconds = 4f;

        // The phone keeps its scroll position across the periodic refresh.
        UnityEngine.UIElements.ScrollView? narrowScroll;
        /// <summary>What the player last asked for — echoed with the result so the note can say which title.</summary>
        string requestedTitle = "";
        public override string Id => "achievements";
        public override string Icon => "check";
        /// <summary>The result of the last request, shown once; empties when the player changes page.</summary>
        string notice = "";

        public AchievementsPage(GameSession session, SelbevanApp app) : base(session, app)
        {
            // Subscribed for the page's lifetime, so a result that arrives while another page is
            // open still sets the notice, and it is drawn if the page is shown within the window.
            session.MessageReceived += OnMessage;
            PageTouch.Mark(Root);
        }

        // True only while this page is on screen.
        bool Showing => App.Shell?.IsOpen == true && App.Shell.CurrentId == Id;

        /// <summary>
        /// Ignores every payload except SetActiveTitleResult. An empty reason means success. A
        /// failure looks up "titleResult." plus the reason and falls back to the generic error text
        /// when no such key exists.
        /// </summary>
        void OnMessage(ServerMessage message)
        {
            if (message.PayloadCase != ServerMessage.PayloadOneofCase.SetActiveTitleResult) return;

            // Cleared on both outcomes so the buttons come back at once rather than waiting out
            // the timeout.
            pending = false;
            string reason = message.SetActiveTitleResult.Reason;
            bool ok = string.IsNullOrEmpty(reason);
            string code = $"titleResult.{reason}";
            notice = ok
                ? I18n.T(requestedTitle.Length > 0 ? "ui.ach.titleSet" : "ui.ach.titleCleared")
                : I18n.Has(code)
                    ? I18n.T(code)
                    : I18n.T("apiError.UNKNOWN_ERROR");
            noticeError = !ok;
            noticeUntil = Time.unscaledTime + PendingSeconds;
            // Off screen, only the state is updated; the next Show or Refresh picks up the notice
            // if it is still within its window.
            if (!Showing) return;

            Refresh();
            // One redraw just after the notice expires removes it. If a newer result pushed
            // noticeUntil later, the check fails here and that result's own callback does the
            // redraw.
            Root.schedule.Execute(() =>
            {
                if (Showing && Time.unscaledTime >= noticeUntil) Refresh();
            }).StartingIn((long)((PendingSeconds + 0.2f) * 1000));
        }

        /// <summary>
        /// An empty titleId clears the worn title. Example: a tap at t=10 sets pendingUntil to 14,
        /// a second tap at t=12 is dropped, and if no reply has come by about 14.1 the callback
        /// clears pending.
        /// </summary>
        void SetTitle(string titleId)
        {
            if (pending && Time.unscaledTime < pendingUntil) return;
            pending = true;
            pendingUntil = Time.unscaledTime + PendingSeconds;
            requestedTitle = titleId;
            Session.Send(new ClientMessage { SetActiveTitle = new SetActiveTitle { TitleId = titleId } });
            // Redraws at once so the buttons show as disabled while the request is out.
            Refresh();
            Root.schedule.Execute(() =>
            {
                // Does nothing if the reply already came (pending false) or a later request moved
                // the deadline forward.
                if (!pending || Time.unscaledTime < pendingUntil) return;
                pending = false;
                if (Showing) Refresh();
            }).StartingIn((long)((PendingSeconds + 0.1f) * 1000));
        }

        bool titlesOpen;

        /// <summary>
        /// Entering the page drops any pending request and the sheet, and forgets the saved scroll
        /// so the phone list opens at the top.
        /// </summary>
        public override void Show()
        {
            pending = false;
            titlesOpen = false;
            narrowScroll = null;
            Refresh();
        }

        public override bool Back()
        {
            // Back first closes the title sheet; false tells the caller the page had nothing to
            // close.
            if (!titlesOpen) return false;
            titlesOpen = false;
            Refresh();
            return true;
        }

        /// <summary>
        /// Linear scan of the player's progress; callers treat null as zero stages done.
        /// </summary>
        AchievementProgressInfo? Progress(string achievementId)
        {
            foreach (var p in Session.Player.AchievementProgress)
                if (p.AchievementId == achievementId) return p;
            return null;
        }

        public override void Refresh()
        {
            // Cleared before the null check, so with no player or catalogue the page is left
            // blank, header included.
            Root.Clear();
            var player = Session.Player;
            var catalogue = Session.Catalogue;
            if (player == null || catalogue == null) return;

            // A lapsed request is also dropped here so a redraw never keeps buttons disabled past
            // the deadline.
            if (pending && Time.unscaledTime >= pendingUntil) pending = false;

            Header(I18n.T("ui.page.achievements"), Root);

            if (Narrow) { RefreshNarrow(player, catalogue); return; }

            var cols = Ui.In(K.Box("d-cols"), Root);
            var left = Ui.In(K.Scroll("d-col"), cols).contentContainer;
            var right = Ui.In(K.Scroll("d-col", "ml-12"), cols).contentContainer;

            Achievements(left, catalogue, true);
            Ui.In(K.Section(I18n.T("achievement.activeTitle"), true), right);
            // The notice shows only while its window is open and it has text.
            if (Time.unscaledTime < noticeUntil && notice.Length > 0)
                Ui.In(Ui.Cls(K.Notice(noticeError ? K.NoticeTone.Danger : K.NoticeTone.Success, notice), "mb-8"), right);

            // The title the player is wearing, and a way to change it.
            var card = Ui.In(K.Card("mb-8"), right);
            bool wearing = !string.IsNullOrEmpty(player.ActiveTitleId);
            if (wearing)
                Ui.In(K.Text(I18n.Def("titles", player.ActiveTitleId), "t-30", "t-light", "wrap"), card);
            else
                Ui.In(K.Text(I18n.T("achievement.noTitle"), "t-18", "c-muted", "wrap"), card);
            Ui.In(K.Text(I18n.T("ui.ach.titleHint"), "c-2", "wrap", "mt-4"), card);
            if (wearing)
            {
                var row = Ui.In(K.Box("row", "mt-12"), card);
                Ui.In(K.Spacer(), row);
                // The clear button sends an empty id, which OnMessage then reports as the title
                // cleared.
                Ui.In(K.Button(I18n.T("achievement.clearTitle"), () => SetTitle(""),
                    K.Tone.Secondary, K.Size.S), row).SetEnabled(!pending);
            }

            Titles(right, player, catalogue, false);
        }

        /// <summary>Achievements — how far along each one is, with what it pays out.</summary>
        void Achievements(VisualElement into, Catalogue catalogue, bool first)
        {
            // Totals are counted in stages, not achievements. Completed stages are clamped per
            // achievement: 5 reported on a 3-stage achievement adds 3 to done and 3 to total.
            int done = 0, total = 0;
            foreach (var a in catalogue.Achievements)
            {
                total += a.Stages.Count;
                var p = Progress(a.Id);
                if (p != null) done += System.Math.Min(p.StagesCompleted, a.Stages.Count);
            }
            Ui.In(K.Section(I18n.T("ui.ach.progress", ("done", done), ("total", total)), first), into);

            foreach (var info in catalogue.Achievements) Card(info, into);
            // The empty message shows only when the catalogue has no achievements at all.
            if (catalogue.Achievements.Count == 0)
                Ui.In(K.Empty(I18n.T("achievement.browseEmpty")), into);
        }

        /// <summary>
        /// Titles — wearable and still locked. Secret achievements stay secret here too, so a locked
        /// row never gives away what to do to earn it.
        /// </summary>
        void Titles(VisualElement into, PlayerState player, Catalogue catalogue, bool tap)
        {
            Ui.In(K.Section(I18n.T("ui.ach.titles"), tap), into);

            // Drops repeated unlocked ids, so each title gets one row and set.Count counts
            // distinct titles.
            var set = new HashSet<string>();
            foreach (string id in player.UnlockedTitleIds)
            {
                if (!set.Add(id)) continue;
                var row = Ui.In(K.Box("d-row"), into);
                bool active = id == player.ActiveTitleId;
                if (active) row.AddToClassList("d-row--on");

                Ui.In(K.Text(I18n.Def("titles", id), "t-16", "t-medium", "grow", "wrap"), row);

                if (active)
                    Ui.In(K.Badge(I18n.T("ui.active"), K.BadgeTone.Neutral), row);
                else if (tap)
                {
                    // On a phone the whole row is the tap target; it stays a row, never a button.
                    Ui.In(K.Text(I18n.T("achievement.selectTitle"), "c-2", "no-shrink"), row);
                    // The row stays tappable while a request is pending, so the guard here keeps
                    // extra taps from calling SetTitle.
                    PageTouch.Tap(row, () => { if (!pending) SetTitle(id); });
                }
                else
                    Ui.In(Ui.Cls(K.Button(I18n.T("achievement.selectTitle"), () => SetTitle(id),
                        K.Tone.Primary, K.Size.S), "ml-8"), row).SetEnabled(!pending);
            }
            if (set.Count == 0)
                Ui.In(K.Empty(I18n.T("ui.ach.noTitles")), into);

            bool any = false;
            // Seeded with the owned titles, so the locked list skips titles already unlocked, and
            // a title rewarded by several stages is listed once, under the first stage found.
            var seen = new HashSet<string>(set);
            foreach (var info in catalogue.Achievements)
            {
                var p = Progress(info.Id);
                // A secret achievement stays masked until a stage is done; a missing progress
                // entry counts as none done.
                bool hidden = info.HiddenUntilEarned && (p == null || p.StagesCompleted == 0);
                for (int i = 0; i < info.Stages.Count; i++)
                {
                    string reward = info.Stages[i].RewardTitleId;
                    if (string.IsNullOrEmpty(reward) || !seen.Add(reward)) continue;
                    // The locked section header is added only when the first locked title turns
                    // up, so no empty header is drawn.
                    if (!any)
                    {
                        Ui.In(K.Section(I18n.T("ui.ach.lockedTitles"), false), into);
                        any = true;
                    }
                    var row = Ui.In(K.Box("d-row"), into);
                    Ui.In(Ui.Cls(K.Icon("lock", 16, Theme.TextMuted), "mr-8"), row);
                    var body = Ui.In(K.Col("grow"), row);
                    Ui.In(K.Text(hidden ? I18n.T("achievement.hiddenName") : I18n.Def("titles", reward),
                        "t-14", "t-medium", "c-2"), body);
                    Ui.In(K.Text(hidden
                        ? I18n.T("achievement.hiddenDescription")
                        : I18n.T("ui.ach.fromAchievement", ("name", I18n.Def("achievements", info.NameKey)),
                            ("stage", i + 1)), "d-li__sub"), body);
                }
            }
        }

        // ----- Phone: stack, catalogue as a list, title behind a row -----

        void RefreshNarrow(PlayerState player, Catalogue catalogue)
        {
            // The old ScrollView was removed by Root.Clear, so its offset is read before the new
            // one replaces it.
            float offset = narrowScroll != null ? narrowScroll.scrollOffset.y : 0f;
            narrowScroll = Ui.In(K.Scroll("grow"), Root);
            var into = narrowScroll.contentContainer;

            // The notice is drawn in exactly one place: on the page while the sheet is closed, or
            // inside the sheet while it is open.
            bool noting = Time.unscaledTime < noticeUntil && notice.Length > 0;
            if (noting && !titlesOpen)
                Ui.In(Ui.Cls(K.Notice(noticeError ? K.NoticeTone.Danger : K.NoticeTone.Success, notice), "mb-8"), into);

            // The title, worn: opening it lists the others to wear.
            bool wearing = !string.IsNullOrEmpty(player.ActiveTitleId);
            var titleRow = Ui.In(K.Box("d-row", "mb-8"), into);
            var titleBody = Ui.In(K.Col("grow"), titleRow);
            Ui.In(K.Text(I18n.T("achievement.activeTitle"), "t-12", "c-muted"), titleBody);
            if (wearing)
                Ui.In(K.Text(I18n.Def("titles", player.ActiveTitleId), "t-20", "t-light", "wrap"), titleBody);
            else
                Ui.In(K.Text(I18n.T("achievement.noTitle"), "t-16", "c-2", "wrap"), titleBody);
            Ui.In(K.Text(I18n.T("ui.mp.ach.change"), "c-2", "no-shrink", "ml-8"), titleRow);
            // Opening the sheet is just the flag plus a full redraw; the sheet is built at the end
            // of the next pass.
            PageTouch.Tap(titleRow, () => { titlesOpen = true; Refresh(); });

            Achievements(into, catalogue, false);

            // Keep the page where the player was scrolled: the title sheet is its own overlay.
            if (offset > 0f)
            {
                var view = narrowScroll;
                // Restored in a scheduled callback because the new content isn't laid out yet. The
                // local copy keeps the callback bound to this ScrollView even if a later redraw
                // replaces narrowScroll.
                view.schedule.Execute(() => view.scrollOffset = new Vector2(0f, offset));
            }

            if (!titlesOpen) return;

            // Closing the sheet resets the flag and redraws, the same path Back takes.
            PageTouch.Sheet(Root, I18n.T("achievement.activeTitle"), () => { titlesOpen = false; Refresh(); },
                out var sInto, out var sBar, false);
            if (noting)
                Ui.In(Ui.Cls(K.Notice(noticeError ? K.NoticeTone.Danger : K.NoticeTone.Success, notice), "mb-8"), sInto);
            Ui.In(K.Text(I18n.T("ui.ach.titleHint"), "c-2", "wrap", "mb-12"), sInto);
            Titles(sInto, player, catalogue, true);
            // The clear action appears only when a title is worn; otherwise the action bar is
            // hidden.
            if (wearing)
                PageTouch.Action(sBar, I18n.T("achievement.clearTitle"), () => SetTitle(""),
                    K.Tone.Secondary).SetEnabled(!pending);
            else
                Ui.Show(sBar, false);
        }

        void Card(AchievementInfo info, VisualElement into)
        {
            var progress = Progress(info.Id);
            int total = info.Stages.Count;
            // Completed is clamped to the stage count and is 0 with no progress entry, so every
            // later index and comparison stays in range.
            int completed = progress != null ? System.Math.Min(progress.StagesCompleted, total) : 0;
            long count = progress != null ? progress.Count : 0;
            bool hidden = info.HiddenUntilEarned && completed == 0;

            var card = Ui.In(K.Card("mb-8"), into);

            var head = Ui.In(K.Box("row-top"), card);
            // A medal, tiered bronze/silver/gold by how far along it is; the achievement's own art,
            // when it has any, stamped in its centre like a coin.
            if (!hidden && K.Art(info.Id) != null)
            {
                // Tiers with 4 stages: 4 done is gold, 2 or 3 is silver (2*2 ≥ 4), and 0 or 1 is
                // bronze. With no stages the medal is bronze, since completed ≥ 1 fails.
                string medal = total > 0 && completed >= total ? "medal-gold"
                    : completed >= 1 && completed * 2 >= total ? "medal-silver" : "medal-bronze";
                var orb = Ui.In(Ui.Cls(K.Icon(medal, 60f, completed > 0 ? Theme.TextPrimary : Theme.TextMuted),
                    "ach-medal"), head);
                Ui.In(Ui.Cls(K.Icon(info.Id, 38f, completed > 0 ? Theme.TextPrimary : Theme.TextMuted),
                    "ach-medal__inlay"), orb);
            }
            else
            {
                // Used when the achievement is masked or has no art of its own; a masked one shows
                // a lock.
                var orb = Ui.In(K.Box("d-li__orb"), head);
                Ui.In(K.Icon(hidden ? "lock" : IconFor(info.Icon), 22f, Theme.TextPrimary), orb);
            }

            var body = Ui.In(K.Col("grow"), head);
            Ui.In(K.Text(hidden ? I18n.T("achievement.hiddenName") : I18n.Def("achievements", info.NameKey),
                "t-16", "t-medium", "wrap"), body);
            Ui.In(K.Text(hidden
                ? I18n.T("achievement.hiddenDescription")
                : I18n.Def("achievementDescriptions", info.DescriptionKey), "c-2", "wrap", "mt-4"), body);

            // A finished achievement gets a success badge and an unfinished multi-stage one a
            // count; an unfinished single-stage one gets none.
            if (total > 0 && completed >= total)
                Ui.In(Ui.Cls(K.Badge(I18n.T("achievement.stageCompleted"), K.BadgeTone.Success), "ml-8"), head);
            else if (total > 1)
                Ui.In(Ui.Cls(K.Badge($"{completed} / {total}", K.BadgeTone.Neutral), "ml-8"), head);

            // This also returns for an achievement with no stages (0 ≥ 0), so the index below
            // never reads past the end.
            if (completed >= total) return;   // only an unfinished stage has anything to chase

            // The stage being chased is the first unfinished one, at index completed.
            var stage = info.Stages[completed];
            // Clamped into 0..stage.Count: a count of 150 against a 100 target shows 100, and a
            // negative count shows 0.
            long shown = System.Math.Max(0L, System.Math.Min(count, stage.Count));
            // The stage label is given only when there is more than one stage; a single stage gets
            // an empty label.
            var bar = Ui.In(Ui.Cls(new KBar(total > 1
                ? I18n.T("achievement.stage", ("stage", completed + 1))
                : "", KBar.Tone.Accent), "mt-12"), card);
            bar.Set(shown, stage.Count);
            bar.SetText(I18n.Number(shown) + " / " + I18n.Number(stage.Count));

            // Only the current stage's rewards are listed, and the row is skipped when it pays
            // nothing.
            bool anyReward = stage.RewardMoney > 0 || stage.RewardPremium > 0
                || stage.RewardXp > 0 || stage.RewardTitleId.Length > 0 || stage.RewardDesignId.Length > 0;
            if (!anyReward) return;

            var rewards = Ui.In(K.Box("row", "wrap-row", "mt-8"), card);
            Ui.In(K.Text(I18n.T("achievement.reward"), "c-muted", "t-12", "mr-8"), rewards);
            if (stage.RewardMoney > 0) Ui.In(Ui.Cls(K.Price(stage.RewardMoney, Currency.Money, true), "mr-8"), rewards);
            if (stage.RewardPremium > 0) Ui.In(Ui.Cls(K.Price(stage.RewardPremium, Currency.Premium, true), "mr-8"), rewards);
            if (stage.RewardXp > 0)
                Ui.In(K.Text(I18n.T("quest.rewardXp", ("amount", I18n.Number(stage.RewardXp))),
                    "c-2", "t-medium", "mr-8"), rewards);
            if (stage.RewardTitleId.Length > 0)
                Ui.In(K.Text(I18n.T("achievement.rewardTitle", ("name", I18n.Def("titles", stage.RewardTitleId))),
                    "c-2", "mr-8"), rewards);
            if (stage.RewardDesignId.Length > 0)
                Ui.In(K.Text(I18n.T("achievement.rewardDesign"), "c-2"), rewards);
        }

        // Falls back to a neutral glyph when the icon has no art.
        static string IconFor(string name)
            => !string.IsNullOrEmpty(name) && K.Art(name) != null ? name : "package";
    }
}
