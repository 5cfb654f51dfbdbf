/*
 * Plays the client against a local game server through scripted key, type and click commands and
 * reads its text output to check the navigation shell, the graphics options and the handbook. Each
 * end-to-end test starts a Server with one account and a Game at its URL, then alternates Send
 * with ShowUntil or ShowWithout, which wait for the output to contain or lack given texts. The
 * rule tests call NavTree, Gfx and HandbookStore directly and change static settings and
 * PlayerPrefs; xUnit runs the engine collection's tests one at a time.
 */
using System.Reflection;
using Priviria.V1;
using Selbevan.Client;
using UnityEngine;
using Xunit;

namespace Selbevan.Tests;

// The command shell, the options and the handbook, played through the game; then the rules they rest on.
[Collection("engine")]
public class ShellTests
{
    /// <summary>
    /// Builds the text a page head shows for a title key, e.g. Title("ui.nav.ship") gives
    /// n-head__title .nowrap "ui.nav.ship", so finding it means that page is open.
    /// </summary>
    static string Title(string key) => "n-head__title .nowrap \"" + key + "\"";

    // PlayerPrefs of the rule tests go to a folder of their own, not the user's.
    static ShellTests()
    {
        // The variable is set only when it is unset, so a folder already chosen by
        // SessionRuleTests in this process stays.
        if (Environment.GetEnvironmentVariable("SELBEVAN_DATA") == null) Environment.SetEnvironmentVariable("SELBEVAN_DATA", Repo.TempDir());
    }

    [Fact]
    public void TabOpensTheShellHotkeysStepAreasAndTabsAndSearchRunsTheTopHit()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        using var game = Game.Start(server.Url);
        game.LogIn("pilot", "secret123");
        game.ShowUntil(40, "h-name", "pilot");

        game.Send("key Tab");
        game.ShowUntil(10, Title("ui.nav.overview"), "ui.nav.overview.notices", "ui.nav.overview.status");
        game.Send("key I");
        game.ShowUntil(10, Title("ui.nav.ship"), "ui.nav.ship.fit");
        // Key 2 picks a tab in the ship area and E steps on to the pilot area; after Q steps back,
        // the regex finds the hangar label on the line after the tab marked on.
        game.Send("key 2", "key E");
        game.ShowUntil(10, Title("ui.nav.pilot"));
        game.Send("key Q");
        string ship = game.ShowUntil(10, Title("ui.nav.ship"));
        // The area reopens on the tab opened last in it.
        Assert.Matches("n-tab--on\\s+\\S+[^\\n]*\\n[^\\n]*\"ui.nav.ship.hangar\"", ship);

        // Nav nodes rank first, in tree order; handbook entries follow them; the locked entry is left out.
        game.Send("key Ctrl+K", "wait 1", "type ui.nav.search shop");
        // The highlighted hit must come before the shop nav node, and that node before the
        // handbook hit.
        string hits = game.ShowUntil(10, "\"ui.nav.trade.shop\"", "ui.handbook.search");
        Assert.True(hits.IndexOf("n-hit--on") < hits.IndexOf("\"ui.nav.trade.shop\""));
        Assert.True(hits.IndexOf("\"ui.nav.trade.shop\"") < hits.IndexOf("ui.handbook.search"));
        game.Send("type ui.nav.search portals");
        game.ShowUntil(10, "ui.noResults");
        // Enter runs the top hit for leader, which opens the compete area's leaderboards and
        // closes the search field.
        game.Send("type ui.nav.search leader", "wait 1", "key Enter");
        string compete = game.ShowUntil(10, Title("ui.nav.compete"), "ui.nav.compete.leaderboards");
        Assert.DoesNotContain("n-search__field", compete);

        // Back closes one step at a time: the search first, then the shell.
        game.Send("key Ctrl+K", "wait 1", "key Escape", "wait 1");
        // ShowWithout waits until the listed texts are gone while the rest still show: the search
        // field closed and the compete page remains.
        game.ShowWithout(10, new[] { "n-search__field" }, Title("ui.nav.compete"));
        game.Send("key Escape", "wait 1");
        game.ShowWithout(10, new[] { "n-shell" }, "h-name");
    }

    [Fact]
    public void AGraphicsPresetChosenInOptionsIsThereAfterARestart()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        // Both runs share this data folder, so the second game finds the login and options the
        // first one saved.
        string data = Repo.TempDir();
        using (var game = Game.Start(server.Url, data))
        {
            game.LogIn("pilot", "secret123");
            game.ShowUntil(40, "h-name", "pilot");
            game.Send("key O");
            game.ShowUntil(10, "ui.options.graphics");
            game.Send("click ui.options.graphics");
            game.ShowUntil(10, "k-tab--active \"ui.gfx.auto\"");
            game.Send("click ui.gfx.high");
            game.ShowUntil(10, "k-tab--active \"ui.gfx.high\"");
            game.Send("quit");
            Assert.Equal(0, game.WaitExit(30));
        }
        // The remembered login resumes by itself.
        using var again = Game.Start(server.Url, data);
        again.ShowUntil(40, "h-name", "pilot");
        again.Send("key O", "wait 1", "click ui.options.graphics");
        again.ShowUntil(10, "k-tab--active \"ui.gfx.high\"");
    }

    [Fact]
    public void HandbookCardsListAndShowMeReachTheEntriesAndTheServerHearsTheReading()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        using var game = Game.Start(server.Url);
        game.LogIn("pilot", "secret123");

        // The release card, one line linking an entry: "show me" reads that entry on the handbook page.
        game.ShowUntil(40, "hb-card", "release_sample", "release_handbook");
        // Show me on the release card opens the system page on the flying entry, which also lists
        // portals with a from-level note.
        game.Send("click ui.handbook.showMe");
        string page = game.ShowUntil(10, Title("ui.nav.system"), "flying_body");
        Assert.Contains("\"portals\"", page);
        Assert.Contains("ui.handbook.fromLevel", page);

        // A locked entry does not open; an open one marks itself read and its "show me" opens the target.
        game.Send("click portals", "click levels");
        // Portals was clicked before levels, but only levels' body shows, so the locked portals
        // entry did not open.
        game.ShowUntil(10, "levels_body");
        Assert.DoesNotContain("portals_body", game.Output);
        game.Send("click ui.handbook.showMe");
        game.ShowUntil(10, Title("ui.nav.pilot"));
        Assert.Contains("[handbook] pilot Opened release:sample-1", server.Output);
        Assert.Contains("[handbook] pilot Opened handbook.flying", server.Output);
        Assert.Contains("[handbook] pilot Opened handbook.levels", server.Output);
    }

    // ---- rules ------------------------------------------------------------------------------------

    [Fact]
    public void NavTreeProblemsListsSharedKeysSharedRootIconsAndTabsWithoutPages()
    {
        // The tree holds each kind of problem: ship and ship.run share key I, ship.fit and
        // map.bare share F, ship and map share the ship icon, map.bare has no icon and neither tab
        // has a page.
        var tree = new NavTree();
        var ship = new NavNode { Id = "ship", Kind = NavKind.Area, Icon = "ship", Hotkey = "I" };
        var fit = new NavNode { Id = "ship.fit", Parent = ship, Kind = NavKind.Tab, Icon = "wrench", Hotkey = "F" };
        var run = new NavNode { Id = "ship.run", Parent = ship, Kind = NavKind.Action, Icon = "zap", Hotkey = "I" };
        ship.Children.Add(fit);
        ship.Children.Add(run);
        var map = new NavNode { Id = "map", Kind = NavKind.Place, Icon = "ship", Hotkey = "" };
        var bare = new NavNode { Id = "map.bare", Parent = map, Kind = NavKind.Tab, Icon = "", Hotkey = "F" };
        map.Children.Add(bare);
        tree.Areas.Add(ship);
        tree.Places.Add(map);

        // Missing-text problems are filtered out; the rest are compared as a sequence, which pins
        // the order Problems reports them in.
        var problems = tree.Problems().Where(p => !p.Contains(" has no text in ")).ToList();

        Assert.Equal(new[]
        {
            "ship.fit has no page",
            "key I opens ship and ship.run",
            "icon ship stands for ship and map",
            "map.bare has no icon",
            "key F opens ship.fit and map.bare",
            "map.bare has no page",
        }, problems);
    }

    [Fact]
    public void GfxKeepsAPresetACustomSetAndTheBatterySaverThroughSaveAndLoad()
    {
        // Gfx keeps its settings in static members, so Auto and Battery are fixed first instead of
        // relying on what earlier tests left.
        Gfx.Auto = false;
        Gfx.Battery = false;
        Gfx.Use(Gfx.Preset.High);
        Gfx.FpsLimit = 90;
        Gfx.Save();
        // Low and 30 are set after saving so that Load must visibly bring back High, 90 and High's
        // render scale 1 and nebula 3.
        Gfx.Use(Gfx.Preset.Low);
        Gfx.FpsLimit = 30;
        Gfx.Load();
        Assert.Equal(Gfx.Preset.High, Gfx.Current);
        Assert.False(Gfx.Auto);
        Assert.Equal(1f, Gfx.RenderScale);
        Assert.Equal(3, Gfx.Nebula);
        Assert.Equal(90, Gfx.FpsLimit);

        // Custom values come back over the default preset's.
        Gfx.Use(Gfx.Preset.Balanced);
        Gfx.MarkCustom();
        Gfx.RenderScale = 0.6f;
        Gfx.Nebula = 4;
        Gfx.Save();
        Gfx.Use(Gfx.Preset.Low);
        Gfx.Load();
        Assert.Equal(Gfx.Preset.Custom, Gfx.Current);
        Assert.Equal(0.6f, Gfx.RenderScale);
        Assert.Equal(4, Gfx.Nebula);
        Assert.True(Gfx.Hdr);

        // The battery saver runs Low's values but keeps the chosen preset.
        Gfx.Use(Gfx.Preset.Ultra);
        Gfx.SetBattery(true);
        Gfx.Save();
        Gfx.Load();
        Assert.Equal(Gfx.Preset.Ultra, Gfx.Current);
        Assert.True(Gfx.Battery);
        Assert.Equal(0.5f, Gfx.RenderScale);

        // A saved preset without the auto key is a choice from before automatic existed: auto stays off.
        Gfx.SetBattery(false);
        Gfx.Save();
        // Removing only the auto key makes the saved prefs look as if written without it; Auto is
        // set true first to show that Load turns it off.
        PlayerPrefs.DeleteKey("gfx.auto");
        Gfx.Auto = true;
        Gfx.Load();
        Assert.False(Gfx.Auto);
        Assert.Equal(Gfx.Preset.Ultra, Gfx.Current);
        Assert.Equal(2, Gfx.AntiAliasing);
    }

    [Fact]
    public void HandbookNextCardSkipsHintsWhenOffButNotMandatoryOnesNorLockedAndWaitsOutTheGap()
    {
        var session = new GameObject("session").AddComponent<GameSession>();
        var store = new HandbookStore(session);
        // Handle is private, so it is called by reflection to feed the bare session messages as if
        // they came from the server.
        var handle = typeof(GameSession).GetMethod("Handle", BindingFlags.NonPublic | BindingFlags.Instance);
        void Receive(ServerMessage m) => handle.Invoke(session, new object[] { m });
        void Offer(string id) => Receive(new ServerMessage { HandbookOffer = new HandbookOffer { EntryId = id } });

        var catalogue = new Catalogue { Version = "handbook-test" };
        // Tip and must unlock at level 1, later2 at 2 and later at 3; later2's sort 0 puts it
        // before later's 1 on the level card.
        catalogue.HandbookEntries.Add(new HandbookEntryInfo { Id = "tip", NameKey = "tip", UnlockLevel = 1, Sort = 2 });
        catalogue.HandbookEntries.Add(new HandbookEntryInfo { Id = "must", NameKey = "must", UnlockLevel = 1, Mandatory = true });
        catalogue.HandbookEntries.Add(new HandbookEntryInfo { Id = "later", NameKey = "later", UnlockLevel = 3, Sort = 1 });
        catalogue.HandbookEntries.Add(new HandbookEntryInfo { Id = "later2", NameKey = "later2", UnlockLevel = 2, Sort = 0 });
        catalogue.HandbookReleases.Add(new HandbookRelease { CardId = "r1", NameKey = "r1" });
        Receive(new ServerMessage { Catalogue = catalogue });
        Receive(new ServerMessage { PlayerState = new PlayerState { Level = 1 } });

        // HintsOn is static; it is saved here and put back in finally so other tests keep their
        // setting.
        bool hints = HandbookStore.HintsOn;
        try
        {
            // With hints off, these offers cover a hint, a repeat, an id not in the catalogue, a
            // locked entry, a mandatory one and a missing release; only must yields a card.
            HandbookStore.HintsOn = false;
            Offer("tip");
            Offer("tip");
            Offer("unknown");
            Offer("later");
            Offer("must");
            Offer("release:none");
            // Next(true) gives nothing even with must waiting; Next(false) returns must as a task
            // card and then nothing, as no other offer qualifies.
            Assert.Null(store.Next(true));
            var card = store.Next(false);
            Assert.Equal(HandbookStore.CardKind.Task, card.Kind);
            Assert.Equal("must", card.Entries[0].Id);
            Assert.Null(store.Next(false));

            // After a card closes, the next waits out the gap; hints on again let a tip through.
            HandbookStore.HintsOn = true;
            Offer("tip");
            Offer("release:r1");
            // Finish starts the gap, so Next gives nothing until DevGapOver ends it; then the tip
            // comes before the release card.
            store.Finish(card, false);
            Assert.Null(store.Next(false));
            store.DevGapOver();
            Assert.Equal("tip", store.Next(false).Entries[0].Id);
            Assert.Equal(HandbookStore.CardKind.Release, store.Next(false).Kind);
            Assert.True(store.Seen("must"));

            // A level-up brings one card of the entries it unlocked, in their sort order.
            Receive(new ServerMessage { PlayerState = new PlayerState { Level = 3 } });
            var level = store.Next(false);
            Assert.Equal(HandbookStore.CardKind.Level, level.Kind);
            Assert.Equal(new[] { "later2", "later" }, level.Entries.Select(e => e.Id));
            Assert.Null(store.Next(false));
        }
        finally
        {
            HandbookStore.HintsOn = hints;
        }
    }
}
