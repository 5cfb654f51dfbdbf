/*
 * Tests of the staff console at three levels. End-to-end runs start the game against Server.Start,
 * where --admin names the admin account, and drive the palette, the table and the command line
 * with keys and clicks. Direct calls to the static AdminRules helpers cover parsing usage strings,
 * splitting and filling lines, normalising and checking values, writing lines back, reading tables
 * and ranking commands. AdminEngineTests drive AdminHistory against PlayerPrefs and AdminBackend
 * over a SessionClient connected to AdminScript, a scripted WebSocket server, and the backend is
 * used only once the session is Playing and the backend Available, with Tick called in every
 * frame.
 */
using System.Net;
using System.Net.WebSockets;
using Google.Protobuf;
using Priviria.V1;
using Selbevan.Client;
using UnityEngine;
using Xunit;

namespace Selbevan.Tests;

// The staff console (JOBS.md 46): offered to the admin account only, palette and step-by-step
// commands with the server's completion, table results, a destructive command's second Enter,
// the command line with local help, Tab completion and a code to copy, and the mode and history
// kept for the next start.
public class AdminTests
{
    [Fact]
    public void CommandRunsStepByStepWithTheServersCompletion()
    {
        // --admin pilot makes only pilot an admin, so key P opens the palette for this account.
        using var server = Server.Start("--account", "pilot:secret123", "--admin", "pilot");
        using var game = Game.Start(server.Url);
        game.LogIn("pilot", "secret123");
        game.ShowUntil(40, "h-name", "pilot");

        game.Send("key P");
        game.ShowUntil(10, "adm-row__name \"players\"", "adm-row__name \"level\"", "adm-row__name \"temp-password\"");
        // Typing lev and pressing Enter picks level, which asks for the player first and offers
        // pilot from the server's completion.
        game.Send("type ui.admin.search lev", "wait 0.5", "key Enter");
        game.ShowUntil(10, "adm-prefix__name \"player\"", "adm-sug__value \"pilot\"");
        game.Send("type ui.admin.ph.DefId pilot", "key Enter");
        game.ShowUntil(10, "adm-prefix__name \"level\"");
        // A non-number in the Number field is flagged adm-hint--bad and stays in the field instead
        // of moving on, and 7 then leads to the review row showing the whole line.
        game.Send("type ui.admin.ph.Number lots", "key Enter");
        game.ShowUntil(10, "adm-hint--bad", "= \"lots\"");
        game.Send("type ui.admin.ph.Number 7", "key Enter");
        game.ShowUntil(10, "adm-inrow--review", "= \"level pilot 7\"");
        // The Enter on the review row runs the command, and the log entry shows the line with the
        // server's answer.
        game.Send("key Enter");
        game.ShowUntil(10, "adm-entry--ok", "adm-entry__cmd \"level pilot 7\"", "\"pilot is now level 7.\"");
    }

    [Fact]
    public void TableSortsShowsAsTextAndCopiesAndAKickNeedsASecondEnter()
    {
        using var server = Server.Start("--account", "pilot:secret123,other:secret456", "--admin", "pilot");
        using var other = Game.Start(server.Url);
        other.LogIn("other", "secret456");
        other.ShowUntil(40, "h-name", "other");
        // Not an admin: P opens nothing.
        other.Send("key P", "wait 1");
        Assert.DoesNotContain("adm-panel", other.ShowUntil(10, "h-name"));

        using var game = Game.Start(server.Url);
        game.LogIn("pilot", "secret123");
        game.ShowUntil(40, "h-name", "pilot");
        game.Send("key P", "wait 0.5", "type ui.admin.search players", "wait 0.5", "key Enter");
        string table = game.ShowUntil(10, "adm-th__label \"name\"", "adm-td \"pilot\"", "adm-td \"other\"");
        // Before any click, pilot is listed above other; the first click on the name header puts
        // other first and the second click reverses that again.
        Assert.True(table.IndexOf("adm-td \"pilot\"") < table.IndexOf("adm-td \"other\""));
        game.Send("click name");
        table = game.ShowUntil(10, "adm-th--on", "adm-td \"pilot\"", "adm-td \"other\"");
        Assert.True(table.IndexOf("adm-td \"other\"") < table.IndexOf("adm-td \"pilot\""));
        game.Send("click name");
        table = game.ShowUntil(10, "adm-th--on", "adm-td \"pilot\"", "adm-td \"other\"");
        Assert.True(table.IndexOf("adm-td \"pilot\"") < table.IndexOf("adm-td \"other\""));
        // As text, the table becomes a plain entry starting with its header line, and the button
        // then offers to switch back to the table.
        game.Send("click ui.admin.asText");
        game.ShowUntil(10, "adm-entry__text .c-2 \"name ", "ui.admin.asTable");
        game.Send("click ui.admin.copy");
        game.ShowUntil(10, "ui.admin.copied");

        // The Enters pick kick, fill in the player and step on until the run button is armed, and
        // the other player must still be connected while it waits armed.
        game.Send("type ui.admin.search kick", "wait 0.5", "key Enter", "wait 0.5", "type ui.admin.ph.DefId other", "key Enter",
            "wait 0.3", "key Enter", "wait 0.3", "key Enter");
        game.ShowUntil(10, "adm-run--armed", "= \"kick other\"");
        Assert.DoesNotContain("closeReason.kicked", other.ShowUntil(10, "h-name"));
        game.Send("key Enter");
        // Only the last Enter runs the kick: the admin sees the answer and the other game shows
        // the kicked close reason.
        game.ShowUntil(10, "\"other was disconnected.\"");
        other.ShowUntil(10, "closeReason.kicked");
    }

    [Fact]
    public void CommandLineHelpsLocallyCompletesAndKeepsModeAndHistory()
    {
        using var server = Server.Start("--account", "pilot:secret123", "--admin", "pilot");
        string data = Repo.TempDir();
        // The first game uses this data folder, and the second start on it must resume play and
        // remember both the command-line mode and the last line.
        using (var game = Game.Start(server.Url, data))
        {
            game.LogIn("pilot", "secret123");
            game.ShowUntil(40, "h-name", "pilot");
            // Ctrl+Shift+K switches the console to its command line, after which the mode button
            // offers the graphical mode.
            game.Send("key P", "wait 0.5", "key Ctrl+Shift+K");
            game.ShowUntil(10, "adm-inrow--cli", "ui.admin.mode.graphical");
            game.Send("type ui.admin.cli.placeholder help", "key Enter");
            game.ShowUntil(10, "adm-entry__cmd \"help\"", "\"PLAYERS\\n  players ");
            // Tab completes the partial ship name ha to hauler and adds a space, ready for the
            // next word.
            game.Send("type ui.admin.cli.placeholder give-ship pilot ha", "wait 0.5", "key Tab");
            game.ShowUntil(10, "= \"give-ship pilot hauler \"");
            game.Send("key Enter");
            game.ShowUntil(10, "\"pilot now owns hauler.\"");
            // temp-password is armed with a warning on the first Enter and runs on the second,
            // showing the temporary password in a code block.
            game.Send("type ui.admin.cli.placeholder temp-password pilot", "key Enter");
            game.ShowUntil(10, "adm-run--armed", "adm-hint--warn");
            game.Send("key Enter");
            game.ShowUntil(10, "adm-code__text", "\"Temporary password for pilot: ");
            game.Send("quit");
            Assert.Equal(0, game.WaitExit(20));
        }
        using (var game = Game.Start(server.Url, data))
        {
            game.ShowUntil(40, "h-name", "pilot");
            // No login this time: play resumes from the remembered login, and UpArrow in the
            // reopened command line recalls the temp-password line from the first run.
            game.Send("key P", "wait 0.5", "key UpArrow");
            game.ShowUntil(10, "adm-inrow--cli", "= \"temp-password pilot\"");
        }
    }

    // ----- AdminRules -----

    [Fact]
    public void UsageIsReadIntoTypedArgumentsAndUnknownGrammarStaysOneText()
    {
        // Traced: <player> gives Character, <amount> Number, <ship id|reset> ShipId with the
        // keyword choice reset, [on|off] an optional Enum with both choices, and [reason...] an
        // optional Text that takes the rest; <new password> gives Secret.
        var args = AdminRules.ParseUsage("<player> <amount> <ship id|reset> [on|off] [reason...]");
        Assert.Equal(new[] { AdminArgType.Character, AdminArgType.Number, AdminArgType.ShipId, AdminArgType.Enum, AdminArgType.Text },
            args.Select(a => a.Type));
        Assert.Equal(new[] { true, true, true, false, false }, args.Select(a => a.Required));
        Assert.Equal(new[] { "reset" }, args[2].Choices);
        Assert.Equal(new[] { "on", "off" }, args[3].Choices);
        Assert.True(args[4].Rest);
        Assert.Equal(AdminArgType.Secret, AdminRules.ParseUsage("<account> <new password>")[1].Type);

        // Parsing stops at the unknown {x,y}, which joins everything after it in one Rest field
        // keeping the raw usage text, so this usage yields two fields.
        var odd = AdminRules.ParseUsage("<player> {x,y} [note]");
        Assert.Equal(2, odd.Count);
        Assert.True(odd[1].Rest);
        Assert.Equal("{x,y} [note]", odd[1].RawUsage);
        // A "..." before the end, or a flag, ends field parsing too.
        Assert.True(AdminRules.ParseUsage("<a...> <b>")[0].Rest && AdminRules.ParseUsage("<a...> <b>")[0].RawUsage.Length > 0);
        // A usage of only spaces yields no fields.
        Assert.Empty(AdminRules.ParseUsage("  "));
    }

    [Fact]
    public void LinesSplitLikeTheServerAndFillFlagsPositionalsAndTheRest()
    {
        // Quotes keep a word's inner spaces while other runs of spaces only separate words; open
        // is true with no space after the last word or inside an unclosed quote, and false after a
        // closed quote and a space.
        var words = AdminRules.Tokenize("ban \"Bad  Guy\" -d 30 too   loud", out bool open);
        Assert.Equal(new[] { "ban", "Bad  Guy", "-d", "30", "too", "loud" }, words);
        Assert.True(open);
        Assert.Equal(new[] { "say", "hello world " }, AdminRules.Tokenize("say \"hello world ", out open));
        Assert.True(open);
        // An empty pair of quotes still gives an empty word.
        Assert.Equal(new[] { "x", "" }, AdminRules.Tokenize("x \"\" ", out open));
        Assert.False(open);

        var ban = Def("ban", Arg("player", AdminArgType.Character), Arg("-d", AdminArgType.Duration, flag: true),
            Arg("reason", AdminArgType.Reason, rest: true, required: false));
        // From Bad  Guy -d 30 too loud, the player takes Bad  Guy, the -d flag takes 30 and the
        // rest field joins too and loud with one space; last and next both come out as 2, the rest
        // field's index.
        var fields = AdminRules.Assign(ban, words.Skip(1).ToList(), out int last, out int next);
        Assert.Equal(new[] { "Bad  Guy", "30", "too loud" }, fields);
        Assert.Equal(2, last);
        Assert.Equal(2, next);
        // The flag is named anywhere; a repeated flag keeps the last value.
        Assert.Equal(new[] { "bob", "5", "" }, AdminRules.Assign(ban, new[] { "-d", "1", "bob", "-d", "5" }, out _, out next));
        Assert.Equal(2, next);
        // Words past the last positional join the field filled last.
        var level = Def("level", Arg("player", AdminArgType.Character), Arg("level", AdminArgType.Number));
        // level has no rest field, yet the surplus 6 is joined onto the level value instead of
        // being dropped.
        Assert.Equal(new[] { "bob", "5 6" }, AdminRules.FromTokens(level, new[] { "bob", "5", "6" }));
        // Written back, the empty player is left out, the flag value follows its name and the rest
        // text is split into words again.
        Assert.Equal(new[] { "-d", "30", "too", "loud" }, AdminRules.Words(ban, new[] { "", "30", "too  loud" }));
    }

    [Fact]
    public void ValuesAreNormalisedAndCheckedAsTheServerTakesThem()
    {
        var flag = Arg("on", AdminArgType.Bool);
        // Bool values are trimmed and matched regardless of case to AdminRules.True or False,
        // while an unknown word such as maybe passes through unchanged and is not well formed.
        Assert.Equal(AdminRules.True, AdminRules.Normalize(flag, " YES "));
        Assert.Equal(AdminRules.False, AdminRules.Normalize(flag, "aus"));
        Assert.Equal("maybe", AdminRules.Normalize(flag, "maybe"));
        Assert.False(AdminRules.WellFormed(flag, "maybe"));
        Assert.True(AdminRules.WellFormed(flag, "on"));

        var number = Arg("n", AdminArgType.Number);
        // Numbers take a sign and a decimal point but no comma, exponent or leading space, and an
        // empty value counts as well formed.
        Assert.True(AdminRules.WellFormed(number, "-1.5"));
        Assert.False(AdminRules.WellFormed(number, "1,5"));
        Assert.False(AdminRules.WellFormed(number, "1e3"));
        Assert.False(AdminRules.WellFormed(number, " 3"));
        Assert.True(AdminRules.WellFormed(number, ""));

        var speed = Arg("speed", AdminArgType.Enum);
        speed.Choices.AddRange(new[] { "Fast", "slow" });
        // Normalize maps an enum value to the listed spelling regardless of case, while WellFormed
        // wants that spelling exactly; an enum with no choices accepts anything.
        Assert.Equal("Fast", AdminRules.Normalize(speed, "fast"));
        Assert.True(AdminRules.WellFormed(speed, "Fast"));
        Assert.False(AdminRules.WellFormed(speed, "fast"));
        Assert.False(AdminRules.WellFormed(speed, "medium"));
        Assert.True(AdminRules.WellFormed(Arg("any", AdminArgType.Enum), "medium"));
        // A number field with a keyword takes the keyword too.
        var hull = Arg("hull", AdminArgType.Number);
        hull.Choices.Add("reset");
        // RESET is normalised to the keyword reset, which the Number field then accepts.
        Assert.True(AdminRules.WellFormed(hull, AdminRules.Normalize(hull, "RESET")));
    }

    [Fact]
    public void SecretsAreMaskedAndHeldBackWhenALineIsWrittenOut()
    {
        var reset = Def("reset", Arg("account", AdminArgType.Account), Arg("password", AdminArgType.Secret),
            Arg("note", AdminArgType.Text, required: false));
        var values = new[] { "bob", "hunter2", "new start" };
        // Line shows the secret as ****** and quotes the note because it holds spaces; CliLine
        // stops before the secret, giving "reset bob" with last 0 and more true, while Words hands
        // back every raw value, the secret included.
        Assert.Equal("reset bob ****** \"new start\"", AdminRules.Line(reset, values));
        Assert.Equal("reset bob", AdminRules.CliLine(reset, values, out int last, out bool more));
        Assert.Equal(0, last);
        Assert.True(more);
        Assert.Equal(new[] { "bob", "hunter2", "new start" }, AdminRules.Words(reset, values));
        // Quote drops the inner quote marks and wraps the whole text in one pair.
        Assert.Equal("\"say hi there\"", AdminRules.Quote("say \"hi\" there"));
    }

    [Fact]
    public void TablesAreReadFromTextOnlyWhenEveryRowLinesUp()
    {
        // A ===== line under the header, a tab between two cells and a blank line followed by
        // other text still give three columns with the rows read out.
        var table = AdminRules.DetectTable("name   level  money\n=====  =====  =====\npilot  5      10000\nother  1\t20\n\nfound_none: x");
        Assert.NotNull(table);
        Assert.Equal(new[] { "name", "level", "money" }, table.Columns);
        Assert.Equal(new[] { "other", "1", "20" }, table.Rows[1]);
        // Each of these three texts must give no table.
        Assert.Null(AdminRules.DetectTable("name   level  money\npilot  5      10000\nother  1"));
        Assert.Null(AdminRules.DetectTable("name  level\npilot  5\nother  1"));
        Assert.Null(AdminRules.DetectTable("name  level  money\npilot  5  10"));
        // TextCode takes the word before a colon as the code, from the first line of this failed
        // result and from a later line of this successful one.
        Assert.Equal("in_use", AdminRules.TextCode(new AdminResult { Kind = AdminResultKind.Text, Ok = false, Text = "in_use: the ship is flying" }));
        Assert.Equal("inUseByShip", AdminRules.TextCode(new AdminResult { Kind = AdminResultKind.Text, Ok = true, Text = "done\ninUseByShip: the ship is flying" }));
    }

    [Fact]
    public void PaletteRanksNameStartsFirstAndDropsRowsAWordMisses()
    {
        var ban = Def("ban");
        var banList = Def("banlist");
        var unban = Def("unban");
        ban.Description = "Bans a player";
        // Traced for the query ban: an exact name outscores a name starting with it, which
        // outscores a name that only contains it.
        Assert.True(AdminRules.Score(ban, "ban") > AdminRules.Score(banList, "ban"));
        Assert.True(AdminRules.Score(banList, "ban") > AdminRules.Score(unban, "ban"));
        // With two words each must match: player is found in ban's description while ship is found
        // nowhere, so that score is 0.
        Assert.True(AdminRules.Score(ban, "ban player") > 0);
        Assert.Equal(0, AdminRules.Score(ban, "ban ship"));
        // Fuzzy matches letters in order, as t then p in teleport, and x does not occur in
        // teleport, giving 0.
        Assert.True(AdminRules.Fuzzy("tp", "teleport") > 0);
        Assert.Equal(0, AdminRules.Fuzzy("xq", "teleport"));
    }

    /// <summary>
    /// This class's helper sets Strict, while AdminEngineTests builds its arguments without it.
    /// </summary>
    static AdminArg Arg(string name, AdminArgType type, bool flag = false, bool rest = false, bool required = true) =>
        new AdminArg { Name = name, Type = type, Flag = flag, Rest = rest, Required = required, Strict = true };

    static AdminCommandDef Def(string name, params AdminArg[] args)
    {
        var def = new AdminCommandDef { Name = name };
        def.Args.AddRange(args);
        return def;
    }
}

// Run alone: the engine stand-in's frame loop and PlayerPrefs are one per process.
[CollectionDefinition("admin engine", DisableParallelization = true)]
public class AdminEngineCollection { }

// AdminHistory's storing and AdminBackend's ticket pairing, timeout and completion pause.
[Collection("admin engine")]
public class AdminEngineTests
{
    static AdminEngineTests()
    {
        Environment.SetEnvironmentVariable("SELBEVAN_DATA", Repo.TempDir());
    }


    [Fact]
    public void HistoryKeepsValuesPerAccountButNeverSecretsCodesOrPasswords()
    {
        // A fresh scope per run keeps this history apart from any saved before in the shared
        // PlayerPrefs.
        string scope = "t" + Guid.NewGuid().ToString("N");
        var def = Def("reset", Arg("account", AdminArgType.Account), Arg("token", AdminArgType.Secret), Arg("code", AdminArgType.Code),
            Arg("password", AdminArgType.Password), Arg("repeat", AdminArgType.Repeat), Arg("note", AdminArgType.Text));
        var history = new AdminHistory();
        history.Use(scope);
        // The two reset calls differ only in their Secret, Code, Password and Repeat values, none
        // of which are kept, so they become one entry, and the tab in the note is stored as a
        // space.
        history.Add(def, new[] { "bob", "tok-1", "AAAAA-BBBBB", "pw-secret", "pw-secret", "hello\tthere" });
        history.Add(def, new[] { "bob", "tok-2", "", "", "", "hello\tthere" });
        history.Add(Def("players"), new string[0]);

        // The history is stored under admin.history2. followed by the scope, and none of the
        // secret values may appear in that string.
        string stored = PlayerPrefs.GetString("admin.history2." + scope, "");
        foreach (var secret in new[] { "tok-", "AAAAA", "pw-secret" }) Assert.DoesNotContain(secret, stored);
        // The same command with the same kept values is one entry, moved to the newest place.
        Assert.Equal(2, history.Count);
        Assert.Equal("reset", history[0].Command);

        // A new AdminHistory sees nothing under another scope and reads back both entries once
        // switched to the original one.
        var again = new AdminHistory();
        again.Use("other" + scope);
        Assert.Equal(0, again.Count);
        again.Use(scope);
        Assert.Equal(2, again.Count);
        Assert.Equal(new[] { "bob", "", "", "", "", "hello there" }, again[0].Values);
        // Recent gives bob once for the account field and nothing for the secret one, and Frequent
        // lists reset, added twice, ahead of players.
        Assert.Equal(new[] { "bob" }, again.Recent(def.Args[0]));
        Assert.Empty(again.Recent(def.Args[1]));
        Assert.Equal(new[] { "reset", "players" }, again.Frequent(5));

        var none = new AdminHistory();
        // With an empty scope an added command is not stored under the bare key.
        none.Use("");
        none.Add(def, new[] { "eve" });
        Assert.Equal("", PlayerPrefs.GetString("admin.history2.", ""));
    }

    [Fact]
    public void ResultsPairWithTheirTicketsInOrderAndASilentCommandTimesOut()
    {
        using var server = new AdminScript();
        using var client = new SessionClient(server.Url);
        // The backend works on the session of a SessionClient connected to AdminScript, whose
        // Welcome offers the console.
        var backend = new AdminBackend(client.Session, new AdminHistory());
        var results = new List<(int ticket, AdminResult result)>();
        backend.Result += (ticket, result) => results.Add((ticket, result));
        // Frames run until play has started and the backend is Available; the Welcome's Character
        // argument must become AdminArgType.Character and only the destructive hold must need
        // Confirm.
        client.RunUntil(() => client.Session.Phase == SessionPhase.Playing && backend.Available);
        Assert.Equal(AdminArgType.Character, backend.Commands.Single(c => c.Name == "echo").Args[0].Type);
        Assert.True(backend.Commands.Single(c => c.Name == "hold").Confirm);
        Assert.False(backend.Commands.Single(c => c.Name == "echo").Confirm);

        // Two echoes in flight are answered in order, each result carrying the ticket that Send
        // returned for it.
        int one = backend.Send("echo", new[] { "one" });
        int two = backend.Send("echo", new[] { "two" });
        Until(client, backend, () => results.Count == 2);
        Assert.Equal((one, "one"), (results[0].ticket, results[0].result.Text));
        Assert.Equal((two, "two"), (results[1].ticket, results[1].result.Text));
        Assert.Equal(AdminResultKind.Answer, results[1].result.Kind);

        // An answer that nothing waits for comes with ticket 0.
        int twice = backend.Send("twice", new string[0]);
        Until(client, backend, () => results.Count == 4);
        Assert.Equal((twice, 0), (results[2].ticket, results[3].ticket));

        // hold is never answered, so its result comes only from the backend's timeout, which must
        // take more than 14 seconds, and Until is given 20 to reach it.
        var sent = DateTime.UtcNow;
        int held = backend.Send("hold", new string[0]);
        Until(client, backend, () => results.Count == 5, 20);
        Assert.True(DateTime.UtcNow - sent > TimeSpan.FromSeconds(14));
        Assert.Equal((held, AdminResultKind.Timeout), (results[4].ticket, results[4].result.Kind));
        // For half a second after the timeout no further result may arrive.
        float timedOut = Time.unscaledTime;
        Until(client, backend, () => Time.unscaledTime > timedOut + 0.5f);
        Assert.Equal(5, results.Count);

        // The late answer still lines up with the timed-out command, the next with its own.
        int release = backend.Send("release", new string[0]);
        Until(client, backend, () => results.Count == 7);
        Assert.Equal((held, "held"), (results[5].ticket, results[5].result.Text));
        Assert.Equal((release, "released"), (results[6].ticket, results[6].result.Text));
    }

    [Fact]
    public void RateLimitedCompletionPausesServerAsksForASecond()
    {
        using var server = new AdminScript();
        using var client = new SessionClient(server.Url);
        var backend = new AdminBackend(client.Session, new AdminHistory());
        client.RunUntil(() => client.Session.Phase == SessionPhase.Playing && backend.Available);
        var echo = backend.Commands.Single(c => c.Name == "echo");

        List<Selbevan.Client.AdminSuggestion> first = null, second = null, third = null;
        // The first completion ask gets rate_limited from the server, and the callback receives an
        // empty list.
        backend.Complete(echo, 0, new string[0], "a", false, found => first = found);
        client.RunUntil(() => first != null);
        float limited = Time.unscaledTime;
        Assert.Empty(first);
        Assert.Equal(1, server.Completes);

        // A second ask within the pause is answered at once, before any frame runs, and the server
        // must not see it.
        backend.Complete(echo, 0, new string[0], "a", false, found => second = found);
        Assert.NotNull(second);
        client.RunUntil(() => Time.unscaledTime > limited + 0.5f);
        Assert.Equal(1, server.Completes);

        // After more than a second the pause is over and the ask reaches the server again.
        client.RunUntil(() => Time.unscaledTime > limited + 1.1f);
        backend.Complete(echo, 0, new string[0], "a", false, found => third = found);
        client.RunUntil(() => third != null);
        Assert.Equal(2, server.Completes);
        // The server's label "alpha · Alpha Wing" comes back as Alpha Wing, with the value prefix
        // removed.
        Assert.Equal("alpha", third[0].Value);
        Assert.Equal("Alpha Wing", third[0].Label);
    }

    static AdminArg Arg(string name, AdminArgType type) => new AdminArg { Name = name, Type = type };

    static AdminCommandDef Def(string name, params AdminArg[] args)
    {
        var def = new AdminCommandDef { Name = name };
        def.Args.AddRange(args);
        return def;
    }

    // Frames with the backend's tick, as the console's scheduler runs it.
    static void Until(SessionClient client, AdminBackend backend, Func<bool> done, int seconds = 15) =>
        client.RunUntil(() => { backend.Tick(); return done(); }, seconds);
}

// A game server for AdminBackend: a Welcome that offers the console, then answers echo, twice,
// hold and release in the order they came, and completion asks, the first one rate_limited.
sealed class AdminScript : LocalServer
{
    /// <summary>
    /// Incremented with Interlocked on the server task and read with Volatile.Read from the test
    /// thread.
    /// </summary>
    int completes;

    public int Completes => Volatile.Read(ref completes);

    protected override async Task Answer(HttpListenerContext context)
    {
        try
        {
            // A plain HTTP request is answered by the base class's Ticket and closed, and only a
            // WebSocket request gets the scripted stream.
            if (!context.Request.IsWebSocketRequest)
            {
                await Ticket(context.Response);
                context.Response.Close();
                return;
            }
            using var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            // The Welcome marks the client as admin and lists the four scripted commands with only
            // hold destructive, and a catalogue follows it.
            var welcome = new Welcome { SectorId = "s1", EntityId = 1, TickRateHz = 20, SnapshotRateHz = 10, RenderDelayIntervals = 2, IsAdmin = true, StaffRole = "admin" };
            var echo = new AdminCommandInfo { Name = "echo", Topic = "test" };
            echo.Args.Add(new AdminArgInfo { Name = "player", Type = AdminArgKind.Character, Required = true });
            welcome.AdminCommands.Add(echo);
            welcome.AdminCommands.Add(new AdminCommandInfo { Name = "twice", Topic = "test" });
            welcome.AdminCommands.Add(new AdminCommandInfo { Name = "hold", Topic = "test", Destructive = true });
            welcome.AdminCommands.Add(new AdminCommandInfo { Name = "release", Topic = "test" });
            var catalogue = new Catalogue { Version = "admin-test" };
            catalogue.Ships.Add(new ShipTypeInfo { Id = "scout" });
            await Send(socket, new ServerMessage { Welcome = welcome });
            await Send(socket, new ServerMessage { Catalogue = catalogue });

            // Each message is parsed from a single ReceiveAsync into this 64 KiB buffer.
            var buffer = new byte[64 * 1024];
            bool holding = false;
            while (socket.State == WebSocketState.Open)
            {
                var read = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (read.MessageType == WebSocketMessageType.Close) break;
                var message = ClientMessage.Parser.ParseFrom(buffer, 0, read.Count);
                // A completion ask is counted, the first getting rate_limited and later ones one
                // suggestion; it is no command, so the check below moves on to the next message.
                if (message.PayloadCase == ClientMessage.PayloadOneofCase.AdminComplete)
                {
                    var answer = new AdminCompleteResult { Seq = message.AdminComplete.Seq };
                    if (Interlocked.Increment(ref completes) == 1) answer.Code = "rate_limited";
                    else answer.Suggestions.Add(new Priviria.V1.AdminSuggestion { Value = "alpha", Label = "alpha · Alpha Wing" });
                    await Send(socket, new ServerMessage { AdminCompleteResult = answer });
                }
                if (message.PayloadCase != ClientMessage.PayloadOneofCase.AdminCommand) continue;
                var command = message.AdminCommand;
                switch (command.Command)
                {
                    case "echo":
                        await Result(socket, string.Join(" ", command.Args));
                        break;
                    case "twice":
                        await Result(socket, "first");
                        await Result(socket, "second");
                        break;
                    // hold answers nothing and only remembers that an answer is owed.
                    case "hold":
                        holding = true;
                        break;
                    // release first sends the owed held answer and then its own, so the client
                    // gets the two in that order.
                    case "release":
                        if (holding) await Result(socket, "held");
                        holding = false;
                        await Result(socket, "released");
                        break;
                }
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Every scripted answer is a successful AdminCommandResult carrying the text.
    /// </summary>
    static Task Result(WebSocket socket, string text) =>
        Send(socket, new ServerMessage { AdminCommandResult = new AdminCommandResult { Ok = true, Message = text } });

    /// <summary>
    /// Each message goes out as one complete binary frame.
    /// </summary>
    static async Task Send(WebSocket socket, ServerMessage message) =>
        await socket.SendAsync(message.ToByteArray(), WebSocketMessageType.Binary, true, CancellationToken.None);
}
