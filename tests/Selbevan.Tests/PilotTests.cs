/*
 * Plays the pilot, missions and compete areas through a running client connected to a started
 * server, then checks the client rules behind them directly. The first half sends keys, clicks and
 * "show" to a Game and checks its text dump of the screen for style classes and quoted text keys.
 * The second half builds client objects by hand, feeds a GameSession server messages through its
 * non-public Handle method, and reads pages by walking their element tree. Running engine frames
 * with Frames lets time-based waits pass. Being in the xUnit "engine" collection keeps these tests
 * from running in parallel with others in that collection.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Priviria.V1;
using Selbevan.Client;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace Selbevan.Tests;

// The pilot, missions and compete areas of the shell, played through the game; then the rules they rest on.
[Collection("engine")]
public class PilotTests
{
    /// <summary>
    /// Builds the line the screen dump prints for a page header, style classes first and the key in
    /// quotes; Title("ui.nav.pilot") gives n-head__title .nowrap "ui.nav.pilot".
    /// </summary>
    static string Title(string key) => "n-head__title .nowrap \"" + key + "\"";

    /// <summary>
    /// Runs once, before the first use of the class, so before any test here starts a server or a
    /// game.
    /// </summary>
    static PilotTests()
    {
        // Only fills the variable when it is unset, so a value given from outside the test run is
        // kept.
        if (Environment.GetEnvironmentVariable("SELBEVAN_DATA") == null) Environment.SetEnvironmentVariable("SELBEVAN_DATA", Repo.TempDir());
    }

    // From the start onto the HUD, then the shell on an area (by its hotkey) and one of its tabs (by its number).
    static Game Open(Server server, string user, string areaKey, int tab)
    {
        var game = Game.Start(server.Url);
        game.LogIn(user, "secret123");
        // The HUD is taken as up once the dump shows the h-name element with the user's name; the
        // first argument bounds the wait.
        game.ShowUntil(40, "h-name", user);
        // Tab opens the shell, the letter picks the area and the digit picks the tab; the waits
        // between keys let each screen settle before the next key lands on it.
        game.Send("key Tab", "wait 0.5", "key " + areaKey, "wait 0.5", "key " + tab, "wait 1");
        return game;
    }

    // One screen alone, once the one that ShowUntil waited for is there.
    static string Screen(Game game)
    {
        // Marks where the output ends before asking, so the substring holds only what came after
        // this "show".
        int mark = game.Output.Length;
        game.Send("show");
        // A fixed pause rather than a wait for text; anything printed after 1.5 s is left out of
        // the result.
        Thread.Sleep(1500);
        return game.Output.Substring(mark);
    }

    /// <summary>
    /// Takes the text after the monospace tag up to the next tag, so a figure printed as
    /// &lt;mspace=0.6em&gt;8,000&lt; reads "8,000". With no match the result is an empty string.
    /// </summary>
    static string Wallet(string screen) => Regex.Match(screen, "wallet-amount__figure .nowrap \"<mspace=0.6em>([^<]*)<").Groups[1].Value;

    [Fact]
    public void TheOwnProfileShowcasesAChosenStatCopiesItsLinkTurnsPrivateAndTheCodexCountsFinds()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        using var game = Open(server, "pilot", "C", 1);
        // The profile is ready once it shows the empty showcase, the npcs_destroyed stat and the
        // codex line with its percentage.
        string profile = game.ShowUntil(20, Title("ui.nav.pilot"), "ui.profile.nothingShown", "\"npcs_destroyed\"", "ui.profile.codex  ·  ");
        // Keeps the profile's codex percentage so the codex tab can be checked against the same
        // figure.
        string percent = Regex.Match(profile, "ui.profile.codex  ·  (\\d+) %").Groups[1].Value;

        game.Send("click npcs_destroyed");
        string shown = game.ShowUntil(10, "pf-pick--on");
        Assert.DoesNotContain("ui.profile.nothingShown", shown);
        Assert.DoesNotContain("apiError.UNKNOWN_ERROR", shown);

        // Copying the link reports it copied and shows the public address ending in /p/pilot.
        game.Send("click ui.profile.copyLink");
        game.ShowUntil(10, "\"ui.profile.copied\"", "/p/pilot\"");
        // Making the profile private hides that address but keeps the chosen stat showcased.
        game.Send("click profilePrivacy.private");
        string hidden = game.ShowUntil(10, "k-tab--active \"profilePrivacy.private\"", "\"ui.profile.privacy.private\"");
        Assert.DoesNotContain("/p/pilot", hidden);
        Assert.Contains("pf-pick--on", hidden);

        // The digit switches to the second tab, the codex.
        game.Send("key 2", "wait 1");
        string codex = game.ShowUntil(10, "\"npcs_seen  ·  1 / ", "\"raider\"", "ui.codex.defeated");
        Assert.Contains("\"" + percent + " %\"", codex);
        // The ore in the hold reads as collected, not defeated.
        game.Send("click resources  ·  1 / 2");
        game.ShowUntil(10, "\"ore\"", "ui.codex.collected");
    }

    [Fact]
    public void ATalentPointIsSpentARequirementLeadsToItsTalentAndARespecAtTheStationRefundsForItsPrice()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        using var game = Open(server, "pilot", "C", 3);
        // The page opens with three unspent points and hull_plating selected.
        game.ShowUntil(20, "tl-points__n .c-accent \"3\"", "d-h2 \"hull_plating\"");

        game.Send("click ui.talents.spend");
        // Spending takes one point and marks a node as invested.
        string spent = game.ShowUntil(10, "tl-points__n .c-accent \"2\"", "\"ui.talents.spendDone\"");
        Assert.Contains("tl-node--invested", spent);

        // The locked talent names what it waits on; the name opens that talent.
        game.Send("click shield_tuning");
        game.ShowUntil(10, "d-h2 \"shield_tuning\"", "tl-req--click", "\"ui.talents.hintLocked\"");
        game.Send("click hull_plating");
        game.ShowUntil(10, "d-h2 \"hull_plating\"");

        // A respec takes two clicks, the second on a confirm button; the pause lets the confirm
        // appear before it is clicked.
        game.Send("click ui.talents.respec", "wait 0.5", "click ui.talents.respecConfirm");
        // The points return to three and the wallet reads the balance left after the respec price.
        string reset = game.ShowUntil(10, "\"ui.talents.respecDone\"", "tl-points__n .c-accent \"3\"");
        Assert.Equal("8,000", Wallet(reset));
        Assert.DoesNotContain("tl-node--invested", reset);
    }

    [Fact]
    public void AnEarnedTitleIsWornAndClearedAndLockedTitlesNameTheirAchievement()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        using var game = Open(server, "pilot", "C", 4);
        // The page opens with no title worn, a title to choose, and the count "4 / 25".
        string page = game.ShowUntil(20, "\"achievement.noTitle\"", "\"achievement.selectTitle\"", "\"4 / 25\"");
        Assert.Contains("\"ui.ach.lockedTitles\"", page);
        Assert.Contains("\"achievement.hiddenName\"", page);

        game.Send("click achievement.selectTitle");
        // Choosing a title names it in the header, marks it active and drops the no-title text.
        string worn = game.ShowUntil(10, "\"ui.ach.titleSet\"", "t-30 .t-light .wrap \"prospector\"", "\"ui.active\"");
        Assert.DoesNotContain("achievement.noTitle", worn);

        game.Send("click achievement.clearTitle");
        game.ShowUntil(10, "\"ui.ach.titleCleared\"", "\"achievement.noTitle\"");
    }

    [Fact]
    public void AQuestIsAcceptedTrackedAndAbandonedInTwoStepsDailyGoalsAndEventsShow()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        using var game = Open(server, "pilot", "J", 1);
        // The missions page opens with no active quest and the first hunt on offer.
        game.ShowUntil(20, Title("ui.nav.missions"), "\"quest.empty\"", "\"q_first_hunt\"");

        // The first offer is the day's rotating raider hunt.
        game.Send("click quest.accept");
        // An accepted quest starts at 0 of 5 and is not yet tracked.
        game.ShowUntil(10, "\"quest.track\"", "\"0 / 5\"", "\"ui.quest.noneTracked\"");
        game.Send("click quest.track");
        game.ShowUntil(10, "\"quest.tracked\"", "\"quest.untrack\"", "\"ui.quest.showOnMap\"");
        game.Send("click ui.quest.showOnMap");
        game.ShowUntil(10, Title("ui.nav.map"));
        // From the map, the area key brings the shell back to the missions page.
        game.Send("key J", "wait 0.5");

        // The first click only arms the abandon; the quest stays tracked until the "really" button
        // is clicked.
        game.Send("click quest.abandon", "wait 0.5");
        string armed = game.ShowUntil(10, "\"ui.social.really\"");
        Assert.Contains("\"quest.tracked\"", armed);
        game.Send("click ui.social.really");
        game.ShowUntil(10, "\"quest.empty\"");

        // The level the elite hunt needs is checked before asking.
        Assert.Matches("\"q_elite\"(.|\\n)*k-btn__label \"shop.needsLevel\" \\(disabled\\)", game.ShowUntil(10, "\"q_elite\""));

        game.Send("key 2", "wait 0.5");
        // The daily tab shows three goals, the first at 0 of 2, with the day they come from.
        string daily = game.ShowUntil(10, "\"ui.daily.title\"", "t-72 .t-light \"3\"", "\"0 / 2\"", "\"d_crystals\"");
        Assert.Contains("k-kv__k .c-text .t-medium \"ui.daily.fromDay\"", daily);

        game.Send("key 3", "wait 1");
        // The events tab is given longer, 15, to show the running and upcoming events.
        string events = game.ShowUntil(15, "\"double_xp\"", "\"liveopsNotice.effectXpMultiplier\"", "nowrap \"frontier\"", "\"meteor_shower\"");
        Assert.Contains("\"liveopsNotice.startsIn\"", events);
    }

    [Fact]
    public void TheSeasonShowsItsRewardsThePassPaysAFreeRewardOnceAndThePremiumTrackSendsToThePremiumShop()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        using var game = Open(server, "pilot", "L", 1);

        // Three ranks reached: the page opens on the pass, where each free side waits to be claimed.
        game.ShowUntil(20, "k-tab--active \"ui.pass.tabPass\"", "\"ui.pass.premiumTitle\"", "\"ui.pass.claim\"");
        // A fresh single dump is counted, so earlier screens in the output cannot add claim
        // buttons; three ranks give three.
        Assert.Equal(3, Regex.Matches(Screen(game), "\"ui.pass.claim\"").Count);
        game.Send("click ui.pass.claim");
        game.ShowUntil(10, "\"ui.pass.claimed\"");
        string claimed = Screen(game);
        // After one claim a fresh dump shows one claim button fewer, and the wallet reads 11,000.
        Assert.Equal(2, Regex.Matches(claimed, "\"ui.pass.claim\"").Count);
        Assert.Equal("11,000", Wallet(claimed));

        game.Send("click ui.pass.tabSeason");
        string season = game.ShowUntil(10, "d-h2 \"season_2\"", "\"season.endsIn\"", "\"season.rewardTierSingle\"", "\"50,000\"");
        // With no own rank the season page shows a dash as the stat value.
        Assert.Contains("k-stat__value .c-primary \"–\"", season);
        game.Send("click ui.pass.tabPass");

        // 500 premium are wanted and none are held: the button leads to the premium shop instead.
        game.Send("click ui.pass.getPremium");
        game.ShowUntil(10, Title("ui.nav.trade"), "\"ui.prices.exchange.noPremium\"");
    }

    [Fact]
    public void TwoQueuedPilotsAreMatchedBothAcceptAndWhenOneLeavesTheOtherWinsRating()
    {
        // Two accounts are given in one comma-separated list, each as name:password.
        using var server = Server.Start("--account", "pilot:secret123,rival:secret123");
        using var pilot = Open(server, "pilot", "L", 2);
        using var rival = Open(server, "rival", "L", 2);
        pilot.ShowUntil(20, Title("ui.nav.compete"), "\"arena.join\"", "\"duel\"");

        pilot.Send("click arena.join");
        // Joining, leaving and joining again checks that the queue can be left and entered anew.
        pilot.ShowUntil(10, "\"arena.queued\"", "\"arena.leave\"");
        pilot.Send("click arena.leave");
        // The trailing line break ties the match to the end of the label, so a longer label
        // starting with the same key does not match.
        pilot.ShowUntil(10, "k-btn__label \"arena.join\"\n");
        pilot.Send("click arena.join");
        pilot.ShowUntil(10, "\"arena.queued\"");
        rival.ShowUntil(20, "\"arena.join\"");
        rival.Send("click arena.join");

        // The offer shows over the game once the shell is closed.
        foreach (var game in new[] { pilot, rival })
        {
            game.ShowUntil(10, "\"arena.matchFound\"");
            game.Send("key Tab", "wait 0.5");
            string found = game.ShowUntil(10, "k-dialog__title \"arena.matchFound\"", "\"arena.accept\"");
            Assert.Contains("\"pilot\"", found);
            Assert.Contains("\"rival\"", found);
            game.Send("click arena.accept");
        }
        // Once both accept, the pilot sees the match bar in the fighting phase at 0 : 0.
        pilot.ShowUntil(10, "ar-bar", "\"arenaPhase.fighting\"", "\"0 : 0\"");

        // The rival quitting mid-match ends it as a win for the pilot, rated 1000 to 1016, with a
        // note that the other side was absent.
        rival.Send("quit");
        string result = pilot.ShowUntil(20, "k-dialog__title \"arena.won\"", "\"1000  →  1016   (+16)\"");
        Assert.Contains("\"ui.arena.absent\"", result);
        // After closing the result and reopening the shell, the arena page shows the new rating
        // and can be joined again.
        pilot.Send("click hud.close", "key Tab", "wait 0.5");
        pilot.ShowUntil(10, "\"1016\"", "k-btn__label \"arena.join\"\n");
    }

    // A name on the board is a link to that pilot's card, as a name in the chat is.
    [Fact]
    public void LeaderboardNameOpensThePlayerCard()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        using var game = Open(server, "pilot", "L", 3);
        // The board renders names as k-namelink elements, which are clicked by their text.
        game.ShowUntil(20, "k-namelink \"ace_01\"");
        game.Send("click ace_01");
        game.ShowUntil(10, "k-dialog__title \"ui.player.title\"", "t-20 .t-medium .nowrap \"ace_01\"");
    }

    [Fact]
    public void LeaderboardsListKindsAndPeriodsPickABossAndAnArenaModeAndLoadMoreRows()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        using var game = Open(server, "pilot", "L", 3);
        // The board opens on prestige, all kinds shown as tabs, with the first page only: ace_55
        // appears after "more".
        string board = game.ShowUntil(20, "k-tab--active \"leaderboard.kind_prestige\"", "\"ace_01\"", "\"ui.board.more\"");
        Assert.Contains("\"leaderboard.ownPlacement\"", board);
        Assert.DoesNotContain("\"ace_55\"", board);

        game.Send("click ui.board.more");
        // Loading more rows brings in both ace_55 and the pilot's own row.
        game.ShowUntil(10, "\"ace_55\"", "\"pilot\"");

        // Kind and period are separate tab rows and both stay active together.
        game.Send("click leaderboard.kind_experience", "wait 0.5", "click leaderboard.period_monthly");
        game.ShowUntil(10, "k-tab--active \"leaderboard.kind_experience\"", "k-tab--active \"leaderboard.period_monthly\"", "\"ace_01\"");

        // The boss board ranks the fastest kill first, as a clock.
        game.Send("click ui.boss.board");
        // The boss board prints a kill time as minutes:seconds.tenths.
        game.ShowUntil(10, "k-tab--active \"ui.boss.board\"", "\"dreadnought\"", "\"1:01.5\"");

        game.Send("click ui.arena.board");
        game.ShowUntil(10, "k-tab--active \"ui.arena.board\"", "\"duel\"", "\"ace_01\"");
    }

    [Fact]
    public void FactionWarShowsTheSectorsStandingsHighestFirstAndTheGalaxysSectors()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        using var game = Open(server, "pilot", "L", 4);
        // The war page is ready once it shows the current sector, the closing time, the lumen mark
        // and the sector list.
        string war = game.ShowUntil(20, "\"ui.faction.here\"", "\"ui.faction.closesIn\"", "faction-mark--lumen", "\"ui.faction.sectors\"");
        // The marks' positions in the dump give the standings order: ember, then tide, then lumen.
        Assert.True(war.IndexOf("faction-mark--ember") < war.IndexOf("faction-mark--tide"));
        Assert.True(war.IndexOf("faction-mark--tide") < war.IndexOf("faction-mark--lumen"));
    }

    // ---- rules ------------------------------------------------------------------------------------

    static readonly MethodInfo handle = typeof(GameSession).GetMethod("Handle", BindingFlags.NonPublic | BindingFlags.Instance);

    /// <summary>
    /// Calls GameSession's non-public instance Handle by reflection, so a message is processed as
    /// if it came from the server, with no network involved.
    /// </summary>
    static void Receive(GameSession session, ServerMessage message) => handle.Invoke(session, new object[] { message });

    /// <summary>
    /// A session on a new GameObject, with no frame run yet.
    /// </summary>
    static GameSession NewSession() => new GameObject("session").AddComponent<GameSession>();

    // A session that has had its first frame (Start) and a clock that reads now, as the tests that wait on time need.
    static GameSession StartedSession()
    {
        var session = NewSession();
        // About 50 ms of frames lets the session run its Start before the test uses it.
        Frames(0.05);
        return session;
    }

    // An app whose shell is open on the page, so the page takes itself for shown.
    static SelbevanApp ShellOn(Func<SelbevanApp, DeckPage> make, out DeckPage page)
    {
        // GetUninitializedObject skips the constructors, so on both objects only the members set
        // below hold values; everything else is null or zero.
        var app = (SelbevanApp)RuntimeHelpers.GetUninitializedObject(typeof(SelbevanApp));
        var shell = (CommandShell)RuntimeHelpers.GetUninitializedObject(typeof(CommandShell));
        // The page is built against the app before the shell is attached, so its constructor sees
        // an app without a shell.
        page = make(app);
        typeof(CommandShell).GetProperty("IsOpen").SetValue(shell, true);
        // current is a non-public field; setting it to a node for this page makes the page find
        // itself as the one the shell shows.
        typeof(CommandShell).GetField("current", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(shell, new NavNode { Id = page.Id, Page = page });
        typeof(SelbevanApp).GetProperty("Shell").SetValue(app, shell);
        return app;
    }

    /// <summary>
    /// Walks the tree depth first, a parent before its children, through hierarchy, so elements
    /// inside controls are visited too.
    /// </summary>
    static IEnumerable<VisualElement> All(VisualElement root)
    {
        yield return root;
        for (int i = 0; i < root.hierarchy.childCount; i++)
            foreach (var e in All(root.hierarchy[i])) yield return e;
    }

    static List<string> Texts(VisualElement root) => All(root).OfType<Label>().Select(l => l.text).ToList();

    /// <summary>
    /// Matches a button by its own text or by any label inside it; First throws when none matches.
    /// </summary>
    static Button ButtonOf(VisualElement root, string text) =>
        All(root).OfType<Button>().First(b => b.text == text || All(b).OfType<Label>().Any(l => l.text == text));

    /// <summary>
    /// Reads the button's non-public clicked delegate and calls it directly, running the handler
    /// without any pointer event.
    /// </summary>
    static void Click(Button button) =>
        ((Action)typeof(Button).GetField("clicked", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(button))();

    static void Frames(double seconds)
    {
        // The do-while runs at least one frame even for zero seconds; with 15 ms sleeps, 0.05 s
        // gives about four frames.
        var end = DateTime.UtcNow.AddSeconds(seconds);
        do { EngineHost.RunFrame(); Thread.Sleep(15); } while (DateTime.UtcNow < end);
    }

    static SeasonPassReward Money(long amount) => new() { Money = amount };

    [Fact]
    public void APassSideIsClaimableOnceItsRankIsReachedAndPremiumSidesOnlyWithTheBoughtPass()
    {
        // The store reads whatever state the session holds, so each Receive below changes what it
        // answers.
        var session = NewSession();
        var store = new SeasonPassStore(session);
        // Rank 2 reached: level 1 is at or under it, level 3 is above it; level 1's free side is
        // already claimed.
        var state = new SeasonPassState { Active = true, Level = 2, Points = 150 };
        state.Levels.Add(new SeasonPassLevel { Level = 1, Free = Money(100), Premium = new SeasonPassReward { Premium = 5 } });
        state.Levels.Add(new SeasonPassLevel { Level = 2, Free = new SeasonPassReward(), Premium = new SeasonPassReward { TitleId = "ace" } });
        state.Levels.Add(new SeasonPassLevel { Level = 3, Free = Money(300), Premium = new SeasonPassReward { DesignId = "gold" } });
        state.Claimed.Add(new SeasonPassClaim { Level = 1, Track = SeasonPassTrack.Free });
        Receive(session, new ServerMessage { SeasonPassState = state });

        // Taken, empty, above the rank, and premium sides without the pass: nothing to claim.
        Assert.False(store.Claimable(state.Levels[0], SeasonPassTrack.Free));
        // Level 2's free side is an empty reward, so it is not claimable though reached.
        Assert.False(store.Claimable(state.Levels[1], SeasonPassTrack.Free));
        Assert.False(store.Claimable(state.Levels[2], SeasonPassTrack.Free));
        Assert.False(store.Claimable(state.Levels[0], SeasonPassTrack.Premium));
        Assert.Equal(0, store.ClaimableCount());

        // Bought later: the premium sides already reached open at once, each counted.
        var bought = state.Clone();
        bought.PremiumUnlocked = true;
        Receive(session, new ServerMessage { SeasonPassState = bought });
        Assert.True(store.Claimable(bought.Levels[0], SeasonPassTrack.Premium));
        Assert.True(store.Claimable(bought.Levels[1], SeasonPassTrack.Premium));
        Assert.False(store.Claimable(bought.Levels[2], SeasonPassTrack.Premium));
        // Premium sides of levels 1 and 2 count; level 3 stays above the rank, so two.
        Assert.Equal(2, store.ClaimableCount());

        // A season that has ended offers nothing more.
        var ended = bought.Clone();
        ended.Active = false;
        Receive(session, new ServerMessage { SeasonPassState = ended });
        Assert.False(store.Claimable(ended.Levels[0], SeasonPassTrack.Premium));
        Assert.Equal(0, store.ClaimableCount());
    }

    [Fact]
    public void ArenaStoreTakesEachStateWholeKeepsTheLastNoticeAndKnowsItsOwnMember()
    {
        var session = NewSession();
        var store = new ArenaStore(session);
        // Entity 7 from the welcome is how the arena store later finds the pilot among the match
        // members.
        var welcome = new Welcome { SectorId = "haven", EntityId = 7, TickRateHz = 10, SnapshotRateHz = 10 };
        Receive(session, new ServerMessage { Welcome = welcome });
        // Before any arena state arrives the stage is Unspecified.
        Assert.Equal(ArenaStage.Unspecified, store.Stage);

        var queued = new ArenaState { Stage = ArenaStage.Queued, ModeId = "duel", Reason = "no_such_reason" };
        queued.Ratings.Add(new ArenaRatingInfo { ModeId = "duel", Rating = 1016 });
        Receive(session, new ServerMessage { ArenaState = queued });
        Assert.Equal(ArenaStage.Queued, store.Stage);
        // A reason the client does not know is shown as the unknown-error key.
        Assert.Equal("apiError.UNKNOWN_ERROR", store.Notice);
        Assert.Equal(1016, store.Rating("duel").Rating);

        // A later state without a reason replaces the whole state (the ratings too) but keeps the notice.
        var match = new ArenaState { Stage = ArenaStage.InMatch, Match = new ArenaMatchInfo { Phase = ArenaMatchPhase.Fighting } };
        match.Match.Members.Add(new ArenaMemberInfo { EntityId = 9, Name = "rival", Alive = true });
        match.Match.Members.Add(new ArenaMemberInfo { EntityId = 7, Name = "pilot", Alive = false });
        Receive(session, new ServerMessage { ArenaState = match });
        Assert.Equal(ArenaStage.InMatch, store.Stage);
        // The match state carries no ratings, so after it the duel rating is gone.
        Assert.Null(store.Rating("duel"));
        Assert.Equal("apiError.UNKNOWN_ERROR", store.Notice);
        Assert.Equal("pilot", store.Self.Name);
        // The member with entity 7 is not alive, so the pilot is spectating and not counted as in
        // the arena.
        Assert.True(store.Spectating);
        Assert.False(store.InArena);

        var result = new ArenaState { Stage = ArenaStage.Result, Match = match.Match, CooldownUntilUnixMs = session.ServerNowUnixMs + 60_500 };
        Receive(session, new ServerMessage { ArenaState = result });
        Assert.False(store.Spectating);
        // A cooldown 60.5 s away reads as 61 seconds, so part seconds round up.
        Assert.Equal(61, store.CooldownSeconds);
    }

    [Fact]
    public void TheSeasonOffersARetryAfterSixSilentSecondsCountsDownInTwoUnitsAndShowsARecapOrItsAbsence()
    {
        var remaining = typeof(SeasonPage).GetMethod("Remaining", BindingFlags.NonPublic | BindingFlags.Static);
        string Left(long ms) => (string)remaining.Invoke(null, new object[] { ms });
        // 90,061,000 ms is 1 day, 1 hour, 1 minute and 1 second; only the two largest units are
        // shown.
        Assert.Equal("season.days season.hours", Left(90_061_000));
        // Two days and 30 minutes shows days alone, since the second unit, hours, is zero.
        Assert.Equal("season.days", Left(2 * 86_400_000L + 30 * 60_000));
        Assert.Equal("season.hours season.minutes", Left(3_660_000));
        // 119,999 ms is one minute and 59.999 seconds, so minutes alone; under 60,000 ms, negative
        // values included, reads as less than a minute.
        Assert.Equal("season.minutes", Left(119_999));
        Assert.Equal("season.lessThanAMinute", Left(59_999));
        Assert.Equal("season.lessThanAMinute", Left(-5_000));

        var session = StartedSession();
        ShellOn(app => new SeasonPage(session, app, new SeasonPassStore(session)), out var page);
        // Each status is received and the page redrawn before its labels are read.
        void Status(SeasonStatus status) { Receive(session, new ServerMessage { SeasonStatus = status }); page.Refresh(); }

        // Unanswered, the page waits six seconds and then offers a retry.
        var tick = typeof(SeasonPage).GetMethod("Tick", BindingFlags.NonPublic | BindingFlags.Instance);
        page.Show();
        // At 5.5 s the page still shows loading; at about 6.2 s the next Tick offers a retry.
        Frames(5.5);
        tick.Invoke(page, null);
        Assert.Contains("sectorOverview.loading", Texts(page.Root));
        Frames(0.7);
        tick.Invoke(page, null);
        Assert.Contains("closeReason.retry", Texts(page.Root));

        // A season ending an hour from now shows its name and end time.
        Status(new SeasonStatus { Active = true, NameKey = "spring", EndsAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 3_700_000 });
        var active = Texts(page.Root);
        Assert.Contains("spring", active);
        Assert.Contains("season.endsIn", active);
        Assert.DoesNotContain("season.inactiveTitle", active);

        // A closed season shows the recap it carries, even next to an active-looking name.
        Status(new SeasonStatus { Active = false, NameKey = "spring", RecapPresent = true, RecapNameKey = "winter", RecapOwnRank = 4, RecapOwnPoints = 1200 });
        var recap = Texts(page.Root);
        Assert.Contains("season.inactiveTitle", recap);
        Assert.Contains("season.recapTitle · winter", recap);
        Assert.Contains("season.recapPoints", recap);
        Assert.DoesNotContain("spring", recap);

        // A recap without a rank shows the not-ranked text; with no recap at all, only the
        // inactive hint shows.
        Status(new SeasonStatus { Active = false, RecapPresent = true, RecapNameKey = "winter" });
        Assert.Contains("season.recapNotRanked", Texts(page.Root));
        Status(new SeasonStatus { Active = false });
        var none = Texts(page.Root);
        Assert.Contains("ui.season.inactiveHint", none);
        Assert.DoesNotContain("season.recapTitle · winter", none);
    }

    [Fact]
    public void QuestButtonsWaitForTheQuestAnswerOrFourSecondsButNotForOtherAnswers()
    {
        var session = StartedSession();
        var catalogue = new Catalogue { Version = "quests-test" };
        // Both quests need level 1 and the player is level 1, so each is offered with an accept
        // button.
        catalogue.Quests.Add(new QuestInfo { Id = "hunt", NameKey = "hunt", MinLevel = 1, ConditionCount = 3, RewardMoney = 100 });
        catalogue.Quests.Add(new QuestInfo { Id = "haul", NameKey = "haul", MinLevel = 1, ConditionCount = 5, RewardMoney = 200 });
        Receive(session, new ServerMessage { Catalogue = catalogue });
        Receive(session, new ServerMessage { PlayerState = new PlayerState { Level = 1 } });
        ShellOn(app => new QuestsPage(session, app), out var page);
        page.Show();
        // True only when every accept button is enabled; NotEmpty keeps All from passing on an
        // empty list.
        bool Open()
        {
            var accept = All(page.Root).OfType<Button>().Where(b => All(b).OfType<Label>().Any(l => l.text == "quest.accept")).ToList();
            Assert.NotEmpty(accept);
            return accept.All(b => b.enabledSelf);
        }

        Assert.True(Open());
        Click(ButtonOf(page.Root, "quest.accept"));
        // Clicking one accept disables all of them while the answer is awaited.
        Assert.False(Open());

        // Another kind of answer leaves the buttons waiting; the quest list's sync ends the wait.
        Receive(session, new ServerMessage { TrackQuestResult = new TrackQuestResult { Reason = "ok" } });
        page.Refresh();
        Assert.False(Open());
        // The quest list sync frees the buttons without a Refresh call, so the page redraws on
        // that message by itself.
        Receive(session, new ServerMessage { ActiveQuestsSyncV2 = new ActiveQuestsSyncV2() });
        Assert.True(Open());

        // With no answer at all the buttons come back after four seconds.
        Frames(0.05);
        Click(ButtonOf(page.Root, "quest.accept"));
        // At 3.5 s after the click the buttons still wait; by 4.3 s they are enabled again.
        Frames(3.5);
        page.Refresh();
        Assert.False(Open());
        Frames(0.8);
        page.Refresh();
        Assert.True(Open());
    }

    [Fact]
    public void ALeaderboardWithNoAnswerOffersARetryAfterSixSecondsAndALateAnswerStillShows()
    {
        var session = StartedSession();
        var app = ShellOn(app => new LeaderboardPage(session, app), out var page);
        // The app is given an arena store through its Arena property before the page is shown.
        typeof(SelbevanApp).GetProperty("Arena").SetValue(app, new ArenaStore(session));
        var tick = typeof(LeaderboardPage).GetMethod("Tick", BindingFlags.NonPublic | BindingFlags.Instance);
        // Runs frames for the given time, ticks the page once, and returns its labels.
        List<string> After(double seconds) { Frames(seconds); tick.Invoke(page, null); return Texts(page.Root); }

        page.Show();
        Assert.Contains("sectorOverview.loading", Texts(page.Root));
        Assert.DoesNotContain("closeReason.retry", After(5.5));
        var late = After(0.7);
        Assert.Contains("ui.board.unavailable", late);
        Assert.Contains("closeReason.retry", late);

        // Retry asks again and waits anew; the answer to the board asked for fills it.
        Click(ButtonOf(page.Root, "closeReason.retry"));
        Assert.Contains("sectorOverview.loading", Texts(page.Root));
        var result = new LeaderboardResult { Kind = LeaderboardKind.Prestige, Period = LeaderboardPeriod.AllTime };
        result.Top.Add(new LeaderboardEntry { RankPosition = 1, Name = "ace", Level = 9, Value = 500 });
        // An answer for the asked board fills the page without a Refresh call.
        Receive(session, new ServerMessage { LeaderboardResult = result });
        var filled = Texts(page.Root);
        Assert.Contains("ace", filled);
        // With the answer in, the retry does not come back even after more than six seconds.
        Assert.DoesNotContain("closeReason.retry", After(6.5));
    }
}

