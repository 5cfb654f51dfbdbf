using System.Reflection;
using System.Text.RegularExpressions;
using Priviria.V1;
using Selbevan.Client;
using UnityEngine;
using Xunit;

namespace Selbevan.Tests;

// World events, the sector boss and the rift's instance on the HUD and the events page, run from the
// staff console as a game master runs them (JOBS.md 14, 36), and another pilot's profile behind its
// privacy (JOBS.md 31, 33).
public class EventTests
{
    // A line on the console's command line, run; a destructive one is confirmed with a second Enter.
    static void Console(Game game, string line, bool confirm = false)
    {
        game.Send("key P", "wait 0.5", "type ui.admin.cli.placeholder " + line, "key Enter");
        if (confirm) game.Send("wait 0.5", "key Enter");
    }

    static Game Admin(Server server)
    {
        var game = Pilots.Play(server, "pilot")[0];
        // The command line, kept for the rest of this game's console.
        game.Send("key P", "wait 0.5", "key Ctrl+Shift+K", "wait 0.3", "key Escape");
        return game;
    }

    // The shell opens on the page it last showed, so the area and tab are picked by name.
    static void EventsPage(Game game) =>
        game.Send("key Escape", "wait 0.5", "key Tab", "wait 0.5", "click ui.nav.missions", "wait 0.3", "click ui.nav.missions.events", "wait 1");

    [Fact]
    public void AnEventStartedByTheGameMasterShowsOnTheHudAndTheEventsPageUntilItEnds()
    {
        using var server = Server.Start("--account", "pilot:secret123", "--admin", "pilot");
        using var game = Admin(server);
        Console(game, "event-start haven event.rim_raid 10");
        string hud = game.ShowUntil(10, "h-ev-list", "t-13 .t-medium \"rim_raid\"", "\"worldEvent.progress\"", "h-ev-card", "\"9:5");
        string key = Regex.Match(hud, "as (event\\.rim_raid@\\d+)\\.").Groups[1].Value;
        Assert.NotEmpty(key);

        EventsPage(game);
        string page = game.ShowUntil(10, "\"ui.eventsPage.here\"", "t-16 .t-medium .grow .nowrap .ml-8 \"rim_raid\"", "k-badge--warning .mr-8 \"worldEvent.progress\"");
        Assert.DoesNotContain("ui.eventsPage.none", page);

        game.Send("key Tab", "wait 0.5");
        Console(game, "event-end " + key);
        game.ShowWithout(10, new[] { "t-13 .t-medium \"rim_raid\"" }, "center-text \"worldEvent.ended\"", "\"Ended " + key + ".\"");
        EventsPage(game);
        game.ShowUntil(10, "\"ui.eventsPage.here\"", "\"ui.eventsPage.none\"");
    }

    [Fact]
    public void TheBossPanelFollowsItsPhaseShieldAndRageAndItsDefeatOpensTheReport()
    {
        using var server = Server.Start("--account", "pilot:secret123", "--admin", "pilot");
        using var game = Admin(server);
        Console(game, "spawn-boss haven");
        game.ShowUntil(10, "h-boss", "\"dreadnought\"", "\"bossFight.enrageIn\"", "\"100 %\"");

        Console(game, "boss-phase haven 2");
        game.ShowUntil(10, "center-text \"bossFight.shieldUp\"", "\"ui.boss.shield\"");
        // The fight stays on the HUD past the seven seconds one status lasts.
        game.Send("wait 8");
        Console(game, "boss-enrage haven");
        game.ShowUntil(15, "c-danger \"bossFight.enraged  ×1.5\"", "\"ui.boss.shield  ·  ui.boss.ring\"", "center-text \"bossFight.enraged\"");

        Console(game, "boss-kill haven", confirm: true);
        // The HUD hides the fight's panel in its own update, which may come after the report opens.
        string report = game.ShowWithout(10, new[] { "\"bossFight.enraged  ×1.5\"" }, "k-dialog__title \"bossFight.rankingTitle\"", "\"bossFight.rankingSurvived\"", "\"dreadnought  ·  bossFight.respawnIn\"");
        Assert.Matches("t-14 .grow .nowrap \"pilot\"", report);
    }

    [Fact]
    public void TheOpenedRiftLeadsIntoAnInstanceWhoseDefeatedBossOpensItsResultAndTheExitLeadsBack()
    {
        using var server = Server.Start("--account", "pilot:secret123", "--admin", "pilot");
        using var game = Admin(server);
        Console(game, "anomaly-force-open anomaly.rift_window 20");
        // The rift lies 350 units south of the ship, 1.2 pixels a unit from the centre of the 1920x1080 screen.
        game.Send("key Escape", "wait 0.5", "tap 960 120");
        game.ShowUntil(15, "h-ev-portal", "\"rift\"", "\"portal.anomalyOpen\"");
        game.Send("key F");
        game.ShowUntil(15, "h-sector .shadow \"rift", "\"hudModule.instanceWithName\"", "\"dreadnought\"", "\"rift_exit\"");

        Console(game, "boss-kill rift", confirm: true);
        string result = game.ShowUntil(10, "k-dialog__title \"rift\"", "\"ui.instance.cleared\"", "k-kv__v .c-success \"+50\"");
        Assert.DoesNotContain("bossFight.rankingTitle", result);

        game.Send("key Escape", "wait 0.5", "click hud.close", "wait 0.5", "key F");
        game.ShowWithout(15, new[] { "hudModule.instanceWithName" }, "h-sector .shadow \"haven");
    }

    [Fact]
    public void AnotherPilotsCardShowsTheChosenStatWhilePublicAndOnlyAReasonOncePrivate()
    {
        using var server = Server.Start("--account", Pilots.Accounts);
        var games = Pilots.Play(server, "alice", "bob");
        using var alice = games[0];
        using var bob = games[1];

        alice.Send("key Tab", "wait 0.5", "key C", "wait 0.5", "key 1", "wait 1", "click npcs_destroyed");
        alice.ShowUntil(10, "pf-pick--on");
        alice.Send("key Tab", "wait 0.5", "key Enter", "wait 0.5", "type chat.placeholder look me up", "key Enter");

        bob.Send("key Enter");
        string line = Pilots.ChatLine(bob, "alice", "look me up");
        bob.Send("click " + line);
        bob.ShowUntil(10, "ui.player.title", "ui.profile.ship", "\"npcs_destroyed\"");
        bob.Send("key Escape", "wait 0.5");

        alice.Send("key Escape", "wait 0.5", "key Tab", "wait 0.5", "click ui.nav.pilot", "wait 0.3", "click ui.nav.pilot.profile", "wait 1",
            "click profilePrivacy.private");
        alice.ShowUntil(10, "k-tab--active \"profilePrivacy.private\"");
        bob.Send("click " + line);
        string hidden = bob.ShowUntil(10, "ui.player.title", "\"apiError.UNKNOWN_ERROR\"");
        Assert.DoesNotContain("ui.profile.ship", hidden);
        Assert.DoesNotContain("\"npcs_destroyed\"", hidden);
    }
}

// The rules the event and boss pieces rest on: what EventStore holds of the world events it hears,
// and how BossStore keeps the fight, the respawn and the announced attacks.
[Collection("engine")]
public class EventStoreRuleTests
{
    static EventStoreRuleTests()
    {
        if (Environment.GetEnvironmentVariable("SELBEVAN_DATA") == null) Environment.SetEnvironmentVariable("SELBEVAN_DATA", Repo.TempDir());
    }

    static readonly MethodInfo handle = typeof(GameSession).GetMethod("Handle", BindingFlags.NonPublic | BindingFlags.Instance);

    static void Receive(GameSession session, ServerMessage message) => handle.Invoke(session, new object[] { message });

    static GameSession Session(string sector)
    {
        var session = new GameObject("session").AddComponent<GameSession>();
        Receive(session, new ServerMessage { Welcome = new Welcome { SectorId = sector, EntityId = 7, TickRateHz = 10, SnapshotRateHz = 10 } });
        return session;
    }

    static WorldEventState Event(string key, string sector, bool active, long start = 1000, int remaining = 12) => new()
    {
        EventId = "raid", InstanceKey = key, SectorId = sector, NameKey = "raid", Active = active, StartsAtUnixMs = start,
        EndsAtUnixMs = start + 600_000, RemainingCount = remaining, TotalCount = 12,
    };

    static void Frames(double seconds)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        do { EngineHost.RunFrame(); Thread.Sleep(15); } while (DateTime.UtcNow < end);
    }

    [Fact]
    public void EventsOfTheSectorAreHeldInStartOrderAnnouncedOnceAndNeverRevivedAfterTheirEnd()
    {
        var session = Session("haven");
        var store = EventStore.For(session);
        var started = new List<string>();
        var ended = new List<string>();
        store.EventStarted += e => started.Add(e.InstanceKey);
        store.EventEnded += e => ended.Add(e.InstanceKey);

        Receive(session, new ServerMessage { WorldEventState = Event("elsewhere", "frontier", true) });
        Receive(session, new ServerMessage { WorldEventState = Event("b", "haven", true, 2000) });
        Receive(session, new ServerMessage { WorldEventState = Event("c", "haven", true, 1000) });
        Receive(session, new ServerMessage { WorldEventState = Event("a", "haven", true, 1000) });
        Assert.Equal(new[] { "a", "c", "b" }, store.Events.Select(e => e.InstanceKey));

        // A repeat updates the event in place, without a second announcement.
        Receive(session, new ServerMessage { WorldEventState = Event("b", "haven", true, 2000, remaining: 5) });
        Assert.Equal(5, store.Events.Single(e => e.InstanceKey == "b").RemainingCount);
        Assert.Equal(new[] { "b", "c", "a" }, started);

        // An end removes it; a late active state for it, or for an end never held, is refused.
        Receive(session, new ServerMessage { WorldEventState = Event("b", "haven", false) });
        Receive(session, new ServerMessage { WorldEventState = Event("gone", "haven", false) });
        Receive(session, new ServerMessage { WorldEventState = Event("b", "haven", true, 2000) });
        Receive(session, new ServerMessage { WorldEventState = Event("gone", "haven", true) });
        Assert.Equal(new[] { "a", "c" }, store.Events.Select(e => e.InstanceKey));
        Assert.Equal(new[] { "b" }, ended);

        // A new Welcome starts over: the ended instance may come again and is announced anew.
        Receive(session, new ServerMessage { Welcome = new Welcome { SectorId = "haven", EntityId = 7, TickRateHz = 10, SnapshotRateHz = 10 } });
        Assert.Empty(store.Events);
        Receive(session, new ServerMessage { WorldEventState = Event("b", "haven", true, 2000) });
        Assert.Equal("b", store.Events.Single().InstanceKey);
        Assert.Equal("b", started.Last());
    }

    [Fact]
    public void TheBossFightLastsWhileItsStatusIsFreshAndAnnouncedAttacksKeepTheirTimeUntilTheyLand()
    {
        var session = Session("haven");
        var store = BossStore.For(session);
        Frames(0.05);
        Receive(session, new ServerMessage { BossStatus = new BossStatus { NameKey = "boss", Alive = true, Hull = 10, MaxHull = 10, EnrageInSeconds = 60 } });
        Assert.True(store.Fighting);
        Assert.InRange(store.EnrageSeconds, 59, 60);

        // Ticks at 10 a second: at tick 100 an attack due at tick 100 has landed, one due at 120 lands in 2 s.
        Receive(session, new ServerMessage { Delta = new DeltaSnapshot { Tick = 100, Full = true } });
        Receive(session, new ServerMessage { BossTelegraph = new BossTelegraph { Id = 1, StartTick = 90, FireTick = 100 } });
        Receive(session, new ServerMessage { BossTelegraph = new BossTelegraph { Id = 2, StartTick = 90, FireTick = 120 } });
        var telegraph = Assert.Single(store.Telegraphs);
        Assert.InRange(telegraph.FireAt - Time.unscaledTime, 1.9f, 2.01f);
        Assert.InRange(telegraph.Progress(Time.unscaledTime), 0.3f, 0.35f);
        // Sent again with the same id, it replaces the first instead of overlapping it.
        Receive(session, new ServerMessage { BossTelegraph = new BossTelegraph { Id = 2, StartTick = 100, FireTick = 110 } });
        Assert.InRange(Assert.Single(store.Telegraphs).FireAt - Time.unscaledTime, 0.9f, 1.01f);
        Frames(1.1);
        store.Update();
        Assert.Empty(store.Telegraphs);

        // Enraged, no countdown; the result clears what is announced; a downed boss counts down to its return.
        Receive(session, new ServerMessage { BossStatus = new BossStatus { NameKey = "boss", Alive = true, Enraged = true, EnrageInSeconds = 60 } });
        Assert.Equal(0, store.EnrageSeconds);
        Receive(session, new ServerMessage { BossTelegraph = new BossTelegraph { Id = 3, StartTick = 100, FireTick = 130 } });
        Receive(session, new ServerMessage { BossResult = new BossResult { NameKey = "boss", KillSeconds = 61.5 } });
        Assert.Empty(store.Telegraphs);
        Assert.Equal(61.5, store.LastResult.KillSeconds);
        Receive(session, new ServerMessage { BossStatus = new BossStatus { NameKey = "boss", Alive = false, RespawnInSeconds = 300 } });
        Assert.False(store.Fighting);
        Assert.InRange(store.ReturnSeconds, 299, 300);

        // A dead boss with no return time is dropped, and a silent fight ends after seven seconds.
        Receive(session, new ServerMessage { BossStatus = new BossStatus { NameKey = "boss", Alive = false } });
        Assert.Null(store.Status);
        Receive(session, new ServerMessage { BossStatus = new BossStatus { NameKey = "boss", Alive = true } });
        Frames(6);
        Assert.True(store.Fighting);
        Frames(1.5);
        Assert.False(store.Fighting);
    }
}
