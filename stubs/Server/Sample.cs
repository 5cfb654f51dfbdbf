// Stand-in for the game's server: the sample catalogue, the one sector and the player's starting state.
using Priviria.V1;

namespace Selbevan.Server;

public static class Sample
{
    public const string SectorId = "haven";
    public const string StationId = "haven_station";
    public const string PortalId = "haven_gate";
    public const int TickRateHz = 10;
    public const double SectorWidth = 8000;
    public const double SectorHeight = 8000;
    public const double StationX = 4000, StationY = 4000, StationRadius = 300;
    public const double ArrivalRadius = 10;
    public const double RespawnSeconds = 5;
    public const string LegalVersion = "2025-01";

    public static readonly Catalogue Catalogue = BuildCatalogue();

    private static Catalogue BuildCatalogue()
    {
        var c = new Catalogue
        {
            Version = "sample-1",
            ChatMaxMessageLength = 200,
            MapMarkerMax = 10,
            MapMarkerNameMaxLength = 24,
            ClanMaxMembers = 20,
            ClanMotdMaxLength = 200,
            ClanCreationCost = 10000,
            GroupMaxMembers = 4,
            FriendsMax = 50,
            TalentFirstPointLevel = 2,
            TalentPointsPerLevel = 1,
            TradeRangeUnits = 600,
            ShipSellFraction = 0.5,
            OverhaulDiscountFraction = 0.8,
            RepairHullPricePerPoint = 2,
            RepairShieldPricePerPoint = 1,
            RepairEnergyPricePerPoint = 1,
            ExtraModuleSlotPrice = 5000,
            PremiumExchange = new PremiumExchangeInfo { Rate = 100, MinAmount = 10, DailyLimit = 1000 },
        };
        c.Factions.Add(new FactionInfo { Id = "ember", NameKey = "ember", ColorToken = "--faction-ember", Symbol = "triangle" });
        c.Factions.Add(new FactionInfo { Id = "tide", NameKey = "tide", ColorToken = "--faction-tide", Symbol = "hexagon" });
        c.Factions.Add(new FactionInfo { Id = "lumen", NameKey = "lumen", ColorToken = "--faction-lumen", Symbol = "diamond" });

        c.Ships.Add(Ship("scout", 1, 0, 1000, 320, 200, 2, 1, 1, 0, 1));
        c.Ships.Add(Ship("hauler", 3, 25000, 1800, 240, 800, 2, 2, 1, 1, 2));
        c.Ships.Add(Ship("warden", 6, 80000, 3200, 280, 400, 4, 3, 2, 1, 3));

        c.Modules.Add(Module("laser_mk1", ModuleKind.Laser, 2500, 20));
        c.Modules.Add(Module("shield_mk1", ModuleKind.Shield, 2000, 150));
        c.Modules.Add(Module("engine_mk1", ModuleKind.Engine, 3000, 0.1));
        c.Modules.Add(Module("repair_mk1", ModuleKind.Repair, 3500, 5));

        c.Weapons.Add(new WeaponInfo { Id = "laser", NameKey = "laser", Range = 600, FireRate = 2, EnergyCost = 1 });
        c.Weapons.Add(new WeaponInfo { Id = "rocket", NameKey = "rocket", Range = 800, FireRate = 0.5, EnergyCost = 4 });
        c.Ammo.Add(Ammo("laser_x1", "laser", 1, 0, true));
        c.Ammo.Add(Ammo("laser_x2", "laser", 2, 10, false));
        c.Ammo.Add(Ammo("rocket_r1", "rocket", 3, 50, false));

        c.Resources.Add(new ResourceInfo { Id = "ore", NameKey = "ore", ColorToken = "--value-cargo", SellPricePerUnit = 10 });
        c.Resources.Add(new ResourceInfo { Id = "crystal", NameKey = "crystal", ColorToken = "--info", SellPricePerUnit = 40 });

        c.Npcs.Add(new NPCInfo { Id = "raider", NameKey = "raider", Level = 1, VisualSize = 40, CollisionRadius = 20 });

        c.PremiumPackages.Add(new PremiumPackage { Id = "gems_small", NameKey = "gems_small", Order = 1, Amount = 100, PriceAmount = 199, PriceCurrency = "EUR" });
        c.PremiumPackages.Add(new PremiumPackage { Id = "gems_large", NameKey = "gems_large", Order = 2, Amount = 600, PriceAmount = 999, PriceCurrency = "EUR" });
        Handbook.AddTo(c);
        GameSocket.AddSocialTo(c);
        StationSample.AddTo(c);
        ShopSample.AddTo(c);
        GameSocket.AddFlightTo(c);
        PilotSample.AddTo(c);
        GameSocket.AddMapTo(c);
        GameSocket.AddEventsTo(c);
        // The version follows the content, so a cached catalogue is replaced when sample content changes.
        c.Version = "sample-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Google.Protobuf.MessageExtensions.ToByteArray(c)))[..8].ToLowerInvariant();
        return c;
    }

    private static ShipTypeInfo Ship(string id, int minLevel, long price, int hull, double speed, long cargo,
        int lasers, int shields, int engines, int repairs, int drones) => new()
    {
        Id = id, NameKey = id, MinLevel = minLevel, Price = price, Currency = Currency.Money, Hull = hull,
        MaxSpeed = speed, CargoCapacity = cargo, LaserSlots = lasers, ShieldSlots = shields, EngineSlots = engines,
        RepairSlots = repairs, DroneSlots = drones, MaxExtraModuleSlots = 2, MaxEnergy = 100,
        EnergyRegenPerSecond = 5, VisualSize = 48, CollisionRadius = 20,
    };

    private static ModuleInfo Module(string id, ModuleKind kind, long price, double bonus) => new()
    {
        Id = id, NameKey = id, Kind = kind, Level = 1, MinLevel = 1, Price = price, Currency = Currency.Money,
        Bonus = bonus, BonusUnit = kind == ModuleKind.Engine ? BonusUnit.Fraction : BonusUnit.Flat,
    };

    private static AmmoInfo Ammo(string id, string weapon, double multiplier, long price, bool infinite) => new()
    {
        Id = id, NameKey = id, Weapon = weapon, DamageMultiplier = multiplier, MinLevel = 1, Price = price,
        Currency = Currency.Money, StackSize = 1000, Consumption = 1, Infinite = infinite,
    };

    public static ShipTypeInfo ShipType(string id) => Catalogue.Ships.FirstOrDefault(s => s.Id == id);

    /// <summary>Catalogue index plus one, as the entity deltas name a ship type.</summary>
    public static uint ShipIndex(string id)
    {
        for (int i = 0; i < Catalogue.Ships.Count; i++)
            if (Catalogue.Ships[i].Id == id) return (uint)i + 1;
        return 0;
    }

    public static Welcome Welcome(Account account, ulong entityId)
    {
        var welcome = new Welcome
        {
            SectorId = SectorId,
            EntityId = entityId,
            TickRateHz = TickRateHz,
            SnapshotRateHz = TickRateHz,
            RenderDelayIntervals = 1.5,
            // High enough that the client's prediction matches the plain straight-line moves here.
            Acceleration = 5000,
            TurnRate = 20,
            ArrivalRadius = ArrivalRadius,
            SectorWidth = SectorWidth,
            SectorHeight = SectorHeight,
            DangerZoneWidth = 400,
            ViewRadius = 1500,
            CameraZoom = 1,
            RespawnSeconds = RespawnSeconds,
            SafeSector = true,
            IsDemo = account.IsDemo,
            DemoSecondsLeft = account.IsDemo ? (float)Math.Max(0, (account.DemoEndsAt - DateTimeOffset.UtcNow).TotalSeconds) : 0,
            IsAdmin = account.IsAdmin,
            StaffRole = account.IsAdmin ? "admin" : "",
        };
        if (account.IsAdmin) GameSocket.AddAdminTo(welcome);
        welcome.Landmarks.Add(new Landmark
        {
            Id = StationId, Kind = LandmarkKind.Station, NameKey = StationId, X = StationX, Y = StationY,
            Radius = StationRadius, ProtectionRadius = 900,
        });
        welcome.Landmarks.Add(new Landmark
        {
            Id = PortalId, Kind = LandmarkKind.Portal, NameKey = PortalId, X = 6500, Y = 4000, Radius = 150,
            DestinationSectorId = "frontier",
        });
        welcome.NpcAreas.Add(new NpcArea { Shape = NpcAreaShape.Circle, X = 2500, Y = 3000, Radius = 600, NpcType = 1, NpcRank = 1, Level = 1 });
        GameSocket.AddMapTo(welcome);
        GameSocket.AddEventsTo(welcome);
        return welcome;
    }

    /// <summary>The sector's own entities: the station, one NPC and one resource.</summary>
    public static IEnumerable<EntityDelta> Entities()
    {
        yield return new EntityDelta { EntityId = 1, Kind = EntityKind.Station, X = StationX, Y = StationY, Invulnerable = true };
        yield return new EntityDelta
        {
            EntityId = 2, Kind = EntityKind.Npc, X = 2500, Y = 3000, Rotation = 0, Hull = 400, MaxHull = 400,
            Shield = 100, MaxShield = 100, NpcType = 1, NpcRank = 1,
        };
        yield return new EntityDelta { EntityId = 3, Kind = EntityKind.Resource, X = 4400, Y = 3700, Amount = 5, ResourceType = 1 };
        foreach (var boss in GameSocket.BossEntities()) yield return boss;
    }

    public static PlayerState StartingState(Account account)
    {
        var ship = Catalogue.Ships[0];
        var state = new PlayerState
        {
            Money = 10000,
            CargoCapacity = ship.CargoCapacity,
            ActiveShipId = ship.Id,
            AtStation = true,
            ActiveAmmoSlot = 0,
            ActiveAmmoSlot2 = 0,
            Level = 1,
            NextExperience = 1000,
            Rank = 1,
            Energy = ship.MaxEnergy,
            MaxEnergy = ship.MaxEnergy,
            EnergyRegenPerSecond = ship.EnergyRegenPerSecond,
            DamageMultiplier = 1,
            CollectRadius = 150,
            NearestStationId = StationId,
            MapMarkerLimit = 5,
            RefineJobLimit = 1,
            DroneMode = DroneMode.Follow,
            NameChoicePending = account.NameChoicePending,
        };
        state.OwnedShipIds.Add(ship.Id);
        state.FittedModules.Add(new FittedModule { ShipTypeId = ship.Id, ModuleId = "laser_mk1", Count = 1 });
        state.FittedModules.Add(new FittedModule { ShipTypeId = ship.Id, ModuleId = "shield_mk1", Count = 1 });
        // Owned counts include the fitted ones.
        state.OwnedModules.Add(new OwnedModule { ModuleId = "laser_mk1", Count = 1 });
        state.OwnedModules.Add(new OwnedModule { ModuleId = "shield_mk1", Count = 1 });
        state.PremiumExchangeEnabled = true;
        state.OwnedAbilityIds.Add(GameSocket.AfterburnerId);
        state.Ammo.Add(new AmmoHolding { ItemId = "laser_x1", Count = 1000 });
        state.Ammo.Add(new AmmoHolding { ItemId = "rocket_r1", Count = 20 });
        state.Ammo.Add(new AmmoHolding { ItemId = "laser_x2", Count = 200 });
        // Ten slots a group, as keys 1-0 pick them; empty ones are "".
        state.AmmoSlots1.Add(new[] { "laser_x1", "laser_x2" }.Concat(Enumerable.Repeat("", 8)));
        state.AmmoSlots2.Add(new[] { "rocket_r1" }.Concat(Enumerable.Repeat("", 9)));
        PilotSample.Start(state);
        return state;
    }

    /// <summary>The answer of /api/sectors: this sector and the one its portal leads to.</summary>
    public static object Sectors() => new
    {
        sectors = new object[]
        {
            new
            {
                id = SectorId, name_key = SectorId, min_level_to_enter = 1, pvp_enabled = false,
                portals = new[] { new { id = PortalId, name_key = PortalId, destination_sector_id = "frontier", window_active = false, window_closes_at_unix_ms = 0L, window_available = false } },
                contested = false, faction_standings = Array.Empty<object>(), controlling_faction_id = "",
                price_index = 1.0, demand = Array.Empty<string>(), galaxy_x = 0.4, galaxy_y = 0.5,
                boss_alive = GameSocket.BossOf(SectorId).alive, boss_respawn_at_unix_ms = GameSocket.BossOf(SectorId).respawnAtMs, active_events = GameSocket.SectorEvents(SectorId),
            },
            new
            {
                id = "frontier", name_key = "frontier", min_level_to_enter = 3, pvp_enabled = true,
                portals = Array.Empty<object>(),
                contested = false, faction_standings = Array.Empty<object>(), controlling_faction_id = "",
                price_index = 1.2, demand = new[] { "crystal" }, galaxy_x = 0.6, galaxy_y = 0.45,
                boss_alive = true, boss_respawn_at_unix_ms = 0L, active_events = PilotSample.SectorEvents("frontier"),
            },
        },
    };
}
