// Stand-in for the game's server: the pilot, mission and compete answers (profile, codex, talents, titles, quests, daily, live ops, season and pass, arena, leaderboards, faction standings).
using Priviria.V1;

namespace Selbevan.Server;

public sealed partial class GameSocket
{
    /// <summary>What the stand-in keeps of an account beyond its PlayerState.</summary>
    private sealed class PilotRecord
    {
        public ProfilePrivacy Privacy = ProfilePrivacy.Public;
        public List<string> ShowcaseAchievements = new();
        public List<string> ShowcaseStats = new();
        public readonly List<SeasonPassClaim> Claims = new();
        public bool PassUnlocked;
        public ArenaState Arena = new() { Stage = ArenaStage.Idle };
        public readonly Dictionary<string, ArenaRatingInfo> Ratings = new();
    }

    private sealed class ArenaMatch
    {
        public string Id;
        public ArenaModeInfo Mode;
        public readonly List<GameSocket> Members = new();
        public readonly Dictionary<GameSocket, int> Answers = new();
        public bool Started, Over;
    }

    private static readonly Dictionary<long, PilotRecord> records = new();
    private static readonly List<GameSocket> arenaQueue = new();
    private static int arenaMatches;
    private ArenaMatch arenaMatch;

    private PilotRecord Record => RecordOf(session.Account.Id);

    private static PilotRecord RecordOf(long accountId)
    {
        if (!records.TryGetValue(accountId, out var record)) records[accountId] = record = new PilotRecord();
        return record;
    }

    private static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>The ShopAction kinds answered here.</summary>
    public static bool PilotKind(ShopActionKind kind) =>
        kind is ShopActionKind.SpendTalent or ShopActionKind.RespecTalents or ShopActionKind.UnlockSeasonPass;

    private bool OwnProfile(string name) => string.IsNullOrWhiteSpace(name) || name == NameOf(session.Account);

    /// <summary>Sent on joining: the daily status and the live-ops board.</summary>
    private void GreetPilot()
    {
        Send(new ServerMessage { DailyStatus = Daily() });
        Send(new ServerMessage { LiveOpsState = LiveOps() });
    }

    private void HandlePilot(ClientMessage message)
    {
        switch (message.PayloadCase)
        {
            case ClientMessage.PayloadOneofCase.RequestProfile:
                var name = message.RequestProfile.Name;
                Send(new ServerMessage { ProfileView = OwnProfile(name) ? OwnView() : OtherView(name) });
                break;
            case ClientMessage.PayloadOneofCase.UpdateProfileSettings:
                Send(new ServerMessage { ProfileSettingsResult = new ProfileSettingsResult { Reason = ProfileSettings(message.UpdateProfileSettings) } });
                Send(new ServerMessage { ProfileView = OwnView() });
                break;
            case ClientMessage.PayloadOneofCase.RequestCodex:
                Send(new ServerMessage { CodexState = Codex() });
                break;
            case ClientMessage.PayloadOneofCase.SetActiveTitle:
                Send(new ServerMessage { SetActiveTitleResult = new SetActiveTitleResult { Reason = SetTitle(message.SetActiveTitle.TitleId) } });
                break;
            case ClientMessage.PayloadOneofCase.AcceptQuest:
                QuestAnswer(new ServerMessage { AcceptQuestResult = new AcceptQuestResult { Reason = AcceptQuest(message.AcceptQuest.QuestId) } });
                break;
            case ClientMessage.PayloadOneofCase.TrackQuest:
                QuestAnswer(new ServerMessage { TrackQuestResult = new TrackQuestResult { Reason = TrackQuest(message.TrackQuest.QuestId) } });
                break;
            case ClientMessage.PayloadOneofCase.AbandonQuest:
                QuestAnswer(new ServerMessage { AbandonQuestResult = new AbandonQuestResult { Reason = AbandonQuest(message.AbandonQuest.QuestId) } });
                break;
            case ClientMessage.PayloadOneofCase.RequestSeasonStatus:
                Send(new ServerMessage { SeasonStatus = Season() });
                break;
            case ClientMessage.PayloadOneofCase.RequestSeasonPass:
                Send(new ServerMessage { SeasonPassState = Pass() });
                break;
            case ClientMessage.PayloadOneofCase.ClaimSeasonPassReward:
                var claim = message.ClaimSeasonPassReward;
                PassAnswer(new ShopResult { Kind = ShopActionKind.ClaimSeasonPassReward, Reason = ClaimPass(claim.Level, claim.Track) });
                break;
            case ClientMessage.PayloadOneofCase.ShopAction:
                var result = new ShopResult { Kind = message.ShopAction.Kind };
                if (result.Kind == ShopActionKind.UnlockSeasonPass)
                {
                    result.Reason = UnlockPass(result);
                    PassAnswer(result);
                    break;
                }
                result.Reason = result.Kind == ShopActionKind.SpendTalent ? SpendTalent(message.ShopAction.TalentId) : Respec(result);
                if (result.Reason == "ok") SendState();
                Send(new ServerMessage { ShopResult = result });
                break;
            case ClientMessage.PayloadOneofCase.ArenaQueue:
                Arena(message.ArenaQueue);
                break;
            case ClientMessage.PayloadOneofCase.RequestLeaderboard:
                Send(new ServerMessage { LeaderboardResult = Leaderboard(message.RequestLeaderboard) });
                break;
            case ClientMessage.PayloadOneofCase.RequestFactionStandings:
                Send(new ServerMessage { FactionSectorStandings = Standings() });
                break;
        }
    }

    // ---- profile and codex

    private IEnumerable<StatEntry> AllStats() => StatsOf(pilot.State);

    private static IEnumerable<StatEntry> StatsOf(PlayerState state)
    {
        long Count(string id) => state.AchievementProgress.FirstOrDefault(a => a.AchievementId == id)?.Count ?? 0;
        yield return new StatEntry { Key = "npcs_destroyed", Value = Count("first_blood") };
        yield return new StatEntry { Key = "kills:raider", Value = Count("first_blood") };
        yield return new StatEntry { Key = "resources_collected", Value = Count("prospector") };
        yield return new StatEntry { Key = "sectors_visited", Value = Count("wanderer") };
        yield return new StatEntry { Key = "quests_completed", Value = 0 };
    }

    private ProfileView OwnView()
    {
        var view = Profile("");
        var record = Record;
        var all = AllStats().ToList();
        view.IsSelf = true;
        view.TitleId = pilot.State.ActiveTitleId;
        view.Privacy = record.Privacy;
        view.AllStats.Add(all);
        view.SelectableStatKeys.Add(all.Select(s => s.Key));
        view.Stats.Add(all.Where(s => record.ShowcaseStats.Contains(s.Key)));
        foreach (var id in record.ShowcaseAchievements)
        {
            var progress = pilot.State.AchievementProgress.FirstOrDefault(a => a.AchievementId == id);
            view.Showcase.Add(new ProfileAchievement { AchievementId = id, StagesCompleted = progress?.StagesCompleted ?? 0 });
        }
        view.MaxShowcaseAchievements = PilotSample.MaxShowcaseAchievements;
        view.MaxShowcaseStats = PilotSample.MaxShowcaseStats;
        view.CodexPercent = Codex().Percent;
        return view;
    }

    /// <summary>
    /// Another pilot's card as that pilot's privacy allows: a private one, or a friends-only one to a
    /// stranger, gives only the reason; otherwise the chosen showcase and stats, without the owner's own lists.
    /// </summary>
    private ProfileView OtherView(string name)
    {
        var view = Profile(name);
        var account = ByName(name);
        if (account == null || view.Reason.Length > 0) return view;
        var record = RecordOf(account.Id);
        bool friend = friendBooks.TryGetValue(account.Id, out var book) && book.Friends.Contains(Me.Id);
        if (record.Privacy == ProfilePrivacy.Private || record.Privacy == ProfilePrivacy.Friends && !friend)
            return new ProfileView { Reason = "profile_private", Name = view.Name };
        view.Privacy = ProfilePrivacy.Unspecified;
        var state = World.PilotOf(account)?.State;
        if (state == null) return view;
        view.TitleId = state.ActiveTitleId;
        view.Stats.Add(StatsOf(state).Where(s => record.ShowcaseStats.Contains(s.Key)));
        foreach (var id in record.ShowcaseAchievements)
            view.Showcase.Add(new ProfileAchievement
            {
                AchievementId = id, StagesCompleted = state.AchievementProgress.FirstOrDefault(a => a.AchievementId == id)?.StagesCompleted ?? 0,
            });
        return view;
    }

    /// <summary>"" once stored; shown achievements must have a stage done, stats must be known. An unspecified privacy keeps the old one.</summary>
    private string ProfileSettings(UpdateProfileSettings settings)
    {
        if (settings.ShowcaseAchievementIds.Count > PilotSample.MaxShowcaseAchievements
            || settings.ShowcaseStatKeys.Count > PilotSample.MaxShowcaseStats) return "too_many";
        if (settings.ShowcaseAchievementIds.Any(id => !pilot.State.AchievementProgress.Any(a => a.AchievementId == id && a.StagesCompleted > 0)))
            return "achievement_not_earned";
        if (settings.ShowcaseStatKeys.Any(key => !AllStats().Any(s => s.Key == key))) return "unknown_stat";
        var record = Record;
        if (settings.Privacy != ProfilePrivacy.Unspecified) record.Privacy = settings.Privacy;
        record.ShowcaseAchievements = settings.ShowcaseAchievementIds.Distinct().ToList();
        record.ShowcaseStats = settings.ShowcaseStatKeys.Distinct().ToList();
        return "";
    }

    /// <summary>What the pilot has met: the sector's NPCs, the resources in the cargo or sold and the owned designs, in the lists CodexPage draws.</summary>
    private CodexState Codex()
    {
        var c = Sample.Catalogue;
        var state = pilot.State;
        var codex = new CodexState();
        void Category(string id, IEnumerable<(string id, bool found, long count)> entries)
        {
            var category = new CodexCategoryState { Category = id };
            foreach (var (entry, found, count) in entries)
                category.Entries.Add(new CodexEntryState { Id = entry, Found = found, Count = count });
            category.Total = category.Entries.Count;
            category.Found = category.Entries.Count(e => e.Found);
            codex.Categories.Add(category);
        }
        Category("npcs_seen", c.Npcs.Select(n => (n.Id, n.Id == "raider", n.Id == "raider" ? 1L : 0L)));
        Category("resources", c.Resources.Select(r => (r.Id, r.Id == "ore", r.Id == "ore" ? 12L : 0L)));
        Category("designs", c.Designs.Select(d => (d.Id, state.OwnedDesignIds.Contains(d.Id), 0L)));
        int total = codex.Categories.Sum(x => x.Total);
        codex.Percent = total == 0 ? 0 : codex.Categories.Sum(x => x.Found) * 100 / total;
        return codex;
    }

    // ---- talents

    private string SpendTalent(string id)
    {
        var state = pilot.State;
        var info = Sample.Catalogue.Talents.FirstOrDefault(t => t.Id == id);
        if (info == null) return "unknown_item";
        var rank = state.Talents.FirstOrDefault(t => t.TalentId == id);
        if (rank != null && rank.Rank >= info.MaxRank) return "talent_max_rank";
        if (state.Level < info.MinLevel) return "level_too_low";
        // A required talent counts once it is at its full rank.
        foreach (var required in info.Requires)
        {
            var needed = Sample.Catalogue.Talents.FirstOrDefault(t => t.Id == required);
            if (needed == null || (state.Talents.FirstOrDefault(t => t.TalentId == required)?.Rank ?? 0) < needed.MaxRank) return "talent_requires";
        }
        if (state.TalentPointsFree < info.CostPerRank) return "talent_no_points";
        state.TalentPointsFree -= info.CostPerRank;
        if (rank == null) state.Talents.Add(rank = new TalentRank { TalentId = id });
        rank.Rank++;
        pilot.StateChanged();
        return "ok";
    }

    private string Respec(ShopResult result)
    {
        var state = pilot.State;
        if (state.Talents.Count == 0) return "talent_nothing_to_reset";
        if (!state.AtStation) return "not_docked";
        if (!Spend(result, Currency.Money, state.TalentRespecCost)) return result.Reason;
        state.Talents.Clear();
        state.TalentPointsFree = state.TalentPointsTotal;
        pilot.StateChanged();
        return "ok";
    }

    // ---- titles

    private string SetTitle(string id)
    {
        if (!string.IsNullOrEmpty(id) && !pilot.State.UnlockedTitleIds.Contains(id)) return "title_locked";
        pilot.State.ActiveTitleId = id ?? "";
        pilot.StateChanged();
        SendState();
        return "";
    }

    // ---- quests: accepted quests are the PlayerState's active ones

    private void QuestAnswer(ServerMessage result)
    {
        SendState();
        Send(result);
        Send(new ServerMessage { ActiveQuestsSyncV2 = new ActiveQuestsSyncV2() });
    }

    private string AcceptQuest(string id)
    {
        var state = pilot.State;
        var quest = Sample.Catalogue.Quests.FirstOrDefault(q => q.Id == id);
        if (quest == null) return "quest_unknown";
        if (state.ActiveQuests.Any(a => a.QuestId == id)) return "quest_already_active";
        if (state.Level < quest.MinLevel) return "level_too_low";
        if (quest.RequiresQuestId.Length > 0) return "quest_requires_previous";
        state.ActiveQuests.Add(new ActiveQuest { QuestId = id });
        pilot.StateChanged();
        return "ok";
    }

    /// <summary>One quest is tracked at a time; an empty id untracks.</summary>
    private string TrackQuest(string id)
    {
        var state = pilot.State;
        if (!string.IsNullOrEmpty(id) && !state.ActiveQuests.Any(a => a.QuestId == id)) return "quest_not_active";
        foreach (var active in state.ActiveQuests) active.Tracked = active.QuestId == id;
        pilot.StateChanged();
        return "ok";
    }

    private string AbandonQuest(string id)
    {
        var state = pilot.State;
        var active = state.ActiveQuests.FirstOrDefault(a => a.QuestId == id);
        if (active == null) return "quest_not_active";
        state.ActiveQuests.Remove(active);
        pilot.StateChanged();
        return "ok";
    }

    // ---- daily and live ops

    private static DailyStatus Daily()
    {
        var daily = new DailyStatus
        {
            Streak = 3, StreakApplicable = true, RewardedToday = false, GoalsTotalToday = 2, GoalStreak = 1,
        };
        daily.DailyQuestIds.Add(Sample.Catalogue.Quests.Where(q => q.DailyPool).Select(q => q.Id));
        return daily;
    }

    private static LiveOpsState LiveOps()
    {
        long now = NowMs;
        var state = new LiveOpsState();
        state.Events.Add(new LiveOpsEvent
        {
            KindId = "liveops.double_xp", NameKey = "double_xp", Active = true, StartsAtUnixMs = now - 3_600_000,
            EndsAtUnixMs = now + 7_200_000, Effect = LiveOpsEffect.XpMultiplier, Value = 2,
        });
        state.Events.Add(new LiveOpsEvent
        {
            KindId = "liveops.discount", NameKey = "discount", Active = false, StartsAtUnixMs = now + 10_800_000,
            EndsAtUnixMs = now + 97_200_000, Effect = LiveOpsEffect.Discount, Value = 0.2,
        });
        return state;
    }

    // ---- season and pass

    private SeasonStatus Season()
    {
        var status = new SeasonStatus
        {
            Active = true, NameKey = "season_2", EndsAtUnixMs = NowMs + (long)PilotSample.SeasonLeft.TotalMilliseconds,
            OwnRank = 0, OwnPoints = 0,
            RecapPresent = true, RecapNameKey = "season_1", RecapOwnRank = 7, RecapOwnPoints = 1840, RecapMoney = 20000, RecapPremium = 40,
        };
        status.PlacementRewards.Add(PilotSample.PlacementRewards());
        return status;
    }

    private const long PassPoints = 250;

    private SeasonPassState Pass()
    {
        var levels = PilotSample.PassLevels().ToList();
        var state = new SeasonPassState
        {
            Active = true,
            Points = PassPoints,
            Level = levels.Last(l => l.Points <= PassPoints).Level,
            PremiumUnlocked = Record.PassUnlocked,
        };
        state.NextLevelPoints = levels.FirstOrDefault(l => l.Points > PassPoints)?.Points ?? 0;
        state.Levels.Add(levels);
        state.Claimed.Add(Record.Claims.Select(c => c.Clone()));
        state.PremiumPrices.Add(new Price { Currency = Currency.Premium, Amount = PilotSample.SeasonPassPremiumPrice });
        return state;
    }

    private void PassAnswer(ShopResult result)
    {
        if (result.Reason == "ok") SendState();
        Send(new ServerMessage { ShopResult = result });
        Send(new ServerMessage { SeasonPassState = Pass() });
    }

    /// <summary>The side's reward is paid once, when the rank is reached (and for premium sides, the pass bought).</summary>
    private string ClaimPass(int level, SeasonPassTrack track)
    {
        var pass = Pass();
        var passLevel = pass.Levels.FirstOrDefault(l => l.Level == level);
        if (passLevel == null || track == SeasonPassTrack.Unspecified) return "unknown_item";
        if (level > pass.Level) return "pass_level_not_reached";
        if (track == SeasonPassTrack.Premium && !pass.PremiumUnlocked) return "pass_not_unlocked";
        if (Record.Claims.Any(c => c.Level == level && c.Track == track)) return "already_claimed";
        var reward = track == SeasonPassTrack.Free ? passLevel.Free : passLevel.Premium;
        var state = pilot.State;
        state.Money += reward.Money;
        state.PremiumCurrency += reward.Premium;
        state.Experience += reward.Xp;
        Record.Claims.Add(new SeasonPassClaim { Level = level, Track = track });
        pilot.StateChanged();
        return "ok";
    }

    private string UnlockPass(ShopResult result)
    {
        if (Record.PassUnlocked) return "already_owned";
        if (!Spend(result, Currency.Premium, PilotSample.SeasonPassPremiumPrice)) return result.Reason;
        Record.PassUnlocked = true;
        pilot.StateChanged();
        return "ok";
    }

    // ---- arena: two queued pilots of a mode make a match; a match ends at its round time as a draw, or when a member goes

    private ArenaRatingInfo RatingIn(string mode)
    {
        if (!Record.Ratings.TryGetValue(mode, out var rating))
            Record.Ratings[mode] = rating = new ArenaRatingInfo { ModeId = mode, Rating = PilotSample.ArenaRatingStart };
        return rating;
    }

    private void SendArena(string reason = "")
    {
        var state = Record.Arena.Clone();
        state.Reason = reason;
        state.Ratings.Clear();
        foreach (var mode in Sample.Catalogue.ArenaModes) state.Ratings.Add(RatingIn(mode.Id).Clone());
        Send(new ServerMessage { ArenaState = state });
    }

    private void Arena(ArenaQueueRequest request)
    {
        var arena = Record.Arena;
        switch (request.Action)
        {
            case ArenaQueueAction.Join:
                var mode = Sample.Catalogue.ArenaModes.FirstOrDefault(m => m.Id == request.ModeId);
                if (mode == null) { SendArena("unknown_mode"); return; }
                if (arena.Stage != ArenaStage.Idle && arena.Stage != ArenaStage.Result) { SendArena("already_queued"); return; }
                if (pilot.State.Level < mode.MinLevel) { SendArena("level_too_low"); return; }
                Record.Arena = new ArenaState { Stage = ArenaStage.Queued, ModeId = mode.Id, QueuedAtUnixMs = NowMs };
                arenaQueue.Add(this);
                if (!MatchUp(mode)) QueueChanged(mode.Id);
                break;
            case ArenaQueueAction.Leave:
                if (arena.Stage == ArenaStage.Queued) LeaveQueue();
                else if (arena.Stage == ArenaStage.Found && arenaMatch != null) Cancel(arenaMatch, this);
                else if (arena.Stage == ArenaStage.Result) Record.Arena = new ArenaState { Stage = ArenaStage.Idle };
                SendArena();
                break;
            case ArenaQueueAction.Accept:
            case ArenaQueueAction.Decline:
                var match = arenaMatch;
                if (match == null || arena.Stage != ArenaStage.Found || request.MatchId != match.Id) { SendArena("no_match"); return; }
                if (request.Action == ArenaQueueAction.Decline) { Cancel(match, this); return; }
                match.Answers[this] = 1;
                if (match.Members.All(m => match.Answers.ContainsKey(m))) StartMatch(match);
                else foreach (var m in match.Members) m.FoundState(match);
                break;
            default:
                // A finished match's result is seen once; asking again returns to idle.
                if (arena.Stage == ArenaStage.Result && arenaMatch == null) Record.Arena = new ArenaState { Stage = ArenaStage.Idle };
                SendArena();
                break;
        }
    }

    private void LeaveQueue()
    {
        arenaQueue.Remove(this);
        Record.Arena = new ArenaState { Stage = ArenaStage.Idle };
        QueueChanged(null);
    }

    private static void QueueChanged(string modeId)
    {
        foreach (var queued in arenaQueue)
        {
            queued.Record.Arena.QueueSize = arenaQueue.Count(q => q.Record.Arena.ModeId == queued.Record.Arena.ModeId);
            if (modeId == null || queued.Record.Arena.ModeId == modeId) queued.SendArena();
        }
    }

    private static bool MatchUp(ArenaModeInfo mode)
    {
        var waiting = arenaQueue.Where(q => q.Record.Arena.ModeId == mode.Id).Take(mode.TeamSize * 2).ToList();
        if (waiting.Count < mode.TeamSize * 2) return false;
        var match = new ArenaMatch { Id = "match-" + ++arenaMatches, Mode = mode };
        long deadline = NowMs + PilotSample.ArenaAcceptSeconds * 1000;
        foreach (var member in waiting)
        {
            arenaQueue.Remove(member);
            match.Members.Add(member);
            member.arenaMatch = match;
            member.Record.Arena = new ArenaState { Stage = ArenaStage.Found, ModeId = mode.Id, MatchId = match.Id, AcceptDeadlineUnixMs = deadline };
        }
        foreach (var member in waiting) member.FoundState(match);
        Later(PilotSample.ArenaAcceptSeconds, () =>
        {
            var silent = match.Members.FirstOrDefault(m => !match.Answers.ContainsKey(m));
            if (!match.Started && !match.Over && silent != null) Cancel(match, silent);
        });
        return true;
    }

    private int TeamOf(ArenaMatch match) => match.Members.IndexOf(this) % 2;

    private void FoundState(ArenaMatch match)
    {
        var state = Record.Arena;
        state.OwnTeam = TeamOf(match);
        state.Players.Clear();
        foreach (var m in match.Members)
            state.Players.Add(new ArenaPlayerInfo
            {
                Name = NameOf(m.session.Account), Team = m.TeamOf(match), Rating = m.RatingIn(match.Mode.Id).Rating,
                IsSelf = m == this, Answer = match.Answers.TryGetValue(m, out var answer) ? answer : 0,
            });
        SendArena();
    }

    /// <summary>A decline or a missed answer ends the offer: the one who did not accept is idle, the others queue again.</summary>
    private static void Cancel(ArenaMatch match, GameSocket refuser)
    {
        match.Over = true;
        foreach (var member in match.Members)
        {
            member.arenaMatch = null;
            if (member == refuser)
            {
                member.Record.Arena = new ArenaState { Stage = ArenaStage.Idle };
                member.SendArena();
                continue;
            }
            member.Record.Arena = new ArenaState { Stage = ArenaStage.Queued, ModeId = match.Mode.Id, QueuedAtUnixMs = NowMs };
            arenaQueue.Add(member);
            member.SendArena("opponent_declined");
        }
        QueueChanged(match.Mode.Id);
    }

    private static void StartMatch(ArenaMatch match)
    {
        match.Started = true;
        var info = new ArenaMatchInfo
        {
            Phase = ArenaMatchPhase.Fighting, Round = 1, MaxRounds = match.Mode.MaxRounds,
            PhaseEndsAtUnixMs = NowMs + match.Mode.RoundSeconds * 1000L, Wins = { 0, 0 },
        };
        foreach (var m in match.Members)
            info.Members.Add(new ArenaMemberInfo { EntityId = m.pilot.EntityId, Name = NameOf(m.session.Account), Team = m.TeamOf(match), Alive = true, Present = true });
        foreach (var m in match.Members)
        {
            var state = m.Record.Arena;
            state.Stage = ArenaStage.InMatch;
            state.Match = info.Clone();
            state.AcceptDeadlineUnixMs = 0;
            m.SendArena();
        }
        Later(match.Mode.RoundSeconds, () => { if (!match.Over) Finish(match, -1, "time_up"); });
    }

    /// <summary>The winners gain and the losers lose the same rating step; a draw changes nothing.</summary>
    private static void Finish(ArenaMatch match, int winner, string reason)
    {
        match.Over = true;
        var wins = new[] { winner == 0 ? 1 : 0, winner == 1 ? 1 : 0 };
        var participants = match.Members.Select(m => new ArenaMemberInfo
        {
            EntityId = m.pilot.EntityId, Name = NameOf(m.session.Account), Team = m.TeamOf(match),
            Present = !m.closing && live.Contains(m),
            RatingDelta = winner < 0 ? 0 : m.TeamOf(match) == winner ? PilotSample.ArenaRatingStep : -PilotSample.ArenaRatingStep,
        }).ToList();
        foreach (var m in match.Members)
        {
            m.arenaMatch = null;
            var rating = m.RatingIn(match.Mode.Id);
            int before = rating.Rating;
            int delta = participants.First(p => p.EntityId == m.pilot.EntityId).RatingDelta;
            rating.Rating += delta;
            rating.Games++;
            if (winner < 0) rating.Draws++;
            else if (delta > 0) rating.Wins++;
            else rating.Losses++;
            var result = new ArenaResultInfo
            {
                MatchId = match.Id, ModeId = match.Mode.Id, WinnerTeam = winner, Reason = reason, Rated = true,
                RatingBefore = before, RatingAfter = rating.Rating, RepeatPercent = 100,
            };
            result.Wins.Add(wins);
            result.Participants.Add(participants.Select(p => p.Clone()));
            var state = m.Record.Arena;
            state.Stage = ArenaStage.Result;
            state.Result = result;
            if (state.Match != null)
            {
                state.Match.Phase = ArenaMatchPhase.Finished;
                state.Match.Wins.Clear();
                state.Match.Wins.Add(wins);
            }
            m.SendArena();
        }
    }

    /// <summary>A socket that closes leaves the queue; in a match its side forfeits.</summary>
    private void LeaveArena()
    {
        if (arenaQueue.Contains(this)) LeaveQueue();
        var match = arenaMatch;
        if (match == null || match.Over) return;
        if (!match.Started) Cancel(match, this);
        else Finish(match, 1 - TeamOf(match), "forfeit");
        Record.Arena = new ArenaState { Stage = ArenaStage.Idle };
    }

    private static void Later(int seconds, Action action) =>
        Task.Delay(TimeSpan.FromSeconds(seconds)).ContinueWith(_ => { lock (World.Gate) action(); });

    // ---- leaderboards: the stand-in's players and the sample rows

    private static long BoardValue(LeaderboardKind kind, PlayerState state, PilotRecord record, string arenaMode) => kind switch
    {
        LeaderboardKind.Experience => state.Experience,
        LeaderboardKind.Prestige => state.Prestige,
        LeaderboardKind.ArenaRating => record != null && record.Ratings.TryGetValue(arenaMode, out var r) ? r.Rating : 0,
        _ => 0,
    };

    private LeaderboardResult Leaderboard(RequestLeaderboard request)
    {
        var result = new LeaderboardResult
        {
            Kind = request.Kind, Period = request.Period, BossId = request.BossId, ArenaModeId = request.ArenaModeId,
        };
        var rows = PilotSample.BoardRows().Select(r => (name: r.name, level: r.level, value: request.Kind == LeaderboardKind.BossFastestKill ? 60000 + (100000 - r.value) : r.value)).ToList();
        foreach (var account in Accounts.All)
        {
            var state = World.PilotOf(account)?.State;
            if (state == null) continue;
            records.TryGetValue(account.Id, out var record);
            if (request.Kind == LeaderboardKind.ArenaRating && record?.Ratings.ContainsKey(request.ArenaModeId) != true) continue;
            if (request.Kind == LeaderboardKind.BossFastestKill) continue;
            rows.Add((NameOf(account), state.Level, BoardValue(request.Kind, state, record, request.ArenaModeId)));
        }
        // The fastest boss kill is the smallest time; every other board ranks the largest value first.
        rows = request.Kind == LeaderboardKind.BossFastestKill ? rows.OrderBy(r => r.value).ToList() : rows.OrderByDescending(r => r.value).ToList();
        string own = NameOf(session.Account);
        for (int i = 0; i < rows.Count; i++)
        {
            var entry = new LeaderboardEntry { RankPosition = i + 1, Name = rows[i].name, Level = rows[i].level, Value = rows[i].value };
            result.Top.Add(entry);
            if (rows[i].name == own)
            {
                result.OwnEntryPresent = true;
                result.OwnEntry = entry.Clone();
            }
        }
        return result;
    }

    // ---- faction war: the sample week's points, highest first; the leader holds the sector

    private static FactionSectorStandings Standings()
    {
        var standings = new FactionSectorStandings
        {
            SectorId = Sample.SectorId,
            WeekEndsAtUnixMs = NowMs + (long)TimeSpan.FromDays(3).TotalMilliseconds,
        };
        foreach (var (faction, points) in PilotSample.FactionPoints.OrderByDescending(f => f.Value))
            standings.Standings.Add(new FactionStanding { FactionId = faction, Points = points });
        standings.ControllingFactionId = standings.Standings[0].FactionId;
        return standings;
    }
}
