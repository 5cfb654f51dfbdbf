/*
 * Drives the game process against a locally started server through three start-up paths. A good
 * log-in must reach the HUD. A wrong password must show the server's error on the form. The -probe
 * mode must report through its exit code whether the server answered.
 */
using Xunit;

namespace Selbevan.Tests;

// The start: title screen with the server status, log in to play, the -probe check.
public class StartTests
{
    [Fact]
    public void LogInReachesPlayingWithTheHud()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        using var game = Game.Start(server.Url);
        // Waiting for the title screen text first means the log-in form is on screen before LogIn
        // types into it.
        game.ShowUntil(30, "Stand-in 0.0.0");
        game.LogIn("pilot", "secret123");
        // ShowUntil returns the screen text it matched, so the assertion below checks the same
        // capture that showed the pilot's name.
        string hud = game.ShowUntil(40, "h-name", "pilot");
        Assert.Contains("hud.hull", hud);
    }

    [Fact]
    public void WrongPasswordShowsTheServersErrorUnderTheField()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        using var game = Game.Start(server.Url);
        game.LogIn("pilot", "wrong-password");
        game.ShowUntil(30, "apiError.");
    }

    [Fact]
    public void ProbeExitsZeroWithTheServerUpAndOneWithItDown()
    {
        using (var server = Server.Start())
        {
            string report = Path.Combine(Repo.TempDir(), "probe.txt");
            using var up = Game.Start(server.Url, null, "-probe", "-report", report);
            // With the server running, the probe exits 0 and writes its report to the path given
            // after -report.
            Assert.Equal(0, up.WaitExit(60));
            Assert.True(File.Exists(report));
        }
        // By now the using block has disposed the first server. This game points at a free port
        // with nothing listening, so the probe cannot reach a server and must exit 1.
        using var down = Game.Start("http://127.0.0.1:" + Repo.FreePort(), null, "-probe");
        Assert.Equal(1, down.WaitExit(60));
    }
}
