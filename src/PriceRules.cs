// The Premium commerce surface. Every place the client draws a price goes through this file, so the
// cost the player pays and the cost the panel shows can never drift apart.
using System;
using System.Collections.Generic;
using System.Globalization;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// The catalogue spells each rule action the same way on both sides. Keeping the tokens here
    /// gives a renamed rule one place to be found, instead of a string in four files.
    /// </summary>
    public static class PriceRules
    {
        public const string ExtraModuleSlot = "extra_module_slot";
        public const string ShipRename = "ship_rename";
        public const string TalentRespec = "talent_respec";
        public const string PilotRename = "pilot_rename";
        public const string MapMarkerPack = "map_marker_pack";
        public const string RefineSlot = "refine_slot";
        public const string RefineFinish = "refine_finish";

        // ---- the quote shape every service answers in: none, free, several, or Premium-gated ------------
        // One shape for all of them: a list of offers, one per currency, in the order the server sent.
        public static readonly PriceTag[] None = Array.Empty<PriceTag>();

        private static PriceTag[] From(Google.Protobuf.Collections.RepeatedField<Price> prices)
        {
            // An empty list maps to the shared None array, so callers must not write into what
            // comes back.
            if (prices.Count == 0)
            {
                return None;
            }
            // Each currency is offered once, at the first price the server lists for it.
            var list = new List<PriceTag>(prices.Count);
            foreach (var offer in prices)
            {
                // Unspecified is let through along with Money and Premium and keeps that value in
                // the tag, and any other currency is dropped before the duplicate check.
                if (offer.Currency != Currency.Money && offer.Currency != Currency.Premium
                    && offer.Currency != Currency.Unspecified)
                {
                    // Any other currency is not offered.
                    continue;
                }
                var tag = new PriceTag(offer.Currency, offer.Amount);
                var dup = false;
                // This is a linear scan, which is fine because the list holds at most three
                // currencies. A later price in a currency already seen is skipped, so the first
                // one listed wins.
                foreach (var seen in list)
                {
                    dup |= seen.Currency == tag.Currency;
                }
                if (!dup)
                {
                    list.Add(tag);
                }
            }
            // This can be empty even when the server sent prices, if every one was in a currency
            // that is not offered.
            return list.ToArray();
        }

        private static PriceTag[] Offer(Google.Protobuf.Collections.RepeatedField<Price> prices, Currency currency, long price)
        {
            var list = From(prices);
            // Without a price list the single price is the one offer, in the currency it was written in.
            return list.Length > 0 ? list : new[] {new PriceTag(currency, price)};
        }

        /// <summary>The prices a ship hull can be bought in, in the order the server wants shown.</summary>
        public static PriceTag[] Of(ShipTypeInfo ship)
        {
            return Offer(ship.Prices, ship.Currency, ship.Price);
        }

        /// <summary>The prices a module can be bought in, in the order the server wants shown.</summary>
        public static PriceTag[] Of(ModuleInfo module)
        {
            return Offer(module.Prices, module.Currency, module.Price);
        }

        /// <summary>The prices a drone can be bought in, in the order the server wants shown.</summary>
        public static PriceTag[] Of(DroneInfo drone)
        {
            return Offer(drone.Prices, drone.Currency, drone.Price);
        }

        /// <summary>The prices a ship design can be bought in, in the order the server wants shown.</summary>
        public static PriceTag[] Of(DesignInfo design)
        {
            return Offer(design.Prices, design.Currency, design.Price);
        }

        /// <summary>The prices a talent can be bought in, in the order the server wants shown.</summary>
        public static PriceTag[] Of(AbilityInfo ability)
        {
            return Offer(ability.Prices, ability.Currency, ability.Price);
        }

        /// <summary>The prices a round can be bought in, in the order the server wants shown.</summary>
        public static PriceTag[] Of(AmmoInfo ammo)
        {
            return Offer(ammo.Prices, ammo.Currency, ammo.Price);
        }

        /// <summary>
        /// What a discount still applies to an item. A fixed discount does not apply to a price the
        /// player chose in Premium.
        /// </summary>
        public static Discount DiscountFor(Discount discount, PriceTag[] prices, PriceTag price)
        {
            if (discount == null)
            {
                return null;
            }
            // A percentage discount is kept for Premium prices as well. Only a fixed discount is
            // dropped, and only when the chosen price is in Premium.
            return discount.Kind == DiscountKind.Fixed && price.Premium ? null : discount;
        }

        /// <summary>True when the item is offered at all: the server sells only what has a price.</summary>
        public static bool ForSale(PriceTag[] prices)
        {
            // Only the first offer is checked. A first price of zero means not for sale even when
            // a later currency has an amount.
            return prices.Length > 0 && prices[0].Amount > 0;
        }

        // ---- player-side prices --------------------------------------------------------------------

        /// <summary>True once the server's own quote for the player has arrived at all.</summary>
        public static bool Quotes(PlayerState player)
        {
            // Any quote at all counts, so a quote list that has arrived but lacks one service
            // still means "quoted" to callers.
            return player != null && player.ServiceQuotes.Count > 0;
        }

        /// <summary>The server's quote for a service, or null when no quote for it has arrived yet.</summary>
        public static ServiceOffer Service(PlayerState player, string service, string subject = "")
        {
            if (player == null)
            {
                return null;
            }
            foreach (var quote in player.ServiceQuotes)
            {
                if (quote.Service != service)
                {
                    continue;
                }
                // A null subject on either side compares as empty, so services without a subject
                // match the default argument.
                if ((quote.Subject ?? "") != (subject ?? ""))
                {
                    continue;
                }
                // The first quote matching both service and subject wins, and any later duplicates
                // are ignored.
                return new ServiceOffer
                {
                    Prices = From(quote.Prices),
                    Free = quote.Free,
                    Unavailable = quote.Unavailable,
                    Grants = quote.Grants,
                };
            }
            return null;
        }

        /// <summary>
        /// One more module slot on this hull. A quote that has arrived is never second-guessed. Before
        /// any quote has arrived the row falls back to the catalogue's price, in in-game coin.
        /// </summary>
        public static ServiceOffer ExtraSlot(Catalogue catalogue, PlayerState player, ShipTypeInfo ship)
        {
            if (player == null || ship == null)
            {
                return null;
            }
            var offer = Service(player, ExtraModuleSlot, ship.Id);
            // Once any quote has arrived, a missing slot quote returns null rather than the
            // catalogue price, so an unquoted slot is not offered. With no catalogue it is also
            // null.
            if (offer != null || Quotes(player) || catalogue == null)
            {
                return offer;
            }
            return new ServiceOffer
            {
                Prices = new[] {new PriceTag(Currency.Money, catalogue.ExtraModuleSlotPrice)},
                Grants = 1,
                Quoted = false,
            };
        }

        /// <summary>
        /// The talent respec. Without a quote for it, the player's respec cost is offered in in-game coin.
        /// </summary>
        public static ServiceOffer Respec(PlayerState player)
        {
            if (player == null)
            {
                return null;
            }
            var offer = Service(player, TalentRespec);
            if (offer != null)
            {
                return offer;
            }
            // Unlike ExtraSlot, this fallback applies even when other quotes have arrived. Only a
            // respec quote itself replaces the cost.
            return new ServiceOffer
            {
                Prices = new[] {new PriceTag(Currency.Money, player.TalentRespecCost)},
                Quoted = false,
            };
        }

        public static ServiceOffer RenamePilot(PlayerState player)
        {
            return Service(player, PilotRename);
        }

        /// <summary>
        /// Naming one ship type. The server quotes it per type, with the type's id as the subject.
        /// </summary>
        public static ServiceOffer NameShip(PlayerState player, string shipTypeId)
        {
            return Service(player, ShipRename, shipTypeId);
        }

        public static ServiceOffer MarkerPack(PlayerState player)
        {
            return Service(player, MapMarkerPack);
        }

        /// <summary>
        /// How many markers the player may keep. The player's own figure wins when the server has sent
        /// one; the catalogue constant is only the figure before that.
        /// </summary>
        public static int MarkerLimit(Catalogue catalogue, PlayerState player)
        {
            // A limit of zero or less from the player counts as not yet sent. With neither a
            // player figure nor a catalogue the limit is 0.
            return player != null && player.MapMarkerLimit > 0
                ? player.MapMarkerLimit
                : catalogue?.MapMarkerMax ?? 0;
        }

        public static ServiceOffer RefinerySlot(PlayerState player)
        {
            return Service(player, RefineSlot);
        }

        /// <summary>Finishing a run early. The subject is the run's id, which is how each run is quoted on its own.</summary>
        public static ServiceOffer RefineryFinish(PlayerState player, long refineJobId)
        {
            // The id is written with the invariant culture so the subject matches the server's
            // digits whatever the device locale is.
            return Service(player, RefineFinish, refineJobId.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>How many refine runs the player may keep going at once.</summary>
        public static int RefineJobLimit(PlayerState player)
        {
            return player == null ? 0 : player.RefineJobLimit;
        }

        /// <summary>The token that goes up on the wire for a currency.</summary>
        public static string Token(Currency currency)
        {
            // Every currency other than Premium, Unspecified included, goes up as "money".
            return currency == Currency.Premium ? "premium" : "money";
        }

        /// <summary>
        /// Marks a shop action with the currency the player chose.
        /// </summary>
        public static void Choose(ShopAction action, PriceTag price)
        {
            if (action == null)
            {
                return;
            }
            action.Currency = Token(price.Currency);
        }

        public static bool PurchasesBlocked(PlayerState player)
        {
            return player != null && player.PremiumPurchasesBlocked;
        }

        // ---- exchange ------------------------------------------------------------------------------

        /// <summary>The exchange rules out of a catalogue, or null when the deployment has none worth rendering.</summary>
        public static ExchangeOffer Exchange(Catalogue catalogue, PlayerState player)
        {
            var info = catalogue?.PremiumExchange;
            // A rate of zero or less means there is no exchange. A null player also gives null,
            // because the used and enabled figures come from it.
            if (info == null || info.Rate <= 0 || player == null)
            {
                return null;
            }
            return new ExchangeOffer
            {
                Rate = info.Rate,
                Minimum = info.MinAmount,
                DailyLimit = info.DailyLimit,
                UsedToday = player.PremiumExchangedToday,
                Enabled = player.PremiumExchangeEnabled,
            };
        }

        /// <summary>The exchange action for a whole-unit amount of Premium.</summary>
        public static ShopAction ExchangeAction(long amount)
        {
            return new ShopAction { Kind = ShopActionKind.ExchangePremium, Count = amount };
        }

        // ---- result presentation -------------------------------------------------------------------

        /// <summary>
        /// The verdict text for a shop result. `reason` is the server's own token, stable on the wire
        /// and untranslated there; the client owns the words. `insufficient_funds` reads as
        /// `insufficient_premium` when the player chose to pay in Premium.
        /// </summary>
        public static string ReasonText(string reason, Currency chosen = Currency.Money)
        {
            // Only insufficient_funds is remapped, and only when Premium was the chosen currency.
            // Any other reason keeps its own key.
            if (reason == "insufficient_funds" && chosen == Currency.Premium)
            {
                reason = "insufficient_premium";
            }
            string key = $"shopResult.{reason}";
            // An unknown token is a client older than the one this server is running; the catch-all is
            // the honest words for it.
            return I18n.Has(key) ? I18n.T(key) : I18n.T("apiError.UNKNOWN_ERROR");
        }

        /// <summary>
        /// The currency an answer was paid in: the result's own currency when it names Money or
        /// Premium, else the ticket's, else Money.
        /// </summary>
        public static Currency PaidIn(ShopDesk.Ticket ticket, ShopResult result)
        {
            // An Unspecified result currency falls through to the ticket's currency. Both being
            // null gives Money.
            if (result?.Currency == Currency.Premium || result?.Currency == Currency.Money)
            {
                return result.Currency;
            }
            return ticket?.Currency ?? Currency.Money;
        }

        /// <summary>A price the player can read: the amount and what it is spent in.</summary>
        public static string Amount(long amount, Currency currency)
        {
            return currency == Currency.Premium
                ? I18n.T("shop.pricePremium", ("amount", I18n.Number(amount)))
                : I18n.T("ui.prices.amountMoney", ("amount", I18n.Number(amount)));
        }

        /// <summary>
        /// The toast a completed shop action leaves, in the words of what was bought. Each row gets the
        /// line that names its own result; anything else is what ShopDesk.Describe says about a result.
        /// </summary>
        public static string Describe(ShopDesk.Ticket ticket, ShopResult result)
        {
            // Failed or missing results are worded entirely by ShopDesk and are never given the
            // per-row lines below.
            if (result == null || !ShopDesk.IsOk(result))
            {
                return ShopDesk.Describe(ticket, result);
            }
            var currency = PaidIn(ticket, result);
            var name = ticket?.Name ?? "";
            switch (result.Kind)
            {
                case ShopActionKind.ExchangePremium:
                    // Premium taken, Money given back.
                    return I18n.T(
                        "shopResult.exchanged",
                        ("premium", I18n.Number(result.Price)),
                        ("money", I18n.Number(result.Proceeds)));

                case ShopActionKind.ExpandModuleSlot:
                    // Only a slot paid for in Premium gets its own line.
                    if (result.Price > 0 && currency == Currency.Premium)
                    {
                        return I18n.T("ui.prices.done.slotPremium", ("price", I18n.Number(result.Price)));
                    }
                    // A free slot, or one paid in Money, breaks out to the generic ShopDesk
                    // wording.
                    break;

                // A free ship rename matches no case and falls through to ShopDesk.Describe.
                case ShopActionKind.RenameShip when result.Price > 0:
                    return I18n.T("ui.prices.done.shipNamed", ("name", name), ("price", Amount(result.Price, currency)));

                case ShopActionKind.RenamePilot:
                    return result.Price > 0
                        ? I18n.T("ui.prices.done.pilotNamed", ("name", name), ("price", Amount(result.Price, currency)))
                        : I18n.T("options.displayNameSaved");

                case ShopActionKind.BuyMapMarkerPack:
                case ShopActionKind.BuyRefineSlot:
                case ShopActionKind.FinishRefine:
                    return result.Price > 0
                        ? I18n.T("ui.prices.done.service", ("name", name), ("price", Amount(result.Price, currency)))
                        : I18n.T("ui.prices.done.serviceFree", ("name", name));
            }
            return ShopDesk.Describe(ticket, result);
        }
    }
}
