using Priviria.V1;
using Selbevan.Client;
using Xunit;

namespace Selbevan.Tests;

// In flight, the HUD's answers to the server: death and respawn, the held boost running out of
// energy, an ability used, and the portal once the level allows it.
public class FlightHudTests
{
    // A game-master command typed into the staff console's command line, then the console closed.
    static void Admin(Game game, string command, string answer)
    {
        game.Send("key P", "wait 0.5", "key Ctrl+Shift+K", "wait 0.5", "type ui.admin.cli.placeholder " + command, "key Enter");
        game.ShowUntil(10, "adm-entry__text", answer);
        game.Send("key Escape", "wait 0.5");
    }

    static void OpenShip(Game game) =>
        game.Send("key Tab", "wait 1", "click ui.nav.ship", "wait 1", "click ui.nav.ship.fit", "wait 1");

    [Fact]
    public void HullAtZeroShowsTheDeathOverlayAndTheShipComesBackAfterTheRespawnTime()
    {
        using var server = Server.Start("--account", "pilot:secret123", "--admin", "pilot");
        using var game = Pilots.Play(server, "pilot")[0];
        Admin(game, "hull pilot 0", "pilot's hull is now 0 of 1000.");
        game.ShowUntil(10, "\"death.title\"", "\"death.noCargoLost\"", "h-side__num \"0\"");
        // The sample sector's five seconds later the ship is whole and the overlay gone.
        game.ShowWithout(15, new[] { "death.title" }, "h-side__num .h-side__num--4 \"1000\"");
    }

    [Fact]
    public void HoldingTheBoostKeyBurnsEnergyUntilTheServerSaysItRanOut()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        using var game = Pilots.Play(server, "pilot")[0];
        OpenShip(game);
        game.Send("click afterburner", "wait 1.5");
        game.ShowUntil(10, "k-notice__title \"ui.shop.done.equipped\"");
        // 100 energy at 25 a second: four seconds of boost.
        game.Send("key Tab", "wait 0.5", "hold R 6");
        game.ShowUntil(10, "h-orb .e-orb--hold .e-orb--boost");
        game.ShowUntil(10, "e-note--refused \"ui.energy.insufficient\"");
    }

    [Fact]
    public void AbilityKeyUsesTheBoughtAbilityPaysItsEnergyAndStartsItsCooldown()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        using var game = Pilots.Play(server, "pilot")[0];
        game.Send("key Tab", "wait 1", "click ui.nav.trade", "wait 1", "click ui.nav.trade.shop", "wait 1",
            "click abilities", "wait 1", "click speed_boost", "wait 1", "click shop.buy", "wait 1.5");
        game.ShowUntil(10, "k-notice__title \"ui.shop.done.bought\"");
        game.Send("click ui.nav.ship", "wait 1", "click ui.nav.ship.fit", "wait 1", "click speed_boost", "wait 1.5");
        game.ShowUntil(10, "k-notice__title \"ui.shop.done.equipped\"");
        game.Send("key Tab", "wait 0.5", "key R");
        // 20 of the 100 energy paid; the 30 second cooldown and the 5 second effect run.
        game.ShowUntil(10, "h-orb .h-orb--cooling .h-orb--active", "h-orb__time \"30\"", "hud.energy  8");
    }

    [Fact]
    public void PortalWithTheLevelRaisedTakesTheShipIntoTheNextSector()
    {
        using var server = Server.Start("--account", "pilot:secret123", "--admin", "pilot");
        using var game = Pilots.Play(server, "pilot")[0];
        Admin(game, "level pilot 3", "pilot is now level 3.");
        game.ShowUntil(10, "lvl__num \"3\"");
        // East at 320 units a second to the portal 2350 units away.
        game.Send("hold D 7.2", "wait 7.6");
        game.ShowUntil(20, "ui.nav.dock.portal");
        game.Send("key F");
        game.ShowUntil(10, "h-sector .shadow \"frontier  ·");
    }
}

// The energy gauge between snapshots, which the boost rests on: a boost drains at its rate and
// nothing regenerates meanwhile, a pause runs out before regeneration starts, the pool caps it,
// and a catalogue without energy leaves the snapshot's value standing.
[Collection("engine")]
public class EnergyModelTests
{
    static EnergyModelTests()
    {
        if (Environment.GetEnvironmentVariable("SELBEVAN_DATA") == null) Environment.SetEnvironmentVariable("SELBEVAN_DATA", Repo.TempDir());
    }

    static void Set(GameSession session, string property, object value) =>
        typeof(GameSession).GetProperty(property).SetValue(session, value);

    static PlayerState Snapshot(double energy, bool boosting, double pause = 0) => new()
    {
        Energy = energy, MaxEnergy = 100, EnergyRegenPerSecond = 5, BoostActive = boosting,
        EnergyRegenDelayRemaining = pause, EquippedAbilityId = "afterburner",
    };

    [Fact]
    public void BoostDrainsThenAPauseRunsOutBeforeRegenerationUpToThePool()
    {
        using var client = new SessionClient("http://127.0.0.1:" + Repo.FreePort());
        var session = client.Session;
        var catalogue = new Catalogue();
        catalogue.Ships.Add(new ShipTypeInfo { Id = "scout", MaxEnergy = 100 });
        catalogue.Abilities.Add(new AbilityInfo { Id = "afterburner", Held = true, DrainPerSecond = 25 });
        Set(session, "Catalogue", catalogue);
        var energy = session.Energy;

        Set(session, "Player", Snapshot(50, true));
        energy.Tick(session, 1);
        Assert.Equal(25, energy.Current, 6);
        energy.Tick(session, 2);
        Assert.Equal(0, energy.Current, 6);

        // A new snapshot resets the mirror: 1.5 s of pause, then 5 a second.
        Set(session, "Player", Snapshot(10, false, 1.5));
        energy.Tick(session, 1);
        Assert.Equal(10, energy.Current, 6);
        Assert.True(energy.RegenPaused);
        energy.Tick(session, 1);
        Assert.Equal(10, energy.Current, 6);
        energy.Tick(session, 1);
        Assert.Equal(15, energy.Current, 6);
        energy.Tick(session, 100);
        Assert.Equal(100, energy.Current, 6);

        // No ship with a pool: the economy is dormant and nothing moves.
        Set(session, "Catalogue", new Catalogue());
        Set(session, "Player", Snapshot(40, true));
        energy.Tick(session, 1);
        Assert.False(energy.Live);
        Assert.Equal(40, energy.Current, 6);
    }
}
