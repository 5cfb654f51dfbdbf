using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using Xunit;

namespace Selbevan.Tests;

// Connection and leaving: reconnect, terminated screens, the logout countdown, the game menu, quit.
public class ConnectionTests
{
    // The sector label reads "haven · C3 · ..." while playing and hud.connectionLost while reconnecting.
    const string Playing = "ui.sector.safeShort";

    static Game Play(Server server, string dataDir = null)
    {
        var game = Game.Start(server.Url, dataDir);
        game.LogIn("pilot", "secret123");
        // The faction picker comes on the account's first play.
        if (game.ShowUntil(40, Playing, "h-name", "pilot").Contains("factionPicker.confirm"))
            game.Send("click ember", "click factionPicker.confirm");
        game.ShowWithout(20, new[] { "factionPicker.confirm" }, Playing);
        return game;
    }

    static string SessionToken(Game game) =>
        Regex.Match(File.ReadAllText(Path.Combine(game.DataDir, "Data", "PlayerPrefs.json")), @"session(?:\\u0022|[""\s:])+([0-9a-f]{48})").Groups[1].Value;

    static int Status(Server server, string path, string token)
    {
        using var http = new HttpClient();
        var request = new HttpRequestMessage(path == "/api/me" ? HttpMethod.Get : HttpMethod.Post, server.Url + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (request.Method == HttpMethod.Post) request.Content = new StringContent("{}");
        return (int)http.Send(request).StatusCode;
    }

    [Fact]
    public void ServerGoingDownShowsReconnectingAndPlayingComesBack()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        using var game = Play(server);
        server.Command("down 9");
        var clock = Stopwatch.StartNew();
        game.ShowWithout(10, new[] { Playing }, "closeReason.disconnectTitle", "closeReason.retry", "hud.connectionLost");
        // Attempts 1, 3 and 7 s after the drop are refused; the next would wait 8 s more, Retry goes now.
        Thread.Sleep(Math.Max(0, 10000 - (int)clock.ElapsedMilliseconds));
        game.ShowUntil(2, "closeReason.disconnectTitle");
        game.Send("click closeReason.retry");
        game.ShowWithout(4, new[] { "closeReason.disconnectTitle" }, Playing, "h-name", "pilot");
    }

    [Fact]
    public void EachCloseCodeEndsWhereItShould()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        using var game = Play(server);

        // Terminated screens that offer Retry, and Retry plays again.
        foreach (var (close, shown) in new[]
        {
            ("4003 kicked", "closeReason.kickedTitle"),
            ("4006 Back at five", "Back at five"),
            ("4013 staff_kick", "ui.staffKick.title"),
            ("4009 afk_logout", "closeReason.afkLogoutTitle"),
        })
        {
            server.Command("close pilot " + close);
            game.ShowUntil(15, shown, "closeReason.retry", "auth.backToLogin");
            game.Send("click closeReason.retry");
            game.ShowWithout(30, new[] { shown }, Playing);
        }

        // A full sector is only a reason to reconnect.
        server.Command("close pilot 4008 sector_full");
        game.ShowUntil(15, "closeReason.disconnectTitle");
        game.ShowWithout(30, new[] { "closeReason.disconnectTitle" }, Playing);

        // An ended demo offers a new demo or an account, neither Retry nor Back to login.
        server.Command("close pilot 4012 demo_expired");
        string demo = game.ShowUntil(15, "closeReason.demoExpiredTitle", "ui.demo.again", "ui.demo.claim");
        Assert.DoesNotContain("closeReason.retry", demo);
        Assert.DoesNotContain("auth.backToLogin", demo);
    }

    [Fact]
    public void CloseCodesThatEndTheSessionLandOnTheLoginForm()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        string data = Repo.TempDir();
        using (var game = Play(server, data))
        {
            // A disabled account has no Retry; back to login forgets the session.
            server.Command("close pilot 4004 account_disabled");
            string disabled = game.ShowUntil(15, "closeReason.disabledTitle", "auth.backToLogin");
            Assert.DoesNotContain("closeReason.retry", disabled);
            game.Send("click auth.backToLogin");
            game.ShowUntil(15, "auth.login");

            foreach (var (close, notice) in new[]
            {
                ("4016 session_revoked", "closeReason.session_revoked"),
                ("4015 logout", "closeReason.logout"),
                ("4004 account_deleted", "closeReason.account_deleted"),
            })
            {
                game.Send("type auth.password secret123", "click auth.login");
                game.ShowUntil(30, Playing);
                server.Command("close pilot " + close);
                game.ShowUntil(15, notice, "auth.login");
            }
        }
        // A deleted account is forgotten altogether: the next start shows an empty form.
        using var again = Game.Start(server.Url, data);
        string form = again.ShowUntil(30, "auth.username", "auth.login");
        Assert.DoesNotContain("= \"pilot\"", form);
    }

    [Fact]
    public void FirstRefusedTicketWhileReconnectingOnlyWaitsTheSecondEndsTheSession()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        using var game = Play(server);
        // The server forgets the session, then the socket drops.
        string token = SessionToken(game);
        Assert.Equal(200, Status(server, "/api/me", token));
        Status(server, "/api/auth/logout", token);
        server.Command("close pilot 4008 sector_full");
        game.ShowUntil(10, "closeReason.disconnectTitle");
        // The first attempt, a second after the drop, is refused and only delays the next by 2.5 s.
        Thread.Sleep(800);
        game.ShowUntil(2, "closeReason.disconnectTitle");
        game.ShowUntil(15, "ui.sessionExpired", "auth.login");
    }

    [Fact]
    public void GameMenuResumesTogglesTheWindowAndLeavesToTheStartScreenAfterTheCountdown()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        using var game = Play(server);
        game.Send("key Escape");
        game.ShowUntil(10, "ui.pause.resume", "ui.pause.windowed", "ui.toStart", "ui.logout", "ui.pause.quit");
        game.Send("click ui.pause.windowed");
        game.ShowUntil(10, "ui.pause.fullscreen");
        game.Send("click ui.pause.resume");
        game.ShowWithout(10, new[] { "ui.pause.resume" }, Playing);

        // The countdown can be cancelled, and the game goes on after it would have ended.
        game.Send("key Escape", "wait 0.5", "click ui.toStart");
        game.ShowUntil(10, "logout.countdown", "logout.cancel");
        game.Send("click logout.cancel");
        game.ShowWithout(10, new[] { "logout.countdown" }, Playing);
        Thread.Sleep(6000);
        game.ShowUntil(2, Playing);

        // Not cancelled, it ends at the start screen with the remembered pilot.
        game.Send("key Escape", "wait 0.5", "click ui.toStart");
        game.ShowUntil(10, "logout.countdown");
        game.ShowUntil(20, "ui.resume", "ui.otherAccount");
    }

    [Fact]
    public void LogoutAfterTheCountdownEndsTheSessionAndForgetsIt()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        string data = Repo.TempDir();
        using (var game = Play(server, data))
        {
            string token = SessionToken(game);
            game.Send("key Escape", "wait 0.5", "click ui.logout");
            game.ShowUntil(10, "ui.pause.really");
            game.Send("click ui.pause.really");
            game.ShowUntil(10, "logout.countdown");
            string form = game.ShowUntil(20, "auth.password", "auth.login");
            Assert.DoesNotContain("ui.resume", form);
            Assert.Equal(401, Status(server, "/api/me", token));
        }
        using var again = Game.Start(server.Url, data);
        string start = again.ShowUntil(30, "auth.username", "auth.login");
        Assert.DoesNotContain("ui.resume", start);
    }

    [Fact]
    public void QuitWhilePlayingWaitsForTheCountdownUnlessAskedTwice()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        using (var game = Play(server))
        {
            game.Send("quit");
            game.ShowUntil(10, "logout.countdown");
            Assert.Equal(0, game.WaitExit(20));
        }
        using (var game = Play(server))
        {
            game.Send("key Escape", "wait 0.5", "click ui.pause.quit", "wait 0.3", "click ui.pause.really");
            game.ShowUntil(10, "logout.countdown");
            game.Send("key Escape", "wait 0.5", "click ui.pause.quit", "wait 0.3", "click ui.pause.really");
            Assert.Equal(0, game.WaitExit(4));
        }
        // Outside play a quit goes at once.
        using var title = Game.Start(server.Url);
        title.ShowUntil(30, "auth.login");
        title.Send("quit");
        Assert.Equal(0, title.WaitExit(5));
    }
}
