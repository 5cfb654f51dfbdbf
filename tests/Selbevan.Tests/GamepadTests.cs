using Xunit;

namespace Selbevan.Tests;

// A gamepad, added and driven as AutoPilot's pad test does (-padtest), and the tablet's touch layout.
public class GamepadTests
{
    [Fact]
    public void PadTestDrivesTheMapAndTheQuickChatAndShowsEachPadsOwnSigns()
    {
        using var server = Server.Start("--account", "pilot:secret123", "--admin", "pilot");
        string report = Path.Combine(Repo.TempDir(), "report.txt");
        using var game = Game.Start(server.Url, null, "-autopilot", "-padtest", "-user", "pilot", "-pass", "secret123", "-report", report);
        game.WaitExit(240);

        string[] lines = File.ReadAllLines(report);
        Assert.Contains(lines, l => l.StartsWith("PASS P09: the cockpit shows the controller's sign (RT)") && l.EndsWith("pad-xbox-rt"));
        Assert.Contains(lines, l => l.StartsWith("PASS P02: RT zooms the sector map"));
        Assert.Contains(lines, l => l.StartsWith("PASS P03: the right stick moves the map's view"));
        // RB opens the quick chat on its first message; South presses that focused button.
        Assert.Contains("PASS P06: RB opens the quick chat", lines);
        Assert.Contains("PASS P07: A sends the focused quick message — o7", lines);
        Assert.Contains("PASS P07: the quick chat closed", lines);
        Assert.Contains(lines, l => l.StartsWith("PASS P10: a PlayStation pad shows its own signs") && l.EndsWith("pad-ps-r2"));
    }

    // The first pad command plugs a pad in: its D-pad moves the focus from the password field to the
    // login button and South presses it.
    [Fact]
    public void ThePlayersPadMovesTheFocusAndPresses()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        using var game = Game.Start(server.Url);
        game.ShowUntil(30, "auth.login");
        game.Send("click ui.privacy.save", "type auth.username pilot", "type auth.password secret123", "pad dpad/down", "pad buttonSouth");
        game.ShowUntil(40, "h-name", "pilot");
    }

    // The tablet keeps the desktop HUD and adds the touch stick and buttons (the phone builds its own HUD).
    [Fact]
    public void TabletBuildsTheDesktopHudWithTheTouchStickAndButtons()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        using var game = Game.Start(server.Url, null, "-tablet");
        game.LogIn("pilot", "secret123");
        game.ShowUntil(40, ".tablet .touch .touch-on", "VisualElement .h-id .glass", "h-cockpit", "VirtualStick .t-stick", ".t-btn .t-fire");
    }
}
