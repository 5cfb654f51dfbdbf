using System;
using System.Collections.Generic;
using UnityEngine.UIElements;
using Priviria.V1;
using static Selbevan.Client.Ui;

namespace Selbevan.Client
{
    /// <summary>
    /// The auction house — browse, bid, buy out, list.
    /// </summary>
    public class AuctionPage : DeckPage
    {
        private readonly AuctionStore store;
        private long bidOn; // the listing whose bid box is open
        private KInput bidInput, quantityInput, buyoutInput, startInput;
        private int hours;

        public override string Id => "auction";
        public override string Icon => "gavel";

        private string tab = "market";
        private string sellKey = ""; // kind:item for the listing being created

        public AuctionPage(GameSession session, SelbevanApp app, AuctionStore store) : base(session, app)
        {
            this.store = store;
            // The handler stays subscribed for the page's lifetime and only guards on visibility,
            // so store updates while the page is hidden cost nothing until Show.
            store.Changed += () => { if (Showing) Refresh(); };
            // A one-second tick keeps countdowns current while the page is open.
            Root.schedule.Execute(() =>
            {
                if (!Showing) return;
                // Off the create tab, every tick rebuilds the page so the "ends in" lines count
                // down. On the create tab it rebuilds only when the store reports a change, so the
                // form is not rebuilt every second under the player.
                if (store.Tick() || tab != "create") Refresh();
            }).Every(1000);
        }

        private bool Showing => App.Shell != null && App.Shell.IsOpen && App.Shell.CurrentId == Id;

        private bool Docked => Session.Player != null && Session.Player.AtStation;

        public override void Show()
        {
            bidOn = 0;
            // The query is sent only while docked. Otherwise the page just shows the away notice,
            // and the create tab needs no listings.
            if (Docked && tab != "create") store.Query(Scope(tab));
            Refresh();
        }

        private static AuctionScope Scope(string tab) =>
            tab == "mine" ? AuctionScope.Mine :
            tab == "bids" ? AuctionScope.Bidding :
            AuctionScope.Market;

        // ------------------------------------------------------------------ page

        public override void Refresh()
        {
            // A rebuild would blur the bid field mid-type; the once-a-second
            // countdown refresh is the offender.
            if (App.TextFocused && Root.childCount > 0) return;
            var kept = Root.Q<ScrollView>()?.scrollOffset;
            Root.Clear();
            Header("", Root);

            var player = Session.Player;
            if (player == null || !store.Available) return;

            // Follow the store's scope when it was switched from elsewhere.
            if (tab != "create")
                tab = store.Scope == AuctionScope.Mine ? "mine"
                    : store.Scope == AuctionScope.Bidding ? "bids" : "market";

            var tabs = new KTabs(id => { tab = id; bidOn = 0;
                if (Docked && id != "create") store.Query(Scope(id)); Refresh(); }, Narrow);
            tabs.Add("market", I18n.T("ui.auction.market")).Add("mine", I18n.T("ui.auction.mine"))
                .Add("bids", I18n.T("ui.auction.bids")).Add("create", I18n.T("ui.auction.create"));
            tabs.Select(tab, false);
            In(tabs.Cls("no-shrink", "mb-12"), Root);
            // Outside the narrow layout, pinned to the top, the tabs stop stretching
            // to the column's width.
            if (!Narrow) tabs.style.alignSelf = Align.FlexStart;

            var scroll = In(K.Scroll("grow"), Root).contentContainer;
            // The offset is put back on the next scheduler tick, once the fresh view has content
            // to scroll into.
            var view = Root.Q<ScrollView>();
            if (kept.HasValue) view.schedule.Execute(() => view.scrollOffset = kept.Value);
            if (store.Notice.Length > 0)
                In(K.Notice(store.NoticeIsError ? K.NoticeTone.Danger : K.NoticeTone.Success,
                    store.Notice).Cls("mb-12"), scroll);

            // The auction house is a service, not autopilot — nobody trades from the
            // road. An empty page would read like a broken one, so say why.
            if (!Docked)
            {
                In(K.Notice(K.NoticeTone.Info, I18n.T("ui.station.away.title"),
                    I18n.T("auctionResult.auction_not_at_station")), scroll);
                return;
            }

            if (tab == "create") { Create(scroll, player); return; }
            Listings(scroll, player);
        }

        // ------------------------------------------------------------------ browse

        private void Listings(VisualElement into, PlayerState player)
        {
            if (tab == "market")
            {
                var filters = In(K.Box("row", "wrap-row", "mb-8"), into);
                // Tab ids are the numeric values of AuctionItemKind. Choosing a kind keeps the
                // current scope and sort, and the page argument is left to the store's default.
                var kind = new KTabs(id => store.Query(store.Scope, store.Sort, (AuctionItemKind)int.Parse(id)), false);
                kind.Add("0", I18n.T("ui.auction.kind.all")).Add("1", I18n.T("ui.auction.kind.resource"))
                    .Add("2", I18n.T("ui.auction.kind.ammo")).Add("3", I18n.T("ui.auction.kind.module"));
                kind.Select(((int)store.Kind).ToString(), false);
                In(kind.Cls("mr-8", "mb-8"), filters);

                // The sort ids are AuctionSort values. 3 is left out, so a store sort of 3 selects
                // no tab here.
                var sort = new KTabs(id => store.Query(store.Scope, (AuctionSort)int.Parse(id), store.Kind), false);
                sort.Add("1", I18n.T("ui.auction.sort.ending")).Add("2", I18n.T("ui.auction.sort.cheapest"))
                    .Add("4", I18n.T("ui.auction.sort.newest"));
                sort.Select(((int)store.Sort).ToString(), false);
                In(sort.Cls("mb-8"), filters);
            }

            if (store.Loading && store.Listings.Count == 0)
            {
                In(K.Empty(I18n.T("sectorOverview.loading")), into);
                return;
            }
            if (store.Listings.Count == 0)
            {
                In(K.Empty(I18n.T(tab == "mine" ? "ui.auction.emptyMine"
                         : tab == "bids" ? "ui.auction.emptyBids" : "ui.auction.emptyMarket")), into);
                return;
            }

            foreach (var listing in store.Listings) Listing(into, listing, player);

            if (store.Pages > 1)
            {
                var pager = In(K.Row("mt-12"), into);
                // The buttons are disabled at the ends, so Query is only called with a page inside
                // 0..Pages-1 from here.
                In(K.Button(I18n.T("ui.auction.prev"), () => store.Query(store.Scope, store.Page - 1),
                   K.Tone.Secondary, K.Size.S, "chevron-left"), pager).SetEnabled(store.Page > 0);
                // Page is zero-based in the store and shown one-based.
                In(K.Text(I18n.T("ui.auction.page", ("page", store.Page + 1), ("pages", store.Pages)), "c-2", "ml-12", "mr-8"), pager);
                In(K.Button(I18n.T("ui.auction.next"), () => store.Query(store.Scope, store.Page + 1),
                   K.Tone.Secondary, K.Size.S, "chevron-right"), pager).SetEnabled(store.Page + 1 < store.Pages);
            }
        }

        private void Listing(VisualElement into, AuctionListingInfo listing, PlayerState player)
        {
            var id = listing.Id;
            var card = In(K.Card("mb-8"), into);

            var top = In(K.Row(), card);
            In(ItemArt.Icon(Session, listing.ItemId, 44).Cls("mr-12"), top);
            var info = In(K.Col("grow"), top);
            // 0 basis + shrink so a long seller / "Ending in" line wraps instead
            // of being clipped by the fixed-width action column.
            info.style.flexBasis = 0;
            info.style.flexShrink = 1;
            In(K.Text(I18n.Number(listing.Quantity) + " × " + Session.NameOf(listing.ItemId), "t-16", "t-medium", "wrap"), info);
            var sub = listing.Yours ? I18n.T("ui.auction.yours") : I18n.T("ui.auction.seller", ("name", listing.SellerName));
            In(K.Text(sub + "  ·  " + I18n.T("ui.auction.endsIn", ("time", I18n.Duration(store.SecondsLeft(listing)))),
                "c-muted", "t-12", "wrap"), info);

            var actions = In(K.Col("no-shrink", "ml-12"), top);
            actions.style.alignItems = Align.FlexEnd;
            var buyRow = In(K.Row(), actions);
            In(K.Text(I18n.T("ui.auction.buyout"), "c-muted", "t-12", "mr-8"), buyRow);
            In(K.Price(listing.BuyoutPrice, Currency.Money, player.Money >= listing.BuyoutPrice), buyRow);
            // The current bid, when there is one, belongs right under the buyout price:
            // the bid box opens below and would otherwise hide how much you'd be
            // outbidding.
            if (listing.StartBid > 0)
            {
                var bidRow = In(K.Row("mt-4"), actions);
                In(K.Text(I18n.T(listing.CurrentBid > 0 ? "ui.auction.currentBid" : "ui.auction.startBid"),
                    "c-muted", "t-12", "mr-8"), bidRow);
                In(K.Price(listing.CurrentBid > 0 ? listing.CurrentBid : listing.StartBid, Currency.Money, true), bidRow);
            }

            if (listing.YouAreHighestBidder)
                In(K.Badge(I18n.T("ui.auction.highest"), K.BadgeTone.Success).Cls("mt-8"), card).style.alignSelf = Align.FlexStart;

            var actionRow = In(K.Box("row", "wrap-row", "mt-12"), card);
            if (listing.Yours)
            {
                // Only withdrawable while nobody has bid.
                if (listing.BidCount == 0)
                    In(App.Social.Confirm("auction.cancel." + id, I18n.T("ui.auction.cancel"),
                        () => store.Cancel(id), K.Size.S).Cls("mr-8"), actionRow);
                else
                    In(K.Text(I18n.T("ui.auction.bidCount", ("count", listing.BidCount)), "c-2", "t-12"), actionRow);
                return;
            }

            // Buyout first — instant and certain. Disabled against a price you cannot
            // reach.
            In(K.Button(I18n.T("ui.auction.buyNow"), () => store.Buyout(id),
                K.Tone.Primary, K.Size.S).Cls("mr-8", "mb-4"), actionRow).SetEnabled(!store.Busy && player.Money >= listing.BuyoutPrice);

            // A MinNextBid of zero or below means the listing takes no bids. The highest bidder is
            // not offered a chance to outbid themselves.
            if (listing.MinNextBid <= 0 || listing.YouAreHighestBidder) return;

            // Only one listing at a time has an open bid box. Others show just the Bid button, and
            // opening one rebuilds the page to move the box there.
            if (bidOn != id)
            {
                In(K.Button(I18n.T("ui.auction.bid"),
                    () => { bidOn = id; bidInput = null; Refresh(); }, K.Tone.Secondary, K.Size.S).Cls("mr-8", "mb-4"), actionRow).SetEnabled(!store.Busy);
                return;
            }

            var typed = bidInput != null ? bidInput.Value.Trim() : "";
            bidInput = In(K.Input(I18n.T("ui.auction.yourBid", ("min", I18n.Number(listing.MinNextBid))), false, 12)
                .Small().Cls("mr-8"), actionRow);
            // The box keeps the typed amount across rebuilds and starts at the minimum when
            // nothing was typed.
            bidInput.Value = typed.Length > 0 ? typed : listing.MinNextBid.ToString();
            bidInput.style.width = 220;
            // The minimum is captured at build time. A newer server minimum only applies after the
            // next rebuild, and the server still decides.
            var min = listing.MinNextBid;
            In(K.Button(I18n.T("ui.auction.placeBid"),
                () =>
                {
                    if (!long.TryParse(bidInput.Value.Trim(), out var amount) || amount < min)
                    {
                        bidInput.SetError(I18n.T("auctionResult.auction_bid_too_low"));
                        return;
                    }
                    // The box is closed and focus is dropped before the bid goes out, so the
                    // refresh triggered by the store change can rebuild the page.
                    bidOn = 0;
                    App.BlurText();
                    store.Bid(id, amount);
                }, K.Tone.Primary, K.Size.S).Cls("mb-4"), actionRow).SetEnabled(!store.Busy);
        }

        // ------------------------------------------------------------------ create

        /// <summary>What the player can put up for sale.</summary>
        private readonly struct Sellable
        {
            public readonly AuctionItemKind Kind;
            public readonly string Id;
            public readonly long Held;
            public readonly long UnitPrice;
            public Sellable(AuctionItemKind kind, string id, long held, long unitPrice)
            { Kind = kind; Id = id; Held = held; UnitPrice = unitPrice; }

            /// <summary>
            /// The key joins the numeric kind and the id, so the same id under two kinds keeps
            /// separate selections.
            /// </summary>
            public string Key => ((int)Kind) + ":" + Id;
        }

        private List<Sellable> Sellables(PlayerState player)
        {
            var list = new List<Sellable>();
            var catalogue = Session.Catalogue;

            foreach (var cargo in player.Cargo)
            {
                var resource = Session.Resource(cargo.ResourceId);
                // A resource with no vendor price cannot be valued for the band check,
                // so keep it out.
                if (cargo.Count <= 0 || resource == null || resource.SellPricePerUnit <= 0) continue;
                list.Add(new Sellable(AuctionItemKind.Resource, cargo.ResourceId, cargo.Count, resource.SellPricePerUnit));
            }
            foreach (var ammo in player.Ammo)
            {
                var info = Session.Ammo(ammo.ItemId);
                // Infinite ammo is never listed.
                if (ammo.Count <= 0 || info == null || info.Infinite) continue;
                if (info.Price <= 0 || info.Currency != Currency.Money) continue;
                list.Add(new Sellable(AuctionItemKind.Ammo, ammo.ItemId, ammo.Count, info.Price));
            }
            foreach (var owned in player.OwnedModules)
            {
                // A fitted module cannot be listed; only the spare ones count.
                long fitted = 0;
                // The fitted count is summed across all fitted entries, because the same module
                // may be fitted several times.
                foreach (var m in player.FittedModules) if (m.ModuleId == owned.ModuleId) fitted += m.Count;
                var spare = owned.Count - fitted;
                if (spare <= 0) continue;
                // Every matching catalogue entry adds a row. Duplicate ids in the catalogue would
                // list the spare count twice.
                foreach (var module in catalogue.Modules)
                {
                    if (module.Id != owned.ModuleId) continue;
                    // Modules without a money price carry no anchor for the band check.
                    if (module.Price <= 0 || module.Currency != Currency.Money) continue;
                    list.Add(new Sellable(AuctionItemKind.Module, module.Id, spare, module.Price));
                }
            }
            return list;
        }

        private void Create(VisualElement into, PlayerState player)
        {
            var rules = store.Rules;
            var sellable = Sellables(player);
            if (sellable.Count == 0)
            {
                In(K.Empty(I18n.T("ui.auction.nothingToSell")), into);
                return;
            }

            // If the remembered key is no longer sellable, for example because the stack was sold,
            // the choice falls back to the first entry.
            Sellable chosen = sellable[0];
            foreach (var s in sellable) if (s.Key == sellKey) chosen = s;
            sellKey = chosen.Key;
            // A duration the rules no longer offer is reset. With an empty list the fallback is 24
            // hours, and no tabs are drawn for it.
            if (hours == 0 || !rules.DurationsHours.Contains(hours))
                hours = rules.DurationsHours.Count > 0 ? rules.DurationsHours[0] : 24;

            In(K.Section(I18n.T("ui.auction.what"), true), into);
            var picker = In(K.Box("row", "wrap-row", "mb-8"), into);
            foreach (var s in sellable)
            {
                var key = s.Key;
                var chip = In(K.Button(Session.NameOf(s.Id) + "  ·  " + I18n.Number(s.Held),
                    () => { sellKey = key; quantityInput = buyoutInput = startInput = null; Refresh(); },
                    key == sellKey ? K.Tone.Primary : K.Tone.Secondary, K.Size.S).Cls("mr-8", "mb-8"), picker);
                // The item icon goes in front of the chip's label.
                chip.Insert(0, ItemArt.Icon(Session, s.Id, 22).Cls("mr-8"));
            }

            var form = In(K.Card("mb-8"), into);
            // Prefilled: every number a player has to type first is a reason to bail,
            // and these defaults are already the sensible, valid answer.
            var quantity = Parse(quantityInput, chosen.Held);
            var buyout = Parse(buyoutInput, chosen.UnitPrice * chosen.Held);
            var start = Parse(startInput, 0);
            quantityInput = In(K.Input(I18n.T("ui.auction.quantity", ("max", I18n.Number(chosen.Held))), false, 9), form);
            // Typed values survive rebuilds through Parse of the old inputs. The quantity is
            // clamped to 1..Held, so a stack that shrank clamps it down.
            quantityInput.Value = Math.Min(chosen.Held, Math.Max(1, quantity)).ToString();
            buyoutInput = In(K.Input(I18n.T("ui.auction.buyoutPrice"), false, 12).Cls("mt-8"), form);
            // The default buyout is the vendor value of the whole stack, which falls inside the
            // band whenever the band spans 100%.
            buyoutInput.Value = Math.Max(1, buyout).ToString();
            startInput = In(K.Input(I18n.T("ui.auction.startBidOptional"), false, 12).Cls("mt-8"), form);
            // A start bid of zero or below shows as empty, which means no bidding.
            startInput.Value = start > 0 ? start.ToString() : "";

            In(K.Text(I18n.T("ui.auction.duration"), "c-2", "t-13", "mt-12", "mb-4"), form);
            // Changing the duration does not rebuild; the stored hours are read again at submit.
            var durations = new KTabs(id => hours = int.Parse(id), false);
            foreach (var h in rules.DurationsHours)
                durations.Add(h.ToString(), I18n.T("ui.duration.hours", ("count", h)));
            durations.Select(hours.ToString(), false);
            In(durations, form).style.alignSelf = Align.FlexStart;

            // Quantity and buyout are the two free axes. The auction house's fee and
            // its band apply to the sale as a whole, so the player has to be able to
            // see the consequence of a number before committing the items for days.
            var preview = In(K.Box("mt-12"), form);
            void Preview()
            {
                preview.Clear();
                // The preview values a quantity of at least 1, so an empty or garbled box still
                // shows a band instead of 0 – 0.
                var qty = Math.Max(1, Parse(quantityInput, 1));
                var price = Math.Max(0, Parse(buyoutInput, 0));
                // Fees are in basis points over 10000 and floored, but never below ListingFeeMin.
                // With a price of 5000, a ListingFeeBp of 250 and a minimum of 50: 5000 * 250 /
                // 10000 = 125, so the fee is 125.
                var fee = Math.Max(rules.ListingFeeMin, price * rules.ListingFeeBp / 10000);
                // The sale fee is also in basis points and is floored, so any rounding favours the
                // seller. With 5000 and a SaleFeeBp of 500, the proceeds are 5000 - 250 = 4750.
                var proceeds = price - price * rules.SaleFeeBp / 10000;
                // The floor rounds up with +99 so that a price at the floor is never below the
                // real percentage. A unit price of 7, a quantity of 3 and 50% give (21 * 50 + 99)
                // / 100 = 11, not 10.
                var floor = (chosen.UnitPrice * qty * rules.PriceBandMinPercent + 99) / 100;
                // The ceiling rounds down, so a price equal to it stays inside the band.
                var ceil = chosen.UnitPrice * qty * rules.PriceBandMaxPercent / 100;
                // A MaxBuyoutPrice of zero or below means no absolute cap, and only the percentage
                // band applies.
                if (rules.MaxBuyoutPrice > 0) ceil = Math.Min(ceil, rules.MaxBuyoutPrice);

                // The fee comes off the front, before the item is even listed — so the
                // red case is not "you keep less" but "you still owe the house".
                In(K.KeyValue(I18n.T("ui.auction.fee"), I18n.Number(fee),
                    player.Money < fee ? "c-danger" : null), preview);
                In(K.KeyValue(I18n.T("ui.auction.proceeds"), I18n.Number(proceeds)), preview);
                In(K.KeyValue(I18n.T("ui.auction.band"), I18n.Number(floor) + " – " + I18n.Number(ceil),
                    price < floor || price > ceil ? "c-danger" : null), preview);
                In(K.Text(I18n.T("ui.auction.feeNote"), "c-muted", "t-12", "wrap", "mt-4"), preview);
            }
            quantityInput.Field.RegisterValueChangedCallback(_ => Preview());
            buyoutInput.Field.RegisterValueChangedCallback(_ => Preview());
            Preview();

            In(K.Button(I18n.T("ui.auction.put"), () =>
            {
                var qty = Parse(quantityInput, 0);
                var price = Parse(buyoutInput, 0);
                var bid = Parse(startInput, 0);
                if (qty <= 0 || qty > chosen.Held)
                {
                    quantityInput.SetError(I18n.T("auctionResult.auction_invalid_amount"));
                    return;
                }
                // A start bid must stay below the buyout, otherwise the first bid would already
                // reach the buyout price. The band and fee are not checked here; they are only
                // flagged in the preview.
                if (price <= 0 || (bid > 0 && bid >= price))
                {
                    buyoutInput.SetError(I18n.T("auctionResult.auction_invalid_price"));
                    return;
                }
                App.BlurText();
                store.Create(chosen.Kind, chosen.Id, qty, price, bid, hours);
                // Switch to the player's own listings, where the new one shows up.
                tab = "mine";
                store.Query(AuctionScope.Mine);
                quantityInput = buyoutInput = startInput = null;
            }, K.Tone.Primary, K.Size.L, "gavel").Cls("mt-12"), form).SetEnabled(!store.Busy);
        }

        /// <summary>
        /// Any text that is not a long, including empty text or an overflowing number, yields the
        /// fallback. Negative numbers pass through to the caller.
        /// </summary>
        private static long Parse(KInput input, long fallback) =>
            input != null && long.TryParse(input.Value.Trim(), out var v) ? v : fallback;
    }
}
