/*
 * Runs the game client in its -autopilot mode against a freshly started server and judges it by
 * the files it leaves behind. Each test starts the server with the accounts it needs and launches
 * the game with flags that point the report at a temp directory. It then waits for the process to
 * exit and reads the report's lines.
 */
using Xunit;

namespace Selbevan.Tests;

// -autopilot: logs in, walks the game against the server stand-in, writes its report and combat.txt
// and exits as its checks decide; -uiaudit adds one layout-audit line for each screenshot.
public class AutoPilotTests
{
    [Fact]
    public void DefaultWalkWritesItsReportAndExitsAsItsChecksDecide()
    {
        // The --admin grant is what lets the "staff console opens" check below pass.
        using var server = Server.Start("--account", "pilot:secret123", "--admin", "pilot");
        string dir = Repo.TempDir();
        string report = Path.Combine(dir, "report.txt");
        string shots = Path.Combine(dir, "shots");
        using var game = Game.Start(server.Url, null, "-autopilot", "-user", "pilot", "-pass", "secret123",
            "-report", report, "-shots", shots, "-uiaudit");
        // The longest wait of these tests, since the default walk covers navigation, the console,
        // logout and a second sign-in.
        int code = game.WaitExit(300);

        string[] lines = File.ReadAllLines(report);
        // The exit code and the first line both follow from any "FAIL " line: one such line means
        // code 1 and "RESULT: FAIL".
        bool failed = lines.Any(l => l.StartsWith("FAIL "));
        Assert.Equal(failed ? 1 : 0, code);
        Assert.Equal(failed ? "RESULT: FAIL" : "RESULT: PASS", lines[0]);
        Assert.Contains("PASS login + welcome + catalogue + player state", lines);
        Assert.Contains(lines, l => l.StartsWith("PASS every node of the navigation opens"));
        Assert.Contains("PASS staff console opens", lines);
        Assert.Contains(lines, l => l.StartsWith("PASS logout completes on the start screen"));
        Assert.Contains("PASS one click signs the remembered account back in", lines);
        Assert.Contains(lines, l => l.StartsWith("hitsDealt="));
        // combat.txt is expected beside the report, not in the shots directory.
        Assert.True(File.Exists(Path.Combine(dir, "combat.txt")));

        // -uiaudit writes this file into the shots directory, and its first entry must be the
        // 01-auth shot.
        string[] audit = File.ReadAllLines(Path.Combine(shots, "ui-audit.jsonl"));
        Assert.StartsWith("{\"shot\":\"01-auth\"", audit[0]);
        Assert.Contains(audit, l => l.StartsWith("{\"shot\":") && l.Contains("-final\""));
    }

    // -consentshots registers a fresh account named m47-NUMBER once both ticks are set.
    [Fact]
    public void ConsentShotsRegisterTheirDashedNameOnceBothTicksAreSet()
    {
        using var server = Server.Start();
        string report = Path.Combine(Repo.TempDir(), "report.txt");
        // No -user or -pass, and the server has no accounts, because the consent flow makes its
        // own account.
        using var game = Game.Start(server.Url, null, "-autopilot", "-consentshots", "-report", report);
        game.WaitExit(120);
        Assert.Contains(File.ReadAllLines(report), l => l.StartsWith("PASS C04: with both ticks the account is made and signed in — m47-"));
    }

    // -inputtest: the pointer through InputController's own path: click, hold to follow, let go.
    [Fact]
    public void InputTestFliesTheShipByClickHoldAndRelease()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        string report = Path.Combine(Repo.TempDir(), "report.txt");
        using var game = Game.Start(server.Url, null, "-autopilot", "-inputtest", "-user", "pilot", "-pass", "secret123", "-report", report);
        game.WaitExit(120);

        string[] lines = File.ReadAllLines(report);
        // Matched by prefix, so anything the report adds after this text doesn't matter.
        Assert.Contains(lines, l => l.StartsWith("PASS IN2: a click on open space flies the ship toward it"));
        Assert.Contains(lines, l => l.StartsWith("PASS IN3: a held press flies the ship after the cursor"));
        Assert.Contains(lines, l => l.StartsWith("PASS IN4: letting go flies the ship to the point under the cursor"));
    }
}
