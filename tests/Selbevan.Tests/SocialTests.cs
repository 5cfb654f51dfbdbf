/*
 * Runs chat, friends, groups, clans, player cards and trades with two or three games against one
 * started server, then checks the rules behind them directly on client classes. Pilots holds the
 * shared steps. It starts and logs in games, gets each past the faction and name pickers, finds a
 * chat line as a click would name it, and opens a social tab. The game tests alternate Send
 * scripts with ShowUntil on each pilot's screen, and poll the server's output for reports.
 * SocialRuleTests runs alone. It builds sessions on GameObjects it destroys after each test and
 * feeds them server messages through the private Handle method.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using Priviria.V1;
using Selbevan.Client;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace Selbevan.Tests;

// Two or three pilots against one server stand-in, each through the game's own screens.
static class Pilots
{
    /// <summary>
    /// Comma-separated user:password pairs; Fly logs in with secret123, so every name here must use
    /// it.
    /// </summary>
    public const string Accounts = "alice:secret123,bob:secret123,carol:secret123";

    // Each game from its start past the faction and name pickers onto the flight HUD, the handbook's card put away.
    public static Game[] Play(Server server, params string[] users)
    {
        // The lambda ignores the user: games start unnamed and log in later, in Fly.
        var games = users.Select(_ => Game.Start(server.Url)).ToArray();
        Fly(games, users, "h-hold__num");
        // Dismisses the handbook card that a new pilot meets on the HUD.
        foreach (var game in games) game.Send("click ui.handbook.gotIt");
        return games;
    }

    // Each started game logged in as its user, past the faction and name pickers that a new account
    // meets, until the flight HUD shows the words.
    public static void Fly(Game[] games, string[] users, params string[] hud)
    {
        // Every game is logged in before any is waited on, and each picker step is done for all
        // games before the next, so their loading overlaps.
        for (int i = 0; i < games.Length; i++) games[i].LogIn(users[i], "secret123");
        foreach (var game in games)
        {
            game.ShowUntil(40, "factionPicker.confirm");
            // Every pilot takes the ember faction.
            game.Send("click ember", "click factionPicker.confirm");
        }
        foreach (var game in games)
        {
            game.ShowUntil(20, "namePicker.later");
            // Skips naming for now.
            game.Send("click namePicker.later");
        }
        foreach (var game in games) game.ShowUntil(20, hud);
    }

    public static Game Fly(Game game, string user, params string[] hud)
    {
        // Single-game form that returns the same game, so callers such as Docked can chain it.
        Fly(new[] { game }, new[] { user }, hud);
        return game;
    }

    // The open chat's line from SENDER that says BODY, as the player's click names it (no markup).
    public static string ChatLine(Game game, string sender, string body)
    {
        // A chat line renders as the sender, the close of a colour tag, three spaces, then the
        // body.
        string screen = game.ShowUntil(20, sender + "</color>   " + body);
        // Finds the clickable line element whose quoted text contains the sender and body, escaped
        // as literal text, and captures that whole quoted text.
        var line = Regex.Match(screen, "h-chat__line--pick \"(.*" + Regex.Escape(sender + "</color>   " + body) + ".*)\"");
        // Strips every tag, so a line such as "<color=...>alice</color>   got it" becomes plain
        // text a click command can match.
        return Regex.Replace(line.Groups[1].Value, "<[^>]*>", "");
    }

    // The shell's social area on one of its tabs.
    public static void Social(Game game, string tab)
    {
        // Tab opens the shell before the social nav entry and the tab are clicked.
        game.Send("key Tab", "wait 0.5", "click ui.nav.social", "wait 0.3", "click ui.nav.social." + tab);
    }
}

public class SocialTests
{
    [Fact]
    public void ChatReachesItsChannelWhispersAreAnsweredLongLinesAreCutAndHistoryGreetsALateJoiner()
    {
        using var server = Server.Start("--account", Pilots.Accounts);
        var games = Pilots.Play(server, "alice", "bob");
        using var alice = games[0];
        using var bob = games[1];

        // /r before anyone whispered and /w without a message are refused at the field.
        alice.Send("key Enter", "wait 0.5", "type chat.placeholder /r anyone there", "key Enter");
        // /r with nobody to answer and /w with a name only are refused locally with their own
        // keys.
        alice.ShowUntil(10, "ui.chat.nobodyToReply");
        alice.Send("type chat.placeholder /w bob", "key Enter");
        alice.ShowUntil(10, "ui.chat.whisperUsage");

        alice.Send("type chat.placeholder hello sector", "key Enter");
        bob.Send("key Enter");
        // Bob sees the channel message once his chat is open.
        bob.ShowUntil(15, "alice</color>   hello sector");

        bob.Send("type chat.placeholder /w alice psst", "key Enter");
        // Bob's whisper shows on alice's screen as a direct channel with one unread line.
        alice.ShowUntil(15, "chat.channelDirect\"", "h-chat__unread \"1\"");
        alice.Send("click chat.channelDirect");
        alice.ShowUntil(10, "bob</color>   psst");
        alice.Send("type chat.placeholder /r got it", "key Enter");
        bob.ShowUntil(15, "alice</color>   got it");
        // /r goes back to the last whisperer, bob. Bob's direct channel shows his own whisper with
        // an arrow before the recipient.
        Assert.Contains("→ alice</color>   psst", bob.ShowUntil(5, "chat.channelDirect"));

        // The field holds at most the catalogue's 200 characters; the rest never leaves.
        alice.Send("type chat.placeholder " + new string('x', 250), "key Enter");
        string seen = bob.ShowUntil(15, "alice</color>   " + new string('x', 200) + "\"");
        // Of 250 typed characters exactly 200 arrive, ending at the closing quote, and no
        // 201-character run appears.
        Assert.DoesNotContain(new string('x', 201), seen);

        // The line's player card reports the line to the server.
        bob.Send("click " + Pilots.ChatLine(bob, "alice", "got it"), "wait 1", "click chat.report");
        bob.ShowUntil(10, "got it  <color=#7C8798><size=10>chat.reported");
        // Polls the server's output for up to 20 x 250 ms, five seconds, since the report arrives
        // asynchronously.
        for (int i = 0; i < 20 && !server.Output.Contains("[report] bob reports chat line"); i++) Thread.Sleep(250);
        Assert.Contains("[report] bob reports chat line", server.Output);
        Assert.Contains(": got it", server.Output);

        using var carol = Pilots.Play(server, "carol")[0];
        carol.Send("key Enter");
        // Carol joins after the message was sent and still sees it on opening chat.
        carol.ShowUntil(15, "alice</color>   hello sector");
    }

    [Fact]
    public void FriendRequestIsAcceptedBlockedAndUnblockedAndAnUnknownNameIsRefused()
    {
        using var server = Server.Start("--account", Pilots.Accounts);
        var games = Pilots.Play(server, "alice", "bob");
        using var alice = games[0];
        using var bob = games[1];

        Pilots.Social(alice, "friends");
        alice.Send("type friends.addPlaceholder nobody_here", "click friends.addButton", "wait 0.3", "key Escape");
        // The unknown name comes back as an error toast; Escape had closed the shell.
        alice.ShowUntil(10, "h-toast--error", "apiError.UNKNOWN_ERROR");
        // A refused name stays in the field; an accepted one leaves it.
        alice.Send("key Tab");
        // After reopening, the refused name is still in the field.
        alice.ShowUntil(10, "friends.addPlaceholder\" = \"nobody_here\"");
        alice.Send("type friends.addPlaceholder bob", "click friends.addButton");
        // Bob's name empties the field, and an outgoing request is listed.
        alice.ShowUntil(10, "friends.outgoingTitle", "friends.addPlaceholder\" = \"\"");

        Pilots.Social(bob, "friends");
        bob.ShowUntil(15, "friends.incomingTitle", "friends.accept");
        bob.Send("click friends.accept");
        bob.ShowUntil(10, "ui.social.friendsCount");
        Assert.Contains("\"alice\"", bob.ShowUntil(10, "friends.online"));
        // After bob accepts, both see a friend count and an online entry, with alice named on
        // bob's side.
        alice.ShowUntil(10, "ui.social.friendsCount", "friends.online");

        // Blocking takes the name from the add field and asks for confirmation first.
        bob.Send("type friends.addPlaceholder alice", "click friends.block", "wait 0.3", "click ui.social.really");
        bob.ShowUntil(10, "friends.blockedTitle", "friends.unblock");
        alice.ShowUntil(10, "ui.social.friendsEmpty");
        bob.Send("click friends.unblock");
        // Unblocking does not restore the friendship: bob has no friends and no requests.
        bob.ShowUntil(10, "ui.social.friendsEmpty", "ui.social.noRequests");
    }

    [Fact]
    public void GroupInviteIsAcceptedAndTheLeaderKicks()
    {
        using var server = Server.Start("--account", Pilots.Accounts);
        var games = Pilots.Play(server, "alice", "bob");
        using var alice = games[0];
        using var bob = games[1];

        Pilots.Social(alice, "group");
        alice.Send("type group.invitePlaceholder bob", "click group.inviteButton");
        Pilots.Social(bob, "group");
        bob.ShowUntil(15, "group.inviteFrom", "group.accept");
        bob.Send("click group.accept");
        // Bob sees the group with a leader badge and his own "you" marker, with alice among the
        // members.
        string members = bob.ShowUntil(10, "group.leaderBadge", "ui.social.you");
        Assert.Contains("\"alice\"", members);
        // As leader, alice gets kick and disband controls.
        alice.ShowUntil(10, "\"bob\"", "group.kick", "group.disband");

        // Kicking asks twice.
        alice.Send("click group.kick", "wait 0.3");
        alice.ShowUntil(5, "ui.social.really");
        alice.Send("click ui.social.really");
        bob.ShowUntil(10, "ui.social.groupEmpty");
        // Once bob is kicked, his group page is empty and alice is left alone.
        alice.ShowUntil(10, "ui.group.alone");
    }

    [Fact]
    public void ClanIsCreatedPaidJoinedRunAndHandedOver()
    {
        using var server = Server.Start("--account", Pilots.Accounts);
        var games = Pilots.Play(server, "alice", "bob");
        using var alice = games[0];
        using var bob = games[1];

        Pilots.Social(alice, "clan");
        // The create form shows the clan's price of 10,000.
        alice.ShowUntil(15, "clan.createButton", "10,000");
        alice.Send("type clan.createNamePlaceholder Star Guild", "type clan.createTagPlaceholder SG", "click clan.createButton");
        string made = alice.ShowUntil(10, "[SG] Star Guild", "clan.role_founder");
        // The founding fee leaves the wallet: no figure of 10,000 remains on screen.
        Assert.DoesNotContain("10,000</mspace>", made);
        // Sets the message of the day, invites bob and sets the crest, waiting briefly between
        // steps.
        alice.Send("type clan.motdPlaceholder Fly safe tonight", "click clan.motdSave", "wait 0.3",
            "type clan.invitePlaceholder bob", "click clan.inviteButton", "wait 0.3", "click clan.crestSetButton");

        Pilots.Social(bob, "clan");
        bob.ShowUntil(15, "[SG] Star Guild", "clan.accept");
        bob.Send("click clan.accept");
        string inside = bob.ShowUntil(10, "Fly safe tonight", "clan.role_member");
        // Bob sees the message and his member role, and the page carries a crest swatch.
        Assert.Contains("CrestSwatch .crest .mr-8", inside);

        // The report button on the clan page reports the message of the day after confirmation.
        bob.Send("click chat.report", "wait 0.3", "click ui.social.really");
        for (int i = 0; i < 20 && !server.Output.Contains("[report] bob reports clan motd of Star Guild"); i++) Thread.Sleep(250);
        Assert.Contains("[report] bob reports clan motd of Star Guild", server.Output);

        alice.Send("click ui.social.manage", "wait 0.3", "click clan.promote");
        // Promotion shows on bob's page as officer.
        bob.ShowUntil(10, "clan.role_officer");
        alice.Send("click clan.transfer", "wait 0.3", "click ui.social.really");
        // After the founder role is handed over, bob sees the hint a founder gets about leaving.
        bob.ShowUntil(10, "ui.social.founderLeaveHint");
        alice.Send("click clan.leave", "wait 0.3", "click ui.social.really");
        alice.ShowUntil(10, "clan.createTitle");
        // Alice is back at the create form, and bob's page no longer names her.
        bob.ShowWithout(10, new[] { "\"alice\"" }, "ui.social.founderLeaveHint");
    }

    [Fact]
    public void PlayerCardFromAChatNameShowsTheProfileWhispersAndAddsAFriend()
    {
        using var server = Server.Start("--account", Pilots.Accounts);
        var games = Pilots.Play(server, "alice", "bob");
        using var alice = games[0];
        using var bob = games[1];

        alice.Send("key Enter", "wait 0.5", "type chat.placeholder anyone flying", "key Enter");
        bob.Send("key Enter");
        string line = Pilots.ChatLine(bob, "alice", "anyone flying");
        bob.Send("click " + line);
        string card = bob.ShowUntil(10, "ui.player.title", "ui.profile.ship");
        // The card shows alice's profile, including her scout ship.
        Assert.Contains("\"scout\"", card);

        bob.Send("click ui.chat.addFriend");
        Pilots.Social(alice, "friends");
        // Adding a friend from the card sends a request that alice sees as incoming from bob.
        alice.ShowUntil(15, "friends.incomingTitle", "\"bob\"");

        bob.Send("click " + Pilots.ChatLine(bob, "alice", "anyone flying"), "wait 0.5", "click ui.chat.whisper");
        // Whispering from the card switches bob to the direct channel with alice filled in as
        // recipient.
        bob.ShowUntil(10, "k-tab--active \"chat.channelDirect\"", "chat.directRecipientPlaceholder\" = \"alice\"");
    }
}

public class TradeTests
{
    [Fact]
    public void ConfirmedTradeMovesTheOfferedMoneyAndCargo()
    {
        using var server = Server.Start("--account", Pilots.Accounts);
        var games = Pilots.Play(server, "alice", "bob");
        using var alice = games[0];
        using var bob = games[1];

        // Alice flies to the sample ore (see FlightTests) and has 5 in the hold.
        alice.Send("tap 1260 1020");
        // The hold shows 5 of 200 units after the mining run.
        alice.ShowUntil(25, "h-hold__num", "5 / 200");
        alice.Send("key Enter", "wait 0.5", "type chat.placeholder want ore", "key Enter", "key Escape");
        bob.Send("key Enter");
        // A trade is proposed from the player card opened on alice's chat line.
        bob.Send("click " + Pilots.ChatLine(bob, "alice", "want ore"), "wait 0.5", "click trade.proposeButton");

        alice.ShowUntil(15, "trade.incomingTitle", "trade.acceptButton");
        alice.Send("click trade.acceptButton");
        // Accepting opens alice's side of the trade with her offer and a confirm button.
        alice.ShowUntil(10, "trade.yourOffer", "trade.confirmButton");
        alice.Send("click ore", "type trade.amountPlaceholder 5", "click trade.addButton");
        // Five units of ore appear as the other side's offer on bob's screen.
        bob.ShowUntil(10, "trade.theirOffer", "× 5");
        bob.Send("type trade.money 2500", "click trade.addMoneyButton");
        // Bob's 2,500 credits show as his offer on alice's screen.
        alice.ShowUntil(10, "trade.theirOffer", "2,500");

        alice.Send("click trade.confirmButton");
        // Alice's confirmation is shown to bob before he confirms.
        bob.ShowUntil(10, "ui.trade.partnerConfirmed");
        bob.Send("click trade.confirmButton");
        // The trade window closes. Alice's hold drops to 0 and her balance rises from 10,000 to
        // 12,500.
        alice.ShowWithout(15, new[] { "trade.yourOffer" }, "0 / 200", "12,500</mspace>");
        // Bob gains the 5 units, and 10,000 - 2,500 leaves him 7,500.
        bob.ShowUntil(15, "5 / 200", "7,500</mspace>");
    }
}

// The engine's objects are not shared across threads: these run alone.
[CollectionDefinition("social engine", DisableParallelization = true)]
public class SocialEngineCollection { }

// The rules the social pages rest on, in the game's own classes.
[Collection("social engine")]
public class SocialRuleTests : IDisposable
{
    /// <summary>
    /// Every GameObject a test creates, so Dispose can destroy them after each test.
    /// </summary>
    readonly List<GameObject> made = new();

    public void Dispose()
    {
        // DestroyImmediate removes each object at once instead of at the end of a frame, which a
        // test without running frames would never reach.
        foreach (var host in made) UnityEngine.Object.DestroyImmediate(host);
    }

    static SocialRuleTests()
    {
        // Sets the data directory unconditionally before any session is made, replacing any value
        // already set.
        Environment.SetEnvironmentVariable("SELBEVAN_DATA", Repo.TempDir());
    }

    /// <summary>
    /// The session's private message handler, looked up once and used to feed messages as if from
    /// the server.
    /// </summary>
    static readonly MethodInfo Handle = typeof(GameSession).GetMethod("Handle", BindingFlags.Instance | BindingFlags.NonPublic);

    GameSession NewSession()
    {
        // Clears the test thread's synchronization context before the session component is
        // created.
        SynchronizationContext.SetSynchronizationContext(null);
        made.Add(new GameObject("session"));
        // The session lives as a component on the object just added, so Dispose destroys it too.
        return made[^1].AddComponent<GameSession>();
    }

    static void Receive(GameSession session, ServerMessage message) => Handle.Invoke(session, new object[] { message });

    static KInput Field(string value)
    {
        // An input whose Value starts as the given text, so the test can check later whether it
        // was cleared.
        var input = K.Input(null);
        input.Value = value;
        return input;
    }

    [Fact]
    public void AFieldClearsOnlyOnItsOwnSuccessAndOnlyIfNotRetyped()
    {
        var session = NewSession();
        var actions = new SocialActions(session);
        var refused = Field("nobody");
        var accepted = Field("bob");
        var retyped = Field("carol");
        var clan = Field("dave");
        actions.ClearOnSuccess(refused, ServerMessage.PayloadOneofCase.FriendActionResult);
        actions.ClearOnSuccess(accepted, ServerMessage.PayloadOneofCase.FriendActionResult);
        actions.ClearOnSuccess(retyped, ServerMessage.PayloadOneofCase.FriendActionResult);
        actions.ClearOnSuccess(clan, ServerMessage.PayloadOneofCase.ClanActionResult);
        // Carol's field is retyped after being registered, so its result must not wipe the new
        // text.
        retyped.Value = "carl";

        // Results resolve the oldest send of their own kind, in order.
        Receive(session, new ServerMessage { GroupActionResult = new GroupActionResult() });
        // The oldest friend field, "nobody", is resolved by a refusal and kept.
        Receive(session, new ServerMessage { FriendActionResult = new FriendActionResult { Reason = "PLAYER_NOT_FOUND" } });
        // The next friend result succeeds for "bob" and clears it; the third succeeds for the
        // retyped field and leaves "carl".
        Receive(session, new ServerMessage { FriendActionResult = new FriendActionResult() });
        Receive(session, new ServerMessage { FriendActionResult = new FriendActionResult() });

        Assert.Equal("nobody", refused.Value);
        Assert.Equal("", accepted.Value);
        Assert.Equal("carl", retyped.Value);
        // No clan result arrived, so its field is untouched.
        Assert.Equal("dave", clan.Value);
    }

    [Fact]
    public void ADestructiveButtonActsOnTheSecondTapAndArmingAnotherDisarmsIt()
    {
        var actions = new SocialActions(NewSession());
        made.Add(new GameObject("ui"));
        var root = made[^1].AddComponent<UIDocument>().rootVisualElement;
        int kicked = 0, left = 0;
        // Each confirm button gets an id, a label key and the action it runs on the second tap.
        var kick = actions.Confirm("group.kick.bob", "group.kick", () => kicked++);
        var leave = actions.Confirm("group.leave", "group.leave", () => left++);
        root.Add(kick);
        root.Add(leave);

        PanelHost.Click(kick);
        Assert.Equal(0, kicked);
        // The first tap only arms the button: nothing runs and its label asks for confirmation.
        Assert.Contains("ui.social.really", kick.Q<Label>().text);
        PanelHost.Click(kick);
        Assert.Equal(1, kicked);
        // The second tap runs the action once and restores the plain label.
        Assert.Equal("group.kick", kick.Q<Label>().text);

        PanelHost.Click(kick);
        PanelHost.Click(leave);
        PanelHost.Click(kick);
        Assert.Equal(1, kicked);
        // Arming leave disarms kick, so the next kick tap only re-arms it; neither action runs.
        Assert.Equal(0, left);
    }

    [Theory]
    [InlineData("bob hi there", "bob", "hi there")]
    [InlineData("\"Star Pilot\" hi", "Star Pilot", "hi")]
    [InlineData("bob", "", "bob")]
    [InlineData("\"Star Pilot hi", "", "\"Star Pilot hi")]
    public void WhisperNameIsOneWordOrQuoted(string rest, string name, string after)
    {
        // TakeName is private and static; its parameter is by reference, so Invoke writes the
        // remainder back into args[0].
        var take = typeof(Hud).GetMethod("TakeName", BindingFlags.Static | BindingFlags.NonPublic);
        var args = new object[] { rest };
        // An unclosed quote, or a single word with nothing after it, gives an empty name and
        // leaves the text as it was.
        Assert.Equal(name, take.Invoke(null, args));
        Assert.Equal(after, args[0]);
    }

    [Fact]
    public void TradeWindowFollowsTheServersStateAndClosesWhenTheTradeEnds()
    {
        var session = NewSession();
        var notices = new List<(string text, bool error)>();
        session.Notice += (text, error) => notices.Add((text, error));
        // The dialog subscribes to the session's trade messages when it is built.
        var trade = new TradeDialog(session, null);

        var pending = new TradeState { SessionId = 7, Status = TradeStatus.Pending, InitiatorName = "alice", PartnerName = "bob",
            InitiatorOffer = new TradeOffer(), PartnerOffer = new TradeOffer() };
        Receive(session, new ServerMessage { TradeState = pending });
        Assert.True(trade.IsOpen);
        // A pending trade opens the window with an accept button.
        Assert.Contains("trade.acceptButton", trade.Root.Query<Label>().ToList().Select(l => l.text));

        // Clone keeps the pending state unchanged while the open state adds 500 credits and the
        // initiator's confirmation.
        var open = pending.Clone();
        open.Status = TradeStatus.Open;
        open.InitiatorOffer.Money = 500;
        open.InitiatorConfirmed = true;
        Receive(session, new ServerMessage { TradeState = open });
        var texts = trade.Root.Query<Label>().ToList().Select(l => l.text).ToList();
        // Once open, accept is gone, and the offer, confirmation note and confirm button show.
        Assert.DoesNotContain("trade.acceptButton", texts);
        Assert.Contains("500", texts);
        Assert.Contains("ui.trade.partnerConfirmed", texts);
        Assert.Contains("trade.confirmButton", texts);

        // An end of another session still closes the window; a completed one is no error.
        Receive(session, new ServerMessage { TradeEnded = new TradeEnded { SessionId = 7, Reason = "cancelled" } });
        Assert.False(trade.IsOpen);
        // Closing also hides the root by setting display to none.
        Assert.Equal(DisplayStyle.None, trade.Root.style.display.value);
        // A cancelled trade raises an error notice.
        Assert.True(notices.Last().error);
        Receive(session, new ServerMessage { TradeState = open });
        Assert.True(trade.IsOpen);
        Receive(session, new ServerMessage { TradeEnded = new TradeEnded { SessionId = 7, Reason = "completed" } });
        Assert.False(trade.IsOpen);
        // Reopened by a fresh state, the window closes again on completion with a non-error
        // notice.
        Assert.False(notices.Last().error);
    }
}
