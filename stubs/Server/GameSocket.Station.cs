// Stand-in for the game's server: the station (sell, repairs, resupply, market, refinery, contracts), the mailbox, the auction, mail and clan storage.
using Priviria.V1;

namespace Selbevan.Server;

public sealed partial class GameSocket
{
    public static bool IsStationKind(ShopActionKind kind) => kind is ShopActionKind.Sell or ShopActionKind.RepairHull
        or ShopActionKind.RepairShield or ShopActionKind.RepairEnergy or ShopActionKind.RepairOverhaul
        or ShopActionKind.ResupplyAmmo or ShopActionKind.Refine or ShopActionKind.StartRefine
        or ShopActionKind.FinishRefine or ShopActionKind.CollectRefine or ShopActionKind.BuyRefineSlot;

    /// <summary>The sell estimate and the refinery quotes (a slot, finishing each running job), set before each state sent.</summary>
    public static void QuoteStation(PlayerState state)
    {
        state.SellEstimate = state.Cargo.Sum(c => c.Count * StationSample.PriceHere(c.ResourceId));
        for (int i = state.ServiceQuotes.Count - 1; i >= 0; i--)
            if (state.ServiceQuotes[i].Service is "refine_slot" or "refine_finish") state.ServiceQuotes.RemoveAt(i);
        var slot = new ServiceQuote { Service = "refine_slot", Grants = 1 };
        slot.Prices.Add(new Price { Currency = Currency.Money, Amount = StationSample.RefineSlotPrice });
        state.ServiceQuotes.Add(slot);
        foreach (var job in state.RefineJobs)
        {
            if (job.ReadyAtUnixMs <= NowMs) continue;
            var finish = new ServiceQuote { Service = "refine_finish", Subject = job.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) };
            finish.Prices.Add(new Price { Currency = Currency.Money, Amount = StationSample.RefineFinishPrice });
            finish.Prices.Add(new Price { Currency = Currency.Premium, Amount = StationSample.RefineFinishPremium });
            state.ServiceQuotes.Add(finish);
        }
    }

    // ---- services and refinery ------------------------------------------------------------------

    private void StationShop(ShopAction action)
    {
        var result = new ShopResult { Kind = action.Kind };
        var state = pilot.State;
        if (!state.AtStation) result.Reason = "not_at_station";
        else
            switch (action.Kind)
            {
                case ShopActionKind.Sell: Sell(result); break;
                case ShopActionKind.RepairHull:
                case ShopActionKind.RepairShield:
                case ShopActionKind.RepairEnergy:
                case ShopActionKind.RepairOverhaul: Repair(action.Kind, result); break;
                case ShopActionKind.ResupplyAmmo: Resupply(result); break;
                case ShopActionKind.Refine:
                case ShopActionKind.StartRefine: Refine(action, result); break;
                case ShopActionKind.FinishRefine: FinishRefine(action, result); break;
                case ShopActionKind.CollectRefine: CollectRefine(action, result); break;
                case ShopActionKind.BuyRefineSlot: Pay(result, StationSample.RefineSlotPrice, () => state.RefineJobLimit++); break;
            }
        if (result.Reason == "ok") pilot.StateChanged();
        Send(new ServerMessage { ShopResult = result });
    }

    private void Pay(ShopResult result, long price, Action done)
    {
        if (Spend(result, Currency.Money, price)) done();
    }

    private void Sell(ShopResult result)
    {
        var state = pilot.State;
        var units = state.Cargo.Sum(c => c.Count);
        if (units <= 0) { result.Reason = "no_cargo"; return; }
        result.Proceeds = state.Cargo.Sum(c => c.Count * StationSample.PriceHere(c.ResourceId));
        result.Units = units;
        state.Money += result.Proceeds;
        state.Cargo.Clear();
        result.Reason = "ok";
    }

    private void Repair(ShopActionKind kind, ShopResult result)
    {
        var c = Sample.Catalogue;
        var state = pilot.State;
        bool all = kind == ShopActionKind.RepairOverhaul;
        // Where ships have an energy pool it refills by itself: no energy repair, none in the overhaul.
        bool energyFree = c.Ships.Any(s => s.MaxEnergy > 0);
        if (energyFree && kind == ShopActionKind.RepairEnergy) { result.Reason = "repair_energy_free"; return; }
        long hull = all || kind == ShopActionKind.RepairHull ? (long)(pilot.MaxHull - pilot.Hull) * c.RepairHullPricePerPoint : 0;
        long shield = all || kind == ShopActionKind.RepairShield ? (long)(pilot.MaxShield - pilot.Shield) * c.RepairShieldPricePerPoint : 0;
        long energy = !energyFree && (all || kind == ShopActionKind.RepairEnergy) ? (long)Math.Ceiling(state.MaxEnergy - state.Energy) * c.RepairEnergyPricePerPoint : 0;
        long price = hull + shield + energy;
        if (price <= 0) { result.Reason = all ? "nothing_to_overhaul" : "ok"; return; }
        if (all) price = (long)Math.Floor(price * c.OverhaulDiscountFraction + 1e-9);
        Pay(result, price, () =>
        {
            if (hull > 0) pilot.Hull = pilot.MaxHull;
            if (shield > 0) pilot.Shield = pilot.MaxShield;
            if (energy > 0) state.Energy = state.MaxEnergy;
        });
    }

    /// <summary>Every ammo that is not infinite filled up to its stack size, at its listed price.</summary>
    private void Resupply(ShopResult result)
    {
        var state = pilot.State;
        var fills = new List<(AmmoHolding holding, long count)>();
        long price = 0;
        foreach (var holding in state.Ammo)
        {
            var info = Sample.Catalogue.Ammo.FirstOrDefault(a => a.Id == holding.ItemId);
            if (info == null || info.Infinite || holding.Count >= info.StackSize) continue;
            var missing = info.StackSize - holding.Count;
            fills.Add((holding, missing));
            price += missing * info.Price;
        }
        Pay(result, price, () => { foreach (var (holding, count) in fills) holding.Count += count; });
    }

    private void Refine(ShopAction action, ShopResult result)
    {
        var state = pilot.State;
        var recipe = StationSample.RecipeOf(action.RecipeId);
        bool timed = action.Kind == ShopActionKind.StartRefine;
        if (recipe == null || timed != recipe.DurationSeconds > 0) { result.Reason = "unknown_recipe"; return; }
        if (state.Level < recipe.MinLevel) { result.Reason = "level_too_low"; return; }
        if (timed && state.RefineJobs.Count >= state.RefineJobLimit) { result.Reason = "too_many_refine_jobs"; return; }
        if (recipe.Inputs.Any(i => Held(AuctionItemKind.Resource, i.ResourceId) < i.Count)) { result.Reason = "missing_inputs"; return; }
        Pay(result, recipe.MoneyCost, () =>
        {
            foreach (var input in recipe.Inputs) Take(AuctionItemKind.Resource, input.ResourceId, input.Count);
            if (timed)
                state.RefineJobs.Add(new RefineJobInfo
                {
                    Id = StationSample.NextId(), RecipeId = recipe.Id, ReadyAtUnixMs = NowMs + (long)(recipe.DurationSeconds * 1000),
                });
            else Produce(recipe);
        });
    }

    private void FinishRefine(ShopAction action, ShopResult result)
    {
        var job = pilot.State.RefineJobs.FirstOrDefault(j => j.Id == action.RefineJobId);
        if (job == null) { result.Reason = "refine_job_not_found"; return; }
        if (job.ReadyAtUnixMs <= NowMs) { result.Reason = "refine_already_ready"; return; }
        bool premium = action.Currency == "premium";
        if (Spend(result, premium ? Currency.Premium : Currency.Money, premium ? StationSample.RefineFinishPremium : StationSample.RefineFinishPrice))
            job.ReadyAtUnixMs = NowMs;
    }

    private void CollectRefine(ShopAction action, ShopResult result)
    {
        var state = pilot.State;
        var job = state.RefineJobs.FirstOrDefault(j => j.Id == action.RefineJobId);
        var recipe = job == null ? null : StationSample.RecipeOf(job.RecipeId);
        if (job == null || recipe == null) { result.Reason = "refine_job_not_found"; return; }
        if (job.ReadyAtUnixMs > NowMs) { result.Reason = "refine_not_ready"; return; }
        if (recipe.OutputKind == "resource" && recipe.Delivery != "mailbox"
            && state.CargoCapacity - state.Cargo.Sum(c => c.Count) < recipe.OutputCount) { result.Reason = "cargo_full"; return; }
        state.RefineJobs.Remove(job);
        Produce(recipe);
        result.Reason = "ok";
    }

    private void Produce(RecipeInfo recipe)
    {
        var kind = recipe.OutputKind switch { "ammo" => AuctionItemKind.Ammo, "module" => AuctionItemKind.Module, _ => AuctionItemKind.Resource };
        if (recipe.Delivery != "mailbox")
        {
            Give(kind, recipe.OutputId, recipe.OutputCount);
            return;
        }
        StationSample.Deliver(session.Account.Id, EntryKind(kind), recipe.OutputId, recipe.OutputCount, "craft_delivered");
        Tell(pilot.Account.Id, "craft_delivered", recipe.OutputId, recipe.OutputCount);
    }

    // ---- items ----------------------------------------------------------------------------------

    private long Held(AuctionItemKind kind, string id) => HeldBy(pilot.State, kind, id);

    private static long HeldBy(PlayerState state, AuctionItemKind kind, string id) => kind switch
    {
        AuctionItemKind.Resource => state.Cargo.Where(c => c.ResourceId == id).Sum(c => c.Count),
        AuctionItemKind.Ammo => state.Ammo.Where(a => a.ItemId == id).Sum(a => a.Count),
        // Fitted modules stay on the ship; only the spare ones can leave.
        AuctionItemKind.Module => state.OwnedModules.Where(m => m.ModuleId == id).Sum(m => (long)m.Count)
                                  - state.FittedModules.Where(m => m.ModuleId == id).Sum(m => (long)m.Count),
        _ => 0,
    };

    private void Take(AuctionItemKind kind, string id, long count)
    {
        var state = pilot.State;
        switch (kind)
        {
            case AuctionItemKind.Resource:
                foreach (var c in state.Cargo.Where(c => c.ResourceId == id)) { var n = Math.Min(count, c.Count); c.Count -= n; count -= n; }
                for (int i = state.Cargo.Count - 1; i >= 0; i--) if (state.Cargo[i].Count <= 0) state.Cargo.RemoveAt(i);
                break;
            case AuctionItemKind.Ammo:
                foreach (var a in state.Ammo.Where(a => a.ItemId == id)) { var n = Math.Min(count, a.Count); a.Count -= n; count -= n; }
                break;
            case AuctionItemKind.Module:
                foreach (var m in state.OwnedModules.Where(m => m.ModuleId == id)) { var n = (int)Math.Min(count, m.Count); m.Count -= n; count -= n; }
                for (int i = state.OwnedModules.Count - 1; i >= 0; i--) if (state.OwnedModules[i].Count <= 0) state.OwnedModules.RemoveAt(i);
                break;
        }
    }

    private static void GiveTo(PlayerState state, AuctionItemKind kind, string id, long count)
    {
        switch (kind)
        {
            case AuctionItemKind.Resource:
                var cargo = state.Cargo.FirstOrDefault(c => c.ResourceId == id);
                if (cargo == null) state.Cargo.Add(new CargoHolding { ResourceId = id, Count = count });
                else cargo.Count += count;
                break;
            case AuctionItemKind.Ammo:
                var ammo = state.Ammo.FirstOrDefault(a => a.ItemId == id);
                if (ammo == null) state.Ammo.Add(new AmmoHolding { ItemId = id, Count = count });
                else ammo.Count += count;
                break;
            case AuctionItemKind.Module:
                var module = state.OwnedModules.FirstOrDefault(m => m.ModuleId == id);
                if (module == null) state.OwnedModules.Add(new OwnedModule { ModuleId = id, Count = (int)count });
                else module.Count += (int)count;
                break;
        }
    }

    private void Give(AuctionItemKind kind, string id, long count) => GiveTo(pilot.State, kind, id, count);

    private static MailboxEntryKind EntryKind(AuctionItemKind kind) => kind switch
    {
        AuctionItemKind.Ammo => MailboxEntryKind.Ammo,
        AuctionItemKind.Module => MailboxEntryKind.Module,
        _ => MailboxEntryKind.Resource,
    };

    private static AuctionItemKind ItemKind(MailboxEntryKind kind) => kind switch
    {
        MailboxEntryKind.Ammo => AuctionItemKind.Ammo,
        MailboxEntryKind.Module => AuctionItemKind.Module,
        MailboxEntryKind.Resource => AuctionItemKind.Resource,
        _ => AuctionItemKind.Unspecified,
    };

    /// <summary>Money, premium or an item into a state; false when a resource does not fit the hold.</summary>
    private static bool Receive(PlayerState state, MailboxEntryKind kind, string id, long quantity)
    {
        switch (kind)
        {
            case MailboxEntryKind.Money: state.Money += quantity; return true;
            case MailboxEntryKind.Premium: state.PremiumCurrency += quantity; return true;
            case MailboxEntryKind.Resource when state.CargoCapacity - state.Cargo.Sum(c => c.Count) < quantity: return false;
            default: GiveTo(state, ItemKind(kind), id, quantity); return true;
        }
    }

    /// <summary>A log line to the account's open sockets (so their stores ask again), and its state sent anew.</summary>
    private static void Tell(long accountId, string code, string itemId = "", long amount = 0)
    {
        foreach (var game in live.Where(g => g.pilot.Account.Id == accountId))
        {
            var log = new LogBatch();
            log.Entries.Add(new LogEntry { Code = code, ItemId = itemId ?? "", Amount = amount });
            game.Send(new ServerMessage { Log = log });
        }
        var account = ById(accountId);
        if (account != null) World.PilotOf(account)?.StateChanged();
    }

    // ---- market and contracts -------------------------------------------------------------------

    private void StationMarket() => Send(new ServerMessage { StationMarketState = StationSample.Market(pilot.Sector) });

    private void ContractBoard()
    {
        var state = pilot.State;
        var board = new ContractBoard { MaxActive = StationSample.MaxActiveContracts, ActiveCount = state.ActiveContracts.Count };
        if (!state.AtStation) board.Reason = "not_docked";
        else
        {
            board.WindowEndsAtUnixMs = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds();
            foreach (var offer in StationSample.Offers())
            {
                var held = state.ActiveContracts.FirstOrDefault(c => c.Quest.Id == offer.Quest.Id);
                if (held != null) { board.Offers.Add(held); continue; }
                if (state.Level < offer.Quest.MinLevel) offer.State = ContractState.LockedLevel;
                else if (state.ActiveContracts.Count >= StationSample.MaxActiveContracts) offer.State = ContractState.Limit;
                board.Offers.Add(offer);
            }
        }
        Send(new ServerMessage { ContractBoard = board });
    }

    private void AcceptContract(string id)
    {
        var state = pilot.State;
        var offer = StationSample.Offers().FirstOrDefault(o => o.Quest.Id == id);
        string reason = "";
        if (!state.AtStation) reason = "not_at_station";
        else if (offer == null) reason = "unknown_quest";
        else if (state.ActiveContracts.Any(c => c.Quest.Id == id)) reason = "already_active";
        else if (state.Level < offer.Quest.MinLevel) reason = "level_too_low";
        else if (state.ActiveContracts.Count >= StationSample.MaxActiveContracts) reason = "too_many_active";
        else
        {
            offer.State = ContractState.Active;
            state.ActiveContracts.Add(offer);
            state.ActiveQuests.Add(new ActiveQuest { QuestId = id });
            pilot.StateChanged();
        }
        Send(new ServerMessage { AcceptQuestResult = new AcceptQuestResult { Reason = reason } });
        ContractBoard();
    }

    private void AbandonContract(string id)
    {
        var state = pilot.State;
        var held = state.ActiveContracts.FirstOrDefault(c => c.Quest.Id == id);
        if (held != null)
        {
            state.ActiveContracts.Remove(held);
            var quest = state.ActiveQuests.FirstOrDefault(q => q.QuestId == id);
            if (quest != null) state.ActiveQuests.Remove(quest);
            pilot.StateChanged();
        }
        Send(new ServerMessage { AbandonQuestResult = new AbandonQuestResult { Reason = held == null ? "not_active" : "" } });
        ContractBoard();
    }

    private void TrackContract(string id)
    {
        var found = pilot.State.ActiveQuests.Any(q => q.QuestId == id);
        if (found)
        {
            foreach (var quest in pilot.State.ActiveQuests) quest.Tracked = quest.QuestId == id;
            pilot.StateChanged();
        }
        Send(new ServerMessage { TrackQuestResult = new TrackQuestResult { Reason = found ? "" : "not_active" } });
        ContractBoard();
    }

    // ---- mailbox --------------------------------------------------------------------------------

    private void MailboxState()
    {
        var state = new MailboxState();
        state.Entries.Add(StationSample.Mailbox(session.Account.Id));
        Send(new ServerMessage { MailboxState = state });
    }

    /// <summary>One entry, or all of them (id 0), into the pilot's state; what does not fit stays.</summary>
    private void MailboxCollect(MailboxCollect request)
    {
        var box = StationSample.Mailbox(session.Account.Id);
        var result = new MailboxCollectResult { EntryId = request.EntryId };
        var chosen = box.Where(e => request.EntryId == 0 || e.Id == request.EntryId).ToList();
        if (!pilot.State.AtStation) result.Reason = "not_at_station";
        else if (chosen.Count == 0) result.Reason = "mailbox_empty";
        else
        {
            foreach (var entry in chosen)
                if (Receive(pilot.State, entry.Kind, entry.ItemId, entry.Quantity))
                {
                    box.Remove(entry);
                    result.EntriesTaken++;
                }
            result.EntriesLeft = box.Count;
            if (result.EntriesTaken == 0) result.Reason = "cargo_full";
            pilot.StateChanged();
        }
        Send(new ServerMessage { MailboxCollectResult = result });
        MailboxState();
    }

    // ---- auction --------------------------------------------------------------------------------

    private AuctionListingInfo Seen(Listing listing)
    {
        var info = listing.Info.Clone();
        info.Yours = listing.SellerId == session.Account.Id;
        info.YouAreHighestBidder = listing.BidderId == session.Account.Id && listing.BidderId != 0;
        return info;
    }

    private void AuctionQuery(AuctionQuery query)
    {
        StationSample.ListSamples();
        var me = session.Account.Id;
        IEnumerable<Listing> found = StationSample.Listings.Where(l => query.Scope switch
        {
            AuctionScope.Mine => l.SellerId == me,
            AuctionScope.Bidding => l.BidderId == me,
            _ => true,
        });
        if (query.Kind != AuctionItemKind.Unspecified) found = found.Where(l => l.Kind == query.Kind);
        if (!string.IsNullOrEmpty(query.ItemId)) found = found.Where(l => l.Info.ItemId == query.ItemId);
        static long Unit(Listing l) => l.Info.BuyoutPrice / Math.Max(1, l.Info.Quantity);
        found = query.Sort switch
        {
            AuctionSort.UnitPriceAsc => found.OrderBy(Unit),
            AuctionSort.UnitPriceDesc => found.OrderByDescending(Unit),
            AuctionSort.Newest => found.OrderByDescending(l => l.Info.Id),
            AuctionSort.BuyoutPriceAsc => found.OrderBy(l => l.Info.BuyoutPrice),
            _ => found.OrderBy(l => l.Info.ExpiresAtUnixMs),
        };
        var all = found.ToList();
        int size = Sample.Catalogue.AuctionRules.PageSize;
        int page = (int)Math.Min(query.Page, (uint)Math.Max(0, (all.Count - 1) / size));
        var list = new AuctionList { Total = all.Count, Page = page };
        list.Listings.Add(all.Skip(page * size).Take(size).Select(Seen));
        Send(new ServerMessage { AuctionList = list });
    }

    private void AuctionAction(AuctionAction action)
    {
        StationSample.ListSamples();
        var result = new AuctionResult { Kind = action.Kind };
        if (!pilot.State.AtStation) result.Reason = "not_at_station";
        else
            switch (action.Kind)
            {
                case AuctionActionKind.Create: result.Reason = CreateListing(action, result); break;
                case AuctionActionKind.Buyout: result.Reason = Buyout(action.ListingId); break;
                case AuctionActionKind.Bid: result.Reason = Bid(action.ListingId, action.BidAmount); break;
                case AuctionActionKind.Cancel: result.Reason = CancelListing(action.ListingId); break;
                default: result.Reason = "auction_invalid_action"; break;
            }
        if (result.Reason.Length == 0) pilot.StateChanged();
        Send(new ServerMessage { AuctionResult = result });
    }

    /// <summary>The listing fee is paid at once and the items leave the pilot's hold.</summary>
    private string CreateListing(AuctionAction action, AuctionResult result)
    {
        var rules = Sample.Catalogue.AuctionRules;
        var me = session.Account.Id;
        if (action.Quantity <= 0 || Held(action.ItemKind, action.ItemId) < action.Quantity) return "auction_invalid_amount";
        if (action.BuyoutPrice <= 0 || action.BuyoutPrice > rules.MaxBuyoutPrice
            || action.StartBid < 0 || action.StartBid > 0 && action.StartBid >= action.BuyoutPrice) return "auction_invalid_price";
        if (!rules.DurationsHours.Contains(action.DurationHours)) return "auction_invalid_duration";
        if (StationSample.Listings.Count(l => l.SellerId == me) >= rules.MaxActivePerCharacter) return "auction_too_many_listings";
        long fee = Math.Max(rules.ListingFeeMin, action.BuyoutPrice * rules.ListingFeeBp / 10000);
        if (pilot.State.Money < fee) return "insufficient_funds";
        pilot.State.Money -= fee;
        Take(action.ItemKind, action.ItemId, action.Quantity);
        StationSample.Listings.Add(new Listing
        {
            Kind = action.ItemKind,
            SellerId = me,
            Info = new AuctionListingInfo
            {
                Id = StationSample.NextId(), ItemId = action.ItemId, Quantity = action.Quantity,
                SellerName = pilot.Identity().Name, BuyoutPrice = action.BuyoutPrice, StartBid = action.StartBid,
                MinNextBid = Math.Max(1, action.StartBid),
                ExpiresAtUnixMs = DateTimeOffset.UtcNow.AddHours(action.DurationHours).ToUnixTimeMilliseconds(),
            },
        });
        result.Money = fee;
        return "";
    }

    /// <summary>The item goes to the buyer's mailbox and the price, less the sale fee, to the seller's.</summary>
    private string Buyout(long id)
    {
        var listing = StationSample.Listings.FirstOrDefault(l => l.Info.Id == id);
        if (listing == null) return "auction_not_found";
        if (listing.SellerId == session.Account.Id) return "auction_own_listing";
        var price = listing.Info.BuyoutPrice;
        if (pilot.State.Money < price) return "insufficient_funds";
        pilot.State.Money -= price;
        StationSample.Listings.Remove(listing);
        var info = listing.Info;
        Refund(listing);
        StationSample.Deliver(session.Account.Id, EntryKind(listing.Kind), info.ItemId, info.Quantity, "auction_bought");
        Tell(session.Account.Id, "auction_bought", info.ItemId, info.Quantity);
        if (listing.SellerId != 0)
        {
            var proceeds = price - price * Sample.Catalogue.AuctionRules.SaleFeeBp / 10000;
            StationSample.Deliver(listing.SellerId, MailboxEntryKind.Money, "", proceeds, "auction_sold", info.ItemId, info.Quantity);
            Tell(listing.SellerId, "auction_sold", info.ItemId, proceeds);
        }
        return "";
    }

    /// <summary>The bid is held from the bidder's money; the one it beats gets theirs back in the mailbox.</summary>
    private string Bid(long id, long amount)
    {
        var rules = Sample.Catalogue.AuctionRules;
        var listing = StationSample.Listings.FirstOrDefault(l => l.Info.Id == id);
        if (listing == null) return "auction_not_found";
        var info = listing.Info;
        if (listing.SellerId == session.Account.Id) return "auction_own_listing";
        if (listing.BidderId == session.Account.Id) return "auction_already_highest";
        if (amount < info.MinNextBid) return "auction_bid_too_low";
        if (pilot.State.Money < amount) return "insufficient_funds";
        pilot.State.Money -= amount;
        Refund(listing);
        listing.BidderId = session.Account.Id;
        info.CurrentBid = amount;
        info.BidCount++;
        info.MinNextBid = amount + Math.Max(rules.MinBidIncrementAbs, amount * rules.MinBidIncrementBp / 10000);
        return "";
    }

    private static void Refund(Listing listing)
    {
        if (listing.BidderId == 0) return;
        StationSample.Deliver(listing.BidderId, MailboxEntryKind.Money, "", listing.Info.CurrentBid, "auction_outbid",
            listing.Info.ItemId, listing.Info.Quantity);
        Tell(listing.BidderId, "auction_outbid");
    }

    private string CancelListing(long id)
    {
        var listing = StationSample.Listings.FirstOrDefault(l => l.Info.Id == id);
        if (listing == null) return "auction_not_found";
        if (listing.SellerId != session.Account.Id) return "auction_not_yours";
        if (listing.BidderId != 0) return "auction_has_bids";
        StationSample.Listings.Remove(listing);
        StationSample.Deliver(listing.SellerId, EntryKind(listing.Kind), listing.Info.ItemId, listing.Info.Quantity, "auction_cancelled");
        Tell(listing.SellerId, "auction_cancelled");
        return "";
    }

    // ---- mail -----------------------------------------------------------------------------------

    private void MailInbox()
    {
        var mails = StationSample.LettersOf(session.Account.Id).ToList();
        var inbox = new MailInbox
        {
            Unread = mails.Count(l => !l.Summary.Read),
            Total = mails.Count,
            Rules = Sample.Catalogue.MailRules,
        };
        inbox.Mails.Add(mails.Select(l => l.Summary));
        Send(new ServerMessage { MailInbox = inbox });
    }

    private Letter Mine(long id) => StationSample.LettersOf(session.Account.Id).FirstOrDefault(l => l.Summary.Id == id);

    private void MailRead(long id)
    {
        var letter = Mine(id);
        if (letter == null)
        {
            Send(new ServerMessage { MailView = new MailView { Reason = "mail_not_found" } });
            return;
        }
        letter.Summary.Read = true;
        Send(new ServerMessage { MailView = new MailView { Mail = letter.Summary, Body = letter.Body, BodyKey = letter.BodyKey } });
    }

    /// <summary>Postage and the attachments leave the sender now; the letter lands in the recipient's inbox.</summary>
    private void MailSend(MailSend request)
    {
        var rules = Sample.Catalogue.MailRules;
        var result = new MailResult { Kind = MailActionKind.Send };
        var state = pilot.State;
        var name = (request.RecipientName ?? "").Trim();
        var to = Accounts.All.FirstOrDefault(a => string.Equals(a.DisplayName, name, StringComparison.OrdinalIgnoreCase))
                 ?? Accounts.All.FirstOrDefault(a => string.Equals(a.Username, name, StringComparison.OrdinalIgnoreCase));
        var units = request.Items.Count + (request.Money > 0 ? 1 : 0);
        result.Postage = rules.PostageBase + units * rules.PostagePerAttachmentLine
                         + (request.Money > 0 ? Math.Max(1, request.Money * rules.PostageMoneyBp / 10000) : 0);
        if (state.Level < rules.MinLevelToSend) result.Reason = "mail_level_too_low";
        else if (to == null) result.Reason = "mail_recipient_not_found";
        else if (to == session.Account) result.Reason = "mail_self";
        else if (request.Subject.Trim().Length == 0 || request.Subject.Length > rules.SubjectMaxChars) result.Reason = "mail_invalid_subject";
        else if (request.Body.Length > rules.BodyMaxChars) result.Reason = "mail_body_too_long";
        else if (request.Items.Count > rules.MaxAttachmentLines || request.Money < 0 || request.Money > rules.MaxAttachedMoney) result.Reason = "mail_too_many_attachments";
        else if (request.Items.Any(i => i.Quantity <= 0 || Held(i.ItemKind, i.ItemId) < i.Quantity)) result.Reason = "mail_not_enough_items";
        else if (state.Money < result.Postage + request.Money) result.Reason = "mail_cannot_afford";
        else if (StationSample.LettersOf(to.Id).Count() >= rules.InboxCapacity) result.Reason = "mail_inbox_full";
        if (result.Reason.Length > 0)
        {
            Send(new ServerMessage { MailResult = result });
            return;
        }
        state.Money -= result.Postage + request.Money;
        var now = NowMs;
        var letter = new Letter
        {
            OwnerId = to.Id,
            Body = request.Body,
            Summary = new MailSummary
            {
                Id = StationSample.NextId(), Kind = MailKind.Player, SenderName = pilot.Identity().Name,
                Subject = request.Subject.Trim(), CreatedAtUnixMs = now, ExpiresAtUnixMs = now + 30L * 24 * 3600 * 1000,
                HadAttachment = units > 0,
            },
        };
        if (request.Money > 0) letter.Summary.Attachments.Add(new MailAttachmentInfo { Kind = MailboxEntryKind.Money, Quantity = request.Money });
        foreach (var item in request.Items)
        {
            Take(item.ItemKind, item.ItemId, item.Quantity);
            letter.Summary.Attachments.Add(new MailAttachmentInfo { Kind = EntryKind(item.ItemKind), ItemId = item.ItemId, Quantity = item.Quantity });
        }
        StationSample.Letters.Add(letter);
        pilot.StateChanged();
        result.MailId = letter.Summary.Id;
        Send(new ServerMessage { MailResult = result });
        Tell(to.Id, "mail_received");
    }

    /// <summary>The attachments into the pilot's state while docked; what does not fit stays on the letter.</summary>
    private void MailCollect(long id)
    {
        var letter = Mine(id);
        var result = new MailResult { Kind = MailActionKind.Collect, MailId = id };
        if (letter == null) result.Reason = "mail_not_found";
        else if (!pilot.State.AtStation) result.Reason = "mail_not_at_station";
        else if (letter.Summary.Attachments.Count == 0) result.Reason = "mail_no_attachments";
        else
        {
            var attachments = letter.Summary.Attachments;
            for (int i = 0; i < attachments.Count; i++)
                if (Receive(pilot.State, attachments[i].Kind, attachments[i].ItemId, attachments[i].Quantity)) attachments.RemoveAt(i--);
            result.EntriesLeft = attachments.Count;
            pilot.StateChanged();
        }
        Send(new ServerMessage { MailResult = result });
    }

    private void MailDelete(long id)
    {
        var letter = Mine(id);
        var result = new MailResult { Kind = MailActionKind.Delete, MailId = id };
        if (letter == null) result.Reason = "mail_not_found";
        else if (letter.Summary.Attachments.Count > 0) result.Reason = "mail_has_attachments";
        else StationSample.Letters.Remove(letter);
        Send(new ServerMessage { MailResult = result });
    }

    // ---- clan storage and missions --------------------------------------------------------------

    /// <summary>The clan's standing for its ClanState.</summary>
    public static ClanStanding ClanStandingOf(Account account) =>
        ClanOf(account.Id) is { } clan ? StationSample.Standing(clan.Id) : null;

    private static long StackLimit(AuctionItemKind kind)
    {
        var rules = Sample.Catalogue.ClanProgressRules;
        return kind switch
        {
            AuctionItemKind.Ammo => rules.SlotCapacityAmmo,
            AuctionItemKind.Module => rules.SlotCapacityModule,
            _ => rules.SlotCapacityResource,
        };
    }

    private void ClanStorage(bool withLog, int logPage)
    {
        var clan = ClanOf(session.Account.Id);
        if (clan == null)
        {
            Send(new ServerMessage { ClanStorageResult = new ClanStorageResult { Reason = "not_in_clan" } });
            return;
        }
        var state = new ClanStorageState
        {
            SlotsTotal = StationSample.Standing(clan.Id).StorageSlots,
            WithdrawRole = clan.WithdrawRole,
            CanWithdraw = clan.Roles[session.Account.Id] <= clan.WithdrawRole,
        };
        state.Stacks.Add(StationSample.ClanStacks.GetValueOrDefault(clan.Id) ?? new List<ClanStorageStackInfo>());
        Send(new ServerMessage { ClanStorageState = state });
        if (!withLog) return;
        var entries = StationSample.ClanLogs.GetValueOrDefault(clan.Id) ?? new List<ClanStorageLogEntry>();
        int size = Sample.Catalogue.ClanProgressRules.LogPageSize;
        var log = new ClanStorageLog { Page = Math.Max(0, logPage), PageSize = size, Total = entries.Count };
        log.Entries.Add(entries.Skip(log.Page * size).Take(size));
        Send(new ServerMessage { ClanStorageLog = log });
    }

    /// <summary>A deposit leaves the hold into the clan's stacks; a withdrawal goes to the pilot's mailbox.</summary>
    private void ClanStorageAction(ClanStorageAction action)
    {
        var clan = ClanOf(session.Account.Id);
        var result = new ClanStorageResult { Kind = action.Kind, ItemId = action.ItemId ?? "", Quantity = action.Quantity };
        if (clan == null) result.Reason = "not_in_clan";
        else if (!pilot.State.AtStation) result.Reason = "not_at_station";
        else if (action.Quantity <= 0) result.Reason = "invalid_quantity";
        else
        {
            if (!StationSample.ClanStacks.TryGetValue(clan.Id, out var stacks)) StationSample.ClanStacks[clan.Id] = stacks = new();
            var stack = stacks.FirstOrDefault(s => s.Kind == action.ItemKind && s.ItemId == action.ItemId);
            if (action.Kind == ClanStorageActionKind.Deposit)
            {
                if (Held(action.ItemKind, action.ItemId) < action.Quantity) result.Reason = "not_enough_items";
                else if (stack == null && stacks.Count >= StationSample.Standing(clan.Id).StorageSlots) result.Reason = "storage_full";
                else if ((stack?.Quantity ?? 0) + action.Quantity > StackLimit(action.ItemKind)) result.Reason = "stack_full";
                else
                {
                    Take(action.ItemKind, action.ItemId, action.Quantity);
                    if (stack == null) stacks.Add(new ClanStorageStackInfo { Kind = action.ItemKind, ItemId = action.ItemId, Quantity = action.Quantity });
                    else stack.Quantity += action.Quantity;
                    pilot.StateChanged();
                }
            }
            else if (action.Kind == ClanStorageActionKind.Withdraw)
            {
                if (stack == null || stack.Quantity < action.Quantity) result.Reason = "not_enough_items";
                else
                {
                    stack.Quantity -= action.Quantity;
                    if (stack.Quantity == 0) stacks.Remove(stack);
                    StationSample.Deliver(session.Account.Id, EntryKind(action.ItemKind), action.ItemId, action.Quantity, "clan_storage_withdraw");
                    Tell(session.Account.Id, "clan_storage_withdraw", action.ItemId, action.Quantity);
                }
            }
            else result.Reason = "invalid_action";
            if (result.Reason.Length == 0)
            {
                if (!StationSample.ClanLogs.TryGetValue(clan.Id, out var log)) StationSample.ClanLogs[clan.Id] = log = new();
                log.Insert(0, new ClanStorageLogEntry
                {
                    AtUnixMs = NowMs, CharacterName = pilot.Identity().Name,
                    Action = action.Kind == ClanStorageActionKind.Deposit ? "deposit" : "withdraw",
                    ItemId = action.ItemId, Quantity = action.Quantity,
                });
            }
        }
        Send(new ServerMessage { ClanStorageResult = result });
    }

    /// <summary>This week's clan missions from the catalogue, none of them started.</summary>
    private void ClanMissions()
    {
        var now = DateTimeOffset.UtcNow;
        var weekStart = now.Date.AddDays(-(((int)now.DayOfWeek + 6) % 7));
        var state = new ClanMissionsState
        {
            WeekStartUnixMs = new DateTimeOffset(weekStart, TimeSpan.Zero).ToUnixTimeMilliseconds(),
            WeekEndUnixMs = new DateTimeOffset(weekStart.AddDays(7), TimeSpan.Zero).ToUnixTimeMilliseconds(),
        };
        foreach (var mission in Sample.Catalogue.ClanProgressRules.Missions)
            state.Missions.Add(new ClanMissionState { MissionId = mission.Id, Goal = 500 });
        Send(new ServerMessage { ClanMissionsState = state });
    }
}
