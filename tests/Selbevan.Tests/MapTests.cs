using System.Net;
using Priviria.V1;
using Selbevan.Client;
using UnityEngine;
using Xunit;

namespace Selbevan.Tests;

// The sector map, the galaxy, building and the outposts page, played through the game; then (in
// MapRuleTests) the placement checks, the routes and quest places, and the sector overview's fetch rules.
public class MapTests
{
    // Past the faction and name pickers that a new account meets, onto the flight HUD.
    static void Play(Game game, string user) => Pilots.Fly(game, user, "h-hold__num", "0 / 200");

    // The map's place list picks the ore deposit at 4600/5000; its card flies there. The names in
    // the lists come second to the same names drawn on the map (@2).
    static void FlyToTheOre(Game game)
    {
        game.Send("key M", "wait 1", "click ui.nav.map.sector", "wait 1", "click haven_ore @2");
        game.ShowUntil(10, "map-card", "ui.map.flyTo");
        game.Send("click ui.map.flyTo");
        game.ShowUntil(20, "map-foot", "4600 / 5000");
    }

    // From the outposts page's first kind (or the one whose price is given) to a spot picked on
    // the world, 1.2 pixels a unit from the centre of the 1920x1080 screen (origin bottom left).
    static void Build(Game game, string price, int tapX, int tapY)
    {
        game.Send("click ui.nav.map.outposts", "wait 1", "click ui.struct.choosePlace", "wait 1");
        game.ShowUntil(10, "s-panel", "ui.struct.hintClick");
        if (price != null) game.Send("click " + price, "wait 0.5");
        game.Send("tap " + tapX + " " + tapY, "wait 1");
        game.ShowUntil(10, "ui.struct.looksFree");
        game.Send("click ui.struct.placeFor");
    }

    [Fact]
    public void APlaceFlownToClearsItsWaypointAMarkerGoesOnTheSecondPressAndSlotsAreBought()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        using var game = Game.Start(server.Url);
        Play(game, "pilot");

        // The deposit filter leaves the deposit and drops the station from the place list.
        game.Send("key M", "wait 1");
        game.ShowUntil(10, "\"haven_station\"", "\"haven_ore\"");
        game.Send("click ui.map.filter.deposits", "wait 0.5");
        game.ShowUntil(10, "Button .k-btn .k-btn--s .mr-4 .mb-4", "\"haven_ore\"");
        game.ShowWithout(10, new[] { "\"haven_station\"" }, "\"haven_ore\"");
        game.Send("click haven_ore @2");
        game.ShowUntil(10, "map-card", "ui.map.waypointSet");
        game.Send("click ui.map.waypointSet");
        game.ShowUntil(10, "\"ui.map.waypoint\"", "ui.map.waypointClear");
        game.Send("click ui.map.flyTo");
        string there = game.ShowUntil(20, "map-foot", "4600 / 5000");
        game.ShowWithout(10, new[] { "\"ui.map.waypoint\"" }, "ui.map.waypointSet");

        // The sample marker: the first delete press only arms, the second deletes.
        game.Send("click ui.nav.map.markers", "wait 1", "click rally @2");
        game.ShowUntil(10, "map-card", "sectorMap.delete");
        game.Send("click sectorMap.delete");
        game.ShowUntil(10, "ui.social.really");
        Assert.Contains("\"rally\"", game.ShowUntil(10, "ui.social.really"));
        game.Send("click ui.social.really");
        game.ShowWithout(10, new[] { "\"rally\"" }, "ui.map.noMarkersHint");

        // Five more slots for 2,000 credits, after the price is confirmed.
        game.Send("click ui.prices.markers.buy");
        game.ShowUntil(10, "ui.prices.confirmFor");
        game.Send("click ui.prices.confirmFor");
        game.ShowUntil(10, "ui.prices.done.service", "8,000");
    }

    [Fact]
    public void AMarkerSharedWithTheGroupShowsOnTheMateMap()
    {
        using var server = Server.Start("--account", "pilot:secret123,wing:secret123");
        using var pilot = Game.Start(server.Url);
        using var wing = Game.Start(server.Url);
        Play(pilot, "pilot");
        Play(wing, "wing");

        // Sharing wants a group: outside one the card's share button is off.
        pilot.Send("key M", "wait 1", "click ui.nav.map.markers", "wait 1", "click rally @2");
        pilot.ShowUntil(10, "map-card", "\"sectorMap.share\" (disabled)");
        pilot.Send("key Escape", "wait 1", "key Tab", "wait 1", "click ui.nav.social", "wait 1", "click ui.nav.social.group", "wait 1",
            "type group.invitePlaceholder wing", "click group.inviteButton");
        wing.Send("key Tab", "wait 1", "click ui.nav.social", "wait 1", "click ui.nav.social.group");
        wing.ShowUntil(20, "group.accept");
        wing.Send("click group.accept", "wait 1", "key M", "wait 1", "click ui.nav.map.markers");
        wing.ShowUntil(10, "sectorMap.markersTitle");

        pilot.Send("key M", "wait 1", "click ui.nav.map.markers", "wait 1", "click rally @2");
        pilot.ShowUntil(20, "map-card", "\"sectorMap.share\"\n");
        pilot.Send("click sectorMap.share");
        pilot.ShowUntil(10, "ui.map.shared");
        wing.ShowUntil(10, "ui.map.sharedBy");
    }

    [Fact]
    public void TheTrackedQuestIsListedOnTheMapWithWhereItLeads()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        using var game = Game.Start(server.Url);
        Play(game, "pilot");
        game.Send("key J", "wait 1", "click quest.accept", "wait 1", "click quest.track");
        game.ShowUntil(10, "quest.tracked");
        // The raider hunt points at the sample raider.
        game.Send("key M", "wait 1", "click ui.nav.map.sector");
        string map = game.ShowUntil(10, "ui.map.questsTitle", "\"d_raiders\"", "2500 / 3000");
        Assert.Contains("k-iconbtn .k-btn--active", map);
    }

    // Taps on the sector map of the 1920x1080 screen (origin bottom left): with the drawer open
    // the 8000-unit sector fits at 0.131 px a unit around x 1126, y 540.
    [Fact]
    public void ATapOnTheSectorMapFliesOnlyInsideTheSectorAndWithThePinPlacesANamedMarker()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        using var game = Game.Start(server.Url);
        Play(game, "pilot");
        game.Send("key M", "wait 1", "click ui.nav.map.sector", "wait 1");
        game.ShowUntil(10, "map-foot", "4150 / 4100");

        // Past the sector's east edge, and in the danger band within 400 units of it, the tap is
        // refused: the ship stays by the station.
        game.Send("tap 1800 540", "tap 1640 540", "wait 2");
        Assert.Contains("4150 / 4100", game.ShowUntil(10, "map-foot"));
        game.Send("tap 1200 540");
        game.ShowUntil(20, "map-foot", "4565 / 4000");

        game.Send("click sectorMap.placeMarker", "tap 900 700", "wait 1");
        game.ShowUntil(10, "sectorMap.markerNamePlaceholder", "2275 / 2779");
        game.Send("type sectorMap.markerNamePlaceholder Beacon", "key Enter", "wait 1", "click ui.nav.map.markers");
        game.ShowUntil(10, "sectorMap.markersTitle", "\"Beacon\"");
    }

    [Fact]
    public void TheGalaxyListsTheSectorsOfTheOverviewAndATappedPinShowsItsCard()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        using var game = Game.Start(server.Url);
        Play(game, "pilot");
        game.Send("key M", "wait 1", "click ui.nav.map.galaxy");
        string galaxy = game.ShowUntil(10, "GalaxyView", "\"frontier\"", "sectorOverview.pvpOn", "ui.galaxy.boss");
        Assert.Contains("\"haven\"", galaxy);
        Assert.Contains("sectorOverview.pvpOff", galaxy);
        Assert.Contains("\"haven_gate\"", galaxy);

        // The frontier's pin (0.6, 0.45 of the field right of the drawer) picks its card, which has no portals.
        game.Send("tap 1261 584", "wait 1");
        game.ShowUntil(10, "sectorOverview.noPortals");
    }

    [Fact]
    public void ATurretIsBuiltLoadedPaidShownOnTheMapAndRemoved()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        using var game = Game.Start(server.Url);
        Play(game, "pilot");
        FlyToTheOre(game);

        // The turret 100 east of the ship; its card comes up beside it, its magazine empty.
        Build(game, null, 1080, 540);
        game.ShowUntil(20, "ui.struct.own", "0 / 100", "7,000");
        game.Send("click ui.struct.loadFor");
        game.ShowUntil(10, "20 / 100");
        game.Send("click ui.struct.payFor");
        game.ShowUntil(10, "6,800");

        game.Send("key M", "wait 1", "click ui.nav.map.outposts");
        game.ShowUntil(10, "ui.struct.showOnMap", "20 / 100");
        game.Send("click ui.struct.showOnMap");
        game.ShowUntil(10, "n-tab--on", "map-card", "ui.map.waypointSet");

        // Removal takes the confirm that the first press brings.
        game.Send("click ui.nav.map.outposts", "wait 1", "click ui.struct.remove");
        game.ShowUntil(10, "ui.struct.removeTitle");
        game.Send("click ui.struct.removeConfirm");
        Assert.DoesNotContain("ui.struct.showOnMap", game.ShowUntil(10, "ui.struct.page.empty"));
    }

    [Fact]
    public void ARigBesideTheDepositFillsAndItsStoreIsCollectedIntoTheHold()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        using var game = Game.Start(server.Url);
        Play(game, "pilot");
        FlyToTheOre(game);

        // The rig (5,000) 100 south of the ship, inside the deposit's range.
        Build(game, "5,000", 960, 420);
        game.ShowUntil(20, "ui.struct.own", "ui.struct.collectFor", "5,000");
        game.Send("wait 2", "click ui.struct.collectFor");
        game.ShowUntil(10, "0 / 500");
        // The hold's figure follows with the next player state.
        game.ShowWithout(10, new[] { "\"0 / 200\"" }, "h-hold__num");
    }

    [Fact]
    public void OnThePhoneTheBuildIsPlottedAheadNamedAndListedAmongTheOwnOutposts()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        using var game = Game.Start(server.Url, null, "-phone");
        Play(game, "pilot");
        // The phone's map keeps its place list in a sheet that the bar raises.
        game.Send("key M", "wait 1", "click ui.map.places", "wait 1", "click haven_ore @2");
        game.ShowUntil(10, "map-card", "ui.map.flyTo");
        game.Send("click ui.map.flyTo");
        game.ShowUntil(20, "map-foot", "4600 / 5000");

        game.Send("click ui.nav.map.outposts", "wait 1", "click ui.struct.build", "wait 1", "click ui.struct.choosePlace");
        game.ShowUntil(10, "p-build", "ui.struct.looksFree");
        game.Send("type ui.struct.name Bastion", "click ui.struct.placeFor");
        game.ShowUntil(10, "7,000");
        game.Send("key M", "wait 1", "click ui.nav.map.outposts", "wait 1", "click ui.mp.struct.mine");
        game.ShowUntil(10, "k-tab--active \"ui.mp.struct.mine\"", "\"Bastion\"");
    }

    [Fact]
    public void TheOutpostsPageListsTheTerritoriesWithTheirHolders()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        using var game = Game.Start(server.Url);
        Play(game, "pilot");
        game.Send("key M", "wait 1", "click ui.nav.map.outposts");
        string page = game.ShowUntil(10, "\"haven_core\"", "\"haven_rim\"", "[VGR]");
        Assert.Contains("ui.struct.territoryFree", page);
        Assert.Contains("\"haven_station\"", page);
        Assert.Contains("shop.needsLevel", page);
    }

}

// The rules: they run the engine's frames, which every live object shares, so not beside other tests.
[CollectionDefinition("map engine", DisableParallelization = true)]
public class MapEngineCollection { }

[Collection("map engine")]
public class MapRuleTests
{
    static MapRuleTests()
    {
        if (Environment.GetEnvironmentVariable("SELBEVAN_DATA") == null) Environment.SetEnvironmentVariable("SELBEVAN_DATA", Repo.TempDir());
    }


    static StructureInfo Turret(long price = 500, int minLevel = 1, int maxPerCharacter = 0) => new StructureInfo
    {
        Id = "turret", Kind = "turret", Price = price, MinLevel = minLevel, PlaceRadius = 1000,
        MinDistanceToLandmarks = 300, MinDistanceBetween = 150, MaxPerCharacter = maxPerCharacter,
    };

    [Fact]
    public void PlacementProblemNamesTheFirstRefusalInTheServersOrder()
    {
        // The ship at 4000/4000; a station east with a protection disc of 500, a portal north, an
        // ore deposit west, and one structure of the pilot's own 400 south.
        var welcome = new Welcome { SectorId = "s1", EntityId = 7, TickRateHz = 20, SnapshotRateHz = 10, RenderDelayIntervals = 0, SectorWidth = 10000, SectorHeight = 10000 };
        welcome.Landmarks.Add(new Landmark { Id = "st", Kind = LandmarkKind.Station, X = 4600, Y = 4000, Radius = 200, ProtectionRadius = 500 });
        welcome.Landmarks.Add(new Landmark { Id = "gate", Kind = LandmarkKind.Portal, X = 4000, Y = 3300, Radius = 100 });
        welcome.Landmarks.Add(new Landmark { Id = "ore", Kind = LandmarkKind.Deposit, X = 3400, Y = 4000, Radius = 50, ResourceId = "ore" });
        var catalogue = new Catalogue { Version = "m1" };
        catalogue.Ships.Add(new ShipTypeInfo { Id = "scout" });
        catalogue.Structures.Add(Turret());
        var delta = new DeltaSnapshot { Tick = 1, Full = true };
        delta.Entities.Add(new EntityDelta { EntityId = 7, Kind = EntityKind.Ship, X = 4000, Y = 4000, Hull = 100, MaxHull = 100 });
        var markers = new StructureMarkers();
        markers.Markers.Add(new StructureMarker { EntityId = 50, StructureId = "turret", X = 4000, Y = 4400 });
        var labels = new StructureLabels();
        labels.Labels.Add(new StructureLabel { EntityId = 50, StructureId = "turret", OwnerName = "pilot" });
        using var server = new SocketScript((n, offered) => (new[]
        {
            new ServerMessage { Welcome = welcome },
            new ServerMessage { Catalogue = catalogue },
            new ServerMessage { PlayerState = new PlayerState { Level = 3, Money = 1000, ActiveShipId = "scout" } },
            new ServerMessage { Delta = delta },
            new ServerMessage { StructureMarkers = markers },
            new ServerMessage { StructureLabels = labels },
        }, 0, null));
        using var client = new SessionClient(server.Url);
        var store = StructureStore.Get(client.Session);
        client.RunUntil(() => client.Session.HasSelf && store.Labels.Count == 1);

        Assert.Equal("", store.PlacementProblem(Turret(), 3800, 3800));
        // The level comes before the geometry, and a NaN is out of bounds before any distance.
        Assert.Equal("level_too_low", store.PlacementProblem(Turret(minLevel: 5), double.NaN, 0));
        Assert.Equal("structure_out_of_bounds", store.PlacementProblem(Turret(), double.NaN, 4000));
        Assert.Equal("structure_out_of_bounds", store.PlacementProblem(Turret(), 10001, 4000));
        Assert.Equal("", store.PlacementProblem(Turret(), 4000, 4999));
        Assert.Equal("structure_too_far", store.PlacementProblem(Turret(), 4000, 5100));
        // Inside the station's protection, though farther than the landmark distance; near the portal.
        Assert.Equal("structure_too_close_landmark", store.PlacementProblem(Turret(), 4150, 4000));
        Assert.Equal("structure_too_close_landmark", store.PlacementProblem(Turret(), 4000, 3500));
        // A rig needs a deposit in range of its rim, even with a range of zero.
        var rig = new StructureInfo { Id = "rig", Kind = "mining_rig", Price = 500, PlaceRadius = 1000, DepositRange = 0 };
        Assert.Equal("structure_no_deposit_in_range", store.PlacementProblem(rig, 3600, 4200));
        Assert.Equal("", store.PlacementProblem(rig, 3440, 4000));
        // Funds and the own-count cap come before the distance to another structure.
        Assert.Equal("insufficient_funds", store.PlacementProblem(Turret(price: 5000), 4000, 4350));
        Assert.Equal("structure_limit_character", store.PlacementProblem(Turret(maxPerCharacter: 1), 4000, 4350));
        Assert.Equal("structure_too_close_structure", store.PlacementProblem(Turret(), 4000, 4350));
        Assert.Equal("", store.PlacementProblem(Turret(), 4000, 4250));
        // An instance refuses before everything else.
        client.Session.Welcome.InstanceClosesAtUnixMs = 1;
        Assert.Equal("structure_sector_instanced", store.PlacementProblem(Turret(minLevel: 5), 4000, 4350));
    }

    [Fact]
    public void NavRulesPassTheirOwnCheckAndRouteOnlyThroughKnownLinks()
    {
        Assert.Empty(NavRules.SelfCheck());

        var links = new Dictionary<string, string[]>
        {
            ["a"] = new[] { "b", "c" },
            ["b"] = new[] { "d" },
            ["c"] = new[] { "", "e" },
            ["e"] = new[] { "d" },
        };
        IEnumerable<string> Links(string s) => links.TryGetValue(s, out var next) ? next : null;
        Assert.Equal(new[] { "a", "b", "d" }, NavRules.Route("a", "d", Links));
        Assert.Equal(new[] { "a" }, NavRules.Route("a", "a", Links));
        // d is a dead end: nothing leads back from it.
        Assert.Empty(NavRules.Route("d", "a", Links));
        Assert.Empty(NavRules.Route("a", "", Links));

        var landmarks = new List<Landmark>
        {
            new Landmark { Id = "to_b", Kind = LandmarkKind.Portal, X = 10, Y = 0, DestinationSectorId = "b" },
            new Landmark { Id = "ice", Kind = LandmarkKind.Deposit, X = 5, Y = 0, ResourceId = "ice" },
            new Landmark { Id = "ore", Kind = LandmarkKind.Deposit, X = 50, Y = 0, ResourceId = "ore" },
        };
        NavRules.Place Ask(QuestInfo quest) => NavRules.ForQuest(quest, "a", landmarks, 0, 0, null, Links);
        // A deposit waypoint with a target only takes deposits of that resource.
        var deposit = Ask(new QuestInfo { WaypointLandmarkKind = LandmarkKind.Deposit, ConditionTarget = "ore" });
        Assert.Equal("ore", deposit.Landmark?.Id);
        // Reaching the sector one is in, or one with no route, points nowhere.
        Assert.False(Ask(new QuestInfo { ConditionKind = QuestConditionKind.ReachSector, ConditionTarget = "a" }).Found);
        Assert.False(Ask(new QuestInfo { ConditionKind = QuestConditionKind.ReachSector, ConditionTarget = "zz" }).Found);
        var far = Ask(new QuestInfo { ConditionKind = QuestConditionKind.ReachSector, ConditionTarget = "d" });
        Assert.True(far.Found);
        Assert.Equal("to_b", far.Landmark.Id);
        Assert.Equal("d", far.FinalSector);
        // A delivery target needs all three parts.
        Assert.False(Ask(new QuestInfo { ConditionKind = QuestConditionKind.DeliverToStation, ConditionTarget = "b/station" }).Found);
        Assert.False(Ask(new QuestInfo { ConditionKind = QuestConditionKind.DeliverToStation, ConditionTarget = "b//ore" }).Found);
        Assert.True(Ask(new QuestInfo { ConditionKind = QuestConditionKind.DeliverToStation, ConditionTarget = "b/station/ore" }).Found);
        // Kill quests with no NPC list fall back to the zone answer, which is empty here.
        Assert.False(Ask(new QuestInfo { ConditionKind = QuestConditionKind.DestroyNpcs, ConditionTarget = "raider" }).Found);
    }

    [Fact]
    public void OverviewFetchesOnceAtATimeKeepsTheLastGoodListOnFailureAndWaitsBetweenGoodFetches()
    {
        using var sectors = new SectorsServer();
        SynchronizationContext.SetSynchronizationContext(null);
        var host = new GameObject("map");
        try
        {
            host.AddComponent<Awaiters>();
            var session = host.AddComponent<GameSession>();
            session.Configure(new ApiClient(sectors.Url));
            var store = new MapStore(session);
            void Settle()
            {
                var end = DateTime.UtcNow.AddSeconds(15);
                while (store.Overview == MapStore.OverviewState.Loading && DateTime.UtcNow < end) { EngineHost.RunFrame(); Thread.Sleep(15); }
            }

            // A failed fetch leaves the list empty and lets the next call fetch at once.
            sectors.Failing = true;
            store.RefreshOverview();
            store.RefreshOverview(true);
            Settle();
            Assert.Equal(MapStore.OverviewState.Failed, store.Overview);
            Assert.Equal(1, sectors.Requests);
            Assert.Null(store.Sector("haven"));

            sectors.Failing = false;
            store.RefreshOverview();
            Settle();
            Assert.Equal(MapStore.OverviewState.Ready, store.Overview);
            Assert.Equal(2, sectors.Requests);
            Assert.Equal(1, store.OverviewRevision);
            Assert.Single(store.Sector("haven").portals);
            Assert.Equal("frontier", store.Sector("haven").portals[0].destination_sector_id);

            // Within the interval only a forced refresh fetches; its failure keeps the last list.
            store.RefreshOverview();
            Assert.Equal(MapStore.OverviewState.Ready, store.Overview);
            sectors.Failing = true;
            store.RefreshOverview(true);
            Settle();
            Assert.Equal(3, sectors.Requests);
            Assert.Equal(MapStore.OverviewState.Failed, store.Overview);
            Assert.NotNull(store.Sector("frontier"));
            Assert.Equal(1, store.OverviewRevision);
        }
        finally { UnityEngine.Object.DestroyImmediate(host); }
    }
}

// Answers /api/sectors with two sectors, or 500 while failing, and counts the requests.
sealed class SectorsServer : LocalServer
{
    int requests;
    public volatile bool Failing;

    public int Requests => Volatile.Read(ref requests);

    protected override async Task Answer(HttpListenerContext context)
    {
        try
        {
            if (context.Request.Url.AbsolutePath == "/api/sectors")
            {
                Interlocked.Increment(ref requests);
                if (Failing) context.Response.StatusCode = 500;
                else
                {
                    var body = System.Text.Encoding.UTF8.GetBytes("{\"sectors\":[" +
                        "{\"id\":\"haven\",\"name_key\":\"haven\",\"portals\":[{\"id\":\"g\",\"destination_sector_id\":\"frontier\"}]}," +
                        "{\"id\":\"frontier\",\"name_key\":\"frontier\",\"portals\":[]}]}");
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(body);
                }
            }
            else context.Response.StatusCode = 404;
            context.Response.Close();
        }
        catch (Exception) { }
    }
}
