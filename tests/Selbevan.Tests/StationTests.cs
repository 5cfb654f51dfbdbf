/*
 * Plays the station screens through a running game connected to a locally started server with two
 * accounts. Each test sends keys, clicks, taps and typed text, then waits until the rendered
 * screen text holds the expected keys, counts and credit amounts. Each UI test starts its own
 * server and game and reaches the docked HUD through Play, reading money through the Money markup.
 * The rule tests at the end use no network: they put a GameSession on a new GameObject and pass
 * ServerMessage values to its private Handle method by reflection. They then read the
 * StationStore, MailStore or session prices built from those messages, and destroy the session at
 * the end. The class sits in xUnit's "engine" collection, so its tests do not run in parallel with
 * other tests of that collection.
 */
using System.Reflection;
using Priviria.V1;
using Selbevan.Client;
using UnityEngine;
using Xunit;

namespace Selbevan.Tests;

// The station (services, market, crafting, contracts, auction, mailbox, clan storage), the HUD's
// station bar and mail, played through the game against the server stand-in; then the rules they rest on.
[Collection("engine")]
public class StationTests
{
    /// <summary>
    /// Two accounts with the same password, so the multi-pilot tests can start a second game logged
    /// in as "mate" against the same server.
    /// </summary>
    const string Accounts = "pilot:secret123,mate:secret123";

    /// <summary>
    /// The static constructor runs once, before the first test in the class. It sets SELBEVAN_DATA
    /// to a fresh temp directory only when the variable is unset, so a location given from outside
    /// is kept.
    /// </summary>
    static StationTests()
    {
        if (Environment.GetEnvironmentVariable("SELBEVAN_DATA") == null) Environment.SetEnvironmentVariable("SELBEVAN_DATA", Repo.TempDir());
    }

    // Past the faction and name pickers onto the HUD; the ship starts docked at the sample station.
    static Game Play(Server server, string user) => Pilots.Fly(Game.Start(server.Url), user, "h-hold__num", "0 / 200");

    // Like ShowUntil, and the screen must no longer hold the word that the step removes.
    static string ShowWithout(Game game, string gone, params string[] words) => game.ShowWithout(15, new[] { gone }, words);

    /// <summary>
    /// Renders an amount the way the credits display does. InvariantCulture "N0" gives comma
    /// thousands separators and no decimals, so 10240 becomes "10,240" inside the mspace tags
    /// whatever the machine's culture.
    /// </summary>
    static string Money(long amount) => "<mspace=0.6em>" + amount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + "</mspace>";

    [Fact]
    public void TheMailboxDeliveryFillsTheHoldAndSellingItPaysTheStationPrice()
    {
        using var server = Server.Start("--account", Accounts);
        // The using declarations dispose the game and then the server when the test ends, so every
        // test starts from a fresh account state.
        using var game = Play(server, "pilot");
        game.Send("key V", "wait 1", "click ui.nav.station.mailbox");
        // The delivery of 20 ore must be listed, together with the collect-all button, before a
        // single collect is clicked.
        game.ShowUntil(15, "\"20 × ore\"", "ui.mailbox.collectAll");
        game.Send("click ui.mailbox.collect");
        game.ShowUntil(15, "ui.mailbox.collected", "auctionResult.mailbox_empty");

        // 20 ore at this station's 12 a unit.
        game.Send("click ui.nav.station.services");
        // The hold shows the 20 collected units, and the price column shows 20 × 12 = 240 for
        // them.
        game.ShowUntil(15, "ui.docked", "c-credits \"240\"", "hud.cargo 20 / 200");
        game.Send("click actions.sellFor");
        // Selling adds those 240 to the 10,000 the pilot starts with, giving 10,240. The disabled
        // sell-all button then shows nothing is left to sell.
        string sold = game.ShowUntil(15, "shopResult.sold", Money(10240));
        Assert.Contains("\"ui.sellAll\" (disabled)", sold);
    }

    [Fact]
    public void TheMarketListsBothStationsAndAwayFromTheStationItOffersTheWaypoint()
    {
        using var server = Server.Start("--account", Accounts);
        using var game = Play(server, "pilot");
        game.Send("key V", "wait 1", "click ui.nav.station.market");
        // Here: crystal 38 (base 40), ore 12 (base 10); the other station wants crystal at 52.
        string market = game.ShowUntil(15, "c-credits \"38\"", "\"−5 %\"", "\"+20 %\"", "ui.station.otherStation", "stationServices.demandBadge", "\"52\"");
        // The market lists crystal above ore. The badges awaited above follow from price against
        // base: 38 of 40 is −5 %, and 12 of 10 is +20 %.
        Assert.True(market.IndexOf("\"crystal\"") < market.IndexOf("\"ore\""));

        // Out to the sample ore, beyond the docking ring.
        game.Send("key Tab", "wait 1", "tap 1260 1020");
        // Five units in the hold show that the tap sent the ship to the ore and it mined there, so
        // it is now away from the station.
        game.ShowUntil(20, "h-hold__num", "5 / 200");
        game.Send("key V", "wait 1", "click ui.nav.station.services");
        string away = game.ShowUntil(15, "ui.station.away.title", "ui.station.away.nearest", "ui.station.away.waypoint");
        // Away from the station the services page still shows the sell button, but disabled. The
        // mailbox below likewise turns its collect button off.
        Assert.Contains("\"actions.sellFor\" (disabled)", away);
        game.Send("click ui.nav.station.mailbox");
        game.ShowUntil(15, "ui.mailbox.away", "\"ui.mailbox.collect\" (disabled)");
        game.Send("click ui.nav.station.services", "wait 1", "click ui.station.away.waypoint", "wait 1");
        // Setting the waypoint closes the station screen. ShowWithout waits until "n-shell" is
        // gone while the pilot's name is still on the HUD.
        Assert.DoesNotContain("n-shell", ShowWithout(game, "n-shell", "h-name"));
        game.Send("key V", "wait 1");
        // Reopening the station screen confirms that the waypoint set by the previous step was
        // kept.
        game.ShowUntil(10, "ui.station.away.waypointSet");
    }

    [Fact]
    public void RefineStartATimedJobBuyASlotFinishItEarlyAndCollect()
    {
        using var server = Server.Start("--account", Accounts);
        using var game = Play(server, "pilot");
        game.Send("key V", "wait 1", "click ui.nav.station.mailbox", "wait 1", "click ui.mailbox.collect", "wait 1", "click ui.nav.station.crafting");
        // Before any refining the queue is empty, and at least one recipe is shown as locked.
        game.ShowUntil(15, "\"refine_ore\"", "\"cast_slugs\"", "ui.station.queueEmpty", "st-recipe--locked");

        game.Send("click stationServices.refine");
        game.ShowUntil(15, "log.refined");
        game.Send("click ui.station.startJob");
        string running = game.ShowUntil(15, "ui.station.jobStarted", "ui.station.queueFull", "ui.station.reason.running", "ui.prices.refine.finishNow");
        // The regex takes one digit after "0:5", so the running job must show between 0:50 and
        // 0:59 left.
        Assert.Matches("st-job__time .t-light \"0:5\\d\"", running);
        Assert.Contains("\"stationServices.collect\" (disabled)", running);
        // With one job running, the queue already counts as full. The notice also carries the
        // server's refusal, which the rule test further down turns into QueueFull.
        Assert.Contains("shopResult.too_many_refine_jobs", running);

        // A second slot lifts the full queue.
        game.Send("click ui.prices.markers.buy");
        // Buying the slot asks for a confirmation, and the confirm button keeps the same key.
        // Finishing early below works the same way.
        game.ShowUntil(10, "ui.prices.confirmFor");
        game.Send("click ui.prices.confirmFor");
        Assert.DoesNotContain("ui.station.queueFull", ShowWithout(game, "ui.station.queueFull", "ui.prices.done.service", Money(4850)));

        // Finishing early takes two presses, then the job is ready to collect.
        game.Send("click ui.prices.refine.finishNow");
        game.ShowUntil(10, "ui.prices.confirmFor");
        game.Send("click ui.prices.confirmFor");
        // Finishing early costs 500: the money drops from 4,850 after the slot purchase to 4,350,
        // and the job turns ready.
        game.ShowUntil(15, "ui.station.ready", "st-job--ready", Money(4350));
        game.Send("click stationServices.collect");
        game.ShowUntil(15, "log.refined", "ui.station.queueEmpty");
        game.Send("click ui.nav.station.services");
        // The services page lists laser_x2 at 300 once the job is collected.
        game.ShowUntil(15, "k-kv__k \"laser_x2\"", "k-kv__v \"300\"");
    }

    [Fact]
    public void AContractIsAcceptedTrackedAndAbandoned()
    {
        using var server = Server.Start("--account", Accounts);
        using var game = Play(server, "pilot");
        game.Send("key V", "wait 1", "click ui.nav.station.contracts");
        string board = game.ShowUntil(15, "\"20 × ore\"", "\"5 × raider\"", "\"shop.needsLevel\" (disabled)");
        // Splitting on the accept label gives one more piece than there are matches, so Length − 1
        // counts two accept buttons. The third offer needs a higher level and is disabled.
        Assert.Equal(2, board.Split("\"quest.accept\"").Length - 1);

        game.Send("click quest.accept");
        game.ShowUntil(15, "ui.contracts.track", "\"0 / 20\"", "quest.abandon");
        game.Send("click ui.contracts.track");
        game.ShowUntil(15, "\"ui.contracts.track\" (disabled)");
        game.Send("click quest.abandon");
        // After the abandon, ShowWithout waits until the abandon button is gone, and the board is
        // back to the same two accept buttons.
        string after = ShowWithout(game, "quest.abandon", "\"20 × ore\"", "\"quest.accept\"");
        Assert.DoesNotContain("quest.abandon", after);
        Assert.Equal(2, after.Split("\"quest.accept\"").Length - 1);
    }

    // Ore collected counts toward the accepted mining contract and ore quest.
    [Fact]
    public void CollectedOreMovesTheMiningContractAndTheOreQuestOnTheHudTheQuestsPageAndTheBoard()
    {
        using var server = Server.Start("--account", Accounts);
        using var game = Play(server, "pilot");
        game.Send("key V", "wait 1", "click ui.nav.station.contracts");
        game.ShowUntil(15, "\"20 × ore\"", "quest.accept");
        game.Send("click quest.accept");
        game.ShowUntil(15, "\"0 / 20\"", "quest.abandon");
        // The quests page offers the two dailies, the raider hunt, then the ore run.
        game.Send("key Escape", "wait 1", "key J", "wait 1");
        // Key J opens the quests page, where the ore run must be listed.
        game.ShowUntil(15, "\"q_ore_run\"", "quest.accept");
        // "@4" picks the fourth accept button on the page, which the order in the comment above
        // makes the ore run.
        game.Send("click quest.accept @4");
        game.ShowUntil(15, "\"0 / 10\"", "\"0 / 20\"");

        game.Send("key Tab", "wait 1", "tap 1260 1020");
        // One mining run of 5 ore moves both HUD trackers: 5 of the contract's 20 and 5 of the
        // quest's 10.
        game.ShowUntil(20, "h-hold__num \"5 / 200\"", "h-quest__num .shadow \"5 / 20\"", "h-quest__num .shadow \"5 / 10\"");
        game.Send("key J", "wait 1");
        // The quests page shows the same progress as the HUD trackers.
        game.ShowUntil(15, "k-bar__value \"5 / 20\"", "k-bar__value \"5 / 10\"");
        game.Send("key Escape", "wait 1", "key V", "wait 1", "click ui.nav.station.contracts");
        // The contract board shows the same progress under the pilot's own contracts.
        game.ShowUntil(15, "ui.contracts.yours", "k-bar__value \"5 / 20\"");
    }

    [Fact]
    public void AListingWithItsFeeAndBandIsBoughtByAnotherPilotAndTheMoneyArrivesInTheMailbox()
    {
        using var server = Server.Start("--account", Accounts);
        using var pilot = Play(server, "pilot");
        pilot.Send("key V", "wait 1", "click ui.nav.station.auction");
        pilot.ShowUntil(15, "\"10 × crystal\"", "\"100 × laser_x2\"", "\"1 × engine_mk1\"");

        // The first sellable is 20 rockets at 50: fee 2 % (at least 10), sale fee 5 %, band 50-300 %.
        pilot.Send("click ui.auction.create");
        // For 20 rockets at 50 the value is 1,000. The 2 % fee is 20, the 5 % sale fee leaves 950,
        // and the 50-300 % band is 500 – 3,000.
        pilot.ShowUntil(15, "ui.auction.fee", "k-kv__v \"20\"", "k-kv__v \"950\"", "k-kv__v \"500 – 3,000\"");
        pilot.Send("type ui.auction.quantity 10", "type ui.auction.buyoutPrice 5000");
        // For 10 rockets at a buyout of 5,000: the fee is 100 and the payout 4,750. The band over
        // 10 × 50 = 500 is 250 – 1,500, so 5,000 lies outside it and the band shows in the danger
        // style.
        pilot.ShowUntil(10, "k-kv__v \"100\"", "k-kv__v \"4,750\"", "k-kv__v .c-danger \"250 – 1,500\"");
        pilot.Send("type ui.auction.buyoutPrice 400");
        // At 400 the 2 % fee would be 8, so the minimum of 10 applies. The payout is 400 − 20 =
        // 380, and 400 now lies inside the band.
        pilot.ShowUntil(10, "k-kv__v \"10\"", "k-kv__v \"380\"", "k-kv__v \"250 – 1,500\"");
        pilot.Send("click ui.auction.put");
        // Listing takes the fee at once: 10,000 − 10 = 9,990.
        pilot.ShowUntil(15, "ui.auction.done.create", "\"10 × rocket_r1\"", "ui.auction.cancel", Money(9990));

        // A bid on the trader's ammo holds the money and puts the pilot on top.
        pilot.Send("click ui.auction.market", "wait 1", "click ui.auction.sort.cheapest", "wait 1", "click ui.auction.bid", "wait 1", "click ui.auction.placeBid", "wait 1", "click ui.auction.bids");
        // The bid holds 800 of the pilot's money: 9,990 − 800 = 9,190.
        pilot.ShowUntil(15, "ui.auction.done.bid", "\"100 × laser_x2\"", "ui.auction.highest", Money(9190));

        using var mate = Play(server, "mate");
        mate.Send("key V", "wait 1", "click ui.nav.station.auction", "wait 1", "click ui.auction.sort.newest");
        mate.ShowUntil(15, "\"10 × rocket_r1\"");
        mate.Send("click ui.auction.buyNow");
        // The mate pays the 400 buyout from the starting 10,000, leaving 9,600. The bought rockets
        // go to the mate's mailbox.
        mate.ShowUntil(15, "ui.auction.done.buyout", Money(9600));
        mate.Send("click ui.nav.station.mailbox");
        mate.ShowUntil(15, "\"10 × rocket_r1\"");

        // A listing without bids is withdrawn after a confirmation; its items go to the mailbox.
        pilot.Send("click ui.auction.create", "wait 1", "click ui.auction.put");
        // Another 10 in fee leaves 9,180.
        pilot.ShowUntil(15, "ui.auction.done.create", "ui.auction.cancel", Money(9180));
        // Withdrawing asks for confirmation; the short wait gives the dialog time to appear before
        // its button is clicked.
        pilot.Send("click ui.auction.cancel", "wait 0.3", "click ui.social.really");
        pilot.ShowUntil(15, "ui.auction.done.cancel", "ui.auction.emptyMine");

        pilot.Send("click ui.nav.station.mailbox");
        pilot.ShowUntil(15, "ui.mailbox.money", "\"10 × rocket_r1\"");
        pilot.Send("click ui.mailbox.collectAll");
        // Collecting everything adds the 380 payout from the mate's purchase: 9,180 + 380 = 9,560.
        pilot.ShowUntil(15, "ui.mailbox.collected", Money(9560));
    }

    [Fact]
    public void ALetterWithMoneyAndAnItemReachesTheOtherPilotWhoTakesTheAttachmentsAndDeletesIt()
    {
        using var server = Server.Start("--account", Accounts);
        using var mate = Play(server, "mate");
        using var pilot = Play(server, "pilot");
        pilot.Send("key G", "wait 1", "click ui.nav.social.mail");
        pilot.ShowUntil(15, "\"welcome\"", "ui.mail.write");
        pilot.Send("click ui.mail.write", "wait 1", "type ui.mail.recipient mate", "type ui.mail.subject Supplies",
            "type ui.mail.body For the run", "type ui.mail.money 1000", "type ui.mail.quantity 5", "click ui.mail.add");
        // Postage: 20, and 10 a line for the money and the rockets, and 0.25 % of the money (at least 1).
        pilot.ShowUntil(15, "\"5 × rocket_r1\"", "k-kv__v \"42\"");
        pilot.Send("click ui.mail.send");
        // Sending takes the 1,000 and the 42 postage from 10,000, leaving 8,958. The 42 is 20 + 2
        // × 10 + 2, with 0.25 % of 1,000 shown as 2.
        pilot.ShowUntil(15, "ui.mail.sent", Money(8958));

        mate.Send("key G", "wait 1", "click ui.nav.social.mail");
        // The letter's line shows the sender together with the expiry text.
        mate.ShowUntil(15, "\"Supplies\"", "\"pilot  ·  ui.mail.expires\"");
        mate.Send("click Supplies");
        mate.ShowUntil(15, "\"For the run\"", "ui.mailbox.money", "\"5 × rocket_r1\"");
        mate.Send("click ui.mail.collect");
        // Taking the attachments adds the 1,000 to the mate's 10,000.
        mate.ShowUntil(15, "mail.attachmentTaken", Money(11000));
        mate.Send("click ui.mail.delete");
        // Deleting the letter removes it from the list, while the welcome letter stays.
        Assert.DoesNotContain("Supplies", ShowWithout(mate, "Supplies", "ui.mail.deleted", "\"welcome\""));
    }

    // The game master's console in its command-line mode (key P, then Ctrl+Shift+K), one command a line.
    static void GameMaster(Game game, params string[] commands)
    {
        // Key P opens the console, and Ctrl+Shift+K switches it to the command-line input this
        // helper types into.
        game.Send("key P", "wait 1", "key Ctrl+Shift+K");
        game.ShowUntil(10, "adm-inrow--cli");
        // Each command is typed into the field found by its placeholder key and sent with Enter;
        // the half-second wait paces the commands.
        foreach (var command in commands) game.Send("type ui.admin.cli.placeholder " + command, "key Enter", "wait 0.5");
        // Waits for the last command to show as succeeded. commands[^1] needs at least one
        // command; with none it throws.
        game.ShowUntil(15, "adm-entry__cmd \"" + commands[^1] + "\"", "adm-entry--ok");
        game.Send("key Escape", "wait 1");
    }

    [Fact]
    public void ClanStorageTakesADepositSendsAWithdrawalToTheMailboxAndShowsTheClansLevelAndMissions()
    {
        using var server = Server.Start("--account", Accounts);
        using var game = Play(server, "pilot");
        game.Send("key V", "wait 1");
        // Without a clan, the station navigation has no clan storage tab.
        Assert.DoesNotContain("ui.nav.station.clanstore", game.ShowUntil(15, "ui.nav.station.mailbox"));

        // Founding a clan (all of the 10,000) offers the station's clan storage tab.
        game.Send("key G", "wait 1", "click ui.nav.social.clan", "wait 1", "type clan.createNamePlaceholder Star Guild",
            "type clan.createTagPlaceholder SG", "click clan.createButton");
        // The clan name and tag show once the clan is founded.
        game.ShowUntil(15, "[SG] Star Guild");
        game.Send("key Escape", "wait 1", "key V", "wait 1", "click ui.nav.station.clanstore");
        // What may go in: neither the infinite laser_x1 nor the fitted modules.
        string storage = game.ShowUntil(15, "ui.clan2.storage.empty", "\"rocket_r1  ·  20\"", "\"laser_x2  ·  200\"");
        // The "  ·" suffix matches only a deposit row, so a laser_x1 or _mk1 row fails the check.
        Assert.DoesNotContain("laser_x1  ·", storage);
        Assert.DoesNotContain("_mk1  ·", storage);
        game.Send("type ui.clan2.storage.amountOf 5", "click ui.clan2.storage.put");
        // Depositing 5 of the 20 rockets puts 5 into storage of capacity 5,000 and leaves 15 on
        // the ship. A "deposit" entry appears in the storage log.
        game.ShowUntil(15, "ui.clan2.done.deposit", "\"5 / 5,000\"", "\"rocket_r1  ·  15\"", "\"deposit\"");

        // The row's take opens the amount form below the rows, whose own take button is the second.
        game.Send("click ui.clan2.storage.take", "wait 1", "type ui.clan2.storage.amountOf 3", "click ui.clan2.storage.take @2");
        // Taking 3 leaves 2 in storage and logs a "withdraw". The 3 rockets are sent as a
        // delivery, which the mailbox check below confirms.
        game.ShowUntil(15, "ui.clan2.done.withdraw", "\"2 / 5,000\"", "\"withdraw\"", "\"3 × rocket_r1\"");
        game.Send("click ui.clan2.tab.level");
        // A new clan is at level 1 with 0 of 1000 points and 1 of 20 members.
        game.ShowUntil(15, "ui.clan2.level.title", "t-72 .t-light \"1\"", "k-bar__value \"0 / 1000\"", "k-kv__v \"1 / 20\"", "ui.clan2.level.current");
        game.Send("click ui.clan2.tab.missions");
        game.ShowUntil(15, "\"clan_mining\"", "\"clan_hunt\"", "\"0 / 500\"", "\"20 × crystal\"", "ui.clan2.missions.endsIn");
        game.Send("click ui.nav.station.mailbox");
        // The mailbox holds the withdrawn rockets beside the 20-ore delivery that was never
        // collected.
        game.ShowUntil(15, "\"3 × rocket_r1\"", "\"20 × ore\"");

        // Away from the station nothing goes in.
        game.Send("key Tab", "wait 1", "tap 1260 1020");
        game.ShowUntil(20, "h-hold__num", "5 / 200");
        game.Send("key V", "wait 1", "click ui.nav.station.clanstore");
        // Away from the station the storage asks the pilot to dock first, and the put button is
        // disabled.
        game.ShowUntil(15, "ui.clan2.storage.dockFirst", "\"ui.clan2.storage.put\" (disabled)");
    }

    // The founder lets only officers take out; a member's storage then names the rank it needs.
    [Fact]
    public void TheFounderLeavesWithdrawalsToOfficersAndAMemberReadsTheRankNeeded()
    {
        using var server = Server.Start("--account", Accounts);
        using var pilot = Play(server, "pilot");
        using var mate = Play(server, "mate");
        pilot.Send("key G", "wait 1", "click ui.nav.social.clan", "wait 1", "type clan.createNamePlaceholder Star Guild",
            "type clan.createTagPlaceholder SG", "click clan.createButton");
        pilot.ShowUntil(15, "[SG] Star Guild");
        // The founder invites the second pilot by name; the mate's clan page then offers to
        // accept.
        pilot.Send("type clan.invitePlaceholder mate", "click clan.inviteButton");
        mate.Send("key G", "wait 1", "click ui.nav.social.clan");
        mate.ShowUntil(15, "clan.accept");
        mate.Send("click clan.accept", "wait 1", "key Escape", "wait 1", "key V", "wait 1", "click ui.nav.station.clanstore");
        // As a plain member the mate sees the member rank and can still deposit.
        mate.ShowUntil(15, "k-kv__v \"clan.role_member\"", "ui.clan2.storage.put");

        pilot.Send("key Escape", "wait 1", "key V", "wait 1", "click ui.nav.station.clanstore");
        // On the founder's storage screen, the rank tab for who may withdraw starts on member.
        pilot.ShowUntil(15, "k-tab .k-tab--active \"clan.role_member\"");
        pilot.Send("click clan.role_officer");
        pilot.ShowUntil(15, "k-kv__v \"clan.role_officer\"", "k-tab .k-tab--active \"clan.role_officer\"");
        // The mate's open storage screen changes without any input from the mate: it now says
        // which rank is needed and shows officer.
        mate.ShowUntil(15, "ui.clan2.storage.rankNeeded", "k-kv__v \"clan.role_officer\"");
    }

    [Fact]
    public void RepairsAndResupplyPayForWhatTheGameMasterTookFromTheShip()
    {
        // "--admin pilot" gives the pilot the game master's console, which GameMaster below uses.
        using var server = Server.Start("--account", Accounts, "--admin", "pilot");
        using var game = Play(server, "pilot");
        game.Send("key V", "wait 1", "click ui.nav.station.services");
        // A ship with nothing to repair shows the repair-done text, and repair-all is disabled.
        game.ShowUntil(15, "ui.base.repairDone", "\"ui.repairAll\" (disabled)");
        game.Send("key Escape", "wait 1");
        // The 100,000 in money covers the repair and resupply prices that follow.
        GameMaster(game, "money pilot 100000", "hull pilot 400", "shield pilot 50");

        // Hull 600 at 2, shield 100 at 1, both at once 20 % off; energy repairs are free in this economy.
        game.Send("key V", "wait 1", "click ui.nav.station.services");
        // Hull 600 × 2 = 1,200 and shield 100 × 1 = 100. Both together are 1,300 × 0.8 = 1,040.
        game.ShowUntil(15, "\"400 / 1000\"", "k-btn__label \"1,200\"", "\"50 / 150\"", "k-btn__label \"100\"",
            "t-light \"1,040\"", "shopResult.repair_energy_free");
        // Clicks the button by its label, 1,200, which repairs the hull alone at full price.
        game.Send("click 1,200");
        // 100,000 − 1,200 = 98,800. Repair-all now covers only the shield: 100 × 0.8 = 80.
        game.ShowUntil(15, "\"1000 / 1000\"", "t-light \"80\"", Money(98800));
        // "@2" picks the second repair-all button on the page.
        game.Send("click ui.repairAll @2");
        // The shield repair costs 80: 98,800 − 80 = 98,720.
        game.ShowUntil(15, "\"150 / 150\"", "ui.base.repairDone", Money(98720));

        // Up to the stack of 1,000: 800 laser_x2 at 10 and 980 rockets at 50.
        game.Send("click stationServices.resupply");
        // Resupply costs 800 × 10 + 980 × 50 = 57,000, and 98,720 − 57,000 = 41,720.
        string full = game.ShowUntil(15, Money(41720));
        // The split counts two values of 1,000, one for each ammunition stack.
        Assert.Equal(2, full.Split("k-kv__v \"1,000\"").Length - 1);
    }

    [Fact]
    public void TheHudStationBarSellsTheHoldAndOverhaulsTheShipAndTheDockOfferOpensTheStation()
    {
        using var server = Server.Start("--account", Accounts, "--admin", "pilot");
        using var game = Play(server, "pilot");
        // Docked with an empty hold and a whole ship, the HUD bar offers the dock entry but
        // neither selling nor an overhaul.
        string docked = game.ShowUntil(15, "ui.docked", "h-ctx__title .nowrap \"ui.nav.dock.station\"", "h-ctx__detail .nowrap \"haven_station\"");
        Assert.DoesNotContain("actions.sellFor", docked);
        Assert.DoesNotContain("stationServices.overhaulFor", docked);
        game.Send("click ui.nav.dock.station");
        game.ShowUntil(15, "n-head__title .nowrap \"ui.nav.station\"");

        game.Send("click ui.nav.station.mailbox", "wait 1", "click ui.mailbox.collect", "wait 1", "key Escape");
        // The sell button appears on the HUD bar once the collected ore is in the hold.
        game.ShowUntil(15, "h-hold__num \"20 / 200\"", "actions.sellFor");
        game.Send("click actions.sellFor");
        // The sale is reported in a toast, and 10,000 + 240 = 10,240.
        game.ShowUntil(15, "h-toast .glass \"shopResult.sold\"", "h-hold__num \"0 / 200\"", Money(10240));

        // Hull 300 short: 600, 20 % off.
        GameMaster(game, "hull pilot 700");
        // The overhaul button appears once the hull is below its maximum.
        game.ShowUntil(15, "h-side__num \"700\"", "stationServices.overhaulFor");
        game.Send("click stationServices.overhaulFor");
        // Hull 300 × 2 = 600, and 20 % off makes 480, so 10,240 − 480 = 9,760. The button goes
        // away once the hull is full.
        Assert.DoesNotContain("stationServices.overhaulFor", ShowWithout(game, "stationServices.overhaulFor", "h-side__num--4 \"1000\"", Money(9760)));

        // Out to the sample ore: no station bar and no dock offer.
        game.Send("tap 1260 1020");
        // With 5 ore mined, the ship has left the station, and ShowWithout waits until the dock
        // offer is gone.
        string away = ShowWithout(game, "ui.nav.dock.station", "h-hold__num \"5 / 200\"");
        Assert.DoesNotContain("ui.nav.dock.station", away);
        Assert.DoesNotContain("ui.docked", away);
    }

    // ---- the rules --------------------------------------------------------------------------------

    static readonly MethodInfo handle = typeof(GameSession).GetMethod("Handle", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// A session created this way has no server connection, so it only knows what Receive feeds it.
    /// </summary>
    static GameSession Session() => new GameObject("session").AddComponent<GameSession>();

    // The session leaves the engine's frames, which other tests run, once a rule test is done.
    static void Done(GameSession session) => UnityEngine.Object.DestroyImmediate(session.gameObject);

    /// <summary>
    /// Handle is found once by name and called through reflection, taking the same path as a
    /// message from the server. A failure inside it arrives wrapped in TargetInvocationException.
    /// </summary>
    static void Receive(GameSession session, ServerMessage message) => handle.Invoke(session, new object[] { message });

    /// <summary>
    /// Now reads the clock again at every use, so two uses in one expression can differ by a few
    /// milliseconds; the InRange bounds allow for that.
    /// </summary>
    static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    [Fact]
    public void TheStationClockTakesTheOffsetOfThePongWithTheShortestRoundTripAndJobsCountDownByIt()
    {
        var session = Session();
        var store = new StationStore(session);
        // Before any pong the store counts down by the local clock, so a job due in 40 s shows
        // between 38 and 40.
        Assert.False(store.ClockSynced);
        var job = new RefineJobInfo { Id = 1, RecipeId = "r", ReadyAtUnixMs = Now + 40_000 };
        Assert.InRange(store.RemainingSeconds(job), 38, 40);

        // Sent 400 ms ago, the server a minute ahead: offset = server + half the round trip - now.
        Receive(session, new ServerMessage { Pong = new Pong { ClientTimeUnixMs = Now - 400, ServerTimeUnixMs = Now + 60_000 } });
        Assert.True(store.ClockSynced);
        // The offset comes to (now + 60,000) + 200 − now = 60,200, inside 59,200..60,400.
        Assert.InRange(store.ServerNowMs() - Now, 59_200, 60_400);
        // With the server a minute ahead, the job due 40 s from now is already ready, and no time
        // is left.
        Assert.True(store.IsReady(job));
        Assert.Equal(0, store.RemainingSeconds(job));

        // A quicker round trip wins; a slower one after it does not.
        Receive(session, new ServerMessage { Pong = new Pong { ClientTimeUnixMs = Now - 20, ServerTimeUnixMs = Now + 30_000 } });
        // This pong's 900 ms round trip is slower than the 20 ms one kept, so its offset of about
        // −89,550 is ignored.
        Receive(session, new ServerMessage { Pong = new Pong { ClientTimeUnixMs = Now - 900, ServerTimeUnixMs = Now - 90_000 } });
        // The 20 ms trip gives 30,000 + 10 = 30,010.
        Assert.InRange(store.ServerNowMs() - Now, 29_000, 30_500);
        Assert.False(store.IsReady(job));
        // 40,000 − 30,010 leaves about 9,990 ms, shown as 9 to 11 seconds.
        Assert.InRange(store.RemainingSeconds(job), 9, 11);
        Done(session);
    }

    [Fact]
    public void TheRefineQueueIsFullAtTheJobLimitOrWithoutOneFromTheCountTheServerRefusedAt()
    {
        var session = Session();
        var store = new StationStore(session);
        var state = new PlayerState { RefineJobLimit = 2, AtStation = false };
        state.RefineJobs.Add(new RefineJobInfo { Id = 1, RecipeId = "r", ReadyAtUnixMs = Now + 60_000 });
        Receive(session, new ServerMessage { PlayerState = state });
        // With a limit of 2 and one job running, the queue is not full.
        Assert.False(store.QueueFull);
        state = state.Clone();
        state.RefineJobLimit = 1;
        Receive(session, new ServerMessage { PlayerState = state });
        // Lowering the limit to 1 with the same job fills the queue.
        Assert.True(store.QueueFull);

        // No limit known: only a refusal for too many jobs fills the queue, until a job is gone.
        state = state.Clone();
        state.RefineJobLimit = 0;
        Receive(session, new ServerMessage { PlayerState = state });
        Assert.False(store.QueueFull);
        // A StartRefine refusal with the reason "too_many_refine_jobs" marks the queue full. It
        // also sets a warning notice keyed "shopResult." plus the reason.
        Receive(session, new ServerMessage { ShopResult = new ShopResult { Kind = ShopActionKind.StartRefine, Reason = "too_many_refine_jobs" } });
        Assert.True(store.QueueFull);
        Assert.Equal("shopResult.too_many_refine_jobs", store.NoticeText);
        Assert.Equal(K.NoticeTone.Warning, store.NoticeTone);
        state = state.Clone();
        state.RefineJobs.Clear();
        Receive(session, new ServerMessage { PlayerState = state });
        state = state.Clone();
        state.RefineJobs.Add(new RefineJobInfo { Id = 2, RecipeId = "r", ReadyAtUnixMs = Now + 60_000 });
        Receive(session, new ServerMessage { PlayerState = state });
        // The state with no jobs ended the refusal, so the single new job after it does not fill
        // the queue.
        Assert.False(store.QueueFull);
        Done(session);
    }

    [Fact]
    public void TheOverhaulIsTheDiscountedRepairsFlooredWithoutEnergyInALiveEconomyPlusTheFirstOpenDroneRebuild()
    {
        var session = Session();
        var catalogue = new Catalogue { Version = "o1", RepairHullPricePerPoint = 2, RepairShieldPricePerPoint = 1, RepairEnergyPricePerPoint = 3, OverhaulDiscountFraction = 0.7 };
        catalogue.Ships.Add(new ShipTypeInfo { Id = "scout" });
        var delta = new DeltaSnapshot { Tick = 1, Full = true };
        delta.Entities.Add(new EntityDelta { EntityId = 7, Kind = EntityKind.Ship, X = 10, Y = 10, Hull = 920, MaxHull = 1000, Shield = 140, MaxShield = 150 });
        var state = new PlayerState { Energy = 96.5, MaxEnergy = 100, ActiveShipId = "scout" };
        // Welcome names entity 7 as the player's own ship, and the delta then reports its hull
        // 920/1000 and shield 140/150.
        Receive(session, new ServerMessage { Welcome = new Welcome { SectorId = "s1", EntityId = 7, TickRateHz = 10, SnapshotRateHz = 10, SectorWidth = 1000, SectorHeight = 1000 } });
        Receive(session, new ServerMessage { Catalogue = catalogue });
        Receive(session, new ServerMessage { PlayerState = state });
        Receive(session, new ServerMessage { Delta = delta });
        // Runs up to 100 engine frames, 10 ms apart, until the session has its own ship from the
        // delta. The prices below depend on it.
        for (int i = 0; i < 100 && !session.HasSelf; i++) { EngineHost.RunFrame(); Thread.Sleep(10); }

        // No energy pool on any ship: 3.5 missing points cost 4; (160 + 10 + 12) × 0.7 = 127.4.
        Assert.Equal(12, session.RepairPrice(ShopActionKind.RepairEnergy));
        // The sum is 80 × 2 = 160 for the hull, 10 × 1 = 10 for the shield and 12 for energy: 182
        // × 0.7 = 127.4, counted as 127.
        Assert.Equal(127, session.OverhaulPrice());
        // With a pool energy is repaired free; 170 × 0.7 comes out a hair under 119 and still counts as 119.
        catalogue = catalogue.Clone();
        catalogue.Version = "o2";
        // This new catalogue version gives the ship type an energy pool, which makes the energy
        // repair free.
        catalogue.Ships[0].MaxEnergy = 100;
        Receive(session, new ServerMessage { Catalogue = catalogue });
        Assert.Equal(0, session.RepairPrice(ShopActionKind.RepairEnergy));
        Assert.Equal(119, session.OverhaulPrice());

        // The first rebuild quote on offer adds its money prices.
        state = state.Clone();
        // The quote marked unavailable comes first and is skipped. The open quote after it sets
        // the rebuild price and the drone count.
        var closed = new ServiceQuote { Service = "drone_rebuild", Grants = 5, Unavailable = true };
        closed.Prices.Add(new Price { Currency = Currency.Money, Amount = 900 });
        var open = new ServiceQuote { Service = "drone_rebuild", Grants = 2 };
        open.Prices.Add(new Price { Currency = Currency.Money, Amount = 300 });
        open.Prices.Add(new Price { Currency = Currency.Premium, Amount = 5 });
        state.ServiceQuotes.Add(new[] { closed, open });
        Receive(session, new ServerMessage { PlayerState = state });
        // The overhaul is now 119 + 300 = 419. The premium price of 5 is not added.
        Assert.Equal(419, session.OverhaulPrice());
        Assert.Equal(300, session.DroneRebuildPrice(out int drones));
        Assert.Equal(2, drones);
        Done(session);
    }

    [Fact]
    public void PostageIsTheBaseALineEachWithMoneyAsOneAndAShareOfTheMoneyOfAtLeastOne()
    {
        var session = Session();
        var store = MailStore.For(session);
        // Until any mail rules arrive, postage is 0.
        Assert.Equal(0, store.Postage(2, 1000));
        var rules = new MailRulesInfo { PostageBase = 20, PostagePerAttachmentLine = 10, PostageMoneyBp = 25 };
        Receive(session, new ServerMessage { MailInbox = new MailInbox { Rules = rules } });
        Assert.Equal(20, store.Postage(0, 0));
        // Two item lines plus the money as a third make 3 × 10. 25 basis points of 50,000 is 125.
        Assert.Equal(20 + 30 + 125, store.Postage(2, 50_000));
        // Money of 100 alone counts as one line, and its share of 0.25 is raised to the minimum of
        // 1.
        Assert.Equal(20 + 10 + 1, store.Postage(0, 100));
        // An inbox without rules keeps the ones known.
        Receive(session, new ServerMessage { MailInbox = new MailInbox() });
        // One line on the kept rules: 20 + 10 = 30.
        Assert.Equal(30, store.Postage(1, 0));
        Done(session);
    }
}
