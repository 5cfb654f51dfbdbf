// Stand-in for the game's server: the sample pilot, mission and compete content (talents, achievements, quests, daily, events, season, arena, leaderboard rows).
using Priviria.V1;

namespace Selbevan.Server;

public static class PilotSample
{
    public const string ArenaMode = "duel";
    public const int ArenaRoundSeconds = 30;
    public const int ArenaAcceptSeconds = 30;
    public const int ArenaRatingStart = 1000;
    public const int ArenaRatingStep = 16;
    public const long TalentRespecCost = 2000;
    public const long SeasonPassPremiumPrice = 500;
    public const int MaxShowcaseAchievements = 3;
    public const int MaxShowcaseStats = 3;
    public static readonly TimeSpan SeasonLeft = TimeSpan.FromDays(12);
    public static readonly Dictionary<string, long> FactionPoints = new() { ["ember"] = 1240, ["tide"] = 980, ["lumen"] = 410 };

    public static void AddTo(Catalogue c)
    {
        c.Talents.Add(Talent("hull_plating", "defense", 1, 3, 1, "hull_bonus", 0.02));
        c.Talents.Add(Talent("shield_tuning", "defense", 2, 3, 1, "shield_bonus", 0.02, "hull_plating"));
        c.Talents.Add(Talent("laser_focus", "offense", 1, 3, 1, "damage_bonus", 0.02));
        c.Talents.Add(Talent("overcharge", "offense", 2, 2, 2, "damage_bonus", 0.04, "laser_focus"));
        c.Talents.Add(Talent("cargo_racks", "industry", 1, 3, 1, "cargo_bonus", 0.05));

        c.Achievements.Add(Achievement("first_blood", "swords", false, (1, 500, null), (25, 2000, "hunter"), (100, 10000, "warlord")));
        c.Achievements.Add(Achievement("prospector", "pickaxe", false, (10, 300, "prospector"), (100, 3000, null)));
        c.Achievements.Add(Achievement("wanderer", "compass", false, (2, 500, null), (5, 2000, "wanderer")));
        c.Achievements.Add(Achievement("ghost", "ghost", true, (1, 5000, "ghost")));

        c.Quests.Add(Quest("q_first_hunt", 1, QuestConditionKind.DestroyNpcs, "raider", 3, "", 500, 200));
        c.Quests.Add(Quest("q_ore_run", 1, QuestConditionKind.DeliverResource, "ore", 10, "", 800, 300));
        c.Quests.Add(Quest("q_frontier", 1, QuestConditionKind.ReachSector, "frontier", 1, "q_first_hunt", 1500, 600));
        c.Quests.Add(Quest("q_elite", 5, QuestConditionKind.DefeatElite, "", 1, "", 5000, 2000));
        c.Quests.Add(Quest("d_raiders", 1, QuestConditionKind.DestroyNpcs, "raider", 5, "", 400, 150, daily: true));
        c.Quests.Add(Quest("d_crystals", 1, QuestConditionKind.SellResource, "crystal", 5, "", 600, 200, daily: true));

        for (int day = 1; day <= 7; day++)
            c.DailyLogin.Add(new DailyLoginReward { Day = day, RewardMoney = 500 * day, RewardXp = 100 * day, RewardPremium = day == 7 ? 10 : 0 });

        c.Events.Add(new EventInfo { Id = "meteor_shower", Kind = "world_event", NameKey = "meteor_shower", DescriptionKey = "meteor_shower", DurationMinutes = 20 });
        c.Events.Add(new EventInfo { Id = "double_xp", Kind = "live_ops", NameKey = "double_xp", DescriptionKey = "double_xp", DurationMinutes = 120 });

        c.Npcs.Add(new NPCInfo { Id = "dreadnought", NameKey = "dreadnought", Level = 10, VisualSize = 160, CollisionRadius = 80, IsBoss = true });

        c.ArenaModes.Add(new ArenaModeInfo { Id = ArenaMode, NameKey = ArenaMode, TeamSize = 1, RoundsToWin = 1, MaxRounds = 1, RoundSeconds = ArenaRoundSeconds, MinLevel = 1 });

        c.FactionWar = new FactionWarInfo
        {
            WeightPlayerKill = 10, WeightEliteDefeated = 5, WeightBossDefeated = 50, WeightResourceSold = 1,
            WeeklyRewardMoneyPool = 100000, WeeklyRewardXpPool = 20000, ControlRepairDiscountPercent = 10,
            ControlResourceYieldBonusPercent = 5,
        };
    }

    private static TalentInfo Talent(string id, string branch, int tier, int maxRank, int cost, string effect, double perRank, params string[] requires)
    {
        var t = new TalentInfo
        {
            Id = id, NameKey = id, Branch = branch, Tier = tier, Icon = branch, MaxRank = maxRank, CostPerRank = cost,
            MinLevel = 1, EffectKey = effect, EffectKind = "fraction", PerRank = perRank,
        };
        t.Requires.Add(requires);
        return t;
    }

    private static AchievementInfo Achievement(string id, string icon, bool hidden, params (long count, long money, string title)[] stages)
    {
        var a = new AchievementInfo { Id = id, NameKey = id, DescriptionKey = id, Icon = icon, HiddenUntilEarned = hidden };
        foreach (var (count, money, title) in stages)
            a.Stages.Add(new AchievementStageInfo { Count = count, RewardMoney = money, RewardTitleId = title ?? "" });
        return a;
    }

    private static QuestInfo Quest(string id, int minLevel, QuestConditionKind kind, string target, long count, string requires,
        long money, long xp, bool daily = false) => new()
    {
        Id = id, NameKey = id, DescriptionKey = id, MinLevel = minLevel, ConditionKind = kind, ConditionTarget = target,
        ConditionCount = count, RequiresQuestId = requires, DailyPool = daily, RepeatIntervalHours = daily ? 24 : 0,
        RewardMoney = money, RewardXp = xp, RewardSeasonPoints = daily ? 20 : 0,
        WaypointLandmarkKind = kind == QuestConditionKind.DeliverResource ? LandmarkKind.Station : LandmarkKind.Unspecified,
    };

    /// <summary>What a new pilot starts with here: a few talent points, some achievement progress and one title.</summary>
    public static void Start(PlayerState state)
    {
        state.TalentPointsFree = 3;
        state.TalentPointsTotal = 3;
        state.TalentRespecCost = TalentRespecCost;
        state.AchievementProgress.Add(new AchievementProgressInfo { AchievementId = "first_blood", StagesCompleted = 1, Count = 4 });
        state.AchievementProgress.Add(new AchievementProgressInfo { AchievementId = "prospector", StagesCompleted = 1, Count = 12 });
        state.AchievementProgress.Add(new AchievementProgressInfo { AchievementId = "wanderer", StagesCompleted = 0, Count = 1 });
        state.UnlockedTitleIds.Add("prospector");
    }

    /// <summary>The season pass ranks: money on the free side, premium currency on the premium side.</summary>
    public static IEnumerable<SeasonPassLevel> PassLevels()
    {
        for (int level = 1; level <= 5; level++)
            yield return new SeasonPassLevel
            {
                Level = level,
                Points = (level - 1) * 100,
                Free = new SeasonPassReward { Money = 1000 * level },
                Premium = new SeasonPassReward { Premium = 5 * level, DesignId = level == 5 ? "scout_ember" : "" },
            };
    }

    public static IEnumerable<SeasonPlacementReward> PlacementRewards()
    {
        yield return new SeasonPlacementReward { MinRank = 1, MaxRank = 1, Money = 50000, Premium = 100, TitleId = "champion" };
        yield return new SeasonPlacementReward { MinRank = 2, MaxRank = 10, Money = 20000, Premium = 40 };
        yield return new SeasonPlacementReward { MinRank = 11, MaxRank = 100, Money = 5000 };
    }

    /// <summary>The world events running in a sector, as /api/sectors lists them: the meteor shower in the frontier.</summary>
    public static object[] SectorEvents(string sectorId)
    {
        if (sectorId != "frontier") return Array.Empty<object>();
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        long start = now - now % 3_600_000;
        return new object[]
        {
            new { id = "meteor_shower@" + start, event_id = "meteor_shower", name_key = "meteor_shower", kind = "world_event", starts_at_unix_ms = start, ends_at_unix_ms = start + 3_600_000 },
        };
    }

    /// <summary>Pilots of the sample leaderboard besides the stand-in's own players: enough rows for more than one page.</summary>
    public static IEnumerable<(string name, int level, long value)> BoardRows()
    {
        for (int i = 1; i <= 60; i++)
            yield return ("ace_" + i.ToString("00"), Math.Max(1, 30 - i / 2), 100000 - i * 1500);
    }
}
