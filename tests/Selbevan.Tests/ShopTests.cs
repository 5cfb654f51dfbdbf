/*
 * Plays the shop, the ship page, premium and drones through a started game, then checks the
 * pricing, shop desk, web purchase and drone bay rules directly on the client classes. The game
 * tests share one shape. Each starts a server with a single account, docks a pilot, opens a shell
 * tab with Open, then alternates Send scripts of clicks, keys and waits with ShowUntil checks on
 * the rendered screen text. The rule tests go into GameSession by reflection: SetPlayer swaps the
 * player state and raises its change event, and Raise fires any private event, so listeners react
 * as they would to a server message. Balances trace from a start of 10,000 credits: a skiff or
 * drone costs 4,000, a design 1,500 and the speed boost 3,000.
 */
using System.Reflection;
using Priviria.V1;
using Selbevan.Client;
using UnityEngine;
using Xunit;

namespace Selbevan.Tests;

// The shop, the ship page, premium and drones, played through the game; then the rules they rest
// on: prices and quotes, the shop desk's one ticket, the web purchase's credit detection, the
// drone bay's effective stats.
[Collection("engine")]
public class ShopTests
{
    /// <summary>
    /// Runs once before the class is first used. A SELBEVAN_DATA set by the caller is kept;
    /// otherwise it points at a fresh directory from Repo.TempDir, so the game and session data
    /// land there.
    /// </summary>
    static ShopTests()
    {
        if (Environment.GetEnvironmentVariable("SELBEVAN_DATA") == null) Environment.SetEnvironmentVariable("SELBEVAN_DATA", Repo.TempDir());
    }

    /// <summary>
    /// Screen text of a wallet figure: the element with class nowrap and the amount wrapped in an
    /// mspace tag. For example, Money("6,000") matches a wallet showing 6,000, with the thousands
    /// comma as displayed.
    /// </summary>
    static string Money(string amount) => "wallet-amount__figure .nowrap \"<mspace=0.6em>" + amount + "</mspace>\"";
    /// <summary>
    /// Matches a notice title whose text is the given localisation key, since the screen shows keys
    /// rather than translated words.
    /// </summary>
    static string Notice(string key) => "k-notice__title \"" + key + "\"";

    // Past the faction and name pickers onto the HUD, then the shell on one area's tab.
    static Game Docked(Server server, params string[] flags) => Pilots.Fly(Game.Start(server.Url, null, flags), "pilot", "h-hold__num");

    /// <summary>
    /// Tab opens the shell, then the area's nav entry and its "ui.nav.&lt;area&gt;.&lt;tab&gt;"
    /// entry are clicked, with a second's wait after each. The check for an active tab marker holds
    /// the test until the tab has opened.
    /// </summary>
    static void Open(Game game, string area, string tab)
    {
        game.Send("key Tab", "wait 1", "click ui.nav." + area, "wait 1", "click ui.nav." + area + "." + tab, "wait 1");
        game.ShowUntil(10, "n-tab--on");
    }

    [Fact]
    public void ShopBuysAShipAndADroneForTheirPricesAndHoldsBackWhatLevelOrBalanceDoNotAllow()
    {
        // The account is given as user:password; Docked logs in as this pilot with that password.
        using var server = Server.Start("--account", "pilot:secret123");
        using var game = Docked(server);
        Open(game, "trade", "shop");
        // The level check: the hauler needs level 3.
        game.Send("click hauler", "wait 1");
        // The podium shows the hauler, and its buy button carries shop.needsLevel and is disabled.
        game.ShowUntil(10, "d-podium__name \"hauler\"", "\"shop.needsLevel\" (disabled)");

        // Buying the skiff takes the balance from 10,000 to 6,000, so it costs 4,000; the done
        // notice offers the way to the hangar.
        game.Send("click skiff", "wait 1", "click shop.buy", "wait 1.5");
        game.ShowUntil(10, Notice("ui.shop.done.bought"), Money("6,000"), "ui.shop.toHangar");

        // The drone is offered in credits or premium: the pay-with choice, credits by default.
        game.Send("click drones", "wait 1", "click drone_laser", "wait 1");
        // The pay-with control is shown with one segment on, which the existing comment says is
        // credits.
        game.ShowUntil(10, "ui.prices.payWith", "pr-seg--on");
        game.Send("click shop.buy", "wait 1.5");
        // Credits paid: 6,000 - 4,000 leaves 2,000, and the notice points on to the loadout.
        game.ShowUntil(10, Notice("ui.shop.done.bought"), Money("2,000"), "ui.shop.toLoadout");

        // The balance check: 3,000 for the ability is more than is left.
        game.Send("click abilities", "wait 1", "click speed_boost", "wait 1");
        // With 2,000 left the 3,000 price shows a shortfall and a disabled locked button instead
        // of buy.
        game.ShowUntil(10, "d-price \"3,000\"", "shop.shortBy", "\"shop.locked\" (disabled)");
    }

    [Fact]
    public void ShipPageUnfitsAndFitsAModuleNamesTheShipEquipsAnAbilityAndBuysASlot()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        using var game = Docked(server);
        Open(game, "trade", "shop");
        game.Send("click abilities", "wait 1", "click speed_boost", "wait 1", "click shop.buy", "wait 1.5");
        // 10,000 - 3,000 for the speed boost leaves 7,000.
        game.ShowUntil(10, Notice("ui.shop.done.bought"), Money("7,000"));

        game.Send("click ui.nav.ship", "wait 1", "click ui.nav.ship.fit", "wait 1");
        // The fit tab lists the bought ability in a socket label.
        game.ShowUntil(10, "s-socket__label .nowrap \"speed_boost\"");
        // The first filled socket is the laser.
        game.Send("click moduleEffects.", "wait 1.5");
        // After unfitting, a fitTier button offers the module back.
        game.ShowUntil(10, Notice("ui.shop.done.unfitted"), "ui.ship.fitTier");
        game.Send("click ui.ship.fitTier", "wait 1.5");
        game.ShowUntil(10, Notice("ui.shop.done.fitted"));
        game.Send("click speed_boost", "wait 1.5");
        // Clicking the ability equips it, and a socket shows as filled.
        game.ShowUntil(10, Notice("ui.shop.done.equipped"), "s-socket--filled");

        // The first name is free; a slot costs the catalogue's 5,000.
        game.Send("click ui.nav.ship.hangar", "wait 1", "type shop.renamePlaceholder Wasp", "click shop.rename", "wait 1.5");
        game.ShowUntil(10, Notice("ui.ship.renamed"), "d-li__name \"Wasp\"");
        // The label holds the module id, two spaces and a count. Clicking the row at 2 buys a
        // slot: the count reads 3, and 7,000 - 5,000 leaves 2,000.
        game.Send("click laser_mk1  2", "wait 1.5");
        game.ShowUntil(10, Notice("ui.shop.done.slotBought"), "laser_mk1  3", Money("2,000"));
    }

    [Fact]
    public void HangarSwitchesToABoughtShipSellsItInTwoStepsAndSelectsADesign()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        using var game = Docked(server);
        Open(game, "trade", "shop");
        // The designs tab opens on a buyable design: 10,000 drops to 8,500, so it costs 1,500.
        game.Send("click designs", "wait 1", "click shop.buy", "wait 1.5");
        game.ShowUntil(10, Notice("ui.shop.done.bought"), Money("8,500"));
        game.Send("click scout_ember", "wait 1", "click ui.shop.toDesigns", "wait 1", "click shop.select", "wait 1.5");
        // Selecting it shows scout_ember under the podium's name.
        game.ShowUntil(10, Notice("ui.shop.done.designSelected"), "d-podium__sub \"scout_ember\"");

        game.Send("click ui.nav.trade", "wait 1", "click ui.nav.trade.shop", "wait 1");
        // The skiff's 4,000 takes 8,500 to 4,500; the hangar then offers switching to it.
        game.Send("click ships", "wait 1", "click skiff", "wait 1", "click shop.buy", "wait 1.5", "click ui.shop.toHangar", "wait 1");
        game.ShowUntil(10, "shop.switchTo", Money("4,500"));
        game.Send("click shop.switchTo", "wait 1.5");
        // After switching, the podium names the skiff as the active ship.
        game.ShowUntil(10, Notice("ui.shop.done.switched"), "d-podium__name \"skiff\"");

        // Back to the scout; the skiff, no longer active, is sold on the second tap for half its price.
        game.Send("click shop.switchTo", "wait 1.5", "click skiff", "wait 0.5", "click ui.ship.sell", "wait 0.5");
        // The first sell tap only turns the button into a confirm; the balance is still 4,500.
        game.ShowUntil(10, "ui.ship.sellConfirm", Money("4,500"));
        game.Send("click ui.ship.sellConfirm", "wait 1.5");
        // The skiff is gone from the screen and 4,500 + 2,000 (half of 4,000) gives 6,500.
        game.ShowWithout(10, new[] { "\"skiff\"" }, Notice("ui.ship.sold"), Money("6,500"));
    }

    [Fact]
    public void PremiumPackageOpensTheCheckoutAndStaysUnpaidAndTheExchangeRefusesAnEmptyBalance()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        using var game = Docked(server);
        Open(game, "trade", "premium");
        // The premium tab lists the gems_small package at 1.99 € with its buy button.
        game.ShowUntil(10, "\"gems_small\"", "1.99 €", "shop.buyPackage");

        game.Send("click shop.buyPackage", "wait 2");
        game.ShowUntil(10, "ui.shop.premium.waitingTitle", "\"ui.shop.premium.waitingShort\" (disabled)");
        // The game logs the checkout URL it opens instead of crediting anything itself; the path
        // carries the package id after premium-.
        Assert.Contains("[OpenURL] " + server.Url + "/checkout/premium-gems_small", game.Output);
        // Nothing is credited: still waiting, the balance still 0; giving up frees the packages.
        game.Send("wait 3");
        // The game is told to wait three seconds and the test thread sleeps as long, so real time
        // passes on both sides before the balance is checked.
        Thread.Sleep(3000);
        game.ShowUntil(10, "ui.shop.premium.waitingTitle", Money("0"));
        game.Send("click ui.shop.premium.dismiss", "wait 1");
        // The screen is read up to the package button's label line, and that text must no longer
        // hold the waiting title.
        var free = game.ShowUntil(10, "k-btn__label \"shop.buyPackage\"\n");
        Assert.DoesNotContain("waitingTitle", free);

        game.Send("type ui.prices.exchange.amount 20", "wait 1");
        // Typing 20 shows 2,000 credits, but with a premium balance of 0 the note says so and the
        // start button is disabled.
        game.ShowUntil(10, "\"2,000\"", "ui.prices.exchange.noPremium", "\"ui.prices.exchange.start\" (disabled)");

        // The wallet dialog leads back to premium.
        game.Send("click <mspace=0.6em>10,000</mspace>", "wait 1");
        game.ShowUntil(10, "ui.wallet.title", "ui.wallet.premium");
    }

    [Fact]
    public void DroneBayFitsABoughtDroneRunsItsActionAndTheHudKeysOrderTheDrones()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        using var game = Docked(server);
        Open(game, "trade", "shop");
        // Buys drone_lure and follows the done notice to the loadout page.
        game.Send("click drones", "wait 1", "click drone_lure", "wait 1", "click shop.buy", "wait 1.5", "click ui.shop.toLoadout", "wait 1");
        game.ShowUntil(10, "ui.droneBay.fit");
        game.Send("click ui.droneBay.fit", "wait 1.5");
        // Once fitted, the slot names the drone, reports it ready and offers its action.
        game.ShowUntil(10, "db-slot__name \"drone_lure\"", "ui.droneBay.ready", "\"droneAction.lure\"");
        // On the HUD's drone bar Ctrl+1 runs the first drone's action; the bay shows its cooldown.
        game.Send("key Tab", "wait 1", "key Ctrl+1", "wait 1", "key Tab", "wait 1");
        // The action label is followed by a time starting "0:", the cooldown after Ctrl+1.
        game.ShowUntil(10, "droneAction.lure  0:");

        // H orders guard, a tap on Y follow; the bay reads the order back from the state.
        game.Send("key Tab", "wait 1", "key H", "wait 1", "key Tab", "wait 1");
        // After H the bay reports the drone busy; after Y it is ready again.
        game.ShowUntil(10, "ui.droneBay.busy");
        game.Send("key Tab", "wait 1", "key Y", "wait 1", "key Tab", "wait 1");
        game.ShowUntil(10, "ui.droneBay.ready");
    }

    // The scout has one drone slot: a second fit is refused by the server, and the bay says so.
    [Fact]
    public void DroneBayShowsTheServersRefusalOfAFit()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        using var game = Docked(server);
        Open(game, "trade", "shop");
        // Two drone_laser purchases at 4,000 each take 10,000 down to 2,000, as the next check
        // shows.
        game.Send("click drones", "wait 1", "click drone_laser", "wait 1", "click shop.buy", "wait 1.5", "click shop.buy", "wait 1.5", "click ui.shop.toLoadout", "wait 1");
        game.ShowUntil(10, "ui.droneBay.fit", Money("2,000"));
        game.Send("click ui.droneBay.fit");
        // The first fit succeeds, and the bay offers unfit.
        game.ShowUntil(10, "ui.droneBay.unfit");
        game.Send("click ui.droneBay.fit");
        // The refused second fit comes back as a warning notice titled with the server's error
        // key.
        game.ShowUntil(10, "k-notice--warning", "k-notice__title \"apiError.UNKNOWN_ERROR\"");
    }

    [Fact]
    public void DroneBoxOrdersTheFittedDronesHomeAndWantsATargetForAnAttack()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        // The extra flag is handed to the game at start.
        using var game = Docked(server, "-no-drone-preview");
        Open(game, "trade", "shop");
        // Buys the drones tab's first offer, drone_laser by the next check, and moves to the
        // loadout.
        game.Send("click drones", "wait 1", "click shop.buy", "wait 1.5", "click ui.shop.toLoadout", "wait 1");
        game.ShowUntil(10, "s-socket__label .nowrap \"drone_laser\"");
        game.Send("click drone_laser", "wait 1.5", "key Tab", "wait 1");
        // The pattern needs the "on" button line to be followed directly by the follow label, so a
        // freshly fitted drone starts on follow.
        Assert.Matches("h-dr__btn--on\n.*\"droneOrder.follow\"", game.ShowUntil(10, "h-dr__label \"droneOrder.return\""));

        game.Send("click droneOrder.return", "wait 1.5");
        // After the return order the "on" marker sits on the return button instead.
        Assert.Matches("h-dr__btn--on\n.*\"droneOrder.return\"", game.ShowUntil(10, "h-dr__label \"droneOrder.return\""));
        game.Send("click droneOrder.attack", "wait 0.3");
        // An attack with no target picked raises a toast asking for one.
        game.ShowUntil(5, "h-toast .glass \"ui.flight.droneNeedTarget\"");
    }

    // ---- rules

    static ShopAction Buy() => new ShopAction { Kind = ShopActionKind.BuyModule, ModuleId = "laser_mk1" };

    [Fact]
    public void ChoiceOfCoinGoesUpAsItsTokenAndResultsAreWordedByKind()
    {
        var action = Buy();
        // Choose stores the token for the chosen coin: Premium becomes "premium" and Unspecified
        // becomes "money".
        PriceRules.Choose(action, new PriceTag(Currency.Premium, 40));
        Assert.Equal("premium", action.Currency);
        PriceRules.Choose(action, new PriceTag(Currency.Unspecified, 40));
        Assert.Equal("money", action.Currency);

        var ticket = new ShopDesk.Ticket { Action = action, Name = "x", Currency = Currency.Premium, MinLevel = 4 };
        // A result's own currency wins over the ticket's.
        Assert.Equal(Currency.Money, PriceRules.PaidIn(ticket, new ShopResult { Currency = Currency.Money }));
        // Where a result has no currency, the ticket's Premium is used.
        Assert.Equal(Currency.Premium, PriceRules.PaidIn(ticket, new ShopResult()));
        // A premium ticket with a price of 40 reads as bought with premium; a price of 0 reads as
        // free.
        Assert.Equal("ui.shop.done.boughtPremium", PriceRules.Describe(ticket, new ShopResult { Kind = ShopActionKind.BuyModule, Reason = "ok", Price = 40 }));
        Assert.Equal("ui.shop.done.boughtFree", PriceRules.Describe(ticket, new ShopResult { Kind = ShopActionKind.BuyModule, Price = 0 }));
        // Exchange results use a key under shopResult rather than ui.shop.done.
        Assert.Equal("shopResult.exchanged", PriceRules.Describe(ticket, new ShopResult { Kind = ShopActionKind.ExchangePremium, Reason = "ok" }));
        // Refusals: the level names the ticket's level; a lost answer is no answer.
        Assert.Equal("ui.shop.reason.level_too_low", PriceRules.Describe(ticket, new ShopResult { Kind = ShopActionKind.BuyModule, Reason = "level_too_low" }));
        Assert.Equal("ui.shop.noAnswer", PriceRules.Describe(ticket, null));
        // IsOk is false for no result and for any reason other than the empty one tried here.
        Assert.False(ShopDesk.IsOk(null));
        Assert.True(ShopDesk.IsOk(new ShopResult { Reason = "" }));
        Assert.False(ShopDesk.IsOk(new ShopResult { Reason = "insufficient_funds" }));
    }

    [Fact]
    public void QuoteFloorsPercentStopsAtZeroAndChargesListOutsideItsWindow()
    {
        const long now = 1_000_000;
        var percent = Quote.Of(1_999, new Discount { Kind = DiscountKind.Percent, Amount = 10 }, now);
        // 10 % of 1,999 is 199.9, floored to 199, giving 1,800.
        Assert.Equal(1_800, percent.Now);
        Assert.True(percent.Discounted);
        // Times scales the discounted price: 3 x 1,800 = 5,400.
        Assert.Equal(5_400, percent.Times(3).Now);
        // A fixed 150 off a 100 list price stops at 0 instead of going negative.
        Assert.Equal(0, Quote.Of(100, new Discount { Kind = DiscountKind.Fixed, Amount = 150 }, now).Now);
        // 5 % of 10 floors to nothing: no discount shown.
        Assert.False(Quote.Of(10, new Discount { Kind = DiscountKind.Percent, Amount = 5 }, now).Discounted);

        // The sale starts 60 seconds after now: today's price stays 1,000, it is flagged upcoming,
        // and Lowest shows the 800 to come.
        var later = Quote.Of(1_000, new Discount { Kind = DiscountKind.Percent, Amount = 20, ValidFrom = now + 60 }, now);
        Assert.Equal(1_000, later.Now);
        Assert.True(later.Upcoming);
        Assert.Equal(800, later.Lowest);
        var over = Quote.Of(1_000, new Discount { Kind = DiscountKind.Percent, Amount = 20, ValidUntil = now - 1 }, now);
        Assert.Equal(1_000, over.Now);
        // A window that ended a second ago leaves no discount on the quote at all.
        Assert.Null(over.Discount);
        // A start with no end is a sale that has not run yet.
        Assert.Equal(1_000, Quote.Of(1_000, new Discount { Kind = DiscountKind.Percent, Amount = 20, ValidFrom = now - 60 }, now).Now);

        // A live-ops row charges list unless its check says it runs.
        var liveops = new Discount { Kind = DiscountKind.Percent, Amount = 50, LiveopsKind = "sale" };
        // LiveOpsActive is a static hook shared by every quote. Left null, a live-ops row charges
        // list.
        Quote.LiveOpsActive = null;
        Assert.Equal(1_000, Quote.Of(1_000, liveops, now).Now);
        Quote.LiveOpsActive = kind => kind == "sale";
        // Reset in finally, so the static hook cannot leak into other tests.
        try { Assert.Equal(500, Quote.Of(1_000, liveops, now).Now); }
        finally { Quote.LiveOpsActive = null; }
    }

    /// <summary>
    /// Writes the player state through reflection, then raises the change event so subscribers such
    /// as Purchases and DroneWire react as they would to a server update.
    /// </summary>
    static void SetPlayer(GameSession session, PlayerState player)
    {
        typeof(GameSession).GetProperty("Player").SetValue(session, player);
        Raise(session, "PlayerStateChanged");
    }

    /// <summary>
    /// A field-like event keeps its delegate in a private field of the same name. This reads that
    /// field and calls it with the given arguments; the ?. does nothing when no handler is
    /// attached.
    /// </summary>
    static void Raise(GameSession session, string name, params object[] args) =>
        ((Delegate)typeof(GameSession).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(session))?.DynamicInvoke(args);

    [Fact]
    public void DeskHoldsOneTicketIgnoresOtherKindsAndLetsGoAfterItsTimeout()
    {
        // The client is pointed at a port found free locally.
        using var client = new SessionClient("http://127.0.0.1:" + Repo.FreePort());
        var desk = ShopDesk.For(client.Session);
        var answers = new List<ShopResult>();
        desk.Answered += (ticket, result) => answers.Add(result);

        // The engine's clock is shared by the tests that run frames: a frame first makes it current.
        client.RunFrames(1);
        Assert.True(desk.Send(Buy(), "shop"));
        // A second send while the first ticket is open is refused.
        Assert.False(desk.Send(Buy(), "shop"));
        Raise(client.Session, "ShopResultReceived", new ShopResult { Kind = ShopActionKind.BuyShip, Reason = "ok" });
        // A BuyShip result does not match the ticket's BuyModule kind, so the desk stays busy.
        Assert.True(desk.Busy);
        var ok = new ShopResult { Kind = ShopActionKind.BuyModule, Reason = "ok" };
        Raise(client.Session, "ShopResultReceived", ok);
        Assert.False(desk.Busy);
        // The matching result settles the ticket, and Answered passes on that same object once.
        Assert.Same(ok, Assert.Single(answers));

        // No answer: the ticket is settled with null once six seconds have passed.
        client.RunFrames(1);
        Assert.True(desk.Send(Buy(), "shop"));
        float sent = Time.unscaledTime;
        // At 5.5 seconds the ticket is still open, since the timeout has not yet passed.
        client.RunUntil(() => Time.unscaledTime - sent >= 5.5f);
        Assert.True(desk.Busy);
        client.RunUntil(() => !desk.Busy);
        Assert.True(Time.unscaledTime - sent >= ShopDesk.TimeoutSeconds);
        // The ticket times out by itself and is answered with null.
        Assert.Null(answers[1]);
    }

    [Fact]
    public void WebPurchaseCountsAsCreditedOnlyOnceTheBalanceRoseByThePackage()
    {
        using var client = new SessionClient("http://127.0.0.1:" + Repo.FreePort());
        var session = client.Session;
        var catalogue = new Catalogue();
        // The package adds 500 premium.
        catalogue.PremiumPackages.Add(new PremiumPackage { Id = "gems", Amount = 500, PriceAmount = 499, PriceCurrency = "EUR" });
        // Catalogue has no public setter use here, so it is set by reflection before Purchases
        // reads it.
        typeof(GameSession).GetProperty("Catalogue").SetValue(session, catalogue);
        // A checkout opened earlier with 1,200 in the balance, remembered for this account.
        string now = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        // The marker's fields are package id, balance at checkout, a timestamp and an account
        // number. The 1 here is accepted for this session, while the 2 in the next test is not.
        PlayerPrefs.SetString("selbevan.premium.pending", "gems|1200|" + now + "|1");
        var purchases = Purchases.For(session);
        Assert.Equal(PurchaseChannel.Web, purchases.Channel);

        SetPlayer(session, new PlayerState { PremiumCurrency = 1200 });
        Assert.Equal(PurchasePhase.AwaitingConfirmation, purchases.Phase);
        SetPlayer(session, new PlayerState { PremiumCurrency = 1699 });
        Assert.Equal(PurchasePhase.AwaitingConfirmation, purchases.Phase);
        SetPlayer(session, new PlayerState { PremiumCurrency = 1700 });
        // 1,200 shows no rise and 1,699 is 499 short of the package. 1,700 is 1,200 + 500, so only
        // then is the purchase credited.
        Assert.Equal(PurchasePhase.Credited, purchases.Phase);
        Assert.Equal("gems", purchases.PackageId);
        // Crediting removes the stored marker.
        Assert.False(PlayerPrefs.HasKey("selbevan.premium.pending"));
    }

    [Fact]
    public void WebPurchaseMarkerOfAnotherAccountIsDropped()
    {
        using var client = new SessionClient("http://127.0.0.1:" + Repo.FreePort());
        string now = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        // The same marker for account 2, with a balance of 0 at checkout.
        PlayerPrefs.SetString("selbevan.premium.pending", "gems|0|" + now + "|2");
        var purchases = Purchases.For(client.Session);
        SetPlayer(client.Session, new PlayerState { PremiumCurrency = 5000 });
        // Although 5,000 far exceeds 0 + 500, the marker belongs to another account: it is dropped
        // and nothing is credited.
        Assert.Equal(PurchasePhase.Idle, purchases.Phase);
        Assert.False(PlayerPrefs.HasKey("selbevan.premium.pending"));
    }

    [Fact]
    public void DroneWireGivesTheBayStatsAndNullWhereTheyGiveNone()
    {
        using var client = new SessionClient("http://127.0.0.1:" + Repo.FreePort());
        var wire = DroneWire.For(client.Session);
        var player = new PlayerState { DroneBay = new DroneBayState() };
        // Range is given as 0, and Dps is given even though the bay reports no damage per shot.
        player.DroneBay.Stats.Add(new DroneBayStats { DroneId = "laser", Hull = 240, Range = 0, RespawnSeconds = 30, Dps = 12 });
        SetPlayer(client.Session, player);

        var laser = wire.EffectiveStats("laser");
        Assert.Equal(240.0, laser.Hull.Value);
        // A range of 0 comes back as null, not 0.
        Assert.Null(laser.Range);
        Assert.Equal(30.0, laser.RespawnSeconds.Value);
        // The bay carries no damage per shot or fire rate.
        Assert.Null(laser.Damage);
        Assert.Null(laser.FireRate);
        // A drone with no stats row gets null for the whole result.
        Assert.Null(wire.EffectiveStats("lure"));
        // An order with nothing fitted is refused on the spot.
        wire.Command(DroneOrder.Guard, "");
        // The refusal is kept as a reason token on the wire.
        Assert.Equal("drone_no_drones", wire.Refusal);
    }
}
