// Stand-in for the game's server: map markers, marker slots, structures and territories of the sample sector.
using Priviria.V1;

namespace Selbevan.Server;

public sealed partial class GameSocket
{
    private sealed class Structure
    {
        public ulong EntityId;
        public StructureInfo Info;
        public string Name;
        public Pilot Owner;
        public double X, Y;
        public long Stored, AmmoCount, PaidUntilMs;
        public DateTimeOffset HarvestSince;
        public long Pushed = -1;
    }

    private const int MarkerPackGrants = 5;
    private const long MarkerPackMoney = 2000, MarkerPackPremium = 20;

    private static readonly Dictionary<long, List<MapMarker>> markers = new();
    private static readonly List<Structure> structures = new();
    private static ulong nextStructure = 500000;
    private static int nextMarker;
    private static bool harvesting;

    public static bool IsMapKind(ShopActionKind kind) => kind is ShopActionKind.BuyMapMarkerPack
        or ShopActionKind.PlaceStructure or ShopActionKind.PayStructureUpkeep or ShopActionKind.CollectStructureStore;

    /// <summary>The structure kinds a pilot can build.</summary>
    public static void AddMapTo(Catalogue c)
    {
        c.Structures.Add(new StructureInfo
        {
            Id = "turret", NameKey = "turret", Kind = "turret", MinLevel = 1, Price = 3000, Hull = 2000, Radius = 40,
            Range = 600, Influence = 1, MaxPerCharacter = 2, UpkeepPerDay = 200, AmmoId = "rocket_r1", AmmoCapacity = 100,
            PlaceRadius = 1200, MinDistanceBetween = 150, MinDistanceToLandmarks = 300,
        });
        c.Structures.Add(new StructureInfo
        {
            Id = "ore_rig", NameKey = "ore_rig", Kind = "mining_rig", MinLevel = 1, Price = 5000, Hull = 1500, Radius = 50,
            Influence = 1, MaxPerCharacter = 1, UpkeepPerDay = 300, StoreCapacity = 500, HarvestValuePerMinute = 600,
            PlaceRadius = 1200, DepositRange = 200, MinDistanceBetween = 150, MinDistanceToLandmarks = 300,
            PartsResourceId = "ore", PartsCount = 50, PartsDiscountFraction = 0.5,
        });
        c.Structures.Add(new StructureInfo
        {
            Id = "beacon", NameKey = "beacon", Kind = "beacon", MinLevel = 5, Price = 20000, Hull = 3000, Radius = 30,
            Influence = 3, UpkeepPerDay = 500, PlaceRadius = 1200,
        });
    }

    /// <summary>The sample sector's ore deposit and its two territories.</summary>
    public static void AddMapTo(Welcome welcome)
    {
        welcome.Landmarks.Add(new Landmark
        {
            Id = "haven_ore", Kind = LandmarkKind.Deposit, NameKey = "haven_ore", X = 4600, Y = 5000, Radius = 120, ResourceId = "ore",
        });
        var core = new TerritoryInfo { Id = "haven_core", NameKey = "haven_core", X = Sample.StationX, Y = Sample.StationY, Radius = 1800 };
        core.StationIds.Add(Sample.StationId);
        welcome.Territories.Add(core);
        welcome.Territories.Add(new TerritoryInfo { Id = "haven_rim", NameKey = "haven_rim", X = 1500, Y = 6500, Radius = 1000 });
    }

    /// <summary>The structures as entities of the sector.</summary>
    public static IEnumerable<EntityDelta> StructureEntities() => structures.Select(s => new EntityDelta
    {
        EntityId = s.EntityId, Kind = EntityKind.Structure, X = s.X, Y = s.Y, Rotation = 0,
        Hull = s.Info.Hull, MaxHull = s.Info.Hull, Amount = (long)s.Info.Radius, Invulnerable = false,
    });

    /// <summary>The player's markers, the structures and who holds the territories, after the Welcome.</summary>
    private void GreetMap()
    {
        if (!pilot.State.ServiceQuotes.Any(q => q.Service == "map_marker_pack"))
        {
            var pack = new ServiceQuote { Service = "map_marker_pack", Grants = MarkerPackGrants };
            pack.Prices.Add(new Price { Currency = Currency.Money, Amount = MarkerPackMoney });
            pack.Prices.Add(new Price { Currency = Currency.Premium, Amount = MarkerPackPremium });
            pilot.State.ServiceQuotes.Add(pack);
            pilot.StateChanged();
        }
        SendMarkers();
        Send(new ServerMessage { StructureMarkers = StructureMarkerList() });
        Send(new ServerMessage { StructureLabels = StructureLabelList() });
        var control = new TerritoryControlState { SectorId = Sample.SectorId };
        control.Controls.Add(new TerritoryControl
        {
            TerritoryId = "haven_rim", ClanTag = "VGR", CrestShape = "shield", CrestColor = "amber",
            SinceUnixMs = DateTimeOffset.UtcNow.AddDays(-3).ToUnixTimeMilliseconds(),
        });
        Send(new ServerMessage { TerritoryControlState = control });
        if (!harvesting)
        {
            harvesting = true;
            _ = Harvest();
        }
    }

    private void HandleMap(ClientMessage message)
    {
        switch (message.PayloadCase)
        {
            case ClientMessage.PayloadOneofCase.SetMapMarker: SetMarker(message.SetMapMarker); break;
            case ClientMessage.PayloadOneofCase.DeleteMapMarker: DeleteMarker(message.DeleteMapMarker.Id); break;
            case ClientMessage.PayloadOneofCase.ShareMapMarker: ShareMarker(message.ShareMapMarker.Id); break;
            case ClientMessage.PayloadOneofCase.LoadStructureAmmo: LoadAmmo(message.LoadStructureAmmo); break;
            case ClientMessage.PayloadOneofCase.RemoveStructure: RemoveStructure(message.RemoveStructure.EntityId); break;
            case ClientMessage.PayloadOneofCase.ShopAction: MapShop(message.ShopAction); break;
        }
    }

    // ---- markers --------------------------------------------------------------------------------

    private List<MapMarker> OwnMarkers()
    {
        // A pilot's list starts with one sample marker beside the station.
        if (!markers.TryGetValue(session.Account.Id, out var list))
            markers[session.Account.Id] = list = new List<MapMarker>
            {
                new MapMarker { Id = "m" + ++nextMarker, SectorId = Sample.SectorId, Name = "rally", X = 4400, Y = 3600 },
            };
        return list;
    }

    private void SendMarkers()
    {
        var update = new MapMarkersUpdate();
        update.Markers.Add(OwnMarkers().Where(m => m.SectorId == pilot.Sector));
        Send(new ServerMessage { MapMarkersUpdate = update });
    }

    private void MarkerResult(string reason) => Send(new ServerMessage { MapMarkerActionResult = new MapMarkerActionResult { Reason = reason } });

    private void SetMarker(SetMapMarker set)
    {
        var name = (set.Name ?? "").Trim();
        var list = OwnMarkers();
        if (name.Length == 0) { MarkerResult("map_marker_name_empty"); return; }
        if (name.Length > Sample.Catalogue.MapMarkerNameMaxLength) { MarkerResult("map_marker_name_too_long"); return; }
        if (list.Count(m => m.SectorId == pilot.Sector) >= pilot.State.MapMarkerLimit) { MarkerResult("map_marker_limit_reached"); return; }
        list.Add(new MapMarker { Id = "m" + ++nextMarker, SectorId = pilot.Sector, Name = name, X = set.X, Y = set.Y });
        MarkerResult("ok");
        SendMarkers();
    }

    private void DeleteMarker(string id)
    {
        if (OwnMarkers().RemoveAll(m => m.Id == id) == 0) { MarkerResult("map_marker_not_found"); return; }
        MarkerResult("ok");
        SendMarkers();
    }

    private void ShareMarker(string id)
    {
        var marker = OwnMarkers().FirstOrDefault(m => m.Id == id);
        if (marker == null) { MarkerResult("map_marker_not_found"); return; }
        var group = GroupOf(session.Account.Id);
        if (group == null) { MarkerResult("map_marker_no_group"); return; }
        var shared = new SharedMapMarker { SenderName = pilot.Identity().Name, Marker = marker.Clone() };
        foreach (var game in live)
            if (game != this && group.Members.Contains(game.session.Account.Id))
                game.Send(new ServerMessage { SharedMapMarker = shared });
        MarkerResult("ok");
    }

    // ---- shop: marker slots and structures ---------------------------------------------------------

    private void MapShop(ShopAction action)
    {
        var result = new ShopResult { Kind = action.Kind };
        switch (action.Kind)
        {
            case ShopActionKind.BuyMapMarkerPack:
                var premium = action.Currency == "premium";
                if (!Spend(result, premium ? Currency.Premium : Currency.Money, premium ? MarkerPackPremium : MarkerPackMoney)) break;
                pilot.State.MapMarkerLimit += MarkerPackGrants;
                break;
            case ShopActionKind.PlaceStructure: Place(action, result); break;
            case ShopActionKind.PayStructureUpkeep: PayUpkeep(action.StructureEntityId, result); break;
            case ShopActionKind.CollectStructureStore: CollectStore(action.StructureEntityId, result); break;
        }
        if (result.Reason == "ok") pilot.StateChanged();
        Send(new ServerMessage { ShopResult = result });
    }

    private void Place(ShopAction action, ShopResult result)
    {
        var info = Sample.Catalogue.Structures.FirstOrDefault(s => s.Id == action.StructureId);
        if (info == null) { result.Reason = "structure_unknown"; return; }
        if (!double.IsFinite(action.X) || !double.IsFinite(action.Y)) { result.Reason = "structure_out_of_bounds"; return; }
        var parts = pilot.State.Cargo.FirstOrDefault(c => c.ResourceId == info.PartsResourceId);
        if (action.UseStructureParts && info.PartsCount > 0 && parts != null && parts.Count >= info.PartsCount)
        {
            if (!Spend(result, Currency.Money, info.Price - (long)Math.Floor(info.Price * info.PartsDiscountFraction))) return;
            parts.Count -= info.PartsCount;
            if (parts.Count == 0) pilot.State.Cargo.Remove(parts);
        }
        else if (!Spend(result, Currency.Money, info.Price)) return;
        var name = (action.NewName ?? "").Trim();
        structures.Add(new Structure
        {
            EntityId = ++nextStructure, Info = info, Name = name, Owner = pilot, X = action.X, Y = action.Y,
            HarvestSince = DateTimeOffset.UtcNow, PaidUntilMs = DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeMilliseconds(),
        });
        PushStructures();
    }

    private Structure OwnStructure(ulong id, out string refusal)
    {
        var found = structures.FirstOrDefault(s => s.EntityId == id);
        refusal = found == null ? "structure_not_found" : found.Owner != pilot ? "structure_not_owner" : "";
        return refusal.Length == 0 ? found : null;
    }

    private void PayUpkeep(ulong id, ShopResult result)
    {
        var s = OwnStructure(id, out var refusal);
        if (s == null) { result.Reason = refusal; return; }
        if (!Spend(result, Currency.Money, s.Info.UpkeepPerDay)) return;
        s.PaidUntilMs = Math.Max(s.PaidUntilMs, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) + (long)TimeSpan.FromDays(1).TotalMilliseconds;
        PushStructures();
    }

    private void CollectStore(ulong id, ShopResult result)
    {
        var s = OwnStructure(id, out var refusal);
        if (s == null) { result.Reason = refusal; return; }
        var state = pilot.State;
        long room = Math.Max(0, state.CargoCapacity - state.Cargo.Sum(c => c.Count));
        long units = Math.Min(Stored(s), room);
        if (units <= 0) { result.Reason = Stored(s) > 0 ? "cargo_full" : "structure_store_empty"; return; }
        Give(AuctionItemKind.Resource, StoreResource(s), units);
        s.Stored = Stored(s) - units;
        s.HarvestSince = DateTimeOffset.UtcNow;
        result.Units = units;
        result.Reason = "ok";
        PushStructures();
    }

    private void LoadAmmo(LoadStructureAmmo load)
    {
        var result = new ShopResult { Kind = ShopActionKind.LoadStructureAmmo };
        var s = OwnStructure(load.EntityId, out var refusal);
        var held = s == null ? null : pilot.State.Ammo.FirstOrDefault(a => a.ItemId == s.Info.AmmoId);
        if (s == null) result.Reason = refusal;
        else if (s.Info.AmmoCapacity <= 0 || held == null || held.Count <= 0 || load.Count <= 0) result.Reason = "structure_no_ammo";
        else
        {
            long units = Math.Min(Math.Min(load.Count, held.Count), s.Info.AmmoCapacity - s.AmmoCount);
            held.Count -= units;
            s.AmmoCount += units;
            result.Units = units;
            result.Reason = "ok";
            pilot.StateChanged();
            PushStructures();
        }
        Send(new ServerMessage { ShopResult = result });
    }

    private void RemoveStructure(ulong id)
    {
        var s = OwnStructure(id, out var refusal);
        if (s != null)
        {
            structures.Remove(s);
            PushStructures();
        }
        Send(new ServerMessage { RemoveStructureResult = new RemoveStructureResult { Reason = refusal } });
    }

    // ---- lists -----------------------------------------------------------------------------------

    private static string StoreResource(Structure s) => s.Info.StoreCapacity > 0 ? "ore" : "";

    /// <summary>A rig's store: what it held plus its harvest since, at the catalogue's rate, up to its capacity.</summary>
    private static long Stored(Structure s)
    {
        if (s.Info.StoreCapacity <= 0) return 0;
        var price = Sample.Catalogue.Resources.First(r => r.Id == StoreResource(s)).SellPricePerUnit;
        var perSecond = s.Info.HarvestValuePerMinute / 60.0 / price;
        return Math.Min(s.Info.StoreCapacity, s.Stored + (long)((DateTimeOffset.UtcNow - s.HarvestSince).TotalSeconds * perSecond));
    }

    private static StructureMarkers StructureMarkerList()
    {
        var list = new StructureMarkers();
        foreach (var s in structures)
            list.Markers.Add(new StructureMarker { EntityId = s.EntityId, StructureId = s.Info.Id, Name = s.Name, X = s.X, Y = s.Y });
        return list;
    }

    private static StructureLabels StructureLabelList()
    {
        var list = new StructureLabels();
        foreach (var s in structures)
        {
            s.Pushed = Stored(s);
            list.Labels.Add(new StructureLabel
            {
                EntityId = s.EntityId, StructureId = s.Info.Id, Name = s.Name, OwnerName = s.Owner.Identity().Name,
                State = "ok", CrestShape = "", CrestColor = "",
                StoreResourceId = StoreResource(s), StoreUnits = s.Pushed, StoreCapacity = s.Info.StoreCapacity,
                AmmoId = s.Info.AmmoId, AmmoCount = s.AmmoCount, AmmoCapacity = s.Info.AmmoCapacity,
                UpkeepDueMoney = s.Info.UpkeepPerDay, UpkeepPaidUntilUnixMs = s.PaidUntilMs,
            });
        }
        return list;
    }

    /// <summary>Every client hears the new lists, as the sector's lists are the same for all.</summary>
    private static void PushStructures()
    {
        var markerList = StructureMarkerList();
        var labelList = StructureLabelList();
        foreach (var game in live)
        {
            game.Send(new ServerMessage { StructureMarkers = markerList });
            game.Send(new ServerMessage { StructureLabels = labelList });
        }
    }

    /// <summary>Once a second: the labels again when a rig's store has grown.</summary>
    private static async Task Harvest()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        while (await timer.WaitForNextTickAsync())
            lock (World.Gate)
                if (structures.Any(s => Stored(s) != s.Pushed)) PushStructures();
    }
}
