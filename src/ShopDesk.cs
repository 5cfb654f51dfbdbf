using System;
using System.Collections.Generic;
using System.Globalization;
using Priviria.V1;

namespace Selbevan.Client
{
    // Hangs one purchase off the server's answer (GD-06). The client never mutates an
    // item list first: PURCHASE_RESULT is what the server accepted.
    public class ShopDesk
    {
        public const float TimeoutSeconds = 6f;

        private static ShopDesk instance;
        private static GameSession instanceSession;

        /// <summary>
        /// One desk per session. A different session gets a fresh desk, so its pending line and its
        /// learned clock offset start over.
        /// </summary>
        public static ShopDesk For(GameSession session)
        {
            if (instance == null || instanceSession != session)
            {
                instance = new ShopDesk(session);
                instanceSession = session;
            }
            return instance;
        }

        public event Action Changed;
        public event Action<Ticket, ShopResult> Answered;

        private readonly GameSession session;
        private Ticket pending;
        private float deadline;
        // Server clock minus this device's clock, in ms, learned off Pong. Minted stamps
        // are protocol time; device time is not (GD-20).
        private long clockOffsetMs;

        private ShopDesk(GameSession session)
        {
            this.session = session;
            session.ShopResultReceived += OnResult;
            session.WelcomeReceived += OnWelcome;
            session.MessageReceived += OnMessage;
        }

        public bool Busy
        {
            // Reading Busy can settle an overdue ticket, so the getter may raise Answered and
            // Changed.
            get { Expire(); return pending != null; }
        }

        // The purchase the screen is waiting on, or null once it has settled or timed out.
        public Ticket Pending
        {
            get { return Busy ? pending : null; }
        }

        // Protocol time (GD-20): the server's clock as of its last Pong, plus half the
        // round trip. A device whose clock is wrong still reads the truth here.
        public long ServerNowUnixSeconds
        {
            // Device time plus the learned offset, cut to whole seconds. Before the first Pong the
            // offset is 0 and this is plain device time.
            get { return (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + clockOffsetMs) / 1000L; }
        }

        // Sends one buy and waits on the answer. A second request while one is in flight is
        // refused here so a quick double-tap rings once (GD-06). `name` only labels the
        // confirmation; `minLevel` gives the level gate its message (SHOP-02). `currency` is
        // the tab's price, not the item's: one catalog can price one item in credits and
        // another in premium on different tabs (GD-16).
        public bool Send(ShopAction action, string owner, string name = "", Currency currency = Currency.Money, int minLevel = 0)
        {
            // A refused call leaves the current ticket and its deadline untouched. A null owner or
            // name is stored as "".
            if (Busy || action == null) return false;
            pending = new Ticket { Action = action, Owner = owner ?? "", Name = name ?? "", Currency = currency, MinLevel = minLevel };
            // For example, a tap at unscaledTime 12.0 gets a deadline of 18.0. The first Expire at
            // or after 18.0 settles it with null.
            deadline = UnityEngine.Time.unscaledTime + TimeoutSeconds;
            // The ticket and deadline are set before the request goes out, so an answer raised
            // during this call already finds the line.
            session.Shop(action);
            Changed?.Invoke();
            return true;
        }

        // The window is 6 seconds on unscaledTime, a continuous clock the world's Update
        // loop does not drive when no world is up. Busy calls this as well so the line
        // lets go at its promise even behind another screen.
        public void Expire()
        {
            if (pending == null) return;
            if (UnityEngine.Time.unscaledTime < deadline) return;
            Finish(null);
        }

        private void OnResult(ShopResult result)
        {
            // A late answer after a timeout or a welcome finds no ticket and is ignored.
            if (pending == null) return;
            // An answer of another kind is not this tap's, and wakes no line.
            if (result.Kind != pending.Action.Kind) return;
            Finish(result);
        }

        // A fresh welcome means the session moved on since the tap; holding the receipt
        // line past it would wait on an answer for a request the server already dropped.
        private void OnWelcome() { if (pending != null) Finish(null); }

        // Learns the server's clock off each Pong.
        private void OnMessage(ServerMessage msg)
        {
            if (msg.PayloadCase != ServerMessage.PayloadOneofCase.Pong) return;
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Now minus the echoed client stamp is the round trip. It is clamped at 0 in case the
            // device clock stepped back.
            long oneWay = Math.Max(0, now - msg.Pong.ClientTimeUnixMs);
            // For example, now 10_000, echoed 9_800 and server 50_100 give a 200 ms trip and an
            // offset of 50_100 + 100 - 10_000 = 40_200. A Pong with no server stamp keeps the old
            // offset.
            if (msg.Pong.ServerTimeUnixMs > 0) clockOffsetMs = msg.Pong.ServerTimeUnixMs + oneWay / 2 - now;
        }

        // Settles the line: null is a lost or timed-out answer.
        private void Finish(ShopResult result)
        {
            Ticket ticket = pending;
            // The line is cleared before the handlers run, so Busy already reads false inside them
            // and a handler can Send straight away.
            pending = null;
            Answered?.Invoke(ticket, result);
            Changed?.Invoke();
        }

        // True only on an honoured purchase. `reason` is a fixed token on every answer a
        // screen reads (GD-22); "" from an old build counts as honoured too.
        public static bool IsOk(ShopResult result)
        {
            // A lost answer (null) never counts as honoured.
            return result != null && (result.Reason == "ok" || string.IsNullOrEmpty(result.Reason));
        }

        // One sentence for a settled line (GD-06): what went through, or why not.
        public static string Describe(Ticket ticket, ShopResult result)
        {
            // null comes from a timeout or a welcome, never from the server.
            if (result == null) return I18n.T("ui.shop.noAnswer");
            // A refusal is worded from its reason token before the action kind is looked at.
            if (!IsOk(result)) return Reason(ticket, result.Reason);
            string name = ticket?.Name ?? "";
            switch (result.Kind)
            {
                case ShopActionKind.BuyShip:
                case ShopActionKind.BuyModule:
                case ShopActionKind.BuyAmmo:
                case ShopActionKind.BuyDrone:
                case ShopActionKind.BuyDesign:
                case ShopActionKind.BuyAbility:
                    bool premium = PriceRules.PaidIn(ticket, result) == Currency.Premium;
                    // 0 says the server looked the item up and found the house charges
                    // nothing (GD-15); it is not the empty answer of a server that sent no
                    // price at all.
                    if (result.Price <= 0) return I18n.T("ui.shop.done.boughtFree", ("name", name));
                    return I18n.T(premium ? "ui.shop.done.boughtPremium" : "ui.shop.done.bought", ("name", name), ("price", I18n.Number(result.Price)));
                case ShopActionKind.FitModule:
                case ShopActionKind.FitDrone:
                    return I18n.T("ui.shop.done.fitted", ("name", name));
                case ShopActionKind.UnfitModule:
                case ShopActionKind.UnfitDrone:
                    return I18n.T("ui.shop.done.unfitted", ("name", name));
                case ShopActionKind.SwitchShip:
                    return I18n.T("ui.shop.done.switched", ("name", name));
                case ShopActionKind.SelectDesign:
                    return I18n.T("ui.shop.done.designSelected", ("name", name));
                case ShopActionKind.EquipAbility:
                    return I18n.T("ui.shop.done.equipped", ("name", name));
                case ShopActionKind.UnequipAbility:
                    return I18n.T("ui.shop.done.unequipped");
                case ShopActionKind.SellShip:
                    // A sale with no amount gets the generic done line instead of "sold for 0".
                    return result.Price <= 0
                        ? I18n.T("shop.actionDone")
                        : I18n.T("ui.ship.sold", ("amount", I18n.Number(result.Price)));
                case ShopActionKind.RenameShip:
                    return I18n.T("ui.ship.renamed");
                case ShopActionKind.ExpandModuleSlot:
                    return result.Price <= 0
                        ? I18n.T("ui.ship.slotBought")
                        : I18n.T("ui.shop.done.slotBought", ("price", I18n.Number(result.Price)));
                default:
                    return I18n.T("shop.actionDone");
            }
        }

        /// <summary>
        /// Names the key group for a kind. Buying, selling, switching and renaming ships all fall
        /// to "ship".
        /// </summary>
        private static string Group(ShopActionKind kind)
        {
            switch (kind)
            {
                case ShopActionKind.BuyDesign:
                case ShopActionKind.SelectDesign:
                    return "design";
                case ShopActionKind.BuyAbility:
                case ShopActionKind.EquipAbility:
                case ShopActionKind.UnequipAbility:
                    return "ability";
                case ShopActionKind.BuyAmmo:
                    return "ammo";
                case ShopActionKind.BuyDrone:
                case ShopActionKind.FitDrone:
                case ShopActionKind.UnfitDrone:
                    return "drone";
                case ShopActionKind.BuyModule:
                case ShopActionKind.FitModule:
                case ShopActionKind.UnfitModule:
                case ShopActionKind.ExpandModuleSlot:
                    return "module";
                default:
                    return "ship";
            }
        }

        // Reason wording from the shop's own keys, falling back to
        // apiError.UNKNOWN_ERROR when none matches.
        private static string Reason(Ticket ticket, string reason)
        {
            // level_too_low names the level the item needs (SHOP-02).
            if (ticket != null)
            {
                // With no level on the ticket, level_too_low falls through to the group and
                // generic keys.
                if (reason == "level_too_low" && ticket.MinLevel > 0)
                    return I18n.T("ui.shop.reason.level_too_low", ("level", ticket.MinLevel));
                // A credits tab keeps the plain insufficient_funds wording further down.
                if (reason == "insufficient_funds" && ticket.Currency == Currency.Premium)
                    return I18n.T("ui.shop.reason.insufficient_premium");
                // A ship with no free socket reads as one with no socket of the kind at
                // all, whether the answer was a fit or a slot purchase (GD-61).
                if (reason == "unknown_module" && (ticket.Action.Kind == ShopActionKind.FitModule || ticket.Action.Kind == ShopActionKind.ExpandModuleSlot))
                    return I18n.T("ui.shop.reason.noSlotKind");
                // Each group may word a reason its own way (ui.shop.reason.module.*).
                string own = "ui.shop.reason." + Group(ticket.Action.Kind) + "." + reason;
                // For example, FitDrone refused with "no_slot" tries
                // "ui.shop.reason.drone.no_slot" before "shopResult.no_slot".
                if (I18n.Has(own)) return I18n.T(own);
            }
            string key = "shopResult." + reason;
            return I18n.Has(key) ? I18n.T(key) : I18n.T("apiError.UNKNOWN_ERROR");
        }

        public class Ticket
        {
            public ShopAction Action;
            public string Owner = "";
            public string Name = "";
            public Currency Currency = Currency.Money;
            public int MinLevel;
        }
    }

    // What to charge for an item (GD-16, GD-173): the standard price, the price the active
    // offers would settle at, and the live discount when one applies. Nobody pays more
    // than the standard price. Used both from the server's own numbers and from a
    // preview locally.
    public readonly struct Quote
    {
        public readonly long List;
        public readonly long Now;
        public readonly bool Discounted;
        // A discount that takes effect later: shown crossed out with its start time, and
        // still charged at the full list price until then.
        public readonly bool Upcoming;
        public readonly Discount Discount;
        // The cheapest this item gets, counting what is starting later too
        // (GD-09, GD-17, GD-60): "later" must never read as "nothing coming".
        public readonly long Lowest;

        // The one place a device asks whether a LiveOps row is running right now: the
        // settings `active` flag and the config validity clocks live here, not on screens
        // (GD-16).
        public static Func<string, bool> LiveOpsActive;

        private Quote(long list, long now, long lowest, bool discounted, bool upcoming, Discount discount)
        { List = list; Now = now; Lowest = lowest; Discounted = discounted; Upcoming = upcoming; Discount = discount; }

        /// <summary>
        /// Any other kind counts as no discount at all.
        /// </summary>
        private static bool Known(Discount d) { return d.Kind == DiscountKind.Percent || d.Kind == DiscountKind.Fixed; }

        private static long Reduced(long price, Discount d)
        {
            // A zero or negative amount leaves the price as it is.
            if (d.Amount <= 0) return price;
            // Percent is floored: 10 % off 1_999 takes 199 and leaves 1_800. A fixed 150 off 100
            // stops at 0.
            long less = d.Kind == DiscountKind.Percent ? (long)Math.Floor(price * d.Amount / 100.0) : (long)Math.Floor(d.Amount);
            return Math.Max(0L, price - less);
        }

        public static Quote Of(long price, Discount discount, long serverNowUnixSeconds)
        {
            if (discount == null || !Known(discount)) return new Quote(price, price, price, false, false, null);
            // Min keeps a quote from ever rising above the list price.
            long reduced = Math.Min(price, Reduced(price, discount));
            if (!(string.IsNullOrEmpty(discount.LiveopsKind)))
            {
                // A LiveOps row with no check wired up counts as not running. It still reports its
                // reduced price as Lowest but charges list and carries no Discount, so Label is
                // "".
                if (LiveOpsActive == null || !LiveOpsActive(discount.LiveopsKind))
                    return new Quote(price, price, reduced, false, false, null);
                // LiveOps rows skip the ValidFrom/ValidUntil clocks here, since their running
                // state is the check's answer alone.
                return new Quote(price, reduced, reduced, reduced < price, false, discount);
            }
            // A ValidFrom of 0 never makes a discount upcoming.
            bool upcoming = discount.ValidFrom > 0 && serverNowUnixSeconds < discount.ValidFrom;
            // until <= 0 means the row has a start but no end (the Sale config waits for
            // its first run); reducing unconditionally was charging a sale that was not
            // running (GD-60).
            if ((discount.ValidUntil > 0 && serverNowUnixSeconds > discount.ValidUntil) || (discount.ValidUntil <= 0 && discount.ValidFrom > 0 && !upcoming))
                return new Quote(price, price, reduced, false, false, null);
            // The Discount is kept so Boundary can show the start time.
            if (upcoming) return new Quote(price, price, reduced, false, true, discount);
            // A reduction that floors to nothing leaves Discounted false. For example, 5 % of 10
            // is 0.5, which floors to 0.
            return new Quote(price, reduced, reduced, reduced < price, false, discount);
        }

        // n copies cost n times the item's price, discount included (SHOP-07).
        public Quote Times(long count)
        {
            // Rounding happens per unit before multiplying: three at 1_800 each is 5_400, not 10 %
            // off 5_997.
            return new Quote(List * count, Now * count, Lowest * count, Discounted, Upcoming, Discount);
        }

        // "−10 %" for a percent discount, "−150" for a fixed one (GD-16).
        public string Label
        {
            get
            {
                if (Discount == null) return "";
                // Every non-percent kind is shown as a whole-number amount off.
                if (Discount.Kind != DiscountKind.Percent)
                    return "−" + I18n.Number((long)Math.Floor(Discount.Amount));
                // For example, 12.5 shows "−12.5 %" and 10 shows "−10 %". Invariant culture keeps
                // the point as the decimal mark.
                return "−" + Discount.Amount.ToString("0.#", CultureInfo.InvariantCulture) + " %";
            }
        }

        public string Boundary
        {
            get
            {
                if (Discount == null) return "";
                // An upcoming discount shows when it starts, a running one when it ends. A stamp
                // of 0 or less shows nothing.
                long at = Upcoming ? Discount.ValidFrom : Discount.ValidUntil;
                if (at <= 0) return "";
                DateTimeOffset stamp = DateTimeOffset.FromUnixTimeSeconds(at).ToLocalTime();
                // Converted to device local time. Month names come from the invariant culture even
                // outside "de".
                return I18n.Locale == "de" ? stamp.ToString("dd.MM. HH:mm", CultureInfo.InvariantCulture) : stamp.ToString("MMM d, HH:mm", CultureInfo.InvariantCulture);
            }
        }
    }
}
