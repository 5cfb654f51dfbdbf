/*
 * Shows ranked leaderboard boards in a deck page and keeps the shown board in step with the
 * server. A kind, period, boss or arena-mode choice, whether from a tab, a swipe or a one-shot
 * preselect read in Show, goes through Request. Request makes the selection valid, drops a cached
 * result for another selection, sends the query and redraws. OnMessage keeps only replies that
 * match the current selection. Tick, once a second while the page is visible, marks an unanswered
 * query as timed out after six seconds and re-sends it every minute. Refresh rebuilds the whole
 * page from the cached result, using a separate layout on narrow screens.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;
using Google.Protobuf.Collections;

namespace Selbevan.Client
{
    public class LeaderboardPage : DeckPage
    {
        public override string Id => "leaderboard";
        public override string Icon => "arrow-up";

        /// <summary>
        /// This order is the tab order and the order swiping steps through, and the swipe handler
        /// clamps at both of its ends.
        /// </summary>
        private static readonly LeaderboardKind[] Kinds =
        {
            LeaderboardKind.Prestige, LeaderboardKind.Experience,
            LeaderboardKind.EnemiesDestroyed, LeaderboardKind.PlayerKills,
            LeaderboardKind.ResourcesCollected, LeaderboardKind.ClanTotal,
            LeaderboardKind.SeasonPlayer, LeaderboardKind.SeasonClan,
            LeaderboardKind.BossFastestKill, LeaderboardKind.ArenaRating
        };

        /// <summary>
        /// One-shot selection that another screen can set before opening the page. Show reads it,
        /// applies it and clears it, together with the boss and arena-mode strings.
        /// </summary>
        public static LeaderboardKind? Preselect;
        /// <summary>Boss fastest-kill board pre-selects this boss.</summary>
        public static string PreselectBoss = "";
        /// <summary>Arena rating board pre-selects this mode.</summary>
        public static string PreselectArenaMode = "";
        private string arenaMode = "";
        private string bossId = "";
        private LeaderboardKind kind = LeaderboardKind.Prestige;
        private LeaderboardPeriod period = LeaderboardPeriod.AllTime;
        /// <summary>Entries rendered so far; grown by the load-more button.</summary>
        private int rowLimit = PageSize;
        private const int PageSize = 50;
        private LeaderboardResult result;
        /// <summary>
        /// Only read while waiting is true, and Send sets both before that.
        /// </summary>
        private float requestedAt = -100f;
        /// <summary>
        /// Left at zero, so the first Tick while visible sends a query even if Show has not run.
        /// </summary>
        private float nextRequestAt;
        private bool waiting;
        /// <summary>
        /// Set once per query by Tick. While no result is cached, it switches the page from the
        /// loading text to the unavailable message with a retry button.
        /// </summary>
        private bool timedOut;
        /// <summary>
        /// Seconds after a send before an unanswered query counts as timed out. The periodic
        /// re-send in Send is 60 seconds.
        /// </summary>
        private const float AnswerTimeout = 6f;

        public LeaderboardPage(GameSession session, SelbevanApp app) : base(session, app)
        {
            PageTouch.Mark(Root);
            if (Narrow)
            {
                // Swipes are wired up only on narrow layouts and are ignored while another page is
                // open. A direction of +1 or -1 moves one entry through Kinds. At either end the
                // clamped index gives back the same kind, so nothing is sent.
                Swipe(Root, direction =>
                {
                    if (!Visible)
                        return;
                    // The step can land on a boss or arena board even when Offered would hide its
                    // tab. Request then replaces it with SeasonPlayer if the catalogue has no
                    // bosses or arena modes.
                    var next = Kinds[Mathf.Clamp(Array.IndexOf(Kinds, kind) + direction,
                        0, Kinds.Length - 1)];
                    if (next == kind)
                        return;
                    kind = next;
                    Request();
                });
            }
            session.MessageReceived += OnMessage;
            // Clearing the cache on logout stops the next login from briefly seeing the previous
            // account's board and own placement.
            session.PhaseChanged += () =>
            {
                if (session.Phase == SessionPhase.LoggedOut)
                    result = null;
            };
            // Drives the timeout and the one-minute re-send. Tick returns at once while the page
            // is hidden.
            Root.schedule.Execute(Tick).Every(1000);
        }

        /// <summary>
        /// True only when the shell is open and showing this page's id. It gates swipes, redraws on
        /// incoming results, and Tick.
        /// </summary>
        private bool Visible => App.Shell != null && App.Shell.IsOpen && App.Shell.CurrentId == Id;

        /// <summary>
        /// Boss and arena boards count as season boards here. They are requested without a period,
        /// get no period tabs, and share the season wording wherever arena is not checked first.
        /// </summary>
        private static bool IsSeason(LeaderboardKind k) =>
            k == LeaderboardKind.SeasonPlayer || k == LeaderboardKind.SeasonClan
                                              || k == LeaderboardKind.BossFastestKill
                                              || k == LeaderboardKind.ArenaRating;

        private static bool IsBoss(LeaderboardKind k) => k == LeaderboardKind.BossFastestKill;

        private static bool IsArena(LeaderboardKind k) => k == LeaderboardKind.ArenaRating;

        /// <summary>Whether a board has anything to show in this client build.</summary>
        private bool Offered(LeaderboardKind k)
        {
            // Tabs are hidden for a boss board when the catalogue lists no bosses, and for the
            // arena board when the arena store says it is unavailable. Other kinds always get a
            // tab.
            if (IsBoss(k))
                return BossIds().Count > 0;
            if (IsArena(k))
                return App.Arena.Available;
            return true;
        }

        /// <summary>Every boss from the catalogue, in catalogue order.</summary>
        private List<string> BossIds()
        {
            var ids = new List<string>();
            var catalogue = Session.Catalogue;
            if (catalogue == null)
                return ids;
            // Duplicate boss ids are skipped, so each boss gets one tab. With no catalogue the
            // list is empty and the boss board is not offered.
            foreach (var n in catalogue.Npcs)
                if (n.IsBoss && !ids.Contains(n.Id))
                    ids.Add(n.Id);
            return ids;
        }

        /// <summary>
        /// Falls back to the raw id when there is no catalogue or no NPC has this id.
        /// </summary>
        private string BossName(string id)
        {
            if (Session.Catalogue != null)
                foreach (var n in Session.Catalogue.Npcs)
                    if (n.Id == id)
                        return I18n.Def("npcs", n.NameKey);
            return id;
        }

        /// <summary>Score value as shown: a boss kill as its time (seconds with one decimal).</summary>
        private string ValueText(long value)
        {
            if (!IsBoss(kind))
                return I18n.Number(value);
            // Boss values are passed to the clock in thousandths, and the tenths digit is
            // appended. For 83450, the clock gets 83.45, and 83450 % 1000 / 100 = 4 gives the
            // suffix ".4".
            return BossReport.Clock(value / 1000d) + "." + (value % 1000 / 100);
        }

        private static bool IsClan(LeaderboardKind k) =>
            k == LeaderboardKind.ClanTotal || k == LeaderboardKind.SeasonClan;

        /// <summary>Season boards are requested without a period.</summary>
        private LeaderboardPeriod EffectivePeriod => IsSeason(kind) ? LeaderboardPeriod.Unspecified : period;

        /// <summary>
        /// A result belongs to the current selection only if kind and effective period match. For
        /// boss boards the boss id must also match, and for arena boards the mode id. Replies to
        /// earlier selections are dropped in OnMessage, and Request uses this to decide whether the
        /// cached board can stay on screen.
        /// </summary>
        private bool Matches(LeaderboardResult r) =>
            r != null && r.Kind == kind && r.Period == EffectivePeriod
                      && (!IsBoss(kind) || r.BossId == bossId) && (!IsArena(kind) || r.ArenaModeId == arenaMode);

        private static string KindLabel(LeaderboardKind k) => k switch
        {
            LeaderboardKind.Prestige => I18n.T("leaderboard.kind_prestige"),
            LeaderboardKind.Experience => I18n.T("leaderboard.kind_experience"),
            LeaderboardKind.EnemiesDestroyed => I18n.T("leaderboard.kind_enemies_destroyed"),
            LeaderboardKind.PlayerKills => I18n.T("leaderboard.kind_player_kills"),
            LeaderboardKind.ResourcesCollected => I18n.T("leaderboard.kind_resources_collected"),
            LeaderboardKind.ClanTotal => I18n.T("leaderboard.kind_clan_total"),
            LeaderboardKind.SeasonPlayer => I18n.T("leaderboard.kind_season_player"),
            LeaderboardKind.SeasonClan => I18n.T("leaderboard.kind_season_clan"),
            LeaderboardKind.BossFastestKill => I18n.T("ui.boss.board"),
            LeaderboardKind.ArenaRating => I18n.T("ui.arena.board"),
            _ => "",
        };

        public override void Show()
        {
            // A preselect replaces the kind. An empty boss or arena-mode string keeps the previous
            // choice, and all three preselect fields are cleared so a later Show keeps the user's
            // own choice.
            if (Preselect.HasValue)
            {
                kind = Preselect.Value;
                Preselect = null;
                if (PreselectBoss.Length > 0)
                    bossId = PreselectBoss;
                PreselectBoss = "";
                if (PreselectArenaMode.Length > 0)
                    arenaMode = PreselectArenaMode;
                PreselectArenaMode = "";
            }

            Request();
        }

        private void Request()
        {
            // The boss board needs a boss that exists. With no bosses the kind falls back to
            // SeasonPlayer; with an unknown or empty boss id the first catalogue boss is taken.
            // The arena check below then runs on the possibly replaced kind.
            if (IsBoss(kind))
            {
                var ids = BossIds();
                if (ids.Count == 0)
                    kind = LeaderboardKind.SeasonPlayer;
                else if (!ids.Contains(bossId))
                    bossId = ids[0];
            }

            // Same rule for arena: with no catalogue modes it falls back to SeasonPlayer, and a
            // mode the arena store cannot resolve becomes the first catalogue mode.
            if (IsArena(kind))
            {
                var modes = Session.Catalogue != null ? Session.Catalogue.ArenaModes : null;
                if (modes == null || modes.Count == 0)
                    kind = LeaderboardKind.SeasonPlayer;
                else if (App.Arena.Mode(arenaMode) == null)
                    arenaMode = modes[0].Id;
            }

            // A cached board for the same selection stays visible while the new query runs. Any
            // other board is discarded, and paging restarts at 50 rows below the podium.
            if (!Matches(result))
            {
                result = null;
                rowLimit = PageSize;
            }

            Send();
            Refresh();
        }

        private void Send()
        {
            // Each send restarts both clocks: the six-second answer timeout and the 60-second
            // re-send that Tick checks.
            requestedAt = Time.unscaledTime;
            nextRequestAt = requestedAt + 60f;
            waiting = true;
            timedOut = false;
            Session.Send(new ClientMessage
            {
                RequestLeaderboard = new RequestLeaderboard
                {
                    Kind = kind,
                    Period = EffectivePeriod,
                    BossId = IsBoss(kind) ? bossId : "",
                    ArenaModeId = IsArena(kind) ? arenaMode : ""
                }
            });
        }

        private void OnMessage(ServerMessage msg)
        {
            if (msg.PayloadCase != ServerMessage.PayloadOneofCase.LeaderboardResult)
                return;

            var incoming = msg.LeaderboardResult;
            // A reply for an earlier tab or boss is ignored and leaves waiting set, so the current
            // query can still time out.
            if (!Matches(incoming))
                return;

            // Any matching reply ends the wait, even when it equals the cached board.
            waiting = timedOut = false;
            // Protobuf messages compare by value, so an unchanged periodic answer causes no
            // rebuild, and the scroll position and load-more paging survive it.
            if (incoming.Equals(result))
                return;
            result = incoming;
            // A reply that arrives while hidden is only cached. Show triggers Request, which
            // redraws from it.
            if (Visible)
                Refresh();
        }

        private void Tick()
        {
            if (!Visible)
                return;

            var now = Time.unscaledTime;
            // The timeout fires once per query. It forces a redraw only when no board is cached; a
            // stale board that matches the selection stays on screen.
            if (waiting && !timedOut && now - requestedAt >= AnswerTimeout)
            {
                timedOut = true;
                if (result == null)
                    Refresh();
            }

            if (now >= nextRequestAt)
                Send();
        }

        public override void Refresh()
        {
            // The page is rebuilt from scratch on every call, so all tab sets and rows are created
            // again from the current fields.
            Root.Clear();
            Header(I18n.T("ui.page.leaderboard"), Root);

            var selectors = Ui.In(K.Box("row",
                Narrow ? "mb-8" : "mb-18"), Root);
            selectors.style.flexShrink = 0;

            // Tab ids are the enum's integer value as a string and are parsed back here. Clicking
            // a tab goes through Request, so the same validation as a swipe applies.
            var tabs = new KTabs(id =>
            {
                kind = (LeaderboardKind)int.Parse(id);
                Request();
            });
            foreach (var k in Kinds)
                if (Offered(k))
                    tabs.Add(((int)k).ToString(), KindLabel(k));
            tabs.Select(((int)kind).ToString(), false);
            TabStrip(tabs, selectors);
            Ui.In(K.Spacer(), selectors);
            // Only non-season kinds get All-time and Monthly tabs. Season, boss and arena boards
            // always query with the Unspecified period.
            if (!IsSeason(kind))
            {
                var periods = Ui.In(Ui.Cls(new KTabs(id =>
                {
                    period = (LeaderboardPeriod)int.Parse(id);
                    Request();
                }), "ml-12", "no-shrink"), selectors);
                periods.Add(((int)LeaderboardPeriod.AllTime).ToString(),
                    I18n.T("leaderboard.period_all_time"));
                periods.Add(((int)LeaderboardPeriod.Monthly).ToString(),
                    I18n.T("leaderboard.period_monthly"));
                periods.Select(((int)period).ToString(), false);
            }

            if (IsBoss(kind))
            {
                var bossRow = Ui.In(K.Box("row",
                    Narrow ? "mb-8" : "mb-12"), Root);
                bossRow.style.flexShrink = 0;
                var bosses = new KTabs(id =>
                {
                    bossId = id;
                    Request();
                });
                foreach (var b in BossIds())
                    bosses.Add(b, BossName(b));
                bosses.Select(bossId, false);
                TabStrip(bosses, bossRow);
            }

            if (IsArena(kind))
            {
                var arenaRow = Ui.In(K.Box("row",
                    Narrow ? "mb-8" : "mb-12"), Root);
                arenaRow.style.flexShrink = 0;
                var arena = new KTabs(id =>
                {
                    arenaMode = id;
                    Request();
                });
                // Reads the catalogue directly. Request has just made sure the catalogue has at
                // least one arena mode for this kind.
                foreach (var m in Session.Catalogue.ArenaModes)
                    arena.Add(m.Id, ArenaStore.ModeName(m));
                arena.Select(arenaMode, false);
                TabStrip(arena, arenaRow);
            }

            // Narrow screens share the tab rows built above and use a single-column list instead
            // of the columns below.
            if (Narrow)
            {
                RefreshNarrow();
                return;
            }

            var cols = Ui.In(K.Box("d-cols"), Root);
            var list = Ui.In(K.Scroll("d-col"), cols).contentContainer;
            var side = Ui.In(K.Box("d-side", "glass"), cols);

            if (result == null)
            {
                Ui.In(K.Caption(I18n.T("leaderboard.ownPlacement")), side);
                if (!timedOut)
                {
                    Ui.In(K.Empty(I18n.T("sectorOverview.loading")), list);
                    Ui.In(K.Text(I18n.T("sectorOverview.loading"), "c-muted", "mt-8"), side);
                    return;
                }

                Ui.In(K.Empty(I18n.T("ui.board.unavailable")), list);
                Ui.In(K.Button(I18n.T("closeReason.retry"), Request,
                    K.Tone.Secondary, K.Size.S, "rotate-cw"), list).style.alignSelf = Align.FlexStart;
                Ui.In(K.Text(I18n.T("leaderboard.notRanked"), "c-muted", "wrap", "mt-8"), side);
                return;
            }

            // Own placement is used only when the server flags it present. Otherwise it stays
            // null, and no row is highlighted.
            var own = result.OwnEntryPresent ? result.OwnEntry : null;

            // Tracks whether the player's own entry is among the listed entries. If it is not, the
            // side panel adds the outside note.
            var ownInTop = false;
            foreach (var entry in result.Top)
                ownInTop |= IsOwn(entry, own);

            // Podium: the top three as equal columns in one row.
            VisualElement podium = null;
            foreach (var entry in result.Top)
            {
                // Only ranks 1 to 3 go on the podium, in the order they arrive, and the podium row
                // is created lazily. Ranks outside 1 to 3 are drawn later by the row loop.
                if (entry.RankPosition < 1 || entry.RankPosition > 3)
                    continue;
                if (podium == null)
                    podium = Ui.In(K.Box("row-top", "mb-12"), list);
                var tile = Ui.In(K.Card("d-col"), podium);
                // Every tile after the first gets a left margin, so the gap appears only between
                // tiles.
                if (podium.childCount > 1)
                    tile.AddToClassList("ml-12");
                if (IsOwn(entry, own))
                    tile.AddToClassList("d-row--on");
                var topRow = Ui.In(K.Box("row"), tile);
                topRow.style.alignItems = Align.Center;
                Ui.In(K.Text(entry.RankPosition.ToString(),
                        entry.RankPosition == 1 ? "t-72" : "t-56", "t-light", "grow"), topRow);
                LevelEmblem.InRow(topRow, entry.Level, IsOwn(entry, own) ? Nameplate.Self : Theme.TextSecondary, 36f);
                Ui.In(IsClan(kind)
                    ? SocialActions.Plain(entry.Name, "t-18", "t-medium", "nowrap", "mt-4")
                    : StaffFrame.Around(SocialActions.PlayerName(entry.Name, "t-18", "t-medium", "nowrap", "mt-4"),
                        entry.Badges), tile);
                Ui.In(K.Text(ValueText(entry.Value), "t-16", "c-2", "mt-4"), tile);
                var podiumExtra = Extra(entry);
                if (podiumExtra.Length > 0)
                    Ui.In(K.Text(podiumExtra, "t-12", "c-muted", "wrap", "mt-4"), tile);
            }

            // Paging counts only non-podium entries. With 120 entries and a rowLimit of 50, ranks
            // 1 to 3 are on the podium, 50 rows are shown and 67 are hidden. One press raises the
            // limit to 100 and leaves 17 hidden.
            var shownBelowPodium = 0;
            var hiddenBelow = 0;
            foreach (var entry in result.Top)
            {
                if (entry.RankPosition >= 1 && entry.RankPosition <= 3)
                    continue;
                // Entries past the limit are only counted, so the load-more label can state how
                // many remain.
                if (shownBelowPodium >= rowLimit)
                {
                    hiddenBelow++;
                    continue;
                }
                shownBelowPodium++;
                var row = Ui.In(K.Box("d-row"), list);
                if (IsOwn(entry, own))
                    row.AddToClassList("d-row--on");
                Ui.In(K.Text(entry.RankPosition.ToString(), "t-20", "t-light", "c-2"), row)
                    .style.width = 64f;
                LevelEmblem.InRow(row, entry.Level, IsOwn(entry, own) ? Nameplate.Self : Theme.TextSecondary, 26f);
                Ui.In(IsClan(kind)
                    ? SocialActions.Plain(entry.Name, "t-14", "t-medium", "grow", "nowrap")
                    : StaffFrame.Around(SocialActions.PlayerName(entry.Name, "t-14", "t-medium", "grow", "nowrap"),
                        entry.Badges), row);
                var extra = Extra(entry);
                if (extra.Length > 0)
                    Ui.In(K.Text(extra, "t-12", "c-muted", "mr-8", "no-shrink"), row);
                Ui.In(K.Text(ValueText(entry.Value), "t-14", "t-medium"), row);
            }

            // Load more keeps the cached result and only redraws with a larger limit, without a
            // new query.
            if (hiddenBelow > 0)
                Ui.In(Ui.Cls(K.Button(I18n.T("ui.board.more", ("count", hiddenBelow)), () =>
                {
                    rowLimit += PageSize;
                    Refresh();
                }, K.Tone.Secondary, K.Size.S, "chevron-down"), "mt-4"), list)
                    .style.alignSelf = Align.Center;

            // Arena is checked before season because IsSeason also covers arena, so arena boards
            // get their own empty text.
            if (result.Top.Count == 0)
                Ui.In(K.Empty(I18n.T(IsArena(kind) ? "ui.arena.boardEmpty"
                    : IsSeason(kind) ? "ui.board.emptySeason" : "ui.board.empty")), list);

            Ui.In(K.Caption(I18n.T("leaderboard.ownPlacement")), side);

            // The hint chosen for an unranked player follows the same precedence: no clan on a
            // clan board, then arena, then season, then the generic hint. Only the no-clan case
            // adds a button that opens the clan page.
            if (own == null)
            {
                Ui.In(K.Text(I18n.T("leaderboard.notRanked"), "t-24", "t-light", "wrap", "mt-8"), side);
                // A missing clan state counts as not being in a clan.
                var noClan = IsClan(kind) && (Session.Clan == null || !Session.Clan.InClan);
                Ui.In(K.Text(I18n.T(noClan ? "ui.board.noClan"
                            : IsArena(kind) ? "ui.arena.boardNotRanked"
                            : IsSeason(kind) ? "ui.board.notRankedSeason" : "ui.board.notRankedHint"),
                    "c-muted", "wrap", "mt-12"), side);
                if (noClan)
                    Ui.In(Ui.Cls(K.Button(I18n.T("ui.page.clan"), () => App.Shell.Open("social.clan"),
                        K.Tone.Secondary, K.Size.S, "users"), "mt-12"), side).style.alignSelf = Align.FlexStart;
                return;
            }

            Ui.In(K.Text(own.RankPosition.ToString(), "t-72", "t-light"), side);
            Ui.In(IsClan(kind)
                ? SocialActions.Plain(own.Name, "t-18", "t-medium", "wrap", "mb-12")
                : StaffFrame.Around(SocialActions.PlayerName(own.Name, "t-18", "t-medium", "wrap", "mb-12"),
                    own.Badges), side);
            Ui.In(K.KeyValue(KindLabel(kind), ValueText(own.Value)), side);
            if (!IsSeason(kind))
                Ui.In(K.KeyValue(I18n.T("ui.board.period"),
                    I18n.T(period == LeaderboardPeriod.Monthly
                        ? "leaderboard.period_monthly" : "leaderboard.period_all_time")), side);
            if (kind == LeaderboardKind.SeasonPlayer)
            {
                Ui.In(K.KeyValue(I18n.T("season.ownAnomalies"),
                    I18n.Number(own.AnomalyCompletions)), side);
                if (own.TerritoryPoints > 0)
                    Ui.In(K.KeyValue(I18n.T("ui.season.territoryPoints"),
                        I18n.Number(own.TerritoryPoints)), side);
            }
            if (kind == LeaderboardKind.SeasonClan && own.TerritoriesHeld > 0)
                Ui.In(K.KeyValue(I18n.T("ui.season.territoriesHeld"),
                    I18n.Number(own.TerritoriesHeld)), side);

            // The own rank and value are still shown above, and this line notes that the entry
            // lies outside the listed top.
            if (!ownInTop)
                Ui.In(K.Text(I18n.T("ui.board.outside"), "c-muted", "wrap", "mt-12"), side);
        }

        private void RefreshNarrow()
        {
            // In the narrow layout everything goes into one scroll list. Without a board it shows
            // only loading or unavailable with retry, with no own-placement panel.
            var list = Ui.In(K.Scroll("grow"), Root).contentContainer;

            if (result == null)
            {
                if (!timedOut)
                {
                    Ui.In(K.Empty(I18n.T("sectorOverview.loading")), list);
                    return;
                }

                Ui.In(K.Empty(I18n.T("ui.board.unavailable")), list);
                Ui.In(K.Button(I18n.T("closeReason.retry"), Request,
                    K.Tone.Secondary, K.Size.M, "rotate-cw"), list).style.alignSelf = Align.FlexStart;
                return;
            }

            var own = result.OwnEntryPresent ? result.OwnEntry : null;

            var ownInTop = false;
            foreach (var entry in result.Top)
                ownInTop |= IsOwn(entry, own);

            // The own placement is pinned as a highlighted first row above the ranking, whether or
            // not the player is ranked.
            var ownRow = Ui.In(K.Box("d-row", "d-row--on", "mb-12"), list);
            if (own == null)
            {
                var info = Ui.In(K.Col("grow"), ownRow);
                Ui.In(K.Text(I18n.T("leaderboard.ownPlacement") + "  ·  "
                             + I18n.T("leaderboard.notRanked"),
                    "t-14", "t-medium", "wrap"), info);
                var noClan = IsClan(kind) && (Session.Clan == null || !Session.Clan.InClan);
                Ui.In(K.Text(I18n.T(noClan ? "ui.board.noClan"
                        : IsArena(kind) ? "ui.arena.boardNotRanked"
                        : IsSeason(kind) ? "ui.board.notRankedSeason" : "ui.board.notRankedHint"),
                    "t-12", "c-muted", "wrap", "mt-4"), info);
                if (noClan)
                    Ui.In(Ui.Cls(K.Button(I18n.T("ui.page.clan"), () => App.Shell.Open("social.clan"),
                        K.Tone.Secondary, K.Size.M, "users"), "ml-8", "no-shrink"), ownRow);
            }
            else
            {
                Ui.In(K.Text(own.RankPosition.ToString(), "t-30", "t-light"), ownRow)
                    .style.minWidth = 72f;
                var info = Ui.In(K.Col("grow"), ownRow);
                Ui.In(K.Text(I18n.T("leaderboard.ownPlacement") + "  ·  " + own.Name,
                    "t-14", "t-medium", "nowrap"), info);
                // Secondary own facts are joined into one muted line separated by middle dots. The
                // line is left out when no fact applies.
                var facts = new List<string>();
                if (kind == LeaderboardKind.SeasonPlayer)
                {
                    facts.Add(I18n.T("season.ownAnomalies") + " " + I18n.Number(own.AnomalyCompletions));
                    if (own.TerritoryPoints > 0)
                        facts.Add(I18n.T("ui.season.territoryPoints") + " "
                                  + I18n.Number(own.TerritoryPoints));
                }

                if (kind == LeaderboardKind.SeasonClan && own.TerritoriesHeld > 0)
                    facts.Add(I18n.T("ui.season.territoriesHeld") + " "
                              + I18n.Number(own.TerritoriesHeld));
                if (!ownInTop)
                    facts.Add(I18n.T("ui.board.outside"));
                if (facts.Count > 0)
                    Ui.In(K.Text(string.Join("  ·  ", facts), "t-12", "c-muted", "wrap", "mt-4"), info);
                Ui.In(K.Text(ValueText(own.Value), "t-16", "t-medium", "ml-8", "no-shrink"), ownRow);
            }

            // Unlike the wide layout, podium entries stay inline in rank order, with larger text.
            // They still never count toward rowLimit, so the limit covers the same rows as in the
            // wide layout.
            var shownBelowPodium = 0;
            var hiddenBelow = 0;
            foreach (var entry in result.Top)
            {
                // Ranks 1 to 3 count as podium here too.
                var podium = entry.RankPosition >= 1 && entry.RankPosition <= 3;
                if (!podium && shownBelowPodium >= rowLimit)
                {
                    hiddenBelow++;
                    continue;
                }

                if (!podium)
                    shownBelowPodium++;

                var row = Ui.In(K.Box("d-row"), list);
                if (IsOwn(entry, own))
                    row.AddToClassList("d-row--on");
                Ui.In(K.Text(entry.RankPosition.ToString(), podium ? "t-30" : "t-20", "t-light",
                        podium ? "c-text" : "c-2"), row).style.width = 72f;
                LevelEmblem.InRow(row, entry.Level, IsOwn(entry, own) ? Nameplate.Self : Theme.TextSecondary, 26f);
                var info = Ui.In(K.Col("grow"), row);
                Ui.In(IsClan(kind)
                        ? SocialActions.Plain(entry.Name, podium ? "t-16" : "t-14", "t-medium", "nowrap")
                        : StaffFrame.Around(
                            SocialActions.PlayerName(entry.Name, podium ? "t-16" : "t-14", "t-medium", "nowrap"),
                            entry.Badges), info);
                var extra = Extra(entry);
                if (extra.Length > 0)
                    Ui.In(K.Text(extra, "t-12", "c-muted", "nowrap"), info);
                Ui.In(K.Text(ValueText(entry.Value), "t-14", "t-medium", "ml-8", "no-shrink"), row);
            }

            if (hiddenBelow > 0)
                Ui.In(Ui.Cls(K.Button(I18n.T("ui.board.more", ("count", hiddenBelow)), () =>
                {
                    rowLimit += PageSize;
                    Refresh();
                }, K.Tone.Secondary, K.Size.M, "chevron-down"), "mt-4"), list)
                    .style.alignSelf = Align.Center;

            if (result.Top.Count == 0)
                Ui.In(K.Empty(I18n.T(IsArena(kind) ? "ui.arena.boardEmpty"
                    : IsSeason(kind) ? "ui.board.emptySeason" : "ui.board.empty")), list);
        }

        /// <summary>
        /// Own entry is matched by rank and name together. A null own entry never matches, so
        /// nothing is highlighted when the player is not ranked.
        /// </summary>
        private static bool IsOwn(LeaderboardEntry entry, LeaderboardEntry own) =>
            own != null && entry.RankPosition == own.RankPosition && entry.Name == own.Name;

        /// <summary>The per-kind secondary column: season anomalies, clan territories, else nothing.</summary>
        private string Extra(LeaderboardEntry entry)
        {
            // SeasonPlayer always shows the anomaly count, and appends territory points only when
            // they are above zero.
            if (kind == LeaderboardKind.SeasonPlayer)
            {
                var line = I18n.T("leaderboard.anomalyCompletions",
                    ("count", entry.AnomalyCompletions));
                if (entry.TerritoryPoints > 0)
                    line += "  ·  " + I18n.T("ui.board.territoryPoints",
                        ("points", I18n.Number(entry.TerritoryPoints)));
                return line;
            }

            // SeasonClan shows territories only when at least one is held. Every other kind gets
            // an empty string, which callers take to mean no extra text.
            return kind == LeaderboardKind.SeasonClan && entry.TerritoriesHeld > 0
                ? I18n.T("ui.board.territoriesHeld", ("count", entry.TerritoriesHeld)) : "";
        }
    }
}
