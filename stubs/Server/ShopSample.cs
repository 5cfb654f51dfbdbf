// Stand-in for the game's server: the sample shop content (categories, drones, designs, abilities).
using Priviria.V1;

namespace Selbevan.Server;

public static class ShopSample
{
    public const long ShipRenamePrice = 1000;

    public static void AddTo(Catalogue c)
    {
        var kinds = new[] { "ships", "modules", "repair", "drones", "designs", "ammo", "abilities", "premium" };
        for (int i = 0; i < kinds.Length; i++)
            c.Categories.Add(new Category { Id = kinds[i], Kind = kinds[i], NameKey = kinds[i], Order = i + 1 });

        // A second hull the starting pilot can buy.
        c.Ships.Add(new ShipTypeInfo
        {
            Id = "skiff", NameKey = "skiff", MinLevel = 1, Price = 4000, Currency = Currency.Money, Hull = 1200,
            MaxSpeed = 300, CargoCapacity = 300, LaserSlots = 2, ShieldSlots = 1, EngineSlots = 1, RepairSlots = 0,
            DroneSlots = 2, MaxExtraModuleSlots = 2, MaxEnergy = 120, EnergyRegenPerSecond = 5, VisualSize = 48,
            CollisionRadius = 20,
        });

        c.Drones.Add(new DroneInfo
        {
            Id = "drone_laser", NameKey = "drone_laser", Role = DroneRole.Laser, MinLevel = 1, Price = 4000,
            Currency = Currency.Money, Hull = 200, Damage = 12, FireRate = 1, Range = 500, RespawnSeconds = 30,
            // Offered in either currency: the shop shows the pay-with choice.
            Prices = { new Price { Currency = Currency.Money, Amount = 4000 }, new Price { Currency = Currency.Premium, Amount = 40 } },
        });
        c.Drones.Add(new DroneInfo
        {
            Id = "drone_lure", NameKey = "drone_lure", Role = DroneRole.Lure, MinLevel = 1, Price = 6000,
            Currency = Currency.Money, Hull = 300, Range = 400, RespawnSeconds = 45, UniqueRole = true,
            Action = new DroneActionInfo { Kind = DroneActionKind.Lure, CooldownSeconds = 20, EnergyCost = 10, Radius = 300 },
        });
        c.Drones.Add(new DroneInfo
        {
            Id = "drone_repair", NameKey = "drone_repair", Role = DroneRole.Repair, MinLevel = 4, Price = 9000,
            Currency = Currency.Money, Hull = 250, Range = 300, RespawnSeconds = 40,
        });

        c.Designs.Add(new DesignInfo { Id = "scout_ember", NameKey = "scout_ember", ShipTypeId = "scout", Variant = "ember", Color = "#d0603a", DetailColor = "#302020", MinLevel = 1, Price = 1500, Currency = Currency.Money });
        c.Designs.Add(new DesignInfo { Id = "hauler_gold", NameKey = "hauler_gold", ShipTypeId = "hauler", Variant = "gold", Color = "#c8a040", DetailColor = "#303030", MinLevel = 3, Price = 50, Currency = Currency.Premium });

        c.Abilities.Add(new AbilityInfo { Id = "speed_boost", NameKey = "speed_boost", Kind = "speed_boost", MinLevel = 1, Price = 3000, Currency = Currency.Money, CooldownSeconds = 30, DurationSeconds = 5, EnergyCost = 20, Magnitude = 1.5 });
        c.Abilities.Add(new AbilityInfo { Id = "shield_buildup", NameKey = "shield_buildup", Kind = "shield_buildup", MinLevel = 4, Price = 12000, Currency = Currency.Money, CooldownSeconds = 60, DurationSeconds = 8, EnergyCost = 40, Magnitude = 200 });
    }

    public static DroneInfo Drone(string id) => Sample.Catalogue.Drones.FirstOrDefault(d => d.Id == id);
}
