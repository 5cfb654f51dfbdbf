// Stand-in for the game's server: the flight intents (ammo slots, ability, boost, collect, portal) and the respawn; fire and target change nothing here.
using Priviria.V1;

namespace Selbevan.Server;

public sealed partial class GameSocket
{
    private const double CollectSlack = 50;
    private const double PortalSlack = 200;
    private const int ResourceRespawnSeconds = 20;
    // As /api/sectors lists the sector behind the sample portal.
    private const int FrontierMinLevel = 3;

    // The held ability every pilot starts with, for the boost key.
    public const string AfterburnerId = "afterburner";

    // Collected sample resources, gone from the sector until the time kept here.
    private static readonly Dictionary<ulong, DateTimeOffset> collected = new();
    // Pilots at 0 hull and when they come back.
    private static readonly Dictionary<Pilot, DateTimeOffset> respawnAt = new();
    // When each pilot's energy was last brought up to date.
    private static readonly Dictionary<Pilot, DateTimeOffset> energyAt = new();
    // The equipped ability's cooldown and effect, until these times.
    private static readonly Dictionary<Pilot, (DateTimeOffset cooldown, DateTimeOffset effect)> abilityUntil = new();

    // While this client holds the boost: when the energy was last drained.
    private DateTimeOffset? boostDrainedAt;

    public static void AddFlightTo(Catalogue c)
    {
        c.Abilities.Add(new AbilityInfo
        {
            Id = AfterburnerId, NameKey = AfterburnerId, Kind = "speed_boost", MinLevel = 1, Price = 5000, Currency = Currency.Money,
            Held = true, DrainPerSecond = 25, Magnitude = 1.6,
        });
    }

    /// <summary>False for a sample entity that was collected and has not come back yet; call under World.Gate.</summary>
    public static bool Present(EntityDelta entity) =>
        !collected.TryGetValue(entity.EntityId, out var until) || until <= DateTimeOffset.UtcNow;

    private void SelectAmmo(SelectAmmoSlot intent)
    {
        var slots = intent.Inventory2 ? pilot.State.AmmoSlots2 : pilot.State.AmmoSlots1;
        if (intent.Index < 0 || intent.Index >= slots.Count || string.IsNullOrEmpty(slots[intent.Index])) return;
        if (intent.Inventory2) pilot.State.ActiveAmmoSlot2 = intent.Index;
        else pilot.State.ActiveAmmoSlot = intent.Index;
        pilot.StateChanged();
    }

    /// <summary>ShopAction SetAmmoSlots: the slot lists and active slots as given, owned ammo only.</summary>
    private ShopResult SetAmmoSlots(ShopAction action)
    {
        var result = new ShopResult { Kind = action.Kind };
        foreach (var id in action.AmmoSlots1.Concat(action.AmmoSlots2))
            if (id.Length > 0 && !pilot.State.Ammo.Any(a => a.ItemId == id))
            {
                result.Reason = "not_owned";
                return result;
            }
        var state = pilot.State;
        state.AmmoSlots1.Clear();
        state.AmmoSlots1.Add(action.AmmoSlots1);
        state.AmmoSlots2.Clear();
        state.AmmoSlots2.Add(action.AmmoSlots2);
        state.ActiveAmmoSlot = Math.Clamp(action.ActiveAmmoSlot, 0, Math.Max(0, state.AmmoSlots1.Count - 1));
        state.ActiveAmmoSlot2 = Math.Clamp(action.ActiveAmmoSlot2, 0, Math.Max(0, state.AmmoSlots2.Count - 1));
        pilot.StateChanged();
        result.Reason = "ok";
        return result;
    }

    private AbilityInfo Equipped() => Sample.Catalogue.Abilities.FirstOrDefault(a => a.Id == pilot.State.EquippedAbilityId);

    /// <summary>The equipped ability is used: its energy cost paid, its cooldown and effect started; an empty reason is success.</summary>
    private void Ability()
    {
        var ability = Equipped();
        var now = DateTimeOffset.UtcNow;
        Regen();
        string reason = "";
        if (ability == null || ability.Held) reason = "no_ability";
        else if (abilityUntil.TryGetValue(pilot, out var until) && until.cooldown > now) reason = "ability_cooldown";
        else if (pilot.State.Energy < ability.EnergyCost) reason = "ability_insufficient_energy";
        else
        {
            pilot.State.Energy -= ability.EnergyCost;
            abilityUntil[pilot] = (now.AddSeconds(ability.CooldownSeconds), now.AddSeconds(ability.DurationSeconds));
            pilot.StateChanged();
        }
        Send(new ServerMessage { AbilityActivationResult = new AbilityActivationResult { Reason = reason } });
    }

    /// <summary>The energy and the ability's cooldown and effect left, as of this PlayerState.</summary>
    private void FlightState(PlayerState state)
    {
        var now = DateTimeOffset.UtcNow;
        Regen();
        abilityUntil.TryGetValue(pilot, out var until);
        state.AbilityCooldownRemaining = Math.Max(0, (until.cooldown - now).TotalSeconds);
        state.AbilityEffectRemaining = Math.Max(0, (until.effect - now).TotalSeconds);
    }

    /// <summary>The boost key, held or let go; only with the held ability equipped and energy left.</summary>
    private void Boost(BoostIntent intent)
    {
        Regen();
        var on = intent.Boosting && Equipped()?.Held == true && pilot.Hull > 0;
        if (on && pilot.State.Energy <= 0)
        {
            Send(new ServerMessage { EnergyNotice = new EnergyNotice { Reason = "boost_insufficient_energy" } });
            on = false;
        }
        boostDrainedAt = on ? DateTimeOffset.UtcNow : null;
        if (pilot.State.BoostActive == on) return;
        pilot.State.BoostActive = on;
        pilot.StateChanged();
    }

    /// <summary>The energy regenerated since it was last brought up to date, as the client's gauge counts it; none while boosting.</summary>
    private void Regen()
    {
        var now = DateTimeOffset.UtcNow;
        var state = pilot.State;
        if (energyAt.TryGetValue(pilot, out var since) && !state.BoostActive)
            state.Energy = Math.Min(state.MaxEnergy, state.Energy + state.EnergyRegenPerSecond * (now - since).TotalSeconds);
        energyAt[pilot] = now;
    }

    /// <summary>Once a tick: the held boost drains energy until none is left; a ship at 0 hull comes back at its sector's start after the respawn time.</summary>
    private void TickFlight()
    {
        var now = DateTimeOffset.UtcNow;
        if (boostDrainedAt is { } since)
        {
            var state = pilot.State;
            state.Energy = Math.Max(0, state.Energy - (Equipped()?.DrainPerSecond ?? 0) * (now - since).TotalSeconds);
            boostDrainedAt = energyAt[pilot] = now;
            if (state.Energy <= 0 || pilot.Hull <= 0)
            {
                if (state.Energy <= 0) Send(new ServerMessage { EnergyNotice = new EnergyNotice { Reason = "boost_insufficient_energy" } });
                boostDrainedAt = null;
                state.BoostActive = false;
                pilot.StateChanged();
            }
        }

        if (pilot.Hull > 0) return;
        if (!respawnAt.TryGetValue(pilot, out var at))
        {
            respawnAt[pilot] = now.AddSeconds(Sample.RespawnSeconds);
            pilot.HasTarget = pilot.HasHeading = false;
            pilot.Vx = pilot.Vy = 0;
            return;
        }
        if (at > now) return;
        // Back in the same sector: a Welcome here would leave the client's death overlay up.
        respawnAt.Remove(pilot);
        pilot.Hull = pilot.MaxHull;
        pilot.Shield = pilot.MaxShield;
        pilot.Rotation = -Math.PI / 2;
        PlaceAtStart();
    }

    /// <summary>A sample resource within the collect radius goes into the hold, as far as it fits.</summary>
    private void Collect(CollectIntent intent)
    {
        var result = new CollectResult { EntityId = intent.EntityId };
        var entity = Sample.Entities().FirstOrDefault(e => e.EntityId == intent.EntityId && Present(e));
        var state = pilot.State;
        if (entity == null || entity.Kind != EntityKind.Resource) result.Reason = "not_found";
        else if (Distance(entity.X, entity.Y) > state.CollectRadius + CollectSlack) result.Reason = "out_of_range";
        else
        {
            long held = state.Cargo.Sum(c => c.Count);
            long room = state.CargoCapacity - held;
            if (room <= 0) result.Reason = "cargo_full";
            else
            {
                var resource = Sample.Catalogue.Resources[(int)entity.ResourceType - 1].Id;
                var count = Math.Min(room, (long)entity.Amount);
                Give(AuctionItemKind.Resource, resource, count);
                collected[entity.EntityId] = DateTimeOffset.UtcNow.AddSeconds(ResourceRespawnSeconds);
                pilot.StateChanged();
                result.Reason = "ok";
                var log = new LogBatch();
                log.Entries.Add(new LogEntry { Code = "resource_collected", ItemId = resource, Amount = count });
                // Accepted collect quests and mining contracts of this resource count it, up to their goal.
                foreach (var active in state.ActiveQuests)
                {
                    var contract = state.ActiveContracts.FirstOrDefault(c => c.Quest.Id == active.QuestId);
                    var quest = contract?.Quest ?? Sample.Catalogue.Quests.FirstOrDefault(q => q.Id == active.QuestId);
                    if (quest?.ConditionKind is not (QuestConditionKind.CollectResource or QuestConditionKind.DeliverResource)
                        || quest.ConditionTarget != resource || active.Progress >= quest.ConditionCount) continue;
                    var step = Math.Min(count, quest.ConditionCount - active.Progress);
                    active.Progress += step;
                    if (contract != null) contract.Progress = active.Progress;
                    log.Entries.Add(new LogEntry { Code = "quest_progress", ItemId = quest.Id, Amount = step });
                }
                Send(new ServerMessage { Log = log });
            }
        }
        Send(new ServerMessage { CollectResult = result });
    }

    /// <summary>The sample portal, when near and the level allows: the ship jumps and the new sector's Welcome follows.</summary>
    private void Portal(EnterPortal request)
    {
        var result = new EnterPortalResult();
        var portal = Sample.Welcome(session.Account, pilot.EntityId).Landmarks
            .FirstOrDefault(l => l.Kind == LandmarkKind.Portal && l.Id == request.PortalId);
        if (portal == null || pilot.Sector != Sample.SectorId) result.Reason = "not_found";
        else if (Distance(portal.X, portal.Y) > portal.Radius + PortalSlack) result.Reason = "too_far";
        else if (pilot.State.Level < FrontierMinLevel)
        {
            result.Reason = "min_level";
            result.RequiredLevel = FrontierMinLevel;
        }
        else result.Reason = "ok";
        Send(new ServerMessage { EnterPortalResult = result });
        if (result.Reason != "ok") return;

        pilot.Sector = portal.DestinationSectorId;
        PlaceAtStart();
        Send(new ServerMessage { Welcome = SectorWelcome() });
        GreetMap();
        needFull = true;
    }

    /// <summary>Where a ship appears in its sector: beside the station at home, else at the west edge, away from
    /// the middle where the home station stands (World docks by position alone).</summary>
    private void PlaceAtStart()
    {
        var home = pilot.Sector == Sample.SectorId;
        PlaceAt(home ? Sample.StationX + 150 : 1000, home ? Sample.StationY + 100 : Sample.SectorHeight / 2);
    }

    /// <summary>The ship stops and stands at the point.</summary>
    private void PlaceAt(double x, double y)
    {
        pilot.HasTarget = pilot.HasHeading = false;
        pilot.Vx = pilot.Vy = 0;
        pilot.X = x;
        pilot.Y = y;
    }

    /// <summary>The Welcome of the pilot's sector: the sample one, or the bare sector behind its portal.</summary>
    private Welcome SectorWelcome()
    {
        var welcome = Sample.Welcome(session.Account, pilot.EntityId);
        if (pilot.Sector == Sample.SectorId) return welcome;
        welcome.SectorId = pilot.Sector;
        welcome.SafeSector = false;
        welcome.PvpEnabled = true;
        welcome.Landmarks.Clear();
        welcome.NpcAreas.Clear();
        welcome.Territories.Clear();
        return welcome;
    }

    private double Distance(double x, double y)
    {
        double dx = x - pilot.X, dy = y - pilot.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }
}
