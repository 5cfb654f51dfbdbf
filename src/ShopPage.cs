/*
 * Draws the shop tab from the session's catalogue and player state, clearing Root and rebuilding
 * it on every Refresh. Refresh picks the active category from SortedCategories, draws the tab
 * strip and hands the body to one builder per catalogue kind. Each builder splits the body with
 * Lay into a Frame, fills a list column and a detail stage, and ends with PriceBlock or Finish.
 * In-game purchases go Purchase → Send → ShopDesk, whose answer arrives in OnAnswered as a
 * five-second notice; premium packages run through Purchases and the ExchangeCard. All builders
 * share the selection maps, the per-deal coin choices, the phone detail flag and the notice fields
 * held on the page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Google.Protobuf.Collections;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// The Shop — where every ship-related extension is bought and tried
    /// out. The ship, module, drone, design, ammunition and ability
    /// categories all work one way: pick one in a category, look at it, buy
    /// it, continue in the loadout or the hangar.
    /// </summary>
    public class ShopPage : DeckPage
    {
        /// <summary>The three layouts the page can take.</summary>
        private enum Cut { Wide, Tablet, Phone }

        /// <summary>
        /// Per-session shop desk: Send hands actions to it, its Answered event feeds OnAnswered,
        /// its Changed event redraws, and its Busy flag disables every action and buy button while
        /// a request is open.
        /// </summary>
        private readonly ShopDesk desk;
        /// <summary>
        /// Premium package flow for this session; its Phase, Channel and error fields drive
        /// PurchaseStatus, the package buttons and the two-second poll set up in the constructor.
        /// </summary>
        private readonly Purchases purchases;
        /// <summary>
        /// Id of the active tab; empty until Refresh finds it missing from the sorted list and
        /// falls back to the first category.
        /// </summary>
        private string category = "";
        /// <summary>
        /// Selected item id per list key ("ships", "module:" plus a family, "drones", "designs",
        /// "ammo", "abilities"); it survives redraws, and an id no longer in its list is ignored by
        /// the builder's fallback.
        /// </summary>
        private readonly Dictionary<string, string> selected = new Dictionary<string, string>();
        /// <summary>
        /// Units the next ammo purchase buys, per ammo id; written only by AmountControl, already
        /// clamped to one..stack, and an absent entry means a full stack.
        /// </summary>
        private readonly Dictionary<string, long> ammoCount = new Dictionary<string, long>();
        /// <summary>
        /// Module family shown in the detail column; Modules resets it to the first family whenever
        /// it is not among the families of the current category.
        /// </summary>
        private ModuleKind selectedKind = ModuleKind.Laser;
        /// <summary>
        /// Reset to empty on every tab change, swipe, pick, Back, Show and desk answer.
        /// </summary>
        private string switchArmedId = "";
        /// <summary>
        /// Text of the last desk answer; NoticeVisible shows it only while non-empty and before
        /// noticeUntil.
        /// </summary>
        private string notice = "";
        /// <summary>
        /// Picks the danger tone over the success tone in NoticeInto.
        /// </summary>
        private bool noticeError;
        /// <summary>
        /// Unscaled time after which the notice disappears; Send sets it to zero so an old notice
        /// vanishes as soon as a new request goes out.
        /// </summary>
        private float noticeUntil;
        /// <summary>
        /// Phone only: true shows the selected item's detail instead of the list and the tab strip;
        /// Back and every tab change set it false again.
        /// </summary>
        private bool detail;
        /// <summary>
        /// Remembers which coin the player picked per deal key; Show clears it, so each visit
        /// starts from the default coin.
        /// </summary>
        private readonly PriceUi.Choices choices = new PriceUi.Choices();
        /// <summary>
        /// Exchange form drawn on the premium and exchange tabs; while it reports Editing, Refresh
        /// redraws only the form.
        /// </summary>
        private readonly ExchangeCard exchange;
        public override string Icon => "rocket";
        /// <summary>
        /// Id of a synthetic category that SortedCategories adds with kind "exchange"; it is not in
        /// the catalogue, so CurrentKind returns "" for it and the purchase poll stays idle on that
        /// tab.
        /// </summary>
        private const string ExchangeTab = "~exchange";

        /// <summary>True when the catalogue or the player's wallet adds a
        /// premium category to this page, which only then draws its Premium
        /// tab.</summary>
        public bool HasPremium
        {
            // The order matters: a missing catalogue always gives false, an exchangeable balance
            // gives true even while the premium shop is closed, and only otherwise does an open
            // shop with a "premium" category count.
            get
            {
                if (Session.Catalogue == null) return false;
                if (ExchangeReachable()) return true;
                if (!SelbevanApp.PremiumShopOpen) return false;
                foreach (Category c in Session.Catalogue.Categories)
                    if (c.Kind == "premium") return true;
                return false;
            }
        }

        /// <summary>
        /// Doubles as the owner tag on desk tickets (Send passes it, OnAnswered filters on it) and
        /// as the shell id that Showing compares against.
        /// </summary>
        public override string Id => "shop";

        /// <summary>
        /// Wires the desk, the purchase flow and the exchange form to this page, then registers the
        /// timed poll and, on narrow screens, the swipe.
        /// </summary>
        public ShopPage(GameSession session, SelbevanApp app) : base(session, app)
        {
            desk = ShopDesk.For(session);
            // Answers are filtered by owner inside OnAnswered, so answers to other pages' tickets
            // never touch this page.
            desk.Answered += OnAnswered;
            // A desk change while another tab is up is ignored; Show redraws on return.
            desk.Changed += () => { if (Showing) Refresh(); };
            purchases = Purchases.For(session);
            // A store answer, an open window or finished verification all land
            // as state here; the tab rebuilds itself while it stands and never
            // elsewhere, so nothing else repaints the pane under another tab.
            purchases.Changed += () => { if (Showing) Refresh(); };
            // Entering a balance is an edit, and a rebuild would take the
            // field and the keyboard away from under it. The catalogue may
            // have landed while the form stood; it is shown as soon as it
            // loses focus.
            exchange = new ExchangeCard(session, desk);
            // After the form loses focus the catch-up redraw waits 300 ms, and runs only if a
            // Refresh was skipped during editing and the page is still in front.
            exchange.Blurred += () => Root.schedule.Execute(() =>
            {
                if (refreshMissed && Showing) Refresh();
            }).StartingIn(300);

            // A window opened on another route (a store page, a browser) can
            // die without any callback reaching us, so while the premium
            // category is showing a pending purchase is redrawn regularly.
            TouchText.Guard(Root);
            // Runs every 2000 ms for the page's lifetime; it redraws only while this page shows
            // the catalogue's premium category and a purchase is awaiting confirmation or
            // verifying.
            Root.schedule.Execute(() =>
            {
                // CurrentKind reads only catalogue categories, so the synthetic exchange tab never
                // triggers the poll.
                if (!Showing || CurrentKind() != "premium") return;
                if (purchases.Phase == PurchasePhase.AwaitingConfirmation
                    || purchases.Phase == PurchasePhase.Verifying)
                    Refresh();
            }).Every(2_000);

            // On narrow screens a horizontal swipe steps through the
            // categories while the list is showing.
            if (Narrow)
            {
                // Registered only when the screen is narrow at construction time; the swipe reads
                // the category order of the current nav tab each time it fires.
                Swipe(Root, dir =>
                {
                    // Swiping is off in the phone detail view and before a catalogue has arrived.
                    if (detail || Session.Catalogue == null) return;
                    var ids = new List<string>();
                    // Ids in the same order as the tab strip, so a swipe moves to the visually
                    // neighbouring tab.
                    foreach (var c in SortedCategories()) ids.Add(c.Id);
                    // When StepId hands back the current id there is no neighbour in that
                    // direction and nothing is rebuilt.
                    string moved = StepId(ids, category, dir);
                    if (moved == category) return;
                    category = moved;
                    // Rebuild rather than Refresh, so the exchange form is released before the new
                    // tab is drawn.
                    switchArmedId = "";
                    Rebuild();
                });
            }
        }

        /// <summary>
        /// Returns false to let the caller handle Back on wide layouts or when the phone already
        /// shows the list; otherwise it leaves the detail view and consumes the press.
        /// </summary>
        public override bool Back()
        {
            if (!Narrow || !detail) return false;
            detail = false;
            switchArmedId = "";
            Refresh();
            return true;
        }

        /// <summary>Releases the exchange form and redraws the page.</summary>
        private void Rebuild()
        {
            // The form is released before the redraw; Refresh itself skips the full redraw while
            // the form reports Editing, in which case it sets refreshMissed again.
            exchange.Release();
            refreshMissed = false;
            Refresh();
        }

        /// <summary>True while the player holds premium currency that the
        /// catalogue can exchange.</summary>
        private bool ExchangeReachable()
        {
            // Needs a player, a positive premium balance and an exchange offer from PriceRules for
            // this catalogue and player; a zero balance hides the exchange even if an offer
            // exists.
            var p = Session.Player;
            return p != null && p.PremiumCurrency > 0
                && PriceRules.Exchange(Session.Catalogue, p) != null;
        }

        /// <summary>The categories of this page's tab, in catalogue order.
        /// The premium category is hidden while the premium shop is closed
        /// unless the player's own balance can still be exchanged.</summary>
        private List<Category> SortedCategories()
        {
            // Copied so the removals below never touch the catalogue's own list.
            var list = new List<Category>(Session.Catalogue.Categories);
            bool exchangeOpen = ExchangeReachable();
            // Premium categories drop out only when the premium shop is closed and the balance
            // cannot be exchanged either; either condition keeps them.
            if (!SelbevanApp.PremiumShopOpen && !exchangeOpen)
                list.RemoveAll(c => c.Kind == "premium");
            // With no premium category of its own the exchange gets a tab.
            if (exchangeOpen && !list.Exists(c => c.Kind == "premium"))
                list.Add(new Category
                {
                    Id = ExchangeTab, Kind = "exchange", Order = int.MaxValue,
                });
            // The premium categories stand on their own tab, so the regular
            // Shop and the premium face never share a pane.
            bool premiumFace = NavTab == "premium";
            // Keeps a category only when its premium-ness matches the face: on the "premium" nav
            // tab only premium and exchange remain, on any other tab they are the ones removed.
            list.RemoveAll(c => (c.Kind == "premium" || c.Kind == "exchange") != premiumFace);
            // List.Sort is not stable, so categories with equal Order may come out in either
            // order.
            list.Sort((a, b) => a.Order.CompareTo(b.Order));
            return list;
        }

        // ------------------------------------------------------------------ //

        /// <summary>True while the shell shows this page.</summary>
        private bool Showing =>
            App.Shell != null && App.Shell.IsOpen && App.Shell.CurrentId == Id;

        /// <summary>
        /// Stores the answer as a notice even when the page is hidden, so it appears if the page
        /// returns within five seconds; only the redraw is skipped.
        /// </summary>
        private void OnAnswered(ShopDesk.Ticket ticket, ShopResult result)
        {
            // Tickets sent by other pages carry a different owner and are ignored.
            if (ticket.Owner != Id) return;
            notice = PriceRules.Describe(ticket, result);
            noticeError = !ShopDesk.IsOk(result);
            // The notice lasts five seconds of unscaled time, so pausing the game does not freeze
            // it.
            noticeUntil = Time.unscaledTime + 5f;
            switchArmedId = "";
            if (!Showing) return;
            Refresh();
            // A second redraw 5.2 s later removes the expired notice; the 200 ms margin puts it
            // past noticeUntil, and the time check spares a newer notice that pushed noticeUntil
            // further out.
            Root.schedule.Execute(() =>
            {
                if (Showing && Time.unscaledTime >= noticeUntil) Refresh();
            }).StartingIn(5_200);
        }

        /// <summary>
        /// Sends a shop action and lets the desk expire it if no answer
        /// arrives; a second tap in between changes nothing, because the
        /// desk refuses it while busy.
        /// </summary>
        private void Send(ShopAction action, string name,
            Currency currency = Currency.Money, int minLevel = 0)
        {
            // A refused request (desk busy) returns at once, leaving the current notice and no
            // expiry timer.
            if (!desk.Send(action, Id, name, currency, minLevel)) return;
            // Clearing the deadline hides the previous answer's notice on the next draw.
            noticeUntil = 0;
            // After 6.1 s the desk gets the chance to expire the request if no answer came; what
            // expiring does is up to the desk.
            Root.schedule.Execute(desk.Expire).StartingIn(6_100);
        }

        /// <summary>Every purchase path hands over the coin the player tapped.</summary>
        private void Purchase(ShopAction action, string name, PriceTag price, int minLevel)
        {
            // The tapped price goes to PriceRules.Choose together with the action before sending,
            // and its currency also travels to the desk.
            PriceRules.Choose(action, price);
            Send(action, name, price.Currency, minLevel);
        }

        /// <summary>
        /// Points the page at a catalogue kind; does nothing when the kind
        /// isn't on this page's tab row.
        /// </summary>
        public void SelectKind(string kind)
        {
            // Searches only the categories of the current nav face, so asking the regular shop for
            // "premium" (or the premium face for "ships") does nothing.
            var hit = SortedCategories().Find(c => c.Kind == kind);
            if (hit != null) SelectCategory(hit.Id);
        }

        /// <summary>Points the page at any tab on its row.</summary>
        public void SelectCategory(string id)
        {
            // Unknown or hidden ids are ignored, leaving the current tab as it was.
            if (!SortedCategories().Exists(c => c.Id == id)) return;
            category = id;
            detail = false;
            Rebuild();
        }

        /// <summary>
        /// Each time the page is shown it starts on the list, with no armed switch and default
        /// coins; the category and the per-list selections are kept.
        /// </summary>
        public override void Show()
        {
            switchArmedId = "";
            detail = false;
            choices.Clear();
            Rebuild();
        }

        /// <summary>The page's layout for the current screen.</summary>
        private static Cut Layout => !Narrow ? (Tall ? Cut.Tablet : Cut.Wide) : Cut.Phone;

        /// <summary>
        /// The hosts one layout places the list, the stage and the buy block
        /// into; the docked-bar layouts also carry the notice and the action
        /// bar at the bottom.
        /// </summary>
        private class Frame
        {
            /// <summary>
            /// Always set by Lay; on the phone detail view it is a detached element, so rows built
            /// into it never show.
            /// </summary>
            public VisualElement List;
            /// <summary>
            /// Phone list view: builders return right after the list, since no stage or buy host
            /// exists.
            /// </summary>
            public bool ListOnly;
            /// <summary>
            /// True for Tablet and phone detail: notice and buttons go into the docked bar instead
            /// of the buy block.
            /// </summary>
            public bool Bar;
            /// <summary>
            /// StageHost and BuyHost are the same element in every layout; the podium and the buy
            /// block are stacked into it in call order.
            /// </summary>
            public VisualElement StageHost;
            public VisualElement BuyHost;
            /// <summary>
            /// Only set in the docked-bar layouts; NoticeInto writes there.
            /// </summary>
            public VisualElement FootNotice;
            public VisualElement Foot;
            /// <summary>
            /// Size factor for the podium: 1 on Wide, 0.62 on Tablet, 0.5 on the phone detail.
            /// </summary>
            public float Scale = 1f;
            /// <summary>
            /// Each call adds a new podium to the stage host, so builders call it once per draw.
            /// </summary>
            public Podium Podium() => new Podium(Scale).In(StageHost);
            /// <summary>
            /// Adds the buy block; without a docked bar Foot stays null until this point and then
            /// becomes the block itself, which is where PriceBlock and Finish write.
            /// </summary>
            public VisualElement Buy()
            {
                var host = K.Box(Flex.D_Buy).In(BuyHost);
                Foot = Foot ?? host;
                return host;
            }
        }

        /// <summary>Splits the body into the hosts of the current layout. The
        /// phone shows either the list or the detail.</summary>
        private Frame Lay(VisualElement body, bool single = false)
        {
            // Picks the hosts for the current layout; builders then fill List, call Podium and
            // Buy, and write into Foot and FootNotice.
            var f = new Frame();
            switch (Layout)
            {
                // Tablet: list on the left, and on the right a scroll holding stage and buy block
                // above a fixed notice box and the action bar.
                case Cut.Tablet:
                {
                    f.List = ListColumn(body);
                    var col = K.Col(Flex.Grow).In(body);
                    f.StageHost = f.BuyHost = K.Scroll(Flex.Grow).In(col).contentContainer;
                    f.FootNotice = K.Box(Flex.NoShrink).In(col);
                    f.Foot = ActionBar(col);
                    f.Bar = true; f.Scale = 0.62f;
                    break;
                }
                // The phone shows only the list unless a row was picked; single forces the detail
                // when there is nothing to choose between.
                case Cut.Phone when !detail && !single:
                    f.List = ListColumn(body); f.ListOnly = true;
                    break;
                case Cut.Phone:
                    // Not attached anywhere: the builders still add their rows to it, but only the
                    // detail is visible.
                    f.List = new VisualElement();
                    f.StageHost = f.BuyHost = K.Scroll(Flex.Grow).In(body).contentContainer;
                    // Notice box and action bar go into Root rather than the body, so they sit
                    // under the scrolling detail.
                    f.FootNotice = K.Box(Flex.NoShrink).In(Root);
                    f.Foot = ActionBar(Root);
                    f.Bar = true; f.Scale = 0.5f;
                    break;
                default:
                    // Wide: list beside the body itself, which takes stage and buy block directly.
                    f.List = ListColumn(body);
                    f.StageHost = f.BuyHost = body;
                    break;
            }
            return f;
        }

        /// <summary>Picking a row opens the detail on a phone; the wide
        /// layouts just redraw their right column.</summary>
        private void Pick(string key, string id)
        {
            // The id is stored under the list's key, so each list keeps its own selection across
            // tab changes.
            selected[key] = id;
            switchArmedId = "";
            // On a phone the pick opens the detail; wider layouts simply redraw with the new row
            // highlighted.
            if (Narrow) detail = true;
            Refresh();
        }

        /// <summary>
        /// On a phone the detail's name becomes the title line rather than a
        /// second title under the podium, and its subtitle sits beside it.
        /// </summary>
        private void Titled(Podium podium, string name, string sub)
        {
            // Wide and tablet layouts keep the podium's own title.
            if (!Narrow) return;
            podium.HideTitle();
            // The header goes into Root, above the body that Refresh has already added.
            var header = Header(name, Root);
            // An empty subtitle adds nothing; otherwise it is placed behind the header's second
            // child.
            if (!string.IsNullOrEmpty(sub))
                K.Text(sub, Flex.C2, Flex.T13, Flex.Ml12, Flex.Nowrap).In(header)
                      .PlaceBehind(header[1]);
        }

        /// <summary>Ends a detail column that has no price block: the notice
        /// and the button go into the bar, or at the bottom of the buy block.
        /// A bar without a button is hidden.</summary>
        private void Finish(Frame frame, VisualElement buy, Button button)
        {
            // Docked bar: the notice goes to the box above the bar and the button into the bar;
            // with no button the bar is hidden so an empty strip doesn't stand.
            if (frame.Bar)
            {
                NoticeInto(frame.FootNotice, Flex.Mt8);
                if (button != null) button.In(frame.Foot);
                else Ui.Show(frame.Foot, false);
                return;
            }
            // The spacer comes first, ahead of the notice and the button in the buy block.
            K.Spacer().In(buy);
            NoticeInto(buy, Flex.Mb12);
            if (button != null) button.In(buy);
        }

        // ------------------------------------------------------------------ //
        //  Payment currency per offer
        //
        //  An offer carries one or two prices; the player picks which coin
        //  pays.
        // ------------------------------------------------------------------ //

        /// <summary>Wraps a catalogue discount against the server's clock.</summary>
        private Quote QuoteOf(long price, Discount discount)
            => Quote.Of(price, discount, desk.ServerNowUnixSeconds);

        /// <summary>The numbers behind one purchase while the page stands:
        /// the prices, what is selected, and how both come out.</summary>
        private class Deal
        {
            /// <summary>
            /// Key under which the chosen coin is remembered in choices; TierCards and the detail
            /// use the same "module:" key, so both show the same coin.
            /// </summary>
            public string Key;
            /// <summary>
            /// One entry per coin the offer can be paid in; TwoCurrencies is true for more than
            /// one.
            /// </summary>
            public PriceTag[] Prices;
            public Discount Discount;
            /// <summary>
            /// Price in the coin currently selected for this key; Quote is that coin's quote,
            /// already scaled by Count.
            /// </summary>
            public PriceTag Chosen;
            public Quote Quote;
            /// <summary>How many units the purchase buys; the price is per
            /// unit, so the quote scales by it.</summary>
            public long Count = 1;
            public bool TwoCurrencies => Prices.Length > 1;
        }

        /// <summary>
        /// Resolves the remembered coin from choices and prices it; every deal built during a draw
        /// reads choices afresh, so a coin switch shows on the next Refresh.
        /// </summary>
        private Deal DealOf(string key, PriceTag[] prices, Discount discount, long count = 1)
        {
            var d = new Deal { Key = key, Prices = prices, Discount = discount, Count = count };
            d.Chosen = choices.Get(key, prices);
            d.Quote = QuoteFor(d, d.Chosen);
            return d;
        }

        /// <summary>What a deal comes to in one specific coin, scaled by the
        /// number of units bought.</summary>
        private Quote QuoteFor(Deal deal, PriceTag price)
        {
            // Each coin gets its own discount from PriceRules.DiscountFor; a single unit uses the
            // quote as is, otherwise it is multiplied, e.g. an ammo count of 250 gives
            // q.Times(250).
            var q = QuoteOf(price.Amount, PriceRules.DiscountFor(deal.Discount, deal.Prices, price));
            return deal.Count == 1 ? q : q.Times(deal.Count);
        }

        /// <summary>True when the player already holds what the coin asks.
        /// The balance comes out of Session.Player on every draw, so a
        /// changed balance repaints the option on its own.</summary>
        private bool Reachable(Deal deal, PriceTag price)
            => Affordable(QuoteFor(deal, price).Lowest, price.Currency);

        /// <summary>
        /// The choice is stored before the redraw so the rebuilt deals pick it up.
        /// </summary>
        private void ChooseCurrency(Deal deal, Currency currency)
        {
            choices.Set(deal.Key, currency);
            Refresh();
        }

        /// <summary>Both coins laid side by side while an offer has two to
        /// pay with.</summary>
        private VisualElement CurrencyToggle(Deal deal)
        {
            // The toggle asks three things per coin: whether it is reachable, what to do when
            // tapped, and the current price to print.
            return PriceUi.Toggle(deal.Prices, deal.Chosen,
                p => Reachable(deal, p), c => ChooseCurrency(deal, c),
                p => QuoteFor(deal, p).Now);
        }

        // ------------------------------------------------------------------ //

        /// <summary>
        /// The buyer's balance in one currency, read off the player state
        /// rather than anything the shop keeps, so a balance arriving from
        /// another screen moves every price on this page with it.
        /// </summary>
        private long Balance(Currency currency)
            => currency == Currency.Premium
                ? Session.Player.PremiumCurrency
                : Session.Player.Money;

        /// <summary>
        /// Plain comparison: a balance of 900 against a price of 1000 is not affordable, against
        /// 900 it is.
        /// </summary>
        private bool Affordable(long price, Currency currency) => Balance(currency) >= price;

        /// <summary>
        /// The gap is price minus balance, e.g. 1000 − 900 = 100; callers use it only after
        /// Affordable failed, so it is positive there.
        /// </summary>
        private string ShortText(long price, Currency currency)
            => I18n.T("shop.shortBy", ("amount", I18n.Number(price - Balance(currency))));

        /// <summary>
        /// Premium prices use the premium value colour; every other currency uses the credits
        /// colour.
        /// </summary>
        private static Color CurrencyColor(Currency currency)
            => currency == Currency.Premium ? Theme.ValuePremium : Theme.ValueCredits;

        /// <summary>The coin icon of a currency.</summary>
        private static string CurrencyIcon(Currency currency) => K.CurrencyIconName(currency);

        /// <summary>
        /// Only the "de" locale gets German number formatting; every other locale is formatted as
        /// en-US.
        /// </summary>
        private static CultureInfo Culture =>
            CultureInfo.GetCultureInfo(I18n.Locale == "de" ? "de-DE" : "en-US");

        /// <summary>A catalogue number formatted for the current locale.</summary>
        private static string Dec(double value, string format = "0.##") => value.ToString(format, Culture);

        /// <summary>A catalogue icon that names a glyph this client doesn't
        /// ship would leave a blank square, so anything unknown keeps a
        /// neutral one.</summary>
        private static string IconOr(string name, string fallback)
            => !string.IsNullOrEmpty(name) && K.Art(name) != null ? name : fallback;

        /// <summary>
        /// Linear scan; returns null when the id is not in the catalogue.
        /// </summary>
        private ShipTypeInfo ShipType(string id)
        {
            foreach (var t in Session.Catalogue.Ships) if (t.Id == id) return t;
            return null;
        }

        /// <summary>
        /// Null when the player has no active ship or its id is missing from the catalogue;
        /// builders treat that as no ship.
        /// </summary>
        private ShipTypeInfo ActiveShip() =>
            ShipType(Session.Player.ActiveShipId);

        /// <summary>
        /// Falls back when the list key has never been set; whether the stored id still exists is
        /// checked by the caller.
        /// </summary>
        private string Selected(string key, string fallback) =>
            selected.TryGetValue(key, out var id) ? id : fallback;

        /// <summary>The catalogue kind of the active shop category, so the
        /// purchase poll only runs on the premium category.</summary>
        private string CurrentKind()
        {
            // Returns "" without a catalogue and for the synthetic exchange tab, which has no
            // catalogue entry.
            if (Session.Catalogue == null) return "";
            foreach (var c in Session.Catalogue.Categories)
                if (c.Id == category) return c.Kind;
            return "";
        }

        /// <summary>True when a redraw was skipped while the exchange form
        /// was being edited.</summary>
        private bool refreshMissed;

        /// <summary>
        /// Rebuilds the whole page from the current state; every handler on the page ends up here.
        /// </summary>
        public override void Refresh()
        {
            // While the exchange form is edited only the form redraws.
            if (exchange.Editing)
            {
                // Remembered so the Blurred handler can redraw once editing ends; until then only
                // the form redraws.
                refreshMissed = true;
                exchange.Refresh();
                return;
            }
            refreshMissed = false;
            // Root is cleared before the null checks, so a missing player or catalogue leaves the
            // page empty.
            Root.Clear();

            var player = Session.Player;
            var catalogue = Session.Catalogue;
            if (player == null || catalogue == null) return;

            var cats = SortedCategories();
            // Happens when every category is filtered out for this face, e.g. the premium face
            // with the shop closed and nothing to exchange.
            if (cats.Count == 0)
            {
                Header(I18n.T("ui.page.shop"), Root);
                K.Empty(I18n.T("ui.shop.noCategories")).In(Root);
                return;
            }
            // A stale or empty category falls back to the first tab of this face.
            if (!cats.Exists(c => c.Id == category)) category = cats[0].Id;

            // Tab taps also leave the detail view and release the exchange form through Rebuild.
            var tabs = new KTabs(id => { category = id; switchArmedId = ""; detail = false; Rebuild(); });
            foreach (var c in cats)
                tabs.Add(c.Id, c.Kind == "exchange" ? I18n.T("ui.prices.exchange.tab") : I18n.Def("categories", c.NameKey));
            tabs.Select(category, false);

            // On the phone the page title stands above the tabs, and the tab strip is hidden while
            // a detail shows.
            if (Narrow)
            {
                Header(I18n.T("ui.page.shop"), Root);
                if (!detail) TabStrip(tabs, Root).Cls(Flex.Mb8, Flex.NoShrink);
            }
            else
            {
                var head = K.Box(Flex.D_Head).In(Root);
                TabStrip(tabs, head);
            }

            var body = K.Box(Flex.D_Show).In(Root);
            // Find cannot miss here: the fallback above made category one of cats.
            switch (cats.Find(c => c.Id == category).Kind)
            {
                // Each kind builds into the same body; an unknown kind shows the coming-soon
                // placeholder.
                case "ships": Ships(body); break;
                // One page per gear family: the modules category and the
                // repair category each list their own families.
                case "modules": Modules(body, EnergyRules.Families(
                            ModuleKind.Laser, ModuleKind.Shield,
                            ModuleKind.Engine)); break;
                // Repair families get their own category, separate from laser, shield and engine.
                case "repair" : Modules(body, EnergyRules.Families(ModuleKind.Repair)); break;
                case "drones" : Drones(body); break;
                case "designs": Designs(body); break;
                case "ammo": Ammo(body); break;
                case "abilities": Abilities(body); break;
                // The premium kind shows packages only while the premium shop is open; the
                // synthetic exchange tab never does.
                case "premium": Premium(body, SelbevanApp.PremiumShopOpen); break;
                case "exchange": Premium(body, false); break;
                default: K.Empty(I18n.T("shop.comingSoon")).In(body); break;
            }
        }

        /// <summary>
        /// Rows go into the scroll's content container, so the list scrolls on its own.
        /// </summary>
        private VisualElement ListColumn(VisualElement body) =>
            K.Scroll(Flex.D_List).In(body).contentContainer;

        /// <summary>
        /// The stock button class is removed so only the page's row classes style it; the selected
        /// class marks the highlighted row.
        /// </summary>
        private Button ListRow(VisualElement list, bool isSelected, Action onClick)
        {
            var b = new Button(onClick);
            b.RemoveFromClassList("unity-button");
            b.Cls(Flex.D_Li).In(list);
            if (isSelected) b.AddToClassList(Flex.D_Li__On);
            return b;
        }

        private static VisualElement Orb(string icon)
        {
            // Round icon holder used for list rows that have no sprite.
            var orb = K.Box(Flex.D_Li__Orb);
            K.Icon(icon, 22, Theme.TextPrimary).In(orb);
            return orb;
        }

        /// <summary>The price a row quotes, once per coin it is shown in: the
        /// preferred coin first, and a second one when the offer has one.</summary>
        private void RowPrice(VisualElement row, Deal deal)
        {
            // Prices are drawn in the order of deal.Prices; the discount badge appears only before
            // the first.
            var box = K.Box(Flex.Row, Flex.NoShrink).In(row);
            for (int i = 0; i < deal.Prices.Length; i++)
            {
                var price = deal.Prices[i];
                var q = QuoteFor(deal, price);
                // A coin whose lowest price exceeds the balance is greyed out instead of using its
                // currency colour.
                var color = Affordable(q.Lowest, price.Currency) ? CurrencyColor(price.Currency) : Theme.TextSecondary;
                if (i == 0 && q.Discounted)
                    K.Badge(q.Label, K.BadgeTone.Success).Cls(Flex.Mr8).In(box);
                var icon = K.Icon(CurrencyIcon(price.Currency), 14f, color).In(box);
                // Extra gap between the first and the second coin.
                if (i > 0) icon.style.marginLeft = 12f;
                var amount = K.Text(I18n.Number(q.Now), Flex.T14, Flex.T_Medium).In(box);
                amount.style.color = color; amount.style.marginLeft = 5f;
            }
        }

        // ------------------------------------------------------------------ //
        //  Window structure

        private bool NoticeVisible => Time.unscaledTime < noticeUntil && notice.Length > 0;

        /// <summary>
        /// Draws nothing when no notice is visible, so callers can always call it.
        /// </summary>
        private void NoticeInto(VisualElement into, params string[] classes)
        {
            if (!NoticeVisible) return;
            K.Notice(noticeError ? K.NoticeTone.Danger : K.NoticeTone.Success, notice)
                .Cls(classes).In(into);
        }

        private Button ActionButton(string label, Action run, bool primary = false)
        {
            // Small buttons, primary or secondary tone; disabled while the desk is busy so no
            // second request starts.
            var b = K.Button(label, run, primary ? K.Tone.Primary : K.Tone.Secondary, K.Size.S);
            b.SetEnabled(!desk.Busy);
            return b;
        }

        /// <summary>
        /// The price block at the bottom of the detail column: the currency
        /// choice, the discount, the price, the balance afterwards and the
        /// buy button. The docked-bar layouts draw it as one row instead.
        /// </summary>
        private void PriceBlock(Frame frame, Deal deal, int minLevel, string label, Action<PriceTag> onBuy)
        {
            // Draws the price block into frame.Foot; the docked layouts get the one-row form
            // instead.
            var player = Session.Player;
            if (frame.Bar) { PriceBar(frame, deal, minLevel, label, onBuy); return; }

            var q = deal.Quote;
            var currency = deal.Chosen.Currency;
            var buy = frame.Foot;
            K.Spacer().In(buy);
            // Spacer, notice, coin choice, discount, price, balance, hint and buy button are
            // stacked in this order into the buy block.
            NoticeInto(buy, Flex.Mb12);
            if (deal.TwoCurrencies)
            {
                K.Text(I18n.T("ui.prices.payWith"), Flex.CMuted, Flex.T12, Flex.Mb4).In(buy);
                CurrencyToggle(deal).Cls(Flex.Mb12).In(buy);
            }
            // A running discount shows the struck-out list price, its badge and, if the quote has
            // one, its end date; rich-text tags do the striking.
            if (q.Discounted)
            {
                var list = K.Box(Flex.Row, Flex.Mb4).In(buy);
                K.Text($"<s>{I18n.Number(q.List)}</s>", Flex.CMuted, Flex.T14, Flex.Mr8).In(list);
                K.Badge(q.Label, K.BadgeTone.Success).In(list);
                string until = q.Boundary;
                if (until.Length > 0)
                    K.Text(I18n.T("ui.shop.discountUntil", ("date", until)), Flex.CMuted, Flex.T12, Flex.Ml8).In(list);
            }
            else if (q.Upcoming)
            {
                string from = q.Boundary;
                K.Text(from.Length > 0
                    ? I18n.T("ui.shop.discountFrom", ("label", q.Label), ("date", from)) : q.Label,
                    Flex.CMuted, Flex.T12, Flex.Mb4).In(buy);
            }
            var totalRow = K.Box(Flex.RowEnd, Flex.Mb12).In(buy);
            var totalBox = K.Box().In(totalRow);
            K.Text(I18n.T("ui.price"), Flex.CMuted, Flex.T12).In(totalBox);
            var priceLine = K.Box(Flex.Row).In(totalBox);
            K.Icon(CurrencyIcon(currency), 22f, CurrencyColor(currency)).Cls(Flex.Mr8).In(priceLine);
            K.Text(I18n.Number(q.Now), Flex.D_Price).In(priceLine).style.color = CurrencyColor(currency);
            K.Spacer().In(totalRow);
            // With enough of the chosen coin the remaining balance is shown, e.g. 900 − 250 = 650;
            // otherwise the shortfall in the danger colour.
            if (Affordable(q.Now, currency))
                K.Text(I18n.T("ui.afterwards", ("amount", I18n.Number(Balance(currency) - q.Now))),
                    Flex.CMuted, Flex.T12, Flex.Mb8).In(totalRow);
            else
                K.Text(ShortText(q.Now, currency), Flex.CDanger, Flex.T12, Flex.Mb8, Flex.Wrap).In(totalRow)
                        .style.flexShrink = 1f;
            // If the chosen coin falls short but another one is reachable, a hint offers to switch
            // to it.
            var other = PriceUi.Alternative(deal.Prices, deal.Chosen, p => Reachable(deal, p));
            if (other.HasValue)
                PriceUi.SwitchHint(other.Value, c => ChooseCurrency(deal, c)).Cls(Flex.Mb8).In(buy);
            BuyButton(deal, minLevel, label, onBuy).In(buy);
        }

        /// <summary>A purchase that cannot go ahead is disabled with its
        /// reason, never hidden.</summary>
        private Button BuyButton(Deal deal, int minLevel, string label, Action<PriceTag> onBuy,
            K.Size size = K.Size.L)
        {
            // Blocking reasons are tried in order: level too low, then not affordable at the
            // lowest price, then desk busy; e.g. level 3 against minLevel 5 shows the level reason
            // even when the price is out of reach too.
            var chosen = deal.Chosen;
            string blocked = Session.Player.Level < minLevel
                ? I18n.T("shop.needsLevel", ("level", minLevel))
                : !Affordable(deal.Quote.Lowest, chosen.Currency) ? I18n.T("shop.locked")
                : desk.Busy ? I18n.T("shop.actionPending") : null;
            // A blocked button gets no handler and shows its reason as the label; the handler
            // captures the coin chosen at draw time.
            var button = K.Button(blocked ?? label, blocked == null ? () => onBuy(chosen) : null,
                K.Tone.Primary, size);
            button.SetEnabled(blocked == null);
            return button;
        }

        /// <summary>
        /// The price block as one docked row: the price to the left, its
        /// state beside it and the purchase to the right. A discounted offer
        /// carries its list price and badge; the toggle stands where the
        /// price did when the offer takes two coins.
        /// </summary>
        private void PriceBar(Frame frame, Deal deal, int minLevel, string label, Action<PriceTag> onBuy)
        {
            // Notice first, into the box above the bar, then the price info, the state column and
            // the buy button, left to right.
            NoticeInto(frame.FootNotice, Flex.Mt8);

            var q = deal.Quote;
            var currency = deal.Chosen.Currency;
            var buy = frame.Foot;

            var info = K.Box(Flex.NoShrink, Flex.Mr8).In(buy);
            if (q.Discounted)
            {
                var listRow = K.Box(Flex.Row).In(info);
                K.Text($"<s>{I18n.Number(q.List)}</s>", Flex.CMuted, Flex.T12, Flex.Mr8).In(listRow);
                K.Badge(q.Label, K.BadgeTone.Success).In(listRow);
            }
            // With two coins the toggle replaces the single price line.
            if (deal.TwoCurrencies) CurrencyToggle(deal).In(info);
            else
            {
                var priceLine = K.Box(Flex.Row).In(info);
                K.Icon(CurrencyIcon(currency), 18f, CurrencyColor(currency)).Cls(Flex.Mr8).In(priceLine);
                K.Text(I18n.Number(q.Now), Flex.T24, Flex.T_Light).In(priceLine)
                         .style.color = CurrencyColor(currency);
            }

            var state = K.Col(Flex.Grow, Flex.Mr8).In(buy);
            var other = PriceUi.Alternative(deal.Prices, deal.Chosen, p => Reachable(deal, p));
            // The state column shows the balance afterwards or the shortfall, plus a hint when
            // another coin could pay.
            if (Affordable(q.Now, currency))
                K.Text(I18n.T("ui.afterwards", ("amount", I18n.Number(Balance(currency) - q.Now))),
                    Flex.CMuted, Flex.T12, Flex.Nowrap).In(state);
            else
                K.Text(ShortText(q.Now, currency), Flex.CDanger, Flex.T12, Flex.Nowrap).In(state);
            if (other.HasValue)
                K.Text(I18n.T("ui.prices.payableWith", ("currency", PriceUi.Name(other.Value.Currency))),
                    Flex.CSuccess, Flex.T12, Flex.Nowrap).In(state);
            // The end date goes with a running discount, the start date with an upcoming one.
            string until = q.Boundary;
            if (q.Discounted && until.Length > 0)
                K.Text(I18n.T("ui.shop.discountUntil", ("date", until)), Flex.CMuted, Flex.T12, Flex.Nowrap).In(state);
            else if (q.Upcoming)
                K.Text(until.Length > 0
                    ? I18n.T("ui.shop.discountFrom", ("label", q.Label), ("date", until)) : q.Label,
                    Flex.CMuted, Flex.T12, Flex.Nowrap).In(state);

            // Medium size keeps the button inside the docked bar.
            BuyButton(deal, minLevel, label, onBuy, K.Size.M).In(buy);
        }

        // ------------------------------------------------------------------ //
        //  Ships

        private void Ships(VisualElement body)
        {
            // Ships: the list of hull types, the selected ship on the stage compared against the
            // active one, and buy, hangar or not-for-sale below.
            var player = Session.Player;
            var catalogue = Session.Catalogue;
            if (catalogue.Ships.Count == 0)
            {
                K.Empty(I18n.T("shop.comingSoon")).In(body);
                return;
            }

            // May be null; comparisons then use the selected ship itself.
            var active = ActiveShip();
            // Selection falls back in order: the remembered id, the first ship not owned, the
            // active ship, then the first catalogue ship.
            string want = Selected("ships", "");
            ShipTypeInfo ship = null;
            foreach (var t in catalogue.Ships) if (t.Id == want) ship = t;
            if (ship == null)
                // What you don't have yet, so there is something to look at.
                foreach (var t in catalogue.Ships)
                    if (!player.OwnedShipIds.Contains(t.Id)) { ship = t; break; }
            ship = ship ?? active ?? catalogue.Ships[0];

            var win = Lay(body);
            var list = win.List;
            foreach (var s in catalogue.Ships)
            {
                var info = s;
                bool owned = player.OwnedShipIds.Contains(s.Id);
                bool isActive = s.Id == player.ActiveShipId;
                // In the phone list view no row is highlighted, since no detail stands beside it.
                var row = ListRow(list, s.Id == ship.Id && !win.ListOnly, () => Pick("ships", info.Id));
                ShipArt.Show(K.Box(Flex.D_Li__Img).In(row), s.Id, null);
                var mid = K.Col(Flex.Grow).In(row);
                K.Text(I18n.Def("ships", s.NameKey), Flex.D_Li__Name).In(mid);
                // Module places exclude drone slots, which are shown separately on the stage.
                int slots = s.LaserSlots + s.ShieldSlots + s.EngineSlots + s.RepairSlots;
                K.Text(I18n.T("shop.coreCargo", ("value", s.CargoCapacity)) + "  ·  "
                              + I18n.T("ui.places", ("count", slots)), Flex.D_Li__Sub).In(mid);
                // Only one badge per row: active, then owned, then a level lock, then the price if
                // the ship is for sale.
                if (isActive) K.Badge(I18n.T("ui.active"), K.BadgeTone.Neutral).In(row);
                else if (owned) K.Badge(I18n.T("ui.owned"), K.BadgeTone.Neutral).In(row);
                else if (player.Level < s.MinLevel) K.Badge(I18n.T("shop.levelBadge", ("level", s.MinLevel)), K.BadgeTone.Warning).In(row);
                else if (PriceRules.ForSale(PriceRules.Of(s))) RowPrice(row, DealOf("ship:" + s.Id, PriceRules.Of(s), s.Discount));
            }
            if (win.ListOnly) return;

            string shipName = I18n.Def("ships", ship.NameKey);
            var stage = win.Podium();
            // Level 1 ships get no subtitle.
            stage.SetTitle(shipName, ship.MinLevel > 1 ? I18n.T("ui.fromLevel", ("level", ship.MinLevel)) : "");
            // Passes the subtitle the podium just got, so the phone header repeats it.
            Titled(stage, shipName, stage.Sub.text);
            stage.SetShip(ship.Id, null, 230f, 0.36f);
            var statRow = K.Box(Flex.Row).In(stage.Footer);
            statRow.style.justifyContent = Justify.Center;
            statRow.style.flexWrap = Wrap.Wrap;
            SlotChip(statRow, I18n.T("shop.statLaserSlots"), ship.LaserSlots);
            SlotChip(statRow, I18n.T("shop.statShieldSlots"), ship.ShieldSlots);
            SlotChip(statRow, I18n.T("shop.statEngineSlots"), ship.EngineSlots);
            // The repair chip appears only on ships that have repair slots.
            if (ship.RepairSlots > 0)
                SlotChip(statRow, I18n.Def("categories", "repair"), ship.RepairSlots);
            SlotChip(statRow, I18n.T("shop.statDroneSlots"), ship.DroneSlots);

            var buy = win.Buy();
            // The comparison note appears only when there is an active ship and a different ship
            // is selected.
            if (active != null && active.Id != ship.Id)
                K.Text(I18n.T("ui.compareTo", ("name", I18n.Def("ships", active.NameKey))),
                    Flex.CMuted, Flex.T12, Flex.Mb12).In(buy);

            // Maxima start at 1 so the bar ratios in Compare never divide by zero on an empty or
            // all-zero column.
            double maxHull = 1, maxSpeed = 1, maxCargo = 1, maxSlots = 1;
            foreach (var s in catalogue.Ships)
            {
                maxHull = Math.Max(maxHull, s.Hull);
                maxSpeed = Math.Max(maxSpeed, s.MaxSpeed);
                maxCargo = Math.Max(maxCargo, s.CargoCapacity);
                maxSlots = Math.Max(maxSlots,
                    s.LaserSlots + s.ShieldSlots + s.EngineSlots + s.RepairSlots);
            }
            int slotsNow = ship.LaserSlots + ship.ShieldSlots + ship.EngineSlots + ship.RepairSlots;
            // Without an active ship the difference is zero.
            int slotsHad = active == null ? slotsNow
                : active.LaserSlots + active.ShieldSlots + active.EngineSlots + active.RepairSlots;
            // Without an active ship the selected ship is its own reference, so every difference
            // is zero.
            var reference = active ?? ship;
            Compare(buy, I18n.T("stationServices.hull"), ship.Hull, reference.Hull, maxHull);
            // The label has no value to fill; strip the colon of
            // shop.statSpeed rather than keep a second key.
            Compare(buy, I18n.T("shop.statSpeed", ("value", "")).Replace(":", "").Trim(),
                ship.MaxSpeed, reference.MaxSpeed, maxSpeed);
            Compare(buy, I18n.T("shop.statCargo", ("value", "")).Replace(":", "").Trim(),
                ship.CargoCapacity, reference.CargoCapacity, maxCargo);
            // Energy maxima start at 0, and each energy row is skipped when no ship has any, which
            // also avoids dividing by zero.
            double maxEnergy = 0, maxRegen = 0;
            foreach (var s in catalogue.Ships)
            {
                maxEnergy = Math.Max(maxEnergy, EnergyRules.ShipMaxEnergy(s));
                maxRegen = Math.Max(maxRegen, EnergyRules.ShipEnergyRegen(s));
            }
            if (maxEnergy > 0)
                Compare(buy, I18n.T("stationServices.energy"),
                    EnergyRules.ShipMaxEnergy(ship), EnergyRules.ShipMaxEnergy(reference), maxEnergy);
            if (maxRegen > 0)
                Compare(buy, I18n.T("ui.energy.shipRegen"),
                    EnergyRules.ShipEnergyRegen(ship), EnergyRules.ShipEnergyRegen(reference), maxRegen);
            Compare(buy, I18n.T("ui.moduleSlots"), slotsNow, slotsHad, maxSlots);
            // Extra slot capacity appears only on ships that allow any.
            if (ship.MaxExtraModuleSlots > 0)
                K.KeyValue(I18n.T("ui.shop.extraSlotsMax"), "+" + ship.MaxExtraModuleSlots).In(buy);

            string id = ship.Id;
            PriceTag[] prices = PriceRules.Of(ship);
            // Large button in the buy block, medium in the docked bar.
            K.Size size = !win.Bar ? K.Size.L : K.Size.M;
            // Four outcomes: the active ship (disabled button), another owned ship (to the
            // hangar), not for sale (note only) or a purchase.
            if (ship.Id == player.ActiveShipId)
            {
                var here = K.Button(I18n.T("ui.active"), null, K.Tone.Secondary, size);
                here.SetEnabled(false);
                Finish(win, buy, here);
            }
            else if (player.OwnedShipIds.Contains(ship.Id))
            {
                // Without the docked bar the spacer pushes notice and button down in the buy
                // block.
                if (!win.Bar) K.Spacer().In(buy);
                var switchButton = SwitchButton(buy, ship, shipName, size);
                if (win.Bar) Finish(win, buy, switchButton);
                else { NoticeInto(buy, Flex.Mb12); switchButton.In(buy); }
            }
            else if (!PriceRules.ForSale(prices))
            {
                if (!win.Bar) K.Spacer().In(buy);
                K.Text(I18n.T("shop.notForSale"), Flex.CMuted, Flex.Wrap).In(buy);
                // A docked bar with no button is hidden by Finish.
                if (win.Bar) Finish(win, buy, null);
            }
            else
            {
                K.Text(I18n.T("ui.shop.buyShipNote"), Flex.CMuted, Flex.T12, Flex.Wrap, Flex.Mt8).In(buy);
                // The ship's level requirement goes both into the button check and into the sent
                // request.
                PriceBlock(win, DealOf("ship:" + id, prices, ship.Discount), ship.MinLevel, I18n.T("shop.buy"),
                    price => Purchase(new ShopAction
                    {
                        Kind = ShopActionKind.BuyShip, ShipTypeId = id,
                    }, shipName, price, ship.MinLevel));
            }
        }

        /// <summary>
        /// Sends the player to the hangar with this ship preselected.
        /// </summary>
        private Button SwitchButton(VisualElement buy, ShipTypeInfo ship, string shipName,
            K.Size size = K.Size.L)
        {
            // Preselects the ship through a static field on ShipPage before opening the hangar
            // route.
            var button = K.Button(I18n.T("ui.shop.toHangar"), () =>
            {
                ShipPage.PreselectShip = ship.Id;
                App.Shell.Open("ship.hangar");
            }, K.Tone.Secondary, size, "warehouse");
            return button;
        }

        private static void SlotChip(VisualElement into, string label, int count)
        {
            var chip = K.Box(Flex.D_Chip).In(into);
            // A count of zero still shows one unlit dot so the chip never stands empty.
            if (count <= 0) K.Box(Flex.D_Chip__Dot).In(chip);
            for (int i = 0; i < count; i++) K.Box(Flex.D_Chip__Dot, Flex.D_Chip__Dot__On).In(chip);
            K.Text(label).In(chip);
        }

        /// <summary>Bay occupancy: one pip per slot, filled for the ones
        /// already in use.</summary>
        private static void UsageChip(VisualElement into, string label, int used, int total)
        {
            var chip = K.Box(Flex.D_Chip).In(into);
            // One pip per slot, filled for the first used ones: used 2 of 3 lights two and leaves
            // one off; zero slots still show one unlit dot.
            if (total <= 0) K.Box(Flex.D_Chip__Dot).In(chip);
            for (int i = 0; i < total; i++)
            {
                var dot = K.Box(Flex.D_Chip__Dot).In(chip);
                if (i < used) dot.AddToClassList(Flex.D_Chip__Dot__On);
            }
            K.Text(label).In(chip);
        }

        /// <summary>Respawn and the like have no slot picture; they sit in
        /// the same row as plain text.</summary>
        private static void TextChip(VisualElement into, string label)
            => K.Text(label).In(K.Box(Flex.D_Chip).In(into));

        private static VisualElement ChipRow(VisualElement footer)
        {
            // Centred and wrapping, so chips flow onto more lines on narrow stages.
            var row = K.Box(Flex.Row).In(footer);
            row.style.justifyContent = Justify.Center;
            row.style.flexWrap = Wrap.Wrap;
            return row;
        }

        // ------------------------------------------------------------------ //
        //  Modules

        private static void Compare(VisualElement into, string label, double value, double current, double max)
        {
            // The difference is value minus current, the bars are both relative to max: hull 400
            // against 300 with max 500 gives +100 and bars at 0.8 and 0.6.
            new CompareRow(label, value.ToString("0.##"), value - current,
                (float)(value / max), (float)(current / max)).In(into);
        }

        /// <summary>The family's icon, with the slot's as the fallback.</summary>
        private static string KindIcon(ModuleKind kind)
        {
            // Falls back to a fixed glyph per slot kind when the family has no icon of its own.
            string icon = EnergyRules.FamilyIcon(kind);
            if (icon != null) return icon;
            switch (EnergyRules.SlotOf(kind))
            {
                case ModuleKind.Laser: return "crosshair";
                case ModuleKind.Shield: return "shield";
                case ModuleKind.Engine: return "rocket";
                default: return "settings";
            }
        }

        private int SlotsFor(ShipTypeInfo ship, ModuleKind kind)
        {
            // A missing ship has no slots of any kind.
            if (ship == null) return 0;
            // A synthetic kind is fitted on its base kind's slot.
            kind = EnergyRules.SlotOf(kind);
            // The ship's base slots plus any the player has refitted onto
            // the same ship type.
            int bonus = 0;
            // Each matching refit overwrites bonus, so if several refits name the same ship type
            // the last one counts.
            foreach (var r in Session.Player.ShipRefits)
                if (r.ShipTypeId == ship.Id)
                    bonus = kind == ModuleKind.Laser ? r.ExtraLaserSlots
                        : kind == ModuleKind.Shield ? r.ExtraShieldSlots
                        : kind == ModuleKind.Engine ? r.ExtraEngineSlots : r.ExtraRepairSlots;

            // Laser, shield and engine read their own counts; any other slot kind reads the repair
            // count, e.g. 3 laser slots plus a refit of 1 gives 4.
            int baseSlots = kind == ModuleKind.Laser ? ship.LaserSlots
                        : kind == ModuleKind.Shield ? ship.ShieldSlots
                        : kind == ModuleKind.Engine ? ship.EngineSlots : ship.RepairSlots;
            return baseSlots + bonus;
        }

        /// <summary>
        /// The base tiers of a family, without variants that name a base module, lowest level
        /// first.
        /// </summary>
        private List<ModuleInfo> Tiers(ModuleKind kind)
        {
            var result = new List<ModuleInfo>();
            foreach (var m in Session.Catalogue.Modules)
                if (EnergyRules.Family(m) == kind && string.IsNullOrEmpty(m.BaseModuleId))
                    result.Add(m);
            // Sorted by level, so tiers[0] names the family and the last entry is the highest
            // tier.
            result.Sort((a, b) => a.Level.CompareTo(b.Level));
            return result;
        }

        /// <summary>Slots of the active ship filled with modules of this
        /// kind's slot.</summary>
        private int SlotsUsed(ModuleKind kind)
        {
            // A synthetic one fits on a base slot and counts with it.
            ModuleKind slot = EnergyRules.SlotOf(kind);
            // Counts fitted modules of the slot's kind on the active ship only.
            int sum = 0;
            foreach (var m in Session.Catalogue.Modules)
                if (m.Kind == slot) sum += Fitted(m.Id, true);
            return sum;
        }

        /// <summary>
        /// Sums every owned stack with this id, since the same module may appear in several
        /// entries.
        /// </summary>
        private int Owned(string moduleId)
        {
            int sum = 0;
            foreach (var m in Session.Player.OwnedModules)
                if (m.ModuleId == moduleId) sum += m.Count;
            return sum;
        }

        /// <summary>
        /// With activeShipOnly the count covers only fittings on the active ship; otherwise all
        /// ships.
        /// </summary>
        private int Fitted(string moduleId, bool activeShipOnly)
        {
            int sum = 0;
            foreach (var f in Session.Player.FittedModules)
                if (f.ModuleId == moduleId
                    && (!activeShipOnly || f.ShipTypeId == Session.Player.ActiveShipId))
                    sum += f.Count;
            return sum;
        }

        /// <summary>The tier's effect line; a fractional bonus is shown as a
        /// percentage.</summary>
        private static string Effect(ModuleInfo m)
        {
            // A fraction bonus is scaled to percent: 0.15 shows as 15; other units are shown as
            // stored.
            double value = m.BonusUnit == BonusUnit.Fraction ? m.Bonus * 100 : m.Bonus;
            return I18n.T("moduleEffects." + m.EffectKey, ("value", value.ToString("0.##")));
        }

        /// <summary>
        /// Modules: one list row per family with tiers, the active ship with a pin per slot family
        /// on the stage, and the tiers of the selected family below.
        /// </summary>
        private void Modules(VisualElement body, ModuleKind[] kinds)
        {
            var player = Session.Player;
            var active = ActiveShip();
            // A family kept from another category is replaced by the first family of this one.
            if (Array.IndexOf(kinds, selectedKind) < 0) selectedKind = kinds[0];
            string shipName = active != null ? I18n.Def("ships", active.NameKey) : "";

            // Counts families that have tiers; with one or none, Lay skips the phone list and
            // opens the detail directly.
            int families = 0;
            foreach (var kind in kinds)
                if (Tiers(kind).Count > 0) families++;

            var win = Lay(body, single: families <= 1);
            var list = win.List;
            foreach (var kind in kinds)
            {
                var k = kind;
                var tiers = Tiers(kind);
                // Families with no tiers get no list row.
                if (tiers.Count == 0) continue;
                var row = ListRow(list, kind == selectedKind && !win.ListOnly, () =>
                {
                    selectedKind = k;
                    if (Narrow) detail = true;
                    Refresh();
                });
                Orb(K.DefIcon(tiers[0].Id, tiers[0].ArtKey, KindIcon(kind))).In(row);
                var mid = K.Col(Flex.Grow).In(row);
                K.Text(I18n.Def("modules", tiers[0].NameKey), Flex.D_Li__Name).In(mid);

                int slots = SlotsFor(active, kind);
                int fittedTier = 0, ownedTier = 0;
                foreach (var t in tiers)
                {
                    if (Fitted(t.Id, true) > 0) fittedTier = Math.Max(fittedTier, t.Level);
                    if (Owned(t.Id) > 0) ownedTier = Math.Max(ownedTier, t.Level);
                }
                int usedHere = SlotsUsed(kind);
                // Row note priority: no slot, then the fitted tier, then a free slot, then the
                // used/total count; a higher owned tier than the fitted one is appended.
                string note = slots <= 0 ? I18n.T("ui.noSlot")
                    : fittedTier > 0 ? I18n.T("ui.tierFitted", ("level", fittedTier))
                    : usedHere < slots ? I18n.T("ui.slotFree")
                    : I18n.T("shop.slotsUsed", ("used", usedHere), ("total", slots));
                if (ownedTier > fittedTier) note += "  ·  " + I18n.T("ui.tierOwned", ("level", ownedTier));
                K.Text(note, Flex.D_Li__Sub).In(mid);

                // A ship without slots for this family shows the row dimmed with a lock, not
                // hidden.
                if (slots <= 0)
                {
                    row.AddToClassList(Flex.D_Li__Off);
                    K.Icon("lock", 14f, Theme.TextMuted).In(row);
                }
                else
                {
                    // One pip per tier: full when fitted, half when only owned.
                    var pips = K.Box(Flex.D_Pips).In(row);
                    foreach (var t in tiers)
                    {
                        var pip = K.Box(Flex.D_Pip).In(pips);
                        if (Fitted(t.Id, true) > 0) pip.AddToClassList(Flex.D_Pip__Full);
                        else if (Owned(t.Id) > 0) pip.AddToClassList(Flex.D_Pip__Half);
                    }
                }
            }
            if (win.ListOnly) return;

            // The catalogue can list a family with no tiers, reached through the fallback to
            // kinds[0].
            var tiersOfKind = Tiers(selectedKind);
            if (tiersOfKind.Count == 0)
            {
                // A family with no catalogue tiers yet: saying so is better
                // than an empty right column.
                K.Empty(I18n.T("shop.comingSoon")).In(win.StageHost);
                // Foot is null here on Wide, where no buy block was made yet; the docked bar is
                // hidden otherwise.
                if (win.Foot != null) Ui.Show(win.Foot, false);
                return;
            }

            // Tier falls back in order: the remembered tier, the lowest tier not owned, then the
            // highest tier.
            string selId = Selected("module:" + selectedKind, "");
            var tier = tiersOfKind.Find(t => t.Id == selId)
                       ?? tiersOfKind.Find(t => Owned(t.Id) == 0)
                       ?? tiersOfKind[tiersOfKind.Count - 1];
            int total = SlotsFor(active, selectedKind);
            int used = SlotsUsed(selectedKind);
            // Highest bonus among fitted tiers of this family on the active ship; 0 when none is
            // fitted, so the compare shows the full bonus as gain.
            double fittedBonus = 0;
            foreach (var t in tiersOfKind)
                if (Fitted(t.Id, true) > 0) fittedBonus = Math.Max(fittedBonus, t.Bonus);

            // The active ship on the stage, with a labelled pin per family.
            var stage = win.Podium();
            stage.SetTitle(I18n.Def("modules", tiersOfKind[0].NameKey),
                           shipName + "  ·  " + I18n.T("shop.slotsUsed", ("used", used), ("total", total)));
            Titled(stage, stage.Title.text, stage.Sub.text);
            // Without an active ship the stage shows an empty sprite.
            if (active != null) stage.SetShip(active.Id, null, 230f, 0.36f);
            else stage.SetSprite(null, 230f, 0.36f);

            // Fixed pin and elbow positions on the stage per slot kind; kinds without an entry get
            // no pin.
            var bay = new Dictionary<ModuleKind, (Vector2 at, Vector2 elbow)>
            {
                [ModuleKind.Laser] = (new Vector2(280f, 62f), new Vector2(430f, 40f)),
                [ModuleKind.Shield] = (new Vector2(238f, 150f), new Vector2(110f, 112f)),
                [ModuleKind.Repair] = (new Vector2(322f, 158f), new Vector2(450f, 150f)),
                [ModuleKind.Engine] = (new Vector2(280f, 232f), new Vector2(120f, 248f)),
            };
            foreach (var kind in kinds)
            {
                if (!bay.ContainsKey(kind)) continue;
                // A split family's sibling kind with no tiers of its own gets
                // no pin; it would only repeat its base kind's caption.
                if (kind != EnergyRules.SlotOf(kind) && Tiers(kind).Count == 0) continue;
                var spot = bay[kind];
                bool shown = kind == selectedKind;
                stage.AddLeader(spot.at, spot.elbow, shown);
                var kindTiers = Tiers(kind);
                int fittedLevel = 0;
                foreach (var t in kindTiers)
                    if (Fitted(t.Id, true) > 0) fittedLevel = Math.Max(fittedLevel, t.Level);
                var label = K.Text(
                    (kindTiers.Count > 0 ? I18n.Def("modules", kindTiers[0].NameKey) : kind.ToString())
                    + "\n" + (SlotsFor(active, kind) <= 0 ? "–"
                    : fittedLevel > 0 ? I18n.T("shop.moduleLevel", ("level", fittedLevel))
                    : I18n.T("shop.slotEmpty")),
                    Flex.D_Hp_Label);
                if (shown) label.AddToClassList(Flex.D_Hp_Label__On);
                // The last argument tells PlaceLabel whether the elbow lies to the right of the
                // pin.
                stage.PlaceLabel(label, spot.elbow, spot.elbow.x > spot.at.x);
            }

            // The docked-bar layouts show the tiers as cards; the others as
            // a ladder of nodes under the stage.
            if (win.Bar) TierCards(win.StageHost, tiersOfKind, tier);

            var switchRow = K.Box(Flex.RowTop).In(stage.Footer);
            switchRow.style.justifyContent = Justify.Center;
            for (int i = 0; i < tiersOfKind.Count && !win.Bar; i++)
            {
                var t = tiersOfKind[i];
                // A link joins each node to the previous one, solid when this node's tier is owned
                // and faint otherwise.
                if (i > 0)
                {
                    var link = K.Box().In(switchRow);
                    link.style.width = 40f; link.style.height = 2f; link.style.marginTop = 17f;
                    link.style.backgroundColor = Owned(t.Id) > 0 ? Color.white : new Color(1, 1, 1, 0.22f);
                }
                bool got = Owned(t.Id) > 0;
                bool locked = player.Level < t.MinLevel;
                // Tapping a node stores the tier for this family and redraws.
                var node = new Button(() => { selected["module:" + selectedKind] = t.Id; Refresh(); });
                node.RemoveFromClassList("unity-button");
                node.Cls(Flex.D_Node).In(switchRow);
                node.style.position = Position.Relative; node.style.marginLeft = 0;
                var dot = K.Box(Flex.D_Node__Dot).In(node);
                bool onNow = t.Id == tier.Id;
                // Node state priority: selected, then owned, then locked.
                if (onNow) node.AddToClassList(Flex.D_Node__Sel);
                else if (got) node.AddToClassList(Flex.D_Node__Done);
                else if (locked) node.AddToClassList(Flex.D_Node__Lock);

                // The current node always shows its number; other nodes show a check when owned or
                // a lock when the level is too low.
                if (got && !onNow) K.Icon("check", 15f, Theme.TextInverse).In(dot);
                else if (locked && !onNow) K.Icon("lock", 14f, Theme.TextMuted).In(dot);
                else K.Text(t.Level.ToString(), Flex.D_Node__Num).In(dot);

                K.Text(I18n.T("shop.moduleLevel", ("level", t.Level)), Flex.D_Node__Title).In(node);
                K.Text(locked ? I18n.T("ui.fromLevel", ("level", t.MinLevel))
                               : Effect(t), Flex.D_Node__Sub).In(node);
            }

            string tierName = I18n.Def("modules", tier.NameKey) + " "
                              + I18n.T("shop.moduleLevel", ("level", tier.Level));
            var buy = win.Buy();
            K.Text(I18n.T("ui.selected"), Flex.CMuted, Flex.T12, Flex.Mb4).In(buy);
            // Without a glyph the name stands alone.
            string tierIcon = K.DefIcon(tier.Id, tier.ArtKey);
            if (tierIcon.Length > 0)
            {
                // The tier's own glyph ahead of its name.
                var head = K.Row().In(buy);
                K.Icon(tierIcon, 56f, Theme.TextPrimary).Cls(Flex.Mr12).In(head);
                K.Text(tierName, Flex.D_H2, Flex.Grow).In(head);
            }
            else K.Text(tierName, Flex.D_H2).In(buy);
            K.Text(Effect(tier), Flex.C2, Flex.Mb18).In(buy);

            // The maximum starts at a small positive value so a family whose bonuses are all zero
            // does not divide by zero.
            double max = 0.0001;
            foreach (var t in tiersOfKind) max = Math.Max(max, t.Bonus);
            // Fraction bonuses are multiplied by 100 with a percent suffix: a bonus of 0.2 against
            // a fitted 0.1 shows "+20 %" and a gain of 10.
            double unit = tier.BonusUnit == BonusUnit.Fraction ? 100 : 1;
            string suffix = tier.BonusUnit == BonusUnit.Fraction ? " %" : "";
            new CompareRow(I18n.Def("modules", tier.NameKey),
                "+" + (tier.Bonus * unit).ToString("0.##") + suffix,
                (tier.Bonus - fittedBonus) * unit,
                (float)(tier.Bonus / max), (float)(fittedBonus / max)).In(buy);

            int ownedCount = Owned(tier.Id);
            K.KeyValue(I18n.T("shop.ownedBadge"), ownedCount.ToString()).In(buy);
            K.KeyValue(I18n.T("shop.moduleSlots"), I18n.T("shop.slotsUsed", ("used", used), ("total", total))).In(buy);

            string id = tier.Id;
            var actions = K.Box(Flex.Row, Flex.WrapRow, Flex.Mt12).In(buy);
            // The loadout shortcut appears only once the tier is owned.
            if (ownedCount > 0)
                ActionButton(I18n.T("ui.shop.toLoadout"),
                    () => App.Shell.Open("ship.fit"), false).In(actions);

            // The deal key "module:" plus tier id is the one TierCards uses, so the coin choice is
            // shared.
            PriceBlock(win, DealOf("module:" + id, PriceRules.Of(tier), tier.Discount), tier.MinLevel, I18n.T("shop.buy"),
                price => Purchase(new ShopAction
                {
                    Kind = ShopActionKind.BuyModule, ModuleId = id,
                }, tierName, price, tier.MinLevel));
        }

        /// <summary>The tier ladder as a strip of tappable cards, for the
        /// docked-bar layouts: each card names its level, its effect or the
        /// level it unlocks at, what the player owns and its price.
        /// </summary>
        private void TierCards(VisualElement into, List<ModuleInfo> tiers, ModuleInfo chosen)
        {
            // Draws one card per tier into a horizontal strip; tapping a card selects its tier,
            // like the node ladder.
            var player = Session.Player;
            var cards = DeckPage.CardStrip(into, Flex.D_Tiers);
            foreach (var t in tiers)
            {
                var tier = t;
                bool got = Owned(t.Id) > 0;
                bool locked = player.Level < t.MinLevel;
                var card = new Button(() => { selected["module:" + selectedKind] = tier.Id; Refresh(); });
                card.RemoveFromClassList("unity-button");
                card.Cls(Flex.D_Tier).In(cards);
                if (t.Id == chosen.Id) card.AddToClassList(Flex.D_Tier__On);

                string glyph = K.DefIcon(t.Id, t.ArtKey);
                if (glyph.Length > 0)
                    K.Icon(glyph, 44f, locked ? Theme.TextMuted : Theme.TextPrimary)
                        .Cls(Flex.D_Tier__Art).In(card);
                string tierName = I18n.T("shop.moduleLevel", ("level", t.Level));
                var nameRow = K.Box(Flex.Row).In(card);
                K.Text(tierName, Flex.T16, Flex.T_Medium).Cls(Flex.Grow).In(nameRow);
                // Owned tiers get a check, locked ones a lock; the text shows the unlock level
                // instead of the effect while locked.
                if (got) K.Icon("check", 16f, Theme.Success).In(nameRow);
                else if (locked) K.Icon("lock", 14f, Theme.TextMuted).In(nameRow);
                K.Text(locked ? I18n.T("ui.fromLevel", ("level", t.MinLevel))
                               : Effect(t), locked ? Flex.CMuted : Flex.C2, Flex.T12, Flex.Wrap, Flex.Mt4).In(card);
                K.Spacer().In(card);
                var foot = K.Box(Flex.Row, Flex.Mt4).In(card);
                if (got) K.Text(I18n.T("shop.ownedBadge") + " " + Owned(t.Id),
                        Flex.CMuted, Flex.T12, Flex.Grow).In(foot);
                else K.Spacer().In(foot);
                // Each card builds its own deal, so the inline price uses that tier's discount and
                // remembered coin.
                var cardDeal = DealOf("module:" + t.Id, PriceRules.Of(t), t.Discount);
                PriceUi.Inline(cardDeal.Prices, p => Reachable(cardDeal, p),
                    p => QuoteFor(cardDeal, p).Now).In(foot);
            }
        }

        // ------------------------------------------------------------------ //
        //  Drones

        /// <summary>Plain catalogue entries — drones, designs, ammunition and
        /// abilities — share the list-and-detail window below.</summary>
        private class Item
        {
            /// <summary>
            /// Id is the selection key; Name and Sub title the row and the stage, Icon stands in
            /// when there is no Sprite.
            /// </summary>
            public string Id, Name, Sub, Icon;
            /// <summary>
            /// Items with the same consecutive Group are drawn under one section heading; empty
            /// means no heading.
            /// </summary>
            public string Group = "";
            public Sprite Sprite;
            /// <summary>
            /// With Design set the row draws the ship art in that design instead of the plain
            /// sprite.
            /// </summary>
            public string ShipTypeId;
            public DesignInfo Design;
            /// <summary>
            /// A badge replaces the level lock and the price in the list row.
            /// </summary>
            public string Badge;
            public Deal Deal;
            public int MinLevel;
            public List<(string, string)> Facts = new List<(string, string)>();
            /// <summary>
            /// Custom stage drawing; without it the stage shows the sprite or an emblem.
            /// </summary>
            public Action<Podium> Stage;
            public List<(string label, Action run, bool primary)> Actions = new List<(string, Action, bool)>();
            /// <summary>The item's own controls, buying sits below them.</summary>
            public Action<VisualElement> Controls;
            public string BuyLabel;
            public List<string> Notes = new List<string>();
            /// <summary>
            /// Purchase handler; null means the item cannot be bought here, and the detail ends
            /// with Finish instead of a price block.
            /// </summary>
            public Action<PriceTag> Buy;
        }

        /// <summary>The shared list-and-detail window: grouped rows on the
        /// left, the stage, facts, notes, actions and price block of the
        /// selected item on the right.</summary>
        private void Simple(VisualElement body, string key, List<Item> items, string empty)
        {
            // Generic list-and-detail builder used by drones, designs, ammo and abilities.
            var player = Session.Player;
            if (items.Count == 0)
            {
                K.Empty(empty).In(body);
                return;
            }

            // Selection falls back in order: the remembered id, the first buyable item, then the
            // first item.
            string sel = Selected(key, "");
            var item = items.Find(i => i.Id == sel)
                       ?? items.Find(i => i.Buy != null) ?? items[0];

            var win = Lay(body);
            var list = win.List;
            // A heading is added only when the group changes, so items of one group must arrive
            // next to each other.
            string group = null;
            foreach (var it in items)
            {
                var entry = it;
                if (it.Group != group)
                {
                    group = it.Group;
                    // The heading's second argument marks the first element in the list.
                    if (!string.IsNullOrEmpty(group))
                        K.Section(group, list.childCount == 0).In(list);
                }
                var row = ListRow(list, it.Id == item.Id && !win.ListOnly, () => Pick(key, entry.Id));
                if (it.Sprite != null)
                {
                    var img = K.Box(Flex.D_Li__Img).In(row);
                    if (it.Design != null) ShipArt.Show(img, it.ShipTypeId, it.Design);
                    else img.style.backgroundImage = new StyleBackground(it.Sprite);
                }
                else Orb(it.Icon).In(row);
                var mid = K.Col(Flex.Grow).In(row);
                mid.style.flexShrink = 1f;
                mid.style.minWidth = 0f;
                mid.style.overflow = Overflow.Hidden;
                mid.style.marginRight = 8f;
                // Inside a group the group's name is not repeated in the row.
                string rowName = !string.IsNullOrEmpty(it.Group) && it.Name.StartsWith(it.Group + " — ")
                    ? it.Name.Substring(it.Group.Length + 3) : it.Name;
                var nameLabel = K.Text(rowName, Flex.D_Li__Name).In(mid);
                nameLabel.style.overflow = Overflow.Hidden;
                nameLabel.style.textOverflow = TextOverflow.Ellipsis;
                if (!string.IsNullOrEmpty(it.Sub))
                    K.Text(it.Sub, Flex.D_Li__Sub).In(mid);
                // Only one marker per row: the badge, then a level lock for buyable items, then
                // the price.
                if (!string.IsNullOrEmpty(it.Badge))
                    K.Badge(it.Badge, K.BadgeTone.Neutral).In(row);
                else if (it.Buy != null && player.Level < it.MinLevel)
                    K.Badge(I18n.T("shop.levelBadge", ("level", it.MinLevel)), K.BadgeTone.Warning).In(row);
                else if (it.Buy != null)
                    RowPrice(row, it.Deal);
            }
            if (win.ListOnly) return;

            var stage = win.Podium();
            stage.SetTitle(item.Name, item.Sub);
            Titled(stage, item.Name, item.Sub);
            // Stage priority: the item's own drawing, then its sprite, then an emblem from its
            // icon.
            if (item.Stage != null) item.Stage(stage);
            else if (item.Sprite != null) stage.SetSprite(item.Sprite, 300f, 0.44f);
            else stage.SetEmblem(item.Icon, Theme.Info);

            var buy = win.Buy();
            // The phone already shows the name in the header, so the "selected" heading is drawn
            // only on wider layouts.
            if (!Narrow)
            {
                K.Text(I18n.T("ui.selected"), Flex.CMuted, Flex.T12, Flex.Mb4).In(buy);
                string glyph = K.DefIcon(item.Id, "");
                if (glyph.Length > 0)
                {
                    var head = K.Row(Flex.Mb12).In(buy);
                    K.Icon(glyph, 56f, Theme.TextPrimary).Cls(Flex.Mr12).In(head);
                    K.Text(item.Name, Flex.D_H2, Flex.Grow).In(head);
                }
                else K.Text(item.Name, Flex.D_H2, Flex.Mb12).In(buy);
            }
            // Facts, notes, actions and the item's own controls are stacked in this order above
            // the price block.
            foreach (var (label, value) in item.Facts)
                K.KeyValue(label, value).In(buy);
            foreach (var note in item.Notes)
                K.Text(note, Flex.CMuted, Flex.T12, Flex.Wrap, Flex.Mt8).In(buy);
            if (item.Actions.Count > 0)
            {
                var actions = K.Box(Flex.Row, Flex.WrapRow, Flex.Mt12).In(buy);
                foreach (var (label, run, primary) in item.Actions)
                    ActionButton(label, run, primary).Cls(Flex.Mr8).In(actions);
            }
            item.Controls?.Invoke(buy);
            // Buyable items end with the price block; the rest close with Finish and no button.
            if (item.Buy != null)
            {
                PriceBlock(win, item.Deal, item.MinLevel, item.BuyLabel ?? I18n.T("shop.buy"), item.Buy);
                return;
            }
            Finish(win, buy, null);
        }

        /// <summary>
        /// All drone prices, hulls, damage, rates and ranges come from the
        /// catalogue, or from the server's effective stats where it has them.
        /// </summary>
        private void Drones(VisualElement body)
        {
            // Drones: one item per catalogue drone with owned, fitted and slot counts on the
            // active ship.
            var player = Session.Player;
            var active = ActiveShip();
            // Without an active ship there are no drone slots.
            int slots = active?.DroneSlots ?? 0;
            int usedHere = 0;
            foreach (var d in player.FittedDrones)
                if (d.ShipTypeId == player.ActiveShipId) usedHere += d.Count;

            var items = new List<Item>();
            foreach (var d in Session.Catalogue.Drones)
            {
                var drone = d;
                int owned = 0, fittedAll = 0, fittedHere = 0;
                foreach (var o in player.OwnedDrones) if (o.DroneId == d.Id) owned += o.Count;
                foreach (var f in player.FittedDrones)
                    if (f.DroneId == d.Id)
                    {
                        fittedAll += f.Count;
                        if (f.ShipTypeId == player.ActiveShipId) fittedHere += f.Count;
                    }

                string id = d.Id, name = I18n.Def("drones", d.NameKey);
                string icon = IconOr(d.Icon, "target");
                // Only mining drones are not combat drones; armed holds for mining drones and for
                // the laser and rocket roles, and only armed drones show damage, rate and range.
                bool combat = d.Role != DroneRole.Mining;
                bool armed = !combat || d.Role == DroneRole.Laser || d.Role == DroneRole.Rocket;
                // Non-combat drones keep the hull and damage line; combat drones replace it with
                // their role.
                string core = I18n.T("shop.droneCore",
                    ("hull", d.Hull), ("damage", d.Damage));
                if (combat)
                {
                    core = I18n.T(DroneArt.RoleKey((DroneRoleKind)d.Role));
                    // A drone with exactly two profiles names both, using the raw profile id where
                    // the catalogue has no such drone.
                    if (d.Profiles.Count == 2)
                    {
                        DroneInfo first = null, second = null;
                        foreach (var c in Session.Catalogue.Drones)
                        {
                            if (first == null && c.Id == d.Profiles[0]) first = c;
                            if (second == null && c.Id == d.Profiles[1]) second = c;
                        }
                        core += "  ·  " + I18n.Def("drones", first?.NameKey ?? d.Profiles[0])
                            + " ↔ " + I18n.Def("drones", second?.NameKey ?? d.Profiles[1]);
                    }
                    else if (d.UniqueRole) core += "  ·  " + I18n.T("ui.droneBay.oncePerShip");
                }
                // Only combat drones use their art key; the others fall back
                // to the per-drone sprite below.
                string deco = combat && !string.IsNullOrEmpty(d.ArtKey)
                    ? d.ArtKey.Replace('_', '-') : "";

                // Sprite lookup order: the combat art key, then a name built from the id
                // ("drone.scout_mk2" gives "drone-scout-mk2"), then the generic player drone.
                Sprite sprite = deco.Length > 0 ? Shapes.World(deco) : null;
                sprite = sprite
                    ?? Shapes.World("drone-" + (d.Id.StartsWith("drone.") ? d.Id.Substring(6) : d.Id).Replace('_', '-'))
                    ?? Shapes.World("drone-player");
                var it = new Item
                {
                    Id = d.Id, Name = name, Icon = icon,
                    Deal = DealOf("drone:" + d.Id, PriceRules.Of(d), null),
                    MinLevel = d.MinLevel,
                    Sprite = sprite,
                    Sub = core,
                    Badge = fittedHere > 0 ? I18n.T("ui.active") : null,
                    Buy = price => Purchase(new ShopAction
                    {
                        Kind = ShopActionKind.BuyDrone, DroneId = id,
                    }, name, price, drone.MinLevel),
                };
                // Counts are copied into locals so the stage closure draws the numbers of this
                // draw.
                int usedNow = usedHere;
                Sprite droneSprite = it.Sprite;
                it.Stage = podium =>
                {
                    if (droneSprite != null) podium.SetSprite(droneSprite, 220f, 0.44f);
                    else podium.SetEmblem(icon, Theme.VitalShield);
                    // Server truth where it has effective stats, the
                    // catalogue numbers otherwise.
                    var eff = DroneWire.For(Session).EffectiveStats(id);
                    double hull = eff?.Hull ?? drone.Hull;
                    double dmg = eff?.Damage ?? drone.Damage;
                    double rate = eff?.FireRate ?? drone.FireRate;
                    double range = eff?.Range ?? drone.Range;
                    double respawn = eff?.RespawnSeconds ?? drone.RespawnSeconds;
                    podium.AddFigure(I18n.Number((long)hull), "", I18n.T("stationServices.hull"));
                    if (armed)
                    {
                        podium.AddFigure(I18n.Number((long)dmg), "", I18n.T("ui.shop.drone.damage"));
                        podium.AddFigure(Dec(rate, "0.#"), I18n.T("ui.shop.perSecond"), I18n.T("ui.shop.drone.fireRate"));
                        podium.AddFigure(Dec(range, "0"), "", I18n.T("ui.shop.drone.range"));
                    }
                    var row = ChipRow(podium.Footer);
                    UsageChip(row, I18n.T("shop.statDroneSlots"), usedNow, slots);
                    // The respawn chip appears only when the respawn time is positive.
                    if (respawn > 0) TextChip(row,
                        I18n.T("ui.shop.drone.respawn", ("seconds", Dec(respawn, "0.#"))));
                };
                it.Facts.Add((I18n.T("shop.ownedBadge"),
                    I18n.T("shop.ownedFitted", ("owned", owned), ("fitted", fittedAll))));
                it.Facts.Add((I18n.T("shop.statDroneSlots"),
                    I18n.T("ui.ship.slotCount", ("used", usedNow), ("total", slots))));
                // Combat drones carry a catalogue description; everything else
                // falls back to the generic note.
                string text = combat && !string.IsNullOrEmpty(d.DescriptionKey)
                    ? I18n.Def("droneDescriptions", d.DescriptionKey) : "";
                // A lookup that comes back equal to its key is treated as missing and replaced by
                // the generic note.
                it.Notes.Add(text.Length > 0 && text != d.DescriptionKey ? text
                    : I18n.T("ui.shop.drone.note"));
                if (slots <= 0) it.Notes.Add(I18n.T("ui.ship.noDroneSlots"));
                // The loadout shortcut appears once the drone is owned; its route depends on
                // DronePreview.On.
                if (owned > 0)
                    it.Actions.Add((I18n.T("ui.shop.toLoadout"),
                        () => App.Shell.Open(DronePreview.On ? "ship.drones" : "ship.fit"), false));
                items.Add(it);
            }
            Simple(body, "drones", items, I18n.T("ui.shop.empty.drones"));
        }

        // ------------------------------------------------------------------ //
        //  Designs

        /// <summary>
        /// A design is the hull in the colours the player picked and has no
        /// effect beyond that. Reward-only designs show only once unlocked and
        /// are never sold.
        /// </summary>
        private void Designs(VisualElement body)
        {
            // Designs: items are built ship by ship, so each ship's designs stay together under
            // its group heading.
            var player = Session.Player;

            var items = new List<Item>();
            foreach (var s in Session.Catalogue.Ships)
            {
                string shipName = I18n.Def("ships", s.NameKey);
                bool owned = player.OwnedShipIds.Contains(s.Id);
                bool active = s.Id == player.ActiveShipId;

                foreach (var d in Session.Catalogue.Designs)
                {
                    if (d.ShipTypeId != s.Id) continue;
                    var design = d; // capture
                    bool unlocked = player.OwnedDesignIds.Contains(d.Id);
                    // Reward-only designs are skipped until the player has them.
                    if (d.RewardOnly && !unlocked) continue;

                    bool selectedOnShip = false;
                    // A design counts as selected only when it is selected on its own ship type.
                    foreach (var sel in player.SelectedDesigns)
                        if (sel.DesignId == d.Id && sel.ShipTypeId == d.ShipTypeId)
                            selectedOnShip = true;

                    string id = d.Id;
                    string name = I18n.Def("designs", d.NameKey);

                    // The design's sprite is the ship's in this variant.
                    string spriteName = WorldView.ShipSpriteName(d.ShipTypeId, d.Variant);
                    var sprite = Shapes.World(spriteName);

                    var item = new Item
                    {
                        Id = d.Id, Name = name, Sub = shipName, Group = shipName,
                        Icon = "gem",
                        Sprite = sprite,
                        ShipTypeId = d.ShipTypeId, Design = d,
                        Deal = DealOf("design:" + d.Id, PriceRules.Of(d), null),
                        MinLevel = d.MinLevel,
                        Badge = selectedOnShip ? I18n.T("ui.active")
                            : unlocked ? I18n.T("ui.owned") : null,
                    };
                    item.Stage = podium =>
                    {
                        // The ship in its paint, with both accent colours.
                        podium.SetShip(design.ShipTypeId, design, 230f, 0.36f);
                        // Colours come as HTML colour strings; a detail colour that fails to parse
                        // falls back to the main colour, and with no main colour no accent is set.
                        bool hasColour = ColorUtility.TryParseHtmlString(design.Color, out var colour);
                        bool hasDetail = ColorUtility.TryParseHtmlString(design.DetailColor, out var detailColour);
                        if (hasColour) podium.SetAccent(colour, hasDetail ? detailColour : colour);
                        var row = ChipRow(podium.Footer);
                        if (hasColour) Swatch(row, colour, I18n.T("ui.shop.design.color"));
                        if (hasDetail) Swatch(row, detailColour, I18n.T("ui.shop.design.detail"));
                        TextChip(row, I18n.T("ui.shop.design.cosmetic"));
                    };
                    if (d.RewardOnly) item.Notes.Add(I18n.T("ui.shop.design.reward"));
                    // Four cases: not yet owned (buyable, with a note if the ship is not owned),
                    // selected, owned on the active ship (shortcut to designs), or owned on
                    // another ship.
                    if (!unlocked)
                    {
                        if (!owned)
                            item.Notes.Add(I18n.T("ui.shop.design.shipNotOwned", ("ship", shipName)));
                        item.Buy = price => Purchase(new ShopAction
                        {
                            Kind = ShopActionKind.BuyDesign, DesignId = id,
                        }, name, price, design.MinLevel);
                    }
                    else if (selectedOnShip)
                    {
                        item.Notes.Add(I18n.T("ui.shop.design.selected", ("ship", shipName)));
                    }
                    else if (active)
                    {
                        item.Actions.Add((I18n.T("ui.shop.toDesigns"),
                            () => App.Shell.Open("ship.designs"), false));
                    }
                    else
                    {
                        item.Notes.Add(I18n.T(owned ? "ui.shop.design.otherShip"
                            : "ui.shop.design.shipNotOwned", ("ship", shipName)));
                    }
                    items.Add(item);
                }
            }
            Simple(body, "designs", items, I18n.T("ui.shop.empty.designs"));
        }

        /// <summary>
        /// A chip with a colour square and its label.
        /// </summary>
        private static void Swatch(VisualElement into, Color color, string label)
        {
            var chip = K.Box(Flex.D_Chip).In(into);
            K.Box(Flex.D_Swatch).In(chip).style.backgroundColor = color;
            K.Text(label).In(chip);
        }

        // ------------------------------------------------------------------ //
        //  Ammo: one catalogue entry per ammunition type, grouped by weapon.

        private void Ammo(VisualElement body)
        {
            // Ammo: one item per ammunition type, grouped under its weapon.
            var catalogue = Session.Catalogue;
            var items = new List<Item>();

            // Catalogue weapons come first; weapons named only by ammo are appended in the order
            // met, and get an empty group name since no weapon entry names them.
            var weaponIds = new List<string>();
            foreach (var w in catalogue.Weapons) weaponIds.Add(w.Id);
            foreach (var am in catalogue.Ammo)
                if (!weaponIds.Contains(am.Weapon)) weaponIds.Add(am.Weapon);

            foreach (var weaponId in weaponIds)
            {
                string weaponName = "";
                foreach (var w in catalogue.Weapons)
                    if (w.Id == weaponId) weaponName = I18n.Def("weapons", w.NameKey);

                foreach (var am in catalogue.Ammo)
                {
                    if (am.Weapon != weaponId) continue;
                    var ammo = am; // capture
                    // Read fresh on each draw and shown on the stage.
                    long held = Session.AmmoCount(am.Id);
                    // One purchase buys at most one stack; the amount picked
                    // is kept per ammunition type.
                    long max = Math.Max(1, am.StackSize);
                    // Amount: the picked count or a full stack, kept between 1 and the stack; a
                    // stack size of 0 counts as 1, so a 500 stack with nothing picked buys 500.
                    long count = Math.Min(max, Math.Max(1,
                        ammoCount.TryGetValue(am.Id, out long picked) ? picked : max));
                    var selectable = PriceRules.Of(am);
                    var deal = DealOf("ammo:" + am.Id, selectable, am.Discount, count);
                    // Unscaled quote in the chosen coin, used for the per-unit fact; the deal
                    // itself is scaled by count.
                    var q = QuoteOf(deal.Chosen.Amount, PriceRules.DiscountFor(am.Discount, selectable, deal.Chosen));
                    string id = am.Id, name = I18n.Def("ammo", am.NameKey);

                    string icon = K.DefIcon(am.Id, am.ArtKey,
                        IconOr(am.Icon, "crosshair"));
                    // Unlimited ammunition is never offered for sale.
                    bool forSale = !am.Infinite && PriceRules.ForSale(selectable);
                    var it = new Item
                    {
                        Id = am.Id, Name = name, Icon = icon, Group = weaponName,
                        Deal = deal,
                        MinLevel = am.MinLevel,
                        Sub = I18n.T("shop.ammoEffect", ("multiplier", Dec(am.DamageMultiplier, "0.0#"))),
                        Badge = am.Infinite ? I18n.T("ui.ship.unlimited") : null,
                    };
                    it.Stage = podium =>
                    {
                        podium.SetEmblem(icon, Theme.FxLaserCore);
                        podium.AddFigure("×" + Dec(ammo.DamageMultiplier, "0.0#"), "",
                            I18n.T("ui.shop.ammo.damage"));
                        podium.AddFigure(ammo.Infinite ? "∞" : I18n.Number(held), "",
                            I18n.T("shop.ammoHeld"));
                        if (ammo.Consumption > 0)
                            podium.AddFigure(I18n.Number(ammo.Consumption), "",
                                I18n.T("ui.shop.ammo.consumption"));
                        if (forSale) podium.AddFigure(I18n.Number(max), "", I18n.T("ui.shop.ammo.stack"));
                        if (weaponName.Length > 0) TextChip(ChipRow(podium.Footer), weaponName);
                    };
                    if (forSale)
                    {
                        it.Facts.Add((I18n.T("shop.ammoPerUnit"), I18n.Number(q.Now)));
                        it.Notes.Add(I18n.T("ui.shop.ammo.slotNote"));
                        it.Controls = buy => AmountControl(buy, id, count, max);
                        // The count is captured at draw time; AmountControl redraws after each
                        // change, so label and request agree.
                        it.BuyLabel = I18n.T("shop.buy") + "  ·  " + I18n.Number(count) + " ×";
                        it.Buy = price => Purchase(new ShopAction
                        {
                            Kind = ShopActionKind.BuyAmmo, ItemId = id, Count = count,
                        }, I18n.Number(count) + " × " + name, price, ammo.MinLevel);
                    }
                    else it.Notes.Add(I18n.T(am.Infinite ? "ui.shop.ammo.base" : "ui.shop.ammo.notForSale"));
                    items.Add(it);
                }
            }
            Simple(body, "ammo", items, I18n.T("ui.shop.empty.ammo"));
        }

        /// <summary>How many rounds one purchase buys, between one and a
        /// stack; the arrows step by a tenth of the stack.</summary>
        private void AmountControl(VisualElement buy, string ammoId, long count, long max)
        {
            // Clamps to 1..max, stores the amount for this ammo id and redraws.
            void Set(long value)
            {
                ammoCount[ammoId] = Math.Min(max, Math.Max(1, value));
                Refresh();
            }
            // The step is a tenth of the stack, at least 1: a 500 stack steps by 50, a stack of 5
            // by 1.
            long step = Math.Max(1, max / 10);
            var row = K.Box(Flex.Row, Flex.Mt12).In(buy);
            K.Text(I18n.T("ui.shop.ammo.amount"), Flex.C2, Flex.T14, Flex.Grow).In(row)
                .style.flexShrink = 1f;
            // Minus snaps down to the previous multiple of the step: with step 50, 120 goes to 100
            // and 100 to 50; 30 goes to 0, which Set clamps to 1.
            K.Button("", () => Set(count % step == 0 ? count - step : count - count % step),
                       K.Tone.Secondary, K.Size.S, "minus").In(row).SetEnabled(count > 1);
            K.Text(I18n.Number(count), Flex.D_Amount).In(row);
            // Plus snaps up to the next multiple: 120 becomes 150, 480 becomes 500, and anything
            // past max is clamped.
            K.Button("", () => Set(count - count % step + step),
                       K.Tone.Secondary, K.Size.S, "plus").In(row).SetEnabled(count < max);
            K.Button(I18n.T("ui.shop.ammo.max"), () => Set(max),
                       K.Tone.Ghost, K.Size.S).Cls(Flex.Ml8).In(row).SetEnabled(count < max);
        }

        // ------------------------------------------------------------------ //
        //  Abilities: one-time purchases for the ability slot.

        /// <summary>What the ability does, phrased as the magnitude its kind
        /// stores and a unit the client can show.</summary>
        private static (string value, string unit, string label) Magnitude(AbilityInfo a)
        {
            // Each ability kind phrases its magnitude differently; an unknown kind shows "?" with
            // a generic label.
            switch (a.Kind)
            {
                case "speed_boost":
                    return ("×" + Dec(a.Magnitude, "0.##"), "", I18n.T("ui.shop.ability.speed"));
                case "repair":
                    return ("+" + Dec(a.Magnitude, "0"), "", I18n.T("stationServices.hull"));
                case "shield_buildup":
                    return ("+" + Dec(a.Magnitude, "0"), "", I18n.T("stationServices.shield"));
                case "evasion":
                    // Evasion stores a fraction of damage avoided: 0.25 shows as −25 %.
                    return ("−" + Dec(a.Magnitude * 100, "0.#"), "%",
                        I18n.T("ui.shop.ability.damageTaken"));
                default:
                    return ("?", "", I18n.T("ui.shop.ability.unknownKind"));
            }
        }

        /// <summary>
        /// Abilities: one item per catalogue ability; owned ones offer the loadout instead of a
        /// purchase.
        /// </summary>
        private void Abilities(VisualElement body)
        {
            var player = Session.Player;
            var items = new List<Item>();
            foreach (var a in Session.Catalogue.Abilities)
            {
                var ability = a;
                bool owned = player.OwnedAbilityIds.Contains(a.Id);
                bool equipped = player.EquippedAbilityId == a.Id;
                string id = a.Id, name = I18n.Def("abilities", a.NameKey);
                string icon = K.DefIcon(a.Id, a.ArtKey, IconOr(a.Icon, "zap"));
                string effect = I18n.Def("abilityEffects", a.EffectKey);
                var it = new Item
                {
                    Id = a.Id, Name = name, Icon = icon,
                    Deal = DealOf("ability:" + a.Id, PriceRules.Of(a), null),
                    MinLevel = a.MinLevel,
                    Sub = effect,
                    Badge = equipped ? I18n.T("ui.active")
                        : owned ? I18n.T("ui.owned") : null,
                };
                it.Stage = podium =>
                {
                    podium.SetEmblem(icon, Theme.VitalEnergy);
                    var (value, unit, label) = Magnitude(ability);
                    podium.AddFigure(value, unit, label);
                    // A duration of zero or less is shown as instant.
                    if (ability.DurationSeconds > 0)
                        podium.AddFigure(Dec(ability.DurationSeconds, "0.#"),
                            I18n.T("ui.shop.seconds"), I18n.T("ui.shop.ability.duration"));
                    else
                        podium.AddFigure(I18n.T("ui.shop.ability.instant"), "",
                            I18n.T("ui.shop.ability.duration"));
                    podium.AddFigure(Dec(ability.CooldownSeconds, "0.#"),
                        I18n.T("ui.shop.seconds"), I18n.T("ui.shop.ability.cooldown"));
                    podium.AddFigure(Dec(ability.EnergyCost, "0.#"), "",
                        I18n.T("hud.energy"));
                };
                it.Notes.Add(I18n.T("ui.shop.ability.note"));
                // The consumption note appears only with both a resource id and a positive count.
                if (!string.IsNullOrEmpty(ability.ConsumesResourceId) && ability.ConsumesCount > 0)
                    it.Notes.Add(I18n.T("ui.ability.consumes",
                        ("item", I18n.Number(ability.ConsumesCount) + " × " + Session.NameOf(ability.ConsumesResourceId))));
                if (!owned)
                    it.Buy = price => Purchase(new ShopAction
                    {
                        Kind = ShopActionKind.BuyAbility, AbilityId = id,
                    }, name, price, ability.MinLevel);
                else
                    it.Actions.Add((I18n.T("ui.shop.toLoadout"),
                        () => App.Shell.Open("ship.fit"), false));
                items.Add(it);
            }
            Simple(body, "abilities", items, I18n.T("ui.shop.empty.abilities"));
        }

        // ------------------------------------------------------------------ //
        //  Premium packages

        private string PackageName(string packageId)
        {
            // Returns "" for an unknown or empty package id.
            foreach (var p in Session.Catalogue.PremiumPackages)
                if (p.Id == packageId) return I18n.Def("premiumPackages", p.NameKey);
            return "";
        }

        private static string PriceLabel(PremiumPackage p) => Money(p.PriceAmount, p.PriceCurrency);

        private static string Money(long cents, string currency)
        {
            // Amounts come in cents: 499 gives 4.99, with a comma in German; EUR puts the sign
            // after, USD before, any other code is appended.
            string number = (cents / 100.0).ToString("0.00",
                System.Globalization.CultureInfo.InvariantCulture);
            if (I18n.Locale == "de") number = number.Replace('.', ',');
            switch (currency)
            {
                case "EUR": return number + " €";
                case "USD": return "$" + number;
                default: return number + " " + currency;
            }
        }

        /// <summary>
        /// The premium packages, bought through the platform store where the
        /// build has one and through the purchase flow otherwise, with the
        /// purchase state, the restore row and the exchange below.
        /// </summary>
        private void Premium(VisualElement body, bool packagesOpen)
        {
            // Premium tab: packages when packagesOpen, a purchase status notice, and the exchange
            // card at the end.
            bool store = purchases.Channel == PurchaseChannel.Store;
            var column = K.Scroll().In(body).contentContainer;
            // Unlike ExchangeReachable this ignores the balance; any exchange offer for this
            // player shows the card.
            bool exchangeOpen = PriceRules.Exchange(Session.Catalogue, Session.Player) != null;

            // With packages closed only the exchange or the empty text appears, plus the
            // coming-soon notice on the "windows_store" channel.
            if (!packagesOpen)
            {
                // The store build announces the packages as coming soon.
                if (SelbevanApp.Channel == "windows_store")
                    K.Notice(K.NoticeTone.Info, I18n.T("shop.comingSoon"))
                        .Cls(Flex.Mb12).In(column);
                // The exchange stands without the packages.
                if (exchangeOpen) Exchange(column, false);
                else K.Empty(I18n.T("ui.shop.premium.none")).In(column);
                return;
            }

            K.Text(I18n.T("shop.premiumPageIntro"),
                Flex.C2, Flex.Wrap, Flex.Mb18).In(column);
            // A store build without a working store still lists the packages, each disabled with
            // its reason.
            if (store && !purchases.StoreAvailable)
                K.Notice(K.NoticeTone.Warning,
                    I18n.T("ui.shop.premium.noStoreTitle"),
                    I18n.T("ui.shop.premium.noStore")).Cls(Flex.Mb12).In(column);
            PurchaseStatus(column);
            bool blocked = PriceRules.PurchasesBlocked(Session.Player);
            long debt = Session.Player.PremiumDebt;
            // Shown when purchases are blocked or any premium debt is open; the debt count goes
            // ahead of the hint.
            if (blocked || debt > 0)
                K.Notice(K.NoticeTone.Warning,
                    I18n.T("ui.shop.premium.blockedTitle"),
                    (debt > 0 ? I18n.T("ui.shop.premium.debt", ("count", I18n.Number(debt))) + " " : "")
                    + I18n.T("ui.shop.premium.blockedHint")).Cls(Flex.Mb12).In(column);

            // Only the packages the purchase flow offers on this build.
            var packages = new List<PremiumPackage>();
            // Only packages the purchase flow offers on this build, in catalogue order.
            foreach (var p in Session.Catalogue.PremiumPackages)
                if (purchases.Offered(p)) packages.Add(p);
            packages.Sort((a, b) => a.Order.CompareTo(b.Order));
            // With no packages offered the exchange can still stand below.
            if (packages.Count == 0)
            {
                K.Empty(I18n.T("ui.shop.premium.none")).In(column);
                if (exchangeOpen) Exchange(column, true);
                return;
            }

            bool waiting = purchases.Phase == PurchasePhase.AwaitingConfirmation;
            var grid = K.Box(Flex.D_Grid).In(column);
            foreach (var pkg in packages)
            {
                var package = pkg;
                var card = K.Card().In(grid);
                K.CurrencyIcon(Currency.Premium, 30f).In(card);
                K.Text(I18n.Def("premiumPackages", pkg.NameKey),
                    Flex.T18, Flex.T_Medium, Flex.Mt12).In(card);
                K.Text(I18n.T("shop.pricePremium", ("amount", I18n.Number(pkg.Amount))),
                    Flex.CPremium, Flex.Mt4).In(card);
                // Store builds show the store's localized price, others the catalogue price; an
                // empty price shows a dash.
                string price = store ? purchases.StorePrice(pkg) : PriceLabel(pkg);
                K.Text(price.Length > 0 ? price : "–", Flex.T24, Flex.T_Light,
                    Flex.Mt12, Flex.Mb12).In(card);

                // The phase-specific labels apply only to the package currently in the flow; other
                // cards follow the busy and waiting rule.
                bool mine = purchases.PackageId == pkg.Id;
                Button buyButton;
                // Blocked purchases first: nothing else may look buyable.
                if (blocked) buyButton = Disabled(I18n.T("ui.shop.premium.paused"));
                else if (store && !purchases.StoreAvailable)
                    buyButton = Disabled(I18n.T("ui.shop.premium.notInBuild"));
                else if (store && !purchases.ProductsReady)
                    buyButton = Disabled(I18n.T("ui.shop.premium.storeLoading"));
                else if (mine && purchases.Phase == PurchasePhase.Starting)
                    buyButton = Disabled(I18n.T("shop.packagePending"));
                else if (mine && purchases.Phase == PurchasePhase.StoreDialog)
                    buyButton = Disabled(I18n.T("ui.shop.premium.storeOpen"));
                else if (mine && (waiting || purchases.Phase == PurchasePhase.Verifying))
                    buyButton = Disabled(I18n.T("ui.shop.premium.waitingShort"));
                else
                {
                    // Enabled only while the flow is idle and no purchase awaits confirmation.
                    buyButton = K.Button(I18n.T("shop.buyPackage"), () => purchases.Buy(package));
                    buyButton.SetEnabled(!purchases.Busy && !waiting);
                }
                buyButton.In(card);
            }

            if (store)
            {
                // Store purchases can be restored through the store account.
                var restoreRow = K.Box(Flex.Row, Flex.Mt12).In(column);
                K.Text(I18n.T("ui.shop.premium.restoreHint"),
                        Flex.CMuted, Flex.T12, Flex.Wrap, Flex.Grow, Flex.Mr8).In(restoreRow);
                K.Button(I18n.T("ui.shop.premium.restore"),
                        () => purchases.Restore(true), K.Tone.Secondary, K.Size.S).In(restoreRow)
                    .SetEnabled(purchases.StoreAvailable && purchases.ProductsReady && !purchases.Busy);
            }
            if (exchangeOpen) Exchange(column, true);
        }

        /// <summary>The exchange card, under its own heading when packages
        /// stand above it.</summary>
        private void Exchange(VisualElement column, bool heading)
        {
            // The heading is drawn only when packages stand above the card.
            if (heading)
                K.Section(I18n.T("ui.prices.exchange.section"), false).In(column);
            // The card is refreshed and then re-attached each draw, since Refresh cleared Root and
            // the card with it.
            exchange.Refresh();
            exchange.Root.In(column);
        }

        private static Button Disabled(string label)
        {
            // A secondary button with no handler, disabled, used for every blocked package state.
            var b = K.Button(label, null, K.Tone.Secondary);
            b.SetEnabled(false);
            return b;
        }

        /// <summary>
        /// One notice per purchase phase; phases not handled below add nothing.
        /// </summary>
        private void PurchaseStatus(VisualElement into)
        {
            string name = PackageName(purchases.PackageId);
            VisualElement notice = null;
            switch (purchases.Phase)
            {
                case PurchasePhase.Starting:
                    notice = K.Notice(K.NoticeTone.Info, I18n.T("shop.packagePending"));
                    break;
                case PurchasePhase.AwaitingConfirmation:
                {
                    // The waiting text differs between WebGL and desktop players, and gains a
                    // long-wait hint after 180 seconds.
                    string body = I18n.T(Application.platform == RuntimePlatform.WebGLPlayer
                        ? "ui.shop.premium.waitingWeb" : "ui.shop.premium.waitingDesktop");
                    if (purchases.WaitingSeconds > 180f)
                        body += "\n" + I18n.T("ui.shop.premium.waitingLong");
                    notice = K.Notice(K.NoticeTone.Info,
                        I18n.T("ui.shop.premium.waitingTitle", ("name", name)), body);
                    var actions = K.Box(Flex.Row, Flex.NoShrink, Flex.Ml12).In(notice);
                    // The reopen button appears only when the flow remembers an opened URL.
                    if (purchases.OpenedUrl.Length > 0)
                        K.Button(I18n.T("ui.shop.premium.reopen"),
                                purchases.ReopenBrowser, K.Tone.Secondary, K.Size.S).In(actions)
                            .Cls(Flex.Mr8);
                    K.Button(I18n.T("ui.shop.premium.dismiss"),
                        purchases.Dismiss, K.Tone.Ghost, K.Size.S).In(actions);
                    break;
                }
                case PurchasePhase.StoreDialog:
                    notice = K.Notice(K.NoticeTone.Info, I18n.T("ui.shop.premium.storeOpen"));
                    break;
                case PurchasePhase.Verifying:
                {
                    string body = I18n.T("ui.shop.premium.verifying");
                    // With an error code the text turns into the error, a retry line and, if
                    // positive, the seconds until the retry rounded up: 4.2 shows 5.
                    if (purchases.ErrorCode.Length > 0)
                    {
                        body = ErrorText(purchases.ErrorCode) + " "
                               + I18n.T("ui.shop.premium.retrying");
                        int sec = Mathf.CeilToInt(purchases.RetryIn);
                        if (sec > 0) body += " " + I18n.T("ui.shop.premium.retryIn", ("seconds", sec));
                    }
                    notice = K.Notice(purchases.ErrorCode.Length > 0
                            ? K.NoticeTone.Warning : K.NoticeTone.Info,
                        I18n.T("ui.shop.premium.verifyingTitle"), body);
                    break;
                }
                case PurchasePhase.Deferred:
                    notice = K.Notice(K.NoticeTone.Info,
                        I18n.T("ui.shop.premium.deferredTitle"),
                        I18n.T("ui.shop.premium.deferred"));
                    K.Button(I18n.T("ui.shop.premium.dismiss"),
                        purchases.Dismiss, K.Tone.Ghost, K.Size.S).In(notice).Cls(Flex.NoShrink, Flex.Ml12);
                    break;
                case PurchasePhase.Credited:
                {
                    // Names the credited amount when the flow knows it, otherwise only the new
                    // balance.
                    string body = purchases.CreditedAmount > 0
                        ? I18n.T("ui.shop.premium.creditedAmount",
                            ("amount", I18n.Number(purchases.CreditedAmount)),
                            ("balance", I18n.Number(Session.Player.PremiumCurrency)))
                        : I18n.T("ui.shop.premium.creditedBalance",
                            ("balance", I18n.Number(Session.Player.PremiumCurrency)));
                    notice = K.Notice(K.NoticeTone.Success,
                        I18n.T("ui.shop.premium.creditedTitle"), body);
                    K.Button(I18n.T("ui.shop.premium.dismiss"),
                        purchases.Dismiss, K.Tone.Ghost, K.Size.S).In(notice).Cls(Flex.NoShrink, Flex.Ml12);
                    break;
                }
                case PurchasePhase.Failed:
                {
                    string body = ErrorText(purchases.ErrorCode);
                    // A support hint wins; otherwise store purchases that failed for any reason
                    // other than the store itself get the receipt-kept line.
                    if (purchases.NeedsSupport)
                        body += "\n" + I18n.T("ui.shop.premium.support");
                    else if (purchases.Channel == PurchaseChannel.Store
                             && purchases.ErrorCode != "STORE_FAILED"
                             && purchases.ErrorCode != "STORE_UNAVAILABLE")
                        body += "\n" + I18n.T("ui.shop.premium.receiptKept");
                    notice = K.Notice(K.NoticeTone.Danger,
                        I18n.T("ui.shop.premium.failedTitle"), body);
                    var actions = K.Box(Flex.Row, Flex.NoShrink, Flex.Ml12).In(notice);
                    // An unverified email offers a shortcut to the account page beside dismiss.
                    if (purchases.ErrorCode == "EMAIL_NOT_VERIFIED")
                        K.Button(I18n.T("ui.shop.premium.toAccount"),
                                () => App.Shell.Open("system.account"),
                                K.Tone.Secondary, K.Size.S).In(actions)
                            .Cls(Flex.Mr8);
                    K.Button(I18n.T("ui.shop.premium.dismiss"),
                        purchases.Dismiss, K.Tone.Ghost, K.Size.S).In(actions);
                    break;
                }
            }
            if (notice != null) notice.Cls(Flex.Mb12).In(into);
        }

        /// <summary>Store and network failures are the client's words; every
        /// other code runs through the shared API error table.</summary>
        private static string ErrorText(string code)
        {
            // Three codes have client texts; every other code goes through I18n.ApiError.
            switch (code)
            {
                case "STORE_UNAVAILABLE": return I18n.T("ui.shop.premium.storeUnavailable");
                case "STORE_FAILED": return I18n.T("ui.shop.premium.storeFailed");
                case "NETWORK_ERROR": return I18n.T("ui.shop.premium.network");
                default: return I18n.ApiError(code);
            }
        }
    }
}
