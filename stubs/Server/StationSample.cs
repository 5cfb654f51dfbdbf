// Stand-in for the game's server: the station's sample content (recipes, market prices, auction and mail rules, contracts) and the mail, mailbox and auction records.
using Priviria.V1;

namespace Selbevan.Server;

/// <summary>A letter as kept here: its summary, body and what is still attached.</summary>
public sealed class Letter
{
    public long OwnerId;
    public MailSummary Summary;
    public string Body = "";
    public string BodyKey = "";
}

/// <summary>An auction listing with the account behind it and the current highest bidder.</summary>
public sealed class Listing
{
    public AuctionListingInfo Info;
    public AuctionItemKind Kind;
    public long SellerId;
    public long BidderId;
}

public static class StationSample
{
    public const string OtherStationId = "frontier_station";
    public const long RefineSlotPrice = 5000;
    public const long RefineFinishPrice = 500;
    public const long RefineFinishPremium = 5;
    public const int MaxActiveContracts = 2;

    private static long nextId = 1;
    public static long NextId() => nextId++;

    // Kept while the server runs, by account id.
    public static readonly Dictionary<long, List<MailboxEntryInfo>> Mailboxes = new();
    public static readonly List<Letter> Letters = new();
    public static readonly List<Listing> Listings = new();
    private static bool listed;
    private static readonly HashSet<long> welcomed = new();

    public static void AddTo(Catalogue c)
    {
        c.Recipes.Add(Recipe("refine_ore", 1, "resource", "crystal", 2, 50, 0, "", ("ore", 10)));
        c.Recipes.Add(Recipe("cast_slugs", 1, "ammo", "laser_x2", 100, 100, 60, "", ("ore", 5)));
        c.Recipes.Add(Recipe("forge_engine", 3, "module", "engine_mk1", 1, 500, 30, "mailbox", ("crystal", 5)));
        c.AuctionRules = new AuctionRulesInfo
        {
            MaxActivePerCharacter = 5, ListingFeeBp = 200, ListingFeeMin = 10, SaleFeeBp = 500,
            PriceBandMinPercent = 50, PriceBandMaxPercent = 300, MaxBuyoutPrice = 10_000_000,
            MinBidIncrementBp = 500, MinBidIncrementAbs = 10, PageSize = 20, HistoryMaxDays = 7,
        };
        c.AuctionRules.DurationsHours.Add(new[] { 12, 24, 48 });
        var clan = new ClanProgressRulesInfo
        {
            SlotCapacityResource = 1000, SlotCapacityAmmo = 5000, SlotCapacityModule = 10,
            LogPageSize = 20, LogRetentionDays = 14,
        };
        clan.Levels.Add(new ClanLevelInfo { Level = 1, Xp = 0, StorageSlots = 4 });
        clan.Levels.Add(new ClanLevelInfo { Level = 2, Xp = 1000, BonusMembers = 5, StorageSlots = 8, TerritorySellBonusBp = 100 });
        clan.Levels.Add(new ClanLevelInfo { Level = 3, Xp = 5000, BonusMembers = 10, StorageSlots = 12, TerritorySellBonusBp = 250 });
        var mining = new ClanMissionInfo { Id = "clan_mining", NameKey = "clan_mining", DescriptionKey = "clan_mining", RewardXp = 200 };
        mining.Rewards.Add(new ClanMissionRewardInfo { ResourceId = "crystal", Quantity = 20 });
        clan.Missions.Add(mining);
        clan.Missions.Add(new ClanMissionInfo { Id = "clan_hunt", NameKey = "clan_hunt", DescriptionKey = "clan_hunt", RewardXp = 300 });
        c.ClanProgressRules = clan;
        c.MailRules = new MailRulesInfo
        {
            MinLevelToSend = 1, InboxCapacity = 50, SubjectMaxChars = 60, BodyMaxChars = 1000,
            MaxAttachmentLines = 4, MaxAttachedMoney = 1_000_000, PostageBase = 20, PostagePerAttachmentLine = 10,
            PostageMoneyBp = 25,
        };
    }

    private static RecipeInfo Recipe(string id, int minLevel, string kind, string output, long count, long money,
        double seconds, string delivery, params (string resource, long count)[] inputs)
    {
        var recipe = new RecipeInfo
        {
            Id = id, NameKey = id, MinLevel = minLevel, OutputKind = kind, OutputId = output, OutputCount = count,
            MoneyCost = money, DurationSeconds = seconds, Delivery = delivery,
        };
        foreach (var (resource, n) in inputs) recipe.Inputs.Add(new RecipeInput { ResourceId = resource, Count = n });
        return recipe;
    }

    // Clan storage by clan id: its stacks, its log (newest first) and the clan's XP.
    public static readonly Dictionary<long, List<ClanStorageStackInfo>> ClanStacks = new();
    public static readonly Dictionary<long, List<ClanStorageLogEntry>> ClanLogs = new();
    public static readonly Dictionary<long, long> ClanXp = new();

    /// <summary>The clan's level from its XP by the catalogue's levels.</summary>
    public static ClanStanding Standing(long clanId)
    {
        var rules = Sample.Catalogue.ClanProgressRules;
        var xp = ClanXp.GetValueOrDefault(clanId);
        var level = rules.Levels.Last(l => l.Xp <= xp);
        var next = rules.Levels.FirstOrDefault(l => l.Xp > xp);
        return new ClanStanding
        {
            Level = level.Level, Xp = xp, NextLevelXp = next?.Xp ?? 0,
            MemberLimit = Sample.Catalogue.ClanMaxMembers + level.BonusMembers, StorageSlots = level.StorageSlots,
            TerritorySellBonusBp = level.TerritorySellBonusBp,
        };
    }

    public static RecipeInfo RecipeOf(string id) => Sample.Catalogue.Recipes.FirstOrDefault(r => r.Id == id);

    /// <summary>The prices of the sector's stations: this one and the one behind the portal.</summary>
    public static StationMarketState Market(string sectorId)
    {
        var state = new StationMarketState { SectorId = sectorId };
        state.Entries.Add(new StationMarketEntry { StationId = Sample.StationId, ResourceId = "ore", PricePerUnit = 12, StockUnits = 400, StockCapacity = 1000 });
        state.Entries.Add(new StationMarketEntry { StationId = Sample.StationId, ResourceId = "crystal", PricePerUnit = 38, StockUnits = 50, StockCapacity = 500 });
        state.Entries.Add(new StationMarketEntry { StationId = OtherStationId, ResourceId = "ore", PricePerUnit = 9, StockUnits = 800, StockCapacity = 1000 });
        state.Entries.Add(new StationMarketEntry { StationId = OtherStationId, ResourceId = "crystal", PricePerUnit = 52, StockUnits = 10, StockCapacity = 500, Demand = true });
        return state;
    }

    public static long PriceHere(string resourceId) =>
        Market(Sample.SectorId).Entries.FirstOrDefault(e => e.StationId == Sample.StationId && e.ResourceId == resourceId)?.PricePerUnit
        ?? Sample.Catalogue.Resources.FirstOrDefault(r => r.Id == resourceId)?.SellPricePerUnit ?? 0;

    /// <summary>The account's mailbox, made with one sample delivery on first use.</summary>
    public static List<MailboxEntryInfo> Mailbox(long accountId)
    {
        if (!Mailboxes.TryGetValue(accountId, out var box))
        {
            Mailboxes[accountId] = box = new List<MailboxEntryInfo>();
            box.Add(new MailboxEntryInfo { Id = NextId(), Kind = MailboxEntryKind.Resource, ItemId = "ore", Quantity = 20, Reason = "starter_delivery" });
        }
        return box;
    }

    public static void Deliver(long accountId, MailboxEntryKind kind, string itemId, long quantity, string reason,
        string lotItemId = "", long lotQuantity = 0) =>
        Mailbox(accountId).Add(new MailboxEntryInfo
        {
            Id = NextId(), Kind = kind, ItemId = itemId ?? "", Quantity = quantity, Reason = reason,
            LotItemId = lotItemId ?? "", LotQuantity = lotQuantity,
        });

    /// <summary>The account's letters, with the sample welcome letter on first use.</summary>
    public static IEnumerable<Letter> LettersOf(long accountId)
    {
        if (welcomed.Add(accountId))
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var welcome = new Letter
            {
                OwnerId = accountId,
                BodyKey = "welcome",
                Summary = new MailSummary
                {
                    Id = NextId(), Kind = MailKind.System, SubjectKey = "welcome", CreatedAtUnixMs = now,
                    ExpiresAtUnixMs = now + 30L * 24 * 3600 * 1000, HadAttachment = true,
                },
            };
            welcome.Summary.Attachments.Add(new MailAttachmentInfo { Kind = MailboxEntryKind.Money, Quantity = 500 });
            Letters.Add(welcome);
        }
        return Letters.Where(l => l.OwnerId == accountId).OrderByDescending(l => l.Summary.Id);
    }

    /// <summary>A few listings by a sample trader, so the market tab is not empty.</summary>
    public static void ListSamples()
    {
        if (listed) return;
        listed = true;
        var ends = DateTimeOffset.UtcNow.AddHours(24).ToUnixTimeMilliseconds();
        Listings.Add(Offered("crystal", AuctionItemKind.Resource, 10, 600, 300, ends));
        Listings.Add(Offered("laser_x2", AuctionItemKind.Ammo, 100, 1500, 800, ends));
        Listings.Add(Offered("engine_mk1", AuctionItemKind.Module, 1, 3200, 2000, ends));
    }

    private static Listing Offered(string itemId, AuctionItemKind kind, long quantity, long buyout, long startBid, long ends) => new()
    {
        Kind = kind,
        Info = new AuctionListingInfo
        {
            Id = NextId(), ItemId = itemId, Quantity = quantity, SellerName = "Quartermaster", BuyoutPrice = buyout,
            StartBid = startBid, MinNextBid = startBid, ExpiresAtUnixMs = ends,
        },
    };

    /// <summary>Contracts on offer at the sample station.</summary>
    public static IEnumerable<ContractInfo> Offers()
    {
        var ends = DateTimeOffset.UtcNow.AddHours(6).ToUnixTimeMilliseconds();
        yield return Contract("contract.mining_ore", "mining", QuestConditionKind.CollectResource, "ore", 20, 1, 1500, ends);
        yield return Contract("contract.bounty_raider", "bounty", QuestConditionKind.DestroyNpcs, "raider", 5, 1, 2500, ends);
        yield return Contract("contract.delivery_crystal", "delivery", QuestConditionKind.DeliverToStation, Sample.StationId + "/crystal", 10, 5, 6000, ends);
    }

    private static ContractInfo Contract(string id, string kind, QuestConditionKind condition, string target, long count,
        int minLevel, long money, long ends) => new()
    {
        Quest = new QuestInfo
        {
            Id = id, NameKey = kind, DescriptionKey = kind, MinLevel = minLevel, ConditionKind = condition,
            ConditionTarget = target, ConditionCount = count, RewardMoney = money, RewardXp = money / 10,
        },
        State = ContractState.Offered,
        Kind = kind,
        Rarity = "common",
        RarityNameKey = "common",
        ExpiresAtUnixMs = ends,
        TargetSectorId = Sample.SectorId,
    };
}
