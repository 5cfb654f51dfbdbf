// Stand-in for the game's server: the shop and ship actions (buy, fit, switch, sell, rename, slots, abilities, designs, exchange) and the drone orders.
using Google.Protobuf.Collections;
using Priviria.V1;

namespace Selbevan.Server;

public sealed partial class GameSocket
{
    /// <summary>The ShopAction kinds answered here.</summary>
    public static bool ShopKind(ShopActionKind kind) => kind switch
    {
        ShopActionKind.BuyShip or ShopActionKind.BuyModule or ShopActionKind.BuyDrone or ShopActionKind.BuyDesign
            or ShopActionKind.BuyAmmo or ShopActionKind.BuyAbility or ShopActionKind.FitModule
            or ShopActionKind.UnfitModule or ShopActionKind.FitDrone or ShopActionKind.UnfitDrone
            or ShopActionKind.SwitchShip or ShopActionKind.SellShip or ShopActionKind.RenameShip
            or ShopActionKind.ExpandModuleSlot or ShopActionKind.EquipAbility or ShopActionKind.UnequipAbility
            or ShopActionKind.SelectDesign or ShopActionKind.ExchangePremium => true,
        _ => false,
    };

    private ShopResult Shop(ShopAction action)
    {
        var result = new ShopResult { Kind = action.Kind };
        result.Reason = action.Kind switch
        {
            ShopActionKind.BuyShip => BuyShip(action, result),
            ShopActionKind.BuyModule => BuyModule(action, result),
            ShopActionKind.BuyDrone => BuyDrone(action, result),
            ShopActionKind.BuyDesign => BuyDesign(action, result),
            ShopActionKind.BuyAmmo => BuyAmmo(action, result),
            ShopActionKind.BuyAbility => BuyAbility(action, result),
            ShopActionKind.FitModule => FitModule(action.ModuleId),
            ShopActionKind.UnfitModule => UnfitModule(action.ModuleId),
            ShopActionKind.FitDrone => FitDrone(action.DroneId),
            ShopActionKind.UnfitDrone => UnfitDrone(action.DroneId),
            ShopActionKind.SwitchShip => SwitchShip(action.ShipTypeId),
            ShopActionKind.SellShip => SellShip(action.ShipTypeId, result),
            ShopActionKind.RenameShip => RenameShip(action, result),
            ShopActionKind.ExpandModuleSlot => ExpandSlot(action, result),
            ShopActionKind.EquipAbility => EquipAbility(action.AbilityId),
            ShopActionKind.UnequipAbility => EquipAbility(""),
            ShopActionKind.SelectDesign => SelectDesign(action.DesignId),
            _ => Exchange(action.Count, result),
        };
        if (result.Reason == "ok") pilot.StateChanged();
        return result;
    }

    // ---- buying: the item becomes owned and its listed price in the chosen currency is paid

    /// <summary>The listed price in the currency the action names, else the item's own price.</summary>
    private static Price Listed(RepeatedField<Price> prices, long price, Currency currency, string token)
    {
        var want = token == "premium" ? Currency.Premium : Currency.Money;
        foreach (var p in prices)
            if (p.Currency == want) return p;
        return new Price { Amount = price, Currency = currency == Currency.Premium ? Currency.Premium : Currency.Money };
    }

    /// <summary>Checks the level and the balance and pays; the reason, "ok" once paid.</summary>
    private string Pay(int minLevel, Price price, ShopResult result)
    {
        if (pilot.State.Level < minLevel) return "level_too_low";
        Spend(result, price.Currency, price.Amount);
        return result.Reason;
    }

    /// <summary>Pays the amount when the balance allows, into the result's price, currency and reason.</summary>
    private bool Spend(ShopResult result, Currency currency, long amount)
    {
        var state = pilot.State;
        if ((currency == Currency.Premium ? state.PremiumCurrency : state.Money) < amount) { result.Reason = "insufficient_funds"; return false; }
        if (currency == Currency.Premium) state.PremiumCurrency -= amount;
        else state.Money -= amount;
        result.Price = amount;
        result.Currency = currency;
        result.Reason = "ok";
        return true;
    }

    private string BuyShip(ShopAction action, ShopResult result)
    {
        var ship = Sample.ShipType(action.ShipTypeId);
        if (ship == null) return "unknown_item";
        if (pilot.State.OwnedShipIds.Contains(ship.Id)) return "already_owned";
        var reason = Pay(ship.MinLevel, Listed(ship.Prices, ship.Price, ship.Currency, action.Currency), result);
        if (reason == "ok") pilot.State.OwnedShipIds.Add(ship.Id);
        return reason;
    }

    private string BuyModule(ShopAction action, ShopResult result)
    {
        var module = Sample.Catalogue.Modules.FirstOrDefault(m => m.Id == action.ModuleId);
        if (module == null) return "unknown_item";
        var reason = Pay(module.MinLevel, Listed(module.Prices, module.Price, module.Currency, action.Currency), result);
        if (reason == "ok") AddCount(pilot.State.OwnedModules, m => m.ModuleId == module.Id, () => new OwnedModule { ModuleId = module.Id }, 1);
        return reason;
    }

    private string BuyDrone(ShopAction action, ShopResult result)
    {
        var drone = ShopSample.Drone(action.DroneId);
        if (drone == null) return "unknown_item";
        int owned = pilot.State.OwnedDrones.Where(d => d.DroneId == drone.Id).Sum(d => d.Count);
        if (drone.MaxOwned > 0 && owned >= drone.MaxOwned) return "max_owned";
        var reason = Pay(drone.MinLevel, Listed(drone.Prices, drone.Price, drone.Currency, action.Currency), result);
        if (reason == "ok") AddCount(pilot.State.OwnedDrones, d => d.DroneId == drone.Id, () => new OwnedDrone { DroneId = drone.Id }, 1);
        return reason;
    }

    private string BuyDesign(ShopAction action, ShopResult result)
    {
        var design = Sample.Catalogue.Designs.FirstOrDefault(d => d.Id == action.DesignId);
        if (design == null || design.RewardOnly) return "unknown_item";
        if (pilot.State.OwnedDesignIds.Contains(design.Id)) return "already_owned";
        var reason = Pay(design.MinLevel, Listed(design.Prices, design.Price, design.Currency, action.Currency), result);
        if (reason == "ok") pilot.State.OwnedDesignIds.Add(design.Id);
        return reason;
    }

    private string BuyAmmo(ShopAction action, ShopResult result)
    {
        var ammo = Sample.Catalogue.Ammo.FirstOrDefault(a => a.Id == action.ItemId);
        if (ammo == null || ammo.Infinite) return "unknown_item";
        if (action.Count <= 0) return "invalid_count";
        var unit = Listed(ammo.Prices, ammo.Price, ammo.Currency, action.Currency);
        var reason = Pay(ammo.MinLevel, new Price { Amount = unit.Amount * action.Count, Currency = unit.Currency }, result);
        if (reason != "ok") return reason;
        var holding = pilot.State.Ammo.FirstOrDefault(a => a.ItemId == ammo.Id);
        if (holding == null) pilot.State.Ammo.Add(holding = new AmmoHolding { ItemId = ammo.Id });
        holding.Count += action.Count;
        result.Units = action.Count;
        return reason;
    }

    private string BuyAbility(ShopAction action, ShopResult result)
    {
        var ability = Sample.Catalogue.Abilities.FirstOrDefault(a => a.Id == action.AbilityId);
        if (ability == null) return "unknown_item";
        if (pilot.State.OwnedAbilityIds.Contains(ability.Id)) return "already_owned";
        var reason = Pay(ability.MinLevel, Listed(ability.Prices, ability.Price, ability.Currency, action.Currency), result);
        if (reason == "ok") pilot.State.OwnedAbilityIds.Add(ability.Id);
        return reason;
    }

    private static void AddCount<T>(RepeatedField<T> list, Func<T, bool> match, Func<T> make, int delta)
    {
        var entry = list.FirstOrDefault(match);
        if (entry == null) list.Add(entry = make());
        dynamic counted = entry;
        counted.Count += delta;
        if (counted.Count <= 0) list.Remove(entry);
    }

    // ---- the ship: fitting, switching, selling, naming, slots, abilities, designs

    private int Slots(ShipTypeInfo ship, ModuleKind kind)
    {
        var refit = pilot.State.ShipRefits.FirstOrDefault(r => r.ShipTypeId == ship.Id);
        return kind switch
        {
            ModuleKind.Laser => ship.LaserSlots + (refit?.ExtraLaserSlots ?? 0),
            ModuleKind.Shield => ship.ShieldSlots + (refit?.ExtraShieldSlots ?? 0),
            ModuleKind.Engine => ship.EngineSlots + (refit?.ExtraEngineSlots ?? 0),
            _ => ship.RepairSlots + (refit?.ExtraRepairSlots ?? 0),
        };
    }

    private string FitModule(string moduleId)
    {
        var state = pilot.State;
        var module = Sample.Catalogue.Modules.FirstOrDefault(m => m.Id == moduleId);
        if (module == null) return "unknown_item";
        int owned = state.OwnedModules.Where(m => m.ModuleId == moduleId).Sum(m => m.Count);
        int fitted = state.FittedModules.Where(f => f.ModuleId == moduleId).Sum(f => f.Count);
        if (owned - fitted <= 0) return "not_owned";
        var ship = Sample.ShipType(state.ActiveShipId);
        int used = state.FittedModules.Where(f => f.ShipTypeId == ship.Id
            && Sample.Catalogue.Modules.FirstOrDefault(m => m.Id == f.ModuleId)?.Kind == module.Kind).Sum(f => f.Count);
        if (used >= Slots(ship, module.Kind)) return "no_slot";
        AddCount(state.FittedModules, f => f.ShipTypeId == ship.Id && f.ModuleId == moduleId,
            () => new FittedModule { ShipTypeId = ship.Id, ModuleId = moduleId }, 1);
        return "ok";
    }

    private string UnfitModule(string moduleId)
    {
        var state = pilot.State;
        if (!state.FittedModules.Any(f => f.ShipTypeId == state.ActiveShipId && f.ModuleId == moduleId && f.Count > 0)) return "not_fitted";
        AddCount(state.FittedModules, f => f.ShipTypeId == state.ActiveShipId && f.ModuleId == moduleId, null, -1);
        return "ok";
    }

    private string FitDrone(string droneId)
    {
        var state = pilot.State;
        if (ShopSample.Drone(droneId) == null) return "unknown_item";
        int owned = state.OwnedDrones.Where(d => d.DroneId == droneId).Sum(d => d.Count);
        int fitted = state.FittedDrones.Where(f => f.DroneId == droneId).Sum(f => f.Count);
        if (owned - fitted <= 0) return "not_owned";
        var ship = Sample.ShipType(state.ActiveShipId);
        if (state.FittedDrones.Where(f => f.ShipTypeId == ship.Id).Sum(f => f.Count) >= ship.DroneSlots) return "no_slot";
        AddCount(state.FittedDrones, f => f.ShipTypeId == ship.Id && f.DroneId == droneId,
            () => new FittedDrone { ShipTypeId = ship.Id, DroneId = droneId }, 1);
        return "ok";
    }

    private string UnfitDrone(string droneId)
    {
        var state = pilot.State;
        if (!state.FittedDrones.Any(f => f.ShipTypeId == state.ActiveShipId && f.DroneId == droneId && f.Count > 0)) return "not_fitted";
        AddCount(state.FittedDrones, f => f.ShipTypeId == state.ActiveShipId && f.DroneId == droneId, null, -1);
        return "ok";
    }

    private string SwitchShip(string shipId)
    {
        var state = pilot.State;
        var ship = Sample.ShipType(shipId);
        if (ship == null || !state.OwnedShipIds.Contains(shipId)) return "not_owned";
        if (!state.AtStation) return "not_at_station";
        state.ActiveShipId = shipId;
        state.CargoCapacity = ship.CargoCapacity;
        state.MaxEnergy = ship.MaxEnergy;
        state.Energy = Math.Min(state.Energy, ship.MaxEnergy);
        state.EnergyRegenPerSecond = ship.EnergyRegenPerSecond;
        pilot.Hull = pilot.MaxHull = ship.Hull;
        return "ok";
    }

    /// <summary>The hull goes for its share of the list price; its modules and drones stay owned, unfitted.</summary>
    private string SellShip(string shipId, ShopResult result)
    {
        var state = pilot.State;
        var ship = Sample.ShipType(shipId);
        if (ship == null || !state.OwnedShipIds.Contains(shipId)) return "not_owned";
        if (shipId == state.ActiveShipId) return "active_ship";
        long proceeds = (long)Math.Floor(ship.Price * Sample.Catalogue.ShipSellFraction);
        state.OwnedShipIds.Remove(shipId);
        foreach (var f in state.FittedModules.Where(f => f.ShipTypeId == shipId).ToList()) state.FittedModules.Remove(f);
        foreach (var f in state.FittedDrones.Where(f => f.ShipTypeId == shipId).ToList()) state.FittedDrones.Remove(f);
        foreach (var r in state.ShipRefits.Where(r => r.ShipTypeId == shipId).ToList()) state.ShipRefits.Remove(r);
        foreach (var d in state.SelectedDesigns.Where(d => d.ShipTypeId == shipId).ToList()) state.SelectedDesigns.Remove(d);
        state.Money += proceeds;
        result.Price = proceeds;
        result.Proceeds = proceeds;
        result.Currency = Currency.Money;
        return "ok";
    }

    private ShipRefitInfo Refit(string shipId)
    {
        var refit = pilot.State.ShipRefits.FirstOrDefault(r => r.ShipTypeId == shipId);
        if (refit == null) pilot.State.ShipRefits.Add(refit = new ShipRefitInfo { ShipTypeId = shipId });
        return refit;
    }

    /// <summary>The first name a hull gets is free, a later one costs the ship_rename quote.</summary>
    private string RenameShip(ShopAction action, ShopResult result)
    {
        var state = pilot.State;
        if (!state.OwnedShipIds.Contains(action.ShipTypeId)) return "not_owned";
        var name = (action.NewName ?? "").Trim();
        if (name.Length < 1 || name.Length > 24) return "invalid_name";
        bool free = string.IsNullOrEmpty(state.ShipRefits.FirstOrDefault(r => r.ShipTypeId == action.ShipTypeId)?.DisplayName);
        if (!free)
        {
            var reason = Pay(0, new Price { Amount = ShopSample.ShipRenamePrice, Currency = Currency.Money }, result);
            if (reason != "ok") return reason;
        }
        Refit(action.ShipTypeId).DisplayName = name;
        return "ok";
    }

    private static int Extra(ShipRefitInfo r) => r == null ? 0
        : r.ExtraLaserSlots + r.ExtraShieldSlots + r.ExtraEngineSlots + r.ExtraRepairSlots;

    private string ExpandSlot(ShopAction action, ShopResult result)
    {
        var state = pilot.State;
        var ship = Sample.ShipType(action.ShipTypeId);
        if (ship == null || !state.OwnedShipIds.Contains(ship.Id)) return "not_owned";
        if (action.ModuleKind == ModuleKind.Unspecified) return "unknown_module";
        if (Extra(state.ShipRefits.FirstOrDefault(r => r.ShipTypeId == ship.Id)) >= ship.MaxExtraModuleSlots) return "max_slots";
        var reason = Pay(0, new Price { Amount = Sample.Catalogue.ExtraModuleSlotPrice, Currency = Currency.Money }, result);
        if (reason != "ok") return reason;
        var refit = Refit(ship.Id);
        switch (action.ModuleKind)
        {
            case ModuleKind.Laser: refit.ExtraLaserSlots++; break;
            case ModuleKind.Shield: refit.ExtraShieldSlots++; break;
            case ModuleKind.Engine: refit.ExtraEngineSlots++; break;
            default: refit.ExtraRepairSlots++; break;
        }
        return "ok";
    }

    private string EquipAbility(string abilityId)
    {
        if (abilityId.Length > 0 && !pilot.State.OwnedAbilityIds.Contains(abilityId)) return "not_owned";
        pilot.State.EquippedAbilityId = abilityId;
        return "ok";
    }

    private string SelectDesign(string designId)
    {
        var state = pilot.State;
        var design = Sample.Catalogue.Designs.FirstOrDefault(d => d.Id == designId);
        if (design == null || !state.OwnedDesignIds.Contains(designId)) return "not_owned";
        var selected = state.SelectedDesigns.FirstOrDefault(s => s.ShipTypeId == design.ShipTypeId);
        if (selected == null) state.SelectedDesigns.Add(selected = new SelectedDesign { ShipTypeId = design.ShipTypeId });
        selected.DesignId = designId;
        return "ok";
    }

    /// <summary>Premium into money at the catalogue's rate, within its minimum and daily limit.</summary>
    private string Exchange(long amount, ShopResult result)
    {
        var state = pilot.State;
        var rules = Sample.Catalogue.PremiumExchange;
        if (!state.PremiumExchangeEnabled) return "exchange_disabled";
        if (amount < rules.MinAmount) return "exchange_below_minimum";
        if (rules.DailyLimit > 0 && state.PremiumExchangedToday + amount > rules.DailyLimit) return "exchange_daily_limit";
        if (state.PremiumCurrency < amount) return "insufficient_premium";
        state.PremiumCurrency -= amount;
        state.PremiumExchangedToday += amount;
        state.Money += amount * rules.Rate;
        result.Price = amount;
        result.Proceeds = amount * rules.Rate;
        result.Currency = Currency.Premium;
        return "ok";
    }

    /// <summary>
    /// What the state derives from the ships, refreshed before each PlayerState: the rename and
    /// extra-slot quotes of each owned hull and the drone bay of the active one.
    /// </summary>
    private void ShipState(PlayerState state)
    {
        foreach (var q in state.ServiceQuotes.Where(q => q.Service == "ship_rename" || q.Service == "extra_module_slot").ToList())
            state.ServiceQuotes.Remove(q);
        foreach (var shipId in state.OwnedShipIds)
        {
            var ship = Sample.ShipType(shipId);
            var refit = state.ShipRefits.FirstOrDefault(r => r.ShipTypeId == shipId);
            var naming = new ServiceQuote { Service = "ship_rename", Subject = shipId, Free = string.IsNullOrEmpty(refit?.DisplayName) };
            if (!naming.Free) naming.Prices.Add(new Price { Currency = Currency.Money, Amount = ShopSample.ShipRenamePrice });
            state.ServiceQuotes.Add(naming);
            var slot = new ServiceQuote { Service = "extra_module_slot", Subject = shipId, Grants = 1, Unavailable = Extra(refit) >= ship.MaxExtraModuleSlots };
            slot.Prices.Add(new Price { Currency = Currency.Money, Amount = Sample.Catalogue.ExtraModuleSlotPrice });
            state.ServiceQuotes.Add(slot);
        }

        var bay = new DroneBayState { DronePower = 1 };
        foreach (var fitted in state.FittedDrones.Where(f => f.ShipTypeId == state.ActiveShipId && f.Count > 0))
        {
            var drone = ShopSample.Drone(fitted.DroneId);
            var old = state.DroneBay?.Entries.FirstOrDefault(e => e.DroneId == fitted.DroneId);
            bay.Entries.Add(new DroneBayEntry
            {
                DroneId = fitted.DroneId, Fitted = fitted.Count, Alive = fitted.Count, LowestHull = 1,
                ActiveProfile = old?.ActiveProfile ?? "",
                ActionCooldownMs = droneReady.TryGetValue(fitted.DroneId, out var ready)
                    ? Math.Max(0, (long)(ready - DateTimeOffset.UtcNow).TotalMilliseconds) : 0,
            });
            bay.Stats.Add(new DroneBayStats
            {
                DroneId = drone.Id, Dps = drone.Damage * drone.FireRate, Range = drone.Range, Hull = drone.Hull,
                RespawnSeconds = drone.RespawnSeconds, ActionCooldownSeconds = drone.Action?.CooldownSeconds ?? 0,
                ActionEnergy = drone.Action?.EnergyCost ?? 0, ActionRadius = drone.Action?.Radius ?? 0,
            });
        }
        state.DroneBay = bay;
    }

    // ---- drone orders

    // When each drone type's action is ready again.
    private readonly Dictionary<string, DateTimeOffset> droneReady = new();

    /// <summary>The order for all fitted drones or one type, a formation, or an attack on the target; "" when taken.</summary>
    private void DroneOrder(DroneCommand command)
    {
        var state = pilot.State;
        string reason = "";
        bool any = state.FittedDrones.Any(f => f.ShipTypeId == state.ActiveShipId && f.Count > 0);
        if (!any) reason = "no_drones";
        else if (command.Mode == DroneMode.Unspecified) state.DroneFormationId = command.FormationId ?? "";
        else if (command.Mode == DroneMode.Attack && command.TargetEntityId == 0) reason = "no_target";
        else if (command.DroneId.Length > 0)
        {
            if (!state.FittedDrones.Any(f => f.ShipTypeId == state.ActiveShipId && f.DroneId == command.DroneId)) reason = "not_fitted";
            else
            {
                var order = state.DroneTypeOrders.FirstOrDefault(o => o.DroneId == command.DroneId);
                if (order == null) state.DroneTypeOrders.Add(order = new DroneTypeOrder { DroneId = command.DroneId });
                order.Mode = command.Mode;
                state.DroneTargetEntityId = command.TargetEntityId;
            }
        }
        else
        {
            state.DroneMode = command.Mode;
            state.DroneTypeOrders.Clear();
            state.DroneTargetEntityId = command.TargetEntityId;
        }
        if (reason.Length == 0) pilot.StateChanged();
        Send(new ServerMessage { DroneCommandResult = new DroneCommandResult { Reason = reason } });
    }

    /// <summary>A fitted drone's action, or its profile switch; the action starts its cooldown.</summary>
    private void DroneUse(DroneAction action)
    {
        var state = pilot.State;
        var entry = state.DroneBay?.Entries.FirstOrDefault(e => e.DroneId == action.DroneId);
        var drone = ShopSample.Drone(action.DroneId);
        string reason = "";
        if (entry == null || drone == null) reason = "drone_not_fitted";
        else if (action.ProfileId.Length > 0)
        {
            if (!drone.Profiles.Contains(action.ProfileId)) reason = "drone_unknown_profile";
            else entry.ActiveProfile = action.ProfileId;
        }
        else if (drone.Action == null) reason = "drone_no_action";
        else if (droneReady.TryGetValue(drone.Id, out var ready) && ready > DateTimeOffset.UtcNow) reason = "drone_action_cooldown";
        else droneReady[drone.Id] = DateTimeOffset.UtcNow.AddSeconds(drone.Action.CooldownSeconds);
        if (reason.Length == 0) pilot.StateChanged();
        Send(new ServerMessage { DroneActionResult = new DroneActionResult { DroneId = action.DroneId, Reason = reason } });
    }
}
