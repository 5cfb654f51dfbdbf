using System;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    // Status of the current ranking season, and once one has closed, the recap of the one that just
    // ended (ADR-0021). While a season is running this is the season itself: the player's place,
    // the placement rungs and the boards (ADR-0023). Once one has closed it becomes the recap, with
    // the inactive-season note beneath. No feature flag any more since the activity rework
    // decommissioned the old `Lifecycle` settings, which used to drive both the nav entry's `Flag`
    // and the body below.
    public class SeasonPage : DeckPage
    {
        // How long to wait for an answer before offering a retry: a nav click that changed nothing
        // is the one thing this game never does.
        private const float AnswerTimeout = 6f;
        // While the page is open the status is asked afresh on this cadence, so a season that ends
        // (or starts) while the page is open shows up, and the player sees their final placement
        // without reopening the page.
        internal const float RefreshInterval = 60f;
        private SeasonStatus? status;
        private Label? countdown;
        private long endsAtUnixMs;
        private float requestedAt = -100f;
        private float nextRequestAt;
        private bool waiting;
        private bool timedOut;
        private string view = "season";
        private readonly SeasonPassStore pass;
        private readonly SeasonPassPanel passPanel;

        // Dev-only: start the gallery on the pass view (`?season=pass`).
        public void DevView(string which)
        {
            view = which;
            Refresh();
        }

        public override string Id => "season";
        public override string Icon => "flame";

        public SeasonPage(GameSession session, SelbevanApp app, SeasonPassStore pass) : base(session, app)
        {
            this.pass = pass;
            passPanel = new SeasonPassPanel(session, app, pass);
            // The handler is kept for the page's lifetime and only rebuilds while the page is
            // actually open, so a pass update on another page costs nothing.
            pass.Changed += () => { if (Visible) Refresh(); }; // a pass that loaded opens its active season onto the pass view
            session.MessageReceived += OnMessage;
            // Dropping the status on disconnect makes the next open show loading rather than a
            // season that may have closed meanwhile.
            session.PhaseChanged += () => { if (session.Phase == SessionPhase.LoggedOut) status = null; };
            // Runs every second from construction on; Tick returns at once unless the page is
            // open, so the countdown and re-asks only run while visible.
            Root.schedule.Execute(Tick).Every(1000);
            PageTouch.Mark(Root);
        }

        // The open page, not merely the bound one.
        private bool Visible => App.Shell != null && App.Shell.IsOpen && App.Shell.CurrentId == Id;

        public override void Show()
        {
            Request();
            pass.Request(); // its own asker: claimable dots, the count badges and a pass tab that reads ready
            // This is chosen before Refresh, which resets the view to "season" again if the pass
            // is inactive. An inactive pass therefore never leaves the page stuck on the pass
            // view.
            if (pass.ClaimableCount() > 0) view = "pass"; // nothing else on the page to do but collect
            Refresh();
        }

        private void Request()
        {
            requestedAt = UnityEngine.Time.unscaledTime;
            nextRequestAt = requestedAt + RefreshInterval;
            waiting = true;
            timedOut = false;
            Session.Send(new ClientMessage { RequestSeasonStatus = new RequestSeasonStatus() });
        }

        private void OnMessage(ServerMessage msg)
        {
            switch (msg.PayloadCase)
            {
                case ServerMessage.PayloadOneofCase.SystemMessage
                    when msg.SystemMessage.Code == SystemMessageCode.SeasonEnded:
                    // A season closed and the settlement just ran (ADR-0021): ask, and the answer
                    // lands the recap or the ended season.
                    if (Visible) Request();
                    break;

                case ServerMessage.PayloadOneofCase.SeasonStatus:
                    status = msg.SeasonStatus;
                    waiting = timedOut = false;
                    if (Visible) Refresh();
                    break;
            }
        }

        // Once a second while the page is open: the countdown, the pass ticker, the answer timeout
        // and the periodic re-ask.
        private void Tick()
        {
            if (!Visible) return;
            UpdateCountdown();
            if (pass.Tick()) Refresh(); // its own quantised ticker
            float now = UnityEngine.Time.unscaledTime;
            // A reply that arrives late still clears waiting and timedOut in OnMessage. The flag
            // stops this from firing again each second. Only a page with nothing to show is
            // rebuilt to offer the retry; a stale status already on screen stays put.
            if (waiting && !timedOut && now - requestedAt >= AnswerTimeout)
            {
                timedOut = true;
                if (status == null) Refresh();
            }
            // nextRequestAt is pushed forward by Request itself, so this fires once per interval.
            // A manual retry or a SeasonEnded ask also restarts the 60 s cadence.
            if (now >= nextRequestAt) Request();
        }

        public override void Refresh()
        {
            Root.Clear();
            // Cleared so UpdateCountdown never writes to a label from a previous build. Only
            // Active sets it again.
            countdown = null;
            Header(I18n.T("ui.page.season"), Root);
            // This reset also overrides DevView and the claimable-count choice made in Show.
            if (!pass.Active) view = "season"; // an ended season has no pass tab (its grace claims are read-only)
            else
            {
                var tabs = new KTabs(id => { view = id; Refresh(); }, Narrow)
                    .Add("season", I18n.T("ui.pass.tabSeason"))
                    .Add("pass", I18n.T("ui.pass.tabPass"));
                tabs.Select(view, false);
                Ui.In(Ui.Cls(tabs, "no-shrink", "mb-12"), Root);
                if (!Narrow) tabs.style.alignSelf = Align.FlexStart; // inline
            }
            var list = Ui.In(K.Scroll("grow"), Root).contentContainer;
            // The pass view is built even while the season status is still loading or has timed
            // out.
            if (view == "pass") { passPanel.Build(list, Narrow); return; }
            if (status == null)
            {
                // While waiting, and before the timeout, only a loading note shows. After the
                // timeout the retry appears. Pressing it restarts the timeout and rebuilds back to
                // loading.
                if (!timedOut) { Ui.In(K.Empty(I18n.T("sectorOverview.loading")), list); return; }
                Ui.In(K.Empty(I18n.T("ui.season.unavailable")), list);
                Ui.In(K.Button(I18n.T("closeReason.retry"), () => { Request(); Refresh(); }, K.Tone.Secondary, K.Size.S, "rotate-cw"), list).style.alignSelf = Align.FlexStart;
                return;
            }
            if (status.Active) Active(list); else Recap(list);
        }

        // A running season (ADR-0023): the player's place first (rank, points and anomaly runs side
        // by side, and a way into either board), then every rung, with the one they're on marked.
        private void Active(VisualElement into)
        {
            // The end time is copied so the once-a-second countdown can read it without rebuilding
            // the page.
            endsAtUnixMs = status!.EndsAtUnixMs;
            Ui.In(K.Text(I18n.Def("seasons", status.NameKey), "d-h2"), into);
            countdown = Ui.In(K.Text("", "c-2", "mb-18"), into);
            UpdateCountdown();

            var place = Ui.In(K.Card("row-top", "mb-8"), into);
            // Rank 0 means unranked, shown as a dash, and it also brings up the not-ranked hint
            // below.
            Ui.In(K.Stat(I18n.T("season.ownRank"), status.OwnRank == 0 ? "–" : $"{status.OwnRank}"), place);
            Ui.In(K.Stat(I18n.T("season.ownPoints"), I18n.Number(status.OwnPoints)), place);
            Ui.In(K.Stat(I18n.T("season.ownAnomalies"), I18n.Number(status.OwnAnomalyCompletions)), place);
            // The two line-specific axes are optional detail; show them only when the player has any.
            if (status.OwnTerritoryPoints > 0 || status.OwnTerritoriesHeld > 0)
            {
                Ui.In(K.KeyValue(I18n.T("ui.season.territoryPoints"), I18n.Number(status.OwnTerritoryPoints)), into);
                Ui.In(K.KeyValue(I18n.T("ui.season.territoriesHeld"), I18n.Number(status.OwnTerritoriesHeld)), into);
            }
            if (status.OwnRank == 0) Ui.In(K.Text(I18n.T("ui.season.notRankedHint"), "c-muted", "wrap", "mt-8"), into);

            // On a touch device the row wraps: the wrapped button falls to the next line at its
            // natural size.
            var boards = Ui.In(K.Box("row", "mt-12"), into);
            if (PageTouch.Touch) boards.AddToClassList("wrap-row");
            Ui.In(Ui.Cls(K.Button(I18n.T("leaderboard.kind_season_player"), () => OpenBoard(LeaderboardKind.SeasonPlayer), K.Tone.Secondary, K.Size.S, "arrow-up"), "mr-8"), boards);
            Ui.In(K.Button(I18n.T("leaderboard.kind_season_clan"), () => OpenBoard(LeaderboardKind.SeasonClan), K.Tone.Secondary, K.Size.S, "users"), boards);

            Ui.In(K.Section(I18n.T("season.rewardsTitle"), false), into);
            foreach (var tier in status.PlacementRewards) // ascending by the server
            {
                var rung = Ui.In(K.Box("d-row"), into);
                Ui.In(K.Text(tier.MinRank == tier.MaxRank
                    ? I18n.T("season.rewardTierSingle", ("min", tier.MinRank))
                    : I18n.T("season.rewardTierRange", ("min", tier.MinRank), ("max", tier.MaxRank)),
                    "t-20", "t-light"), rung);
                // Where the player stands on the ladder: a bordered row and a badge. Ranked only:
                // a 0 rank (unranked, not yet placed) matches no tier.
                if (status.OwnRank > 0 && status.OwnRank >= tier.MinRank && status.OwnRank <= tier.MaxRank)
                {
                    rung.AddToClassList("d-row--on");
                    Ui.In(Ui.Cls(K.Badge(I18n.T("ui.season.currentTier"), K.BadgeTone.Neutral), "ml-12"), rung);
                }
                Ui.In(K.Spacer(), rung);
                Ui.In(Rewards(tier.Money, tier.Premium, tier.DesignId, tier.TitleId), rung);
            }
            if (status.PlacementRewards.Count == 0) Ui.In(K.Empty(I18n.T("ui.season.noTiers")), into);
            else Ui.In(K.Text(I18n.T("ui.season.payoutNote"), "t-12", "c-muted", "wrap", "mt-4"), into);

            Ui.In(K.Section(I18n.T("ui.season.sources"), false), into);
            foreach (var key in new[] { "ui.season.sourceKill", "ui.season.sourceElite", "ui.season.sourceBoss",
                                        "ui.season.sourceSell", "ui.season.sourceAnomaly", "ui.season.sourceTerritory" })
                Ui.In(K.Text(I18n.T(key), "c-2", "wrap", "mb-4"), into);
            Ui.In(K.Text(I18n.T("ui.season.sourcesNote"), "t-12", "c-muted", "wrap", "mt-8"), into);
        }

        // Preselect the board the player came here for, not whatever the leaderboards showed last.
        private void OpenBoard(LeaderboardKind kind)
        {
            // This is set before Open so the leaderboard page can pick it up when it builds.
            LeaderboardPage.Preselect = kind;
            App.Shell.Open("compete.leaderboards");
        }

        private void UpdateCountdown()
        {
            if (countdown == null || status == null || !status.Active) return;
            // Once past the end this goes negative, and Remaining then reads as less than a minute
            // until a fresh status arrives.
            long remaining = endsAtUnixMs - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            countdown.text = I18n.T("season.endsIn", ("time", Remaining(remaining)));
        }

        // The two largest non-zero units.
        internal static string Remaining(long ms)
        {
            // Under a minute, and anything negative, falls to the same text so the countdown never
            // shows zero or a minus sign.
            if (ms <= 0) return I18n.T("season.lessThanAMinute");
            // Truncating division drops any leftover seconds. For example, 90_061_000 ms is 1501
            // minutes, which is 1 day, 1 hour and 1 minute, and shows as "1 day 1 hour".
            long minutes = ms / 60_000;
            long days = minutes / (24 * 60);
            long hours = minutes % (24 * 60) / 60;
            long mins = minutes % 60;
            // Only the two largest units are shown, and the second is left out when it is zero.
            // For example, 2 days 0 hours 30 minutes shows as "2 days".
            if (days > 0) return I18n.T("season.days", ("count", days)) + (hours > 0 ? $" {I18n.T("season.hours", ("count", hours))}" : "");
            if (hours > 0) return I18n.T("season.hours", ("count", hours)) + (mins > 0 ? $" {I18n.T("season.minutes", ("count", mins))}" : "");
            if (mins > 0) return I18n.T("season.minutes", ("count", mins));
            return I18n.T("season.lessThanAMinute");
        }

        // The closed season's summary: final placement and tier, name shown as a label (ADR-0021).
        private void Recap(VisualElement into)
        {
            Ui.In(K.Text(I18n.T("season.inactiveTitle"), "d-h2"), into);   // "No active season" headline
            Ui.In(K.Text(I18n.T("season.inactiveNote"), "c-2", "mb-18"), into);

            // A closed season without a recap still shows the inactive headline and note above.
            if (!status!.RecapPresent)
            {
                // No archived recap.
                Ui.In(K.Empty(I18n.T("ui.season.inactiveHint")), into);
                return;
            }

            Ui.In(K.Section(I18n.T("season.recapTitle") + " · " + I18n.Def("seasons", status.RecapNameKey), false), into);
            if (status.RecapOwnRank == 0)
            {
                // This return skips the closing inactive hint, so an unranked recap ends on this
                // note alone.
                Ui.In(K.Empty(I18n.T("season.recapNotRanked")), into);  // closed without a share
                return;
            }
            else
            {
                var stats = Ui.In(K.Card("row-top", "mb-8"), into);
                Ui.In(K.Stat(I18n.T("season.recapRank"), $"{status.RecapOwnRank}"), stats);
                Ui.In(K.Stat(I18n.T("season.recapPoints"), I18n.Number(status.RecapOwnPoints)), stats);

                // The earned tier, the grace claim. Hidden when the final rank reached no tier.
                if (status.RecapMoney > 0 || status.RecapPremium > 0 || status.RecapDesignId.Length > 0 || status.RecapTitleId.Length > 0)
                {
                    var tier = Ui.In(K.Box("d-row"), into);
                    Ui.In(K.Text(I18n.T("ui.season.recapTier"), "t-14", "c-2", "grow"), tier);
                    Ui.In(Rewards(status.RecapMoney, status.RecapPremium, status.RecapDesignId, status.RecapTitleId), tier); // no-shrink → pinned right
                }
                Ui.In(K.Text(I18n.T("ui.season.recapNote"), "t-12", "c-muted", "wrap", "mt-8"), into);
            }
            Ui.In(K.Text(I18n.T("ui.season.inactiveHint"), "c-2", "wrap", "mt-18"), into);
        }

        // The shared rewards cluster: at most a Money badge, a Premium badge, a design name and a
        // title name, in that order. Tiers and grace replays both read this shape, so one helper.
        private VisualElement Rewards(long money, long premium, string designId, string titleId)
        {
            // no-shrink keeps the cluster at full width at the row's end, so the label beside it
            // is the part that shrinks.
            var row = K.Row("no-shrink");
            if (money > 0) Ui.In(Ui.Cls(K.Price(money, Currency.Money), "ml-12"), row);
            if (premium > 0) Ui.In(Ui.Cls(K.Price(premium, Currency.Premium), "ml-12"), row);
            if (!string.IsNullOrEmpty(designId)) Ui.In(Ui.Cls(K.Badge(DesignName(designId), K.BadgeTone.Premium), "ml-12"), row);
            if (!string.IsNullOrEmpty(titleId)) Ui.In(Ui.Cls(K.Badge(TitleName(titleId), K.BadgeTone.Accent), "ml-12"), row);
            return row;
        }

        private string DesignName(string id)
        {
            // With no catalogue loaded yet, or an id it does not list, this falls back to the
            // generic design label.
            if (Session.Catalogue != null)
                foreach (var d in Session.Catalogue.Designs)
                    if (d.Id == id) return I18n.Def("designs", d.NameKey);
            return I18n.T("season.rewardDesign");
        }

        // A known title reads in «…» brackets; unknown names fall back to the generic key, as
        // DesignName does.
        private static string TitleName(string id) =>
            I18n.Has($"titles.{id}") ? "«" + I18n.Def("titles", id) + "»" : I18n.T("season.rewardTitle");
    }
}
