// Stand-in for the game's server: the flight intents (ammo slots, ability, collect, portal); fire, target and boost change nothing here.
using Priviria.V1;

namespace Selbevan.Server;

public sealed partial class GameSocket
{
    private const double CollectSlack = 50;
    private const double PortalSlack = 200;
    private const int ResourceRespawnSeconds = 20;
    // As /api/sectors lists the sector behind the sample portal.
    private const int FrontierMinLevel = 3;

    // Collected sample resources, gone from the sector until the time kept here.
    private static readonly Dictionary<ulong, DateTimeOffset> collected = new();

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

    private void Ability()
    {
        var reason = string.IsNullOrEmpty(pilot.State.EquippedAbilityId) ? "no_ability" : "ok";
        Send(new ServerMessage { AbilityActivationResult = new AbilityActivationResult { Reason = reason } });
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
                var holding = state.Cargo.FirstOrDefault(c => c.ResourceId == resource);
                if (holding == null) state.Cargo.Add(new CargoHolding { ResourceId = resource, Count = count });
                else holding.Count += count;
                collected[entity.EntityId] = DateTimeOffset.UtcNow.AddSeconds(ResourceRespawnSeconds);
                pilot.StateChanged();
                result.Reason = "ok";
                var log = new LogBatch();
                log.Entries.Add(new LogEntry { Code = "resource_collected", ItemId = resource, Amount = count });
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
        pilot.HasTarget = pilot.HasHeading = false;
        pilot.Vx = pilot.Vy = 0;
        pilot.X = Sample.SectorWidth / 2;
        pilot.Y = Sample.SectorHeight / 2;
        Send(new ServerMessage { Welcome = SectorWelcome() });
        GreetMap();
        needFull = true;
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
