using System.Text.RegularExpressions;
using Priviria.V1;
using Selbevan.Client;
using Xunit;

namespace Selbevan.Tests;

// In flight: collecting and the portal through the game's own input, and the snapshot playback
// that every entity on screen rests on.
public class FlightTests
{
    // Past the faction and name pickers that a new account meets, onto the flight HUD.
    static void FlyFromTheStation(Game game) => Pilots.Fly(game, "pilot", "h-hold__num", "0 / 200");

    [Fact]
    public void ClickingTheResourceFliesThereAndFillsTheHold()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        using var game = Game.Start(server.Url);
        FlyFromTheStation(game);
        // The sample ore lies 250 east and 400 north of the ship, 1.2 pixels a unit from the
        // centre of the 1920x1080 screen (origin bottom left).
        game.Send("tap 1260 1020");
        game.ShowUntil(20, "h-hold__num", "5 / 200");
    }

    [Fact]
    public void PortalBelowItsLevelIsRefusedWithTheLevelNotice()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        using var game = Game.Start(server.Url);
        FlyFromTheStation(game);
        // East at 320 units a second to the portal 2350 units away.
        game.Send("hold D 7.2", "wait 7.6");
        game.ShowUntil(20, "ui.nav.dock.portal");
        game.Send("key F");
        game.ShowUntil(10, "h-toast", "portal.minLevel");
    }

    [Fact]
    public void TargetKeyPicksOnlyWithinRangeAndEscapeDropsTheTarget()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        using var game = Game.Start(server.Url);
        FlyFromTheStation(game);
        // The sample raider is 1983 units away, past the 1600 units the target key reaches.
        game.Send("key E", "wait 1");
        Thread.Sleep(1000);
        Assert.DoesNotContain("h-target__name", game.ShowUntil(10, "h-hold__num"));
        // 700 units toward it, then it is in reach.
        game.Send("tap 261 1006", "wait 3");
        Thread.Sleep(3000);
        game.Send("key E");
        game.ShowUntil(10, "h-target__name", "raider  1");
        game.Send("key Escape");
        game.ShowWithout(10, new[] { "h-target__name" }, "h-hold__num");
    }

    [Fact]
    public void DigitKeySelectsTheAmmoSlotAndTheServerConfirmsIt()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        using var game = Game.Start(server.Url);
        FlyFromTheStation(game);
        // The slot shown on is the one the server's PlayerState names; its name is the fourth line below.
        var on = new Regex(@"h-slot--on\n(?:.*\n){3}.*h-slot__name ""laser_x2""");
        Assert.DoesNotMatch(on, game.ShowUntil(10, "laser_x2"));
        game.Send("key 2", "wait 1.5");
        Thread.Sleep(1500);
        Assert.Matches(on, game.ShowUntil(10, "laser_x2"));
    }

    [Fact]
    public void OnlyEnergyRefusalsCountAsRefusals()
    {
        var energy = new ServerMessage { AbilityActivationResult = new AbilityActivationResult { Reason = EnergyRules.AbilityRefused } };
        var cooldown = new ServerMessage { AbilityActivationResult = new AbilityActivationResult { Reason = "ability_cooldown" } };
        var notice = new ServerMessage { EnergyNotice = new EnergyNotice() };
        Assert.Equal(EnergyRules.AbilityRefused, EnergyRules.Refusal(energy));
        Assert.Null(EnergyRules.Refusal(cooldown));
        Assert.Equal("", EnergyRules.Refusal(notice));
        Assert.Null(EnergyRules.Refusal(new ServerMessage { CollectResult = new CollectResult() }));
    }

    [Fact]
    public void PhoneBuildsTheTouchStickAndButtons()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        using var game = Game.Start(server.Url, null, "-phone");
        game.LogIn("pilot", "secret123");
        game.ShowUntil(40, "VirtualStick .t-stick", ".t-btn .t-fire");
    }

    [Fact]
    public void PredictorFoldsASmallGapInAndSnapsOnALargeOne()
    {
        var predictor = new ShipPredictor();
        predictor.Configure(5000, 20, 10);
        predictor.SetMaxSpeed(320);
        predictor.Reconcile(new ShipPredictor.State { X = 100, Y = 50 }, 0);

        // The server says 95: drawn where it was, less one frame's 12 % of the 5 unit gap.
        predictor.Reconcile(new ShipPredictor.State { X = 95, Y = 50 }, 0.1);
        Assert.True(predictor.Step(0.016, 0.1, out var drawn));
        Assert.Equal(99.4, drawn.X, 6);
        Assert.Equal(50, drawn.Y, 6);

        // 205 units off is past the 120 unit limit: adopted at once, the old correction dropped.
        predictor.Reconcile(new ShipPredictor.State { X = 300, Y = 50 }, 0.2);
        predictor.Step(0.016, 0.2, out drawn);
        Assert.Equal(300, drawn.X, 6);
    }

    static Dictionary<ulong, EntityState> Ship(double x, double rotationDegrees, double vx = 0) => new()
    {
        [7] = new EntityState { Id = 7, X = x, Rotation = rotationDegrees * Math.PI / 180, Vx = vx },
    };

    [Fact]
    public void PlaybackInterpolatesBehindTheNewestAndExtrapolatesAtMostOneInterval()
    {
        var buffer = new SnapshotBuffer();
        // 10 ticks and 10 snapshots a second, played 1.5 snapshots behind the newest.
        buffer.Configure(10, 10, 1.5);
        buffer.Push(Ship(0, 350), 10);
        buffer.Push(Ship(100, 10), 11);
        buffer.Push(Ship(200, 10, 1000), 12);

        // Playback at tick 10.5: halfway, turning the short way through 0 degrees.
        var mid = buffer.Sample(0).Single();
        Assert.False(buffer.IsExtrapolating);
        Assert.Equal(50, mid.X, 6);
        Assert.Equal(0, Math.Sin(mid.Rotation), 6);
        Assert.True(Math.Cos(mid.Rotation) > 0.999);

        // 0.2 s later playback is half a tick past the newest: dead reckoning on its velocity.
        var ahead = buffer.Sample(0.2).Single();
        Assert.True(buffer.IsExtrapolating);
        Assert.Equal(250, ahead.X, 6);

        // Long after, the reckoning stops one snapshot interval past the newest.
        var stalled = buffer.Sample(1.2).Single();
        Assert.Equal(300, stalled.X, 6);

        // A snapshot that comes in during the reckoning takes over where the ship was shown,
        // without a jump ahead.
        var resumed = new SnapshotBuffer();
        resumed.Configure(10, 10, 1.5);
        resumed.Push(Ship(0, 0, 1000), 10);
        resumed.Push(Ship(100, 0, 1000), 11);
        resumed.Push(Ship(200, 0, 1000), 12);
        resumed.Sample(0);
        Assert.Equal(250, resumed.Sample(0.2).Single().X, 6);
        resumed.Push(Ship(300, 0, 1000), 13);
        Assert.Equal(250, resumed.Sample(0.2).Single().X, 6);
    }
}
