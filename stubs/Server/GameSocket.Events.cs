// Stand-in for the game's server: world events, the sector boss and the rift anomaly, run by the game-master commands (event-start, event-end, spawn-boss, boss-phase, boss-enrage, boss-kill, boss-status, anomaly-force-open) and pushed to the pilots in the sector.
using Priviria.V1;

namespace Selbevan.Server;

public sealed partial class GameSocket
{
    private const string BossId = "dreadnought";
    private const string GeneratorId = "shield_generator";
    private const int BossHull = 60000;
    private const int BossEnrageSeconds = 300;
    private const int BossRespawnSeconds = 300;
    private const double BossEnragedMultiplier = 1.5;
    private const double ArenaRadius = 1200, ArenaShrinkPerSecond = 10;
    private const int BossStatusEveryTicks = 20;
    private const int TelegraphEveryTicks = 60;
    private const int TelegraphWindowTicks = 30;
    private const double BossX = 5200, BossY = 2800;

    // The boss's phases: the second raises a shield held by generators, the third announces attacks.
    private static readonly string[] BossPhases = { "assault", "bulwark", "barrage" };
    private const int ShieldPhase = 2, BarragePhase = 3, Generators = 2;

    // The rift: an anomaly portal in the sample sector, open while forced open, into one shared instance with its own boss.
    private const string RiftPortalId = "portal_rift";
    private const string RiftExitId = "rift_exit";
    private const string RiftAnomalyId = "anomaly.rift_window";
    private const string RiftSector = "rift";
    private const double RiftX = 4150, RiftY = 4450, RiftRadius = 150;
    private const double RiftExitX = 4000, RiftExitY = 4000;
    private const long RiftSeasonPoints = 50;

    private static long riftClosesAtMs;
    // The pilots inside who have not finished it yet, with when they came in.
    private static readonly Dictionary<ulong, DateTimeOffset> riftEntered = new();

    private sealed class Boss
    {
        public string Sector;
        public ulong EntityId;
        public bool Alive = true;
        public int Phase = 1;
        public bool Enraged;
        public DateTimeOffset Spawned, EnrageAt, EnragedAt, RespawnAt;
        public uint Telegraphs;
    }

    private static readonly List<WorldEventState> worldEvents = new();
    private static readonly Dictionary<string, Boss> bosses = new();
    private static ulong eventsStepped;
    private static ulong nextBossEntity = 900000;

    public static void AddEventsTo(Catalogue c)
    {
        c.Events.Add(new EventInfo { Id = "event.rim_raid", Kind = "pirate_raid", NameKey = "rim_raid", DescriptionKey = "rim_raid", DurationMinutes = 10 });
        c.Npcs.Add(new NPCInfo { Id = GeneratorId, NameKey = GeneratorId, Level = 10, VisualSize = 40, CollisionRadius = 20 });
    }

    /// <summary>The rift's portal in the sample sector's Welcome.</summary>
    public static void AddEventsTo(Welcome welcome) => welcome.Landmarks.Add(new Landmark
    {
        Id = RiftPortalId, Kind = LandmarkKind.Portal, NameKey = "rift", X = RiftX, Y = RiftY, Radius = RiftRadius,
        DestinationSectorId = "@anomaly:" + RiftSector, WindowActive = riftClosesAtMs > 0, WindowClosesAtUnixMs = riftClosesAtMs,
        WindowAvailable = riftClosesAtMs > 0,
    });

    public static bool IsRiftPortal(string id) => id == RiftPortalId || id == RiftExitId;

    private static IEnumerable<AdminCommandInfo> EventAdminCommands()
    {
        var sector = AdminArgSpec("sector", AdminArgKind.SectorId);
        yield return AdminCommandSpec("event-start", "events", 1, "Starts a world event in a sector for its minutes.", false, "event-start haven event.rim_raid 10",
            sector, AdminArgSpec("event", AdminArgKind.Text), new AdminArgInfo { Name = "minutes", Type = AdminArgKind.Number });
        yield return AdminCommandSpec("event-end", "events", 2, "Ends a running world event.", false, "event-end event.rim_raid@1700000000000",
            AdminArgSpec("instance", AdminArgKind.Text));
        yield return AdminCommandSpec("spawn-boss", "events", 3, "Spawns the sector's boss.", false, "spawn-boss haven", sector);
        yield return AdminCommandSpec("boss-phase", "events", 4, "Moves the sector's boss to a phase.", false, "boss-phase haven 2",
            sector, AdminArgSpec("phase", AdminArgKind.Number));
        yield return AdminCommandSpec("boss-enrage", "events", 5, "Enrages the sector's boss now.", false, "boss-enrage haven", sector);
        yield return AdminCommandSpec("boss-kill", "events", 6, "Defeats the sector's boss; the pilots in the sector get the report.", true, "boss-kill haven", sector);
        yield return AdminCommandSpec("boss-status", "events", 7, "Tells the state of the sector's boss.", false, "boss-status haven", sector);
        yield return AdminCommandSpec("anomaly-force-open", "events", 8, "Opens an anomaly's portal window for its minutes.", false,
            "anomaly-force-open " + RiftAnomalyId + " 20", AdminArgSpec("anomaly", AdminArgKind.Text), AdminArgSpec("minutes", AdminArgKind.Number));
    }

    private static bool IsEventCommand(string name) =>
        name.StartsWith("event-") || name.StartsWith("boss-") || name == "spawn-boss" || name == "anomaly-force-open";

    private static AdminCommandResult AdminEvents(string name, List<string> args)
    {
        if (name == "event-end") return EndEvent(args[0]);
        if (name == "anomaly-force-open") return OpenRift(args[0], long.Parse(args[1]));
        var sector = args[0];
        if (sector != Sample.SectorId && sector != "frontier" && !(sector == RiftSector && riftClosesAtMs > 0))
            return AdminRefused("sector_not_found", "No such sector: " + sector);
        bosses.TryGetValue(sector, out var boss);
        switch (name)
        {
            case "event-start":
                return StartEvent(sector, args[1], args.Count > 2 ? long.Parse(args[2]) : 0);
            case "spawn-boss":
                if (boss != null && boss.Alive) return AdminRefused("boss_alive", "The boss of " + sector + " is already there.");
                SpawnBoss(sector);
                return AdminDone(BossId + " spawned in " + sector + ".");
        }
        if (boss == null || !boss.Alive) return AdminRefused("no_boss", "No boss alive in " + sector + ".");
        switch (name)
        {
            case "boss-phase":
                long phase = long.Parse(args[1]);
                if (phase < 1 || phase > BossPhases.Length) return AdminRefused("out_of_range", "phase must be 1 to " + BossPhases.Length);
                BossPhase(boss, (int)phase);
                return AdminDone(BossId + " in " + sector + " is in phase " + phase + " (" + BossPhases[phase - 1] + ").");
            case "boss-enrage":
                if (boss.Enraged) return AdminRefused("already_enraged", BossId + " in " + sector + " is already enraged.");
                Enrage(boss);
                return AdminDone(BossId + " in " + sector + " is enraged.");
            case "boss-kill":
                KillBoss(boss);
                return AdminDone(BossId + " in " + sector + " is defeated.");
            case "boss-status":
                var status = BossStatusOf(boss);
                return AdminDone(BossId + " in " + sector + ": phase " + status.Phase + "/" + status.PhaseCount + ", hull " + status.Hull + "/" + status.MaxHull
                    + (status.Enraged ? ", enraged" : ", enrage in " + (int)status.EnrageInSeconds + " s"));
        }
        return AdminRefused("unknown_command", "Unknown command: " + name);
    }

    // ---- world events

    private static AdminCommandResult StartEvent(string sector, string eventId, long minutes)
    {
        var info = Sample.Catalogue.Events.FirstOrDefault(e => e.Id == eventId && e.Kind != "live_ops");
        if (info == null) return AdminRefused("event_not_found", "No such world event: " + eventId);
        if (minutes <= 0) minutes = info.DurationMinutes;
        long now = NowMs;
        var state = new WorldEventState
        {
            EventId = info.Id, InstanceKey = info.Id + "@" + now, SectorId = sector, NameKey = info.NameKey, Active = true,
            StartsAtUnixMs = now, EndsAtUnixMs = now + minutes * 60_000,
        };
        if (info.Kind == "pirate_raid") state.TotalCount = state.RemainingCount = 12;
        worldEvents.Add(state);
        ToSector(sector, new ServerMessage { WorldEventState = state.Clone() });
        ToSector(sector, new ServerMessage { SystemMessage = new SystemMessage { Code = SystemMessageCode.WorldEventStarted, NameKey = info.NameKey, SectorId = sector } });
        return AdminDone("Started " + info.Id + " in " + sector + " for " + minutes + " minutes as " + state.InstanceKey + ".");
    }

    private static AdminCommandResult EndEvent(string instanceKey)
    {
        var state = worldEvents.FirstOrDefault(e => e.InstanceKey == instanceKey);
        if (state == null) return AdminRefused("event_not_found", "No running event: " + instanceKey);
        Finish(state);
        return AdminDone("Ended " + instanceKey + ".");
    }

    private static void Finish(WorldEventState state)
    {
        worldEvents.Remove(state);
        var ended = state.Clone();
        ended.Active = false;
        ToSector(state.SectorId, new ServerMessage { WorldEventState = ended });
        ToSector(state.SectorId, new ServerMessage { SystemMessage = new SystemMessage { Code = SystemMessageCode.WorldEventEnded, NameKey = state.NameKey, SectorId = state.SectorId } });
    }

    /// <summary>The running events of a sector, as /api/sectors lists them.</summary>
    public static object[] SectorEvents(string sector)
    {
        lock (World.Gate)
            return worldEvents.Where(e => e.SectorId == sector).Select(e => (object)new
            {
                id = e.InstanceKey, event_id = e.EventId, name_key = e.NameKey, kind = Sample.Catalogue.Events.First(i => i.Id == e.EventId).Kind,
                starts_at_unix_ms = e.StartsAtUnixMs, ends_at_unix_ms = e.EndsAtUnixMs,
            }).ToArray();
    }

    private static void ToSector(string sector, ServerMessage message)
    {
        foreach (var game in live)
            if (game.pilot.Sector == sector) game.Send(message);
    }

    /// <summary>On joining: the sector's running events and its boss.</summary>
    private void GreetEvents()
    {
        foreach (var state in worldEvents.Where(e => e.SectorId == pilot.Sector))
            Send(new ServerMessage { WorldEventState = state.Clone() });
        if (bosses.TryGetValue(pilot.Sector, out var boss)) Send(new ServerMessage { BossStatus = BossStatusOf(boss) });
    }

    /// <summary>
    /// Once a tick for the whole server (by whichever socket comes first): ends events whose time is up,
    /// brings a downed boss back and announces the barrage's attacks. Then this socket's boss status, every two seconds.
    /// </summary>
    private void TickEvents(ulong tick)
    {
        if (tick != eventsStepped)
        {
            eventsStepped = tick;
            long now = NowMs;
            foreach (var state in worldEvents.Where(e => e.EndsAtUnixMs <= now).ToList()) Finish(state);
            if (riftClosesAtMs > 0 && riftClosesAtMs <= now) CloseRift();
            foreach (var boss in bosses.Values.ToList())
            {
                if (!boss.Alive && boss.RespawnAt <= DateTimeOffset.UtcNow) SpawnBoss(boss.Sector);
                else if (boss.Alive && boss.Phase == BarragePhase && tick % TelegraphEveryTicks == 0) Telegraph(boss, tick);
            }
        }
        if (tick % BossStatusEveryTicks == 0 && bosses.TryGetValue(pilot.Sector, out var here))
            Send(new ServerMessage { BossStatus = BossStatusOf(here) });
    }

    // ---- the boss

    private static uint NpcIndex(string id)
    {
        var npcs = Sample.Catalogue.Npcs;
        for (int i = 0; i < npcs.Count; i++)
            if (npcs[i].Id == id) return (uint)i + 1;
        return 0;
    }

    private static void SpawnBoss(string sector)
    {
        var now = DateTimeOffset.UtcNow;
        var boss = new Boss { Sector = sector, EntityId = nextBossEntity, Spawned = now, EnrageAt = now.AddSeconds(BossEnrageSeconds) };
        nextBossEntity += 1 + Generators;
        bosses[sector] = boss;
        ToSector(sector, new ServerMessage { BossStatus = BossStatusOf(boss) });
    }

    private static void BossPhase(Boss boss, int phase)
    {
        bool shieldWas = boss.Phase == ShieldPhase;
        boss.Phase = phase;
        ToSector(boss.Sector, new ServerMessage { BossStatus = BossStatusOf(boss) });
        ToSector(boss.Sector, new ServerMessage { BossEvent = BossEventOf(boss, BossEventKind.Phase) });
        if (phase == ShieldPhase && !shieldWas) ToSector(boss.Sector, new ServerMessage { BossEvent = BossEventOf(boss, BossEventKind.ShieldUp) });
        if (phase != ShieldPhase && shieldWas) ToSector(boss.Sector, new ServerMessage { BossEvent = BossEventOf(boss, BossEventKind.ShieldDown) });
        if (phase == BarragePhase) Telegraph(boss, World.CurrentTick);
    }

    private static void Enrage(Boss boss)
    {
        boss.Enraged = true;
        boss.EnragedAt = DateTimeOffset.UtcNow;
        ToSector(boss.Sector, new ServerMessage { BossStatus = BossStatusOf(boss) });
        ToSector(boss.Sector, new ServerMessage { BossEvent = BossEventOf(boss, BossEventKind.Enraged) });
    }

    /// <summary>Every pilot in the sector took part; nothing here counts damage, so each is listed with none.</summary>
    private static void KillBoss(Boss boss)
    {
        var now = DateTimeOffset.UtcNow;
        var result = new BossResult { NameKey = BossId, KillSeconds = (now - boss.Spawned).TotalSeconds, Enraged = boss.Enraged };
        int rank = 0;
        foreach (var p in World.Online.Where(p => p.Sector == boss.Sector).OrderBy(p => p.Account.Id))
            result.Entries.Add(new BossResultEntry { Rank = ++rank, EntityId = p.EntityId, Name = NameOf(p.Account), Survived = true, Qualified = true });
        result.TotalParticipants = rank;
        boss.Alive = false;
        // The rift's boss does not come back; its defeat clears the rift for those inside.
        boss.RespawnAt = boss.Sector == RiftSector ? now : now.AddSeconds(BossRespawnSeconds);
        if (boss.Sector == RiftSector) bosses.Remove(RiftSector);
        ToSector(boss.Sector, new ServerMessage { BossStatus = BossStatusOf(boss) });
        ToSector(boss.Sector, new ServerMessage { BossResult = result });
        if (boss.Sector != RiftSector) return;
        ToSector(RiftSector, new ServerMessage { BossAnnouncement = new BossAnnouncement { Kind = BossAnnouncementKind.Defeated, NameKey = BossId } });
        foreach (var game in live.Where(g => g.pilot.Sector == RiftSector).ToList()) game.FinishRift(true);
    }

    // ---- the rift

    private static AdminCommandResult OpenRift(string anomaly, long minutes)
    {
        if (anomaly != RiftAnomalyId) return AdminRefused("anomaly_not_found", "No such anomaly: " + anomaly);
        if (minutes < 1) return AdminRefused("out_of_range", "minutes must be at least 1");
        riftClosesAtMs = NowMs + minutes * 60_000;
        if (!bosses.ContainsKey(RiftSector)) SpawnBoss(RiftSector);
        ToSector(Sample.SectorId, new ServerMessage
        {
            LandmarkActivity = new LandmarkActivity { LandmarkId = RiftPortalId, Active = true, UntilUnixMs = riftClosesAtMs, WindowAvailable = true },
        });
        return AdminDone("The rift is open for " + minutes + " minutes through " + RiftPortalId + " in " + Sample.SectorId + ".");
    }

    private static void CloseRift()
    {
        riftClosesAtMs = 0;
        bosses.Remove(RiftSector);
        foreach (var game in live.Where(g => g.pilot.Sector == RiftSector).ToList())
        {
            game.FinishRift(false);
            game.LeaveRift();
        }
        ToSector(Sample.SectorId, new ServerMessage { LandmarkActivity = new LandmarkActivity { LandmarkId = RiftPortalId } });
    }

    /// <summary>The rift portal in and its exit out, each when near; inside, the Welcome carries the instance's close time.</summary>
    private void RiftPortal(EnterPortal request)
    {
        bool exit = request.PortalId == RiftExitId;
        var result = new EnterPortalResult();
        if (pilot.Sector != (exit ? RiftSector : Sample.SectorId)) result.Reason = "not_found";
        else if (exit ? Distance(RiftExitX, RiftExitY) > RiftRadius + PortalSlack : Distance(RiftX, RiftY) > RiftRadius + PortalSlack) result.Reason = "too_far";
        else if (!exit && riftClosesAtMs == 0) result.Reason = "window_closed";
        else result.Reason = "ok";
        Send(new ServerMessage { EnterPortalResult = result });
        if (result.Reason != "ok") return;
        if (exit)
        {
            riftEntered.Remove(pilot.EntityId);
            LeaveRift();
            return;
        }
        riftEntered[pilot.EntityId] = DateTimeOffset.UtcNow;
        Jump(RiftSector, RiftExitX, RiftExitY);
    }

    /// <summary>The close of the rift for this pilot, once: cleared with its season points, or timed out.</summary>
    private void FinishRift(bool cleared)
    {
        if (!riftEntered.Remove(pilot.EntityId, out var entered)) return;
        var log = new LogBatch();
        log.Entries.Add(new LogEntry
        {
            Code = cleared ? "anomaly_success" : "anomaly_timeout", Amount = (long)(DateTimeOffset.UtcNow - entered).TotalSeconds,
            Secondary = cleared ? RiftSeasonPoints : 0,
        });
        Send(new ServerMessage { Log = log });
    }

    private void LeaveRift() => Jump(Sample.SectorId, RiftX, RiftY);

    private void Jump(string sector, double x, double y)
    {
        pilot.Sector = sector;
        PlaceAt(x, y);
        var welcome = SectorWelcome();
        if (sector == RiftSector)
        {
            welcome.InstanceClosesAtUnixMs = riftClosesAtMs;
            welcome.InstanceNameKey = RiftSector;
            welcome.Landmarks.Add(new Landmark
            {
                Id = RiftExitId, Kind = LandmarkKind.Portal, NameKey = RiftExitId, X = RiftExitX, Y = RiftExitY, Radius = RiftRadius,
                DestinationSectorId = "@origin",
            });
        }
        Send(new ServerMessage { Welcome = welcome });
        GreetMap();
        GreetEvents();
        needFull = true;
    }

    /// <summary>One attack a time, its shape in turn, aimed from the boss and landing three seconds after it is announced.</summary>
    private static void Telegraph(Boss boss, ulong tick)
    {
        var shape = (BossTelegraphShape)(1 + boss.Telegraphs % 3);
        var telegraph = new BossTelegraph
        {
            Id = ++boss.Telegraphs, Shape = shape, X = BossX, Y = BossY, Angle = boss.Telegraphs * 0.7, Radius = 600,
            Arc = Math.PI / 3, Width = 200, StartTick = tick, FireTick = tick + TelegraphWindowTicks,
        };
        ToSector(boss.Sector, new ServerMessage { BossTelegraph = telegraph });
    }

    private static BossEvent BossEventOf(Boss boss, BossEventKind kind) => new()
    {
        Kind = kind, NameKey = BossId, Phase = boss.Phase, PhaseCount = BossPhases.Length, PhaseNameKey = BossPhases[boss.Phase - 1],
        GeneratorsLeft = boss.Phase == ShieldPhase ? Generators : 0,
    };

    private static BossStatus BossStatusOf(Boss boss)
    {
        var now = DateTimeOffset.UtcNow;
        var status = new BossStatus
        {
            NameKey = BossId, Alive = boss.Alive, BossEntityId = boss.EntityId, Hull = boss.Alive ? BossHull : 0, MaxHull = BossHull,
            Phase = boss.Phase, PhaseCount = BossPhases.Length, PhaseNameKey = BossPhases[boss.Phase - 1],
            Enraged = boss.Enraged, EnrageInSeconds = boss.Enraged ? 0 : Math.Max(0, (boss.EnrageAt - now).TotalSeconds),
            DamageMultiplier = boss.Enraged ? BossEnragedMultiplier : 1,
            RespawnInSeconds = boss.Alive ? 0 : Math.Max(0, (boss.RespawnAt - now).TotalSeconds),
        };
        if (boss.Alive && boss.Phase == ShieldPhase)
        {
            status.ShieldActive = true;
            status.GeneratorsTotal = Generators;
            for (int i = 1; i <= Generators; i++) status.GeneratorEntityIds.Add(boss.EntityId + (ulong)i);
        }
        // The enrage closes the arena in on the boss.
        if (boss.Alive && boss.Enraged)
        {
            status.ArenaActive = true;
            status.ArenaX = BossX;
            status.ArenaY = BossY;
            status.ArenaRadius = Math.Max(0, ArenaRadius - ArenaShrinkPerSecond * (now - boss.EnragedAt).TotalSeconds);
            status.ArenaShrinkPerSecond = ArenaShrinkPerSecond;
        }
        return status;
    }

    /// <summary>The living bosses and their shield generators, as entities of the sector.</summary>
    public static IEnumerable<EntityDelta> BossEntities()
    {
        foreach (var boss in bosses.Values.Where(b => b.Alive))
        {
            yield return new EntityDelta
            {
                EntityId = boss.EntityId, Kind = EntityKind.Npc, X = BossX, Y = BossY, Rotation = 0, Hull = BossHull, MaxHull = BossHull,
                Shield = 0, MaxShield = 0, NpcType = NpcIndex(BossId), NpcRank = 2,
            };
            if (boss.Phase != ShieldPhase) continue;
            for (int i = 1; i <= Generators; i++)
                yield return new EntityDelta
                {
                    EntityId = boss.EntityId + (ulong)i, Kind = EntityKind.Npc, X = BossX + (i == 1 ? -300 : 300), Y = BossY + 250, Rotation = 0,
                    Hull = 2000, MaxHull = 2000, Shield = 0, MaxShield = 0, NpcType = NpcIndex(GeneratorId), NpcRank = 1,
                };
        }
    }

    /// <summary>For /api/sectors: whether the sector's boss is up, else when it comes back (0 for none).</summary>
    public static (bool alive, long respawnAtMs) BossOf(string sector)
    {
        lock (World.Gate)
        {
            if (!bosses.TryGetValue(sector, out var boss)) return (false, 0);
            return (boss.Alive, boss.Alive ? 0 : boss.RespawnAt.ToUnixTimeMilliseconds());
        }
    }
}
