// Stand-in for the game's server: the logout countdown and the socket closes an operator makes.
using System.Net.WebSockets;

namespace Selbevan.Server;

public sealed partial class GameSocket
{
    private const int LogoutSeconds = 5;

    private static DateTimeOffset downUntil;
    private DateTimeOffset logoutAt;

    /// <summary>While the game service is down, socket requests get 503 before the upgrade.</summary>
    private static bool Down(HttpContext context)
    {
        lock (World.Gate)
            if (DateTimeOffset.UtcNow >= downUntil) return false;
        context.Response.StatusCode = 503;
        return true;
    }

    /// <summary>The game service stops for that long: every socket breaks without a close frame.</summary>
    public static void GoDown(int seconds)
    {
        downUntil = DateTimeOffset.UtcNow.AddSeconds(seconds);
        foreach (var game in live)
        {
            game.closing = true;
            game.socket.Abort();
        }
    }

    /// <summary>A stopping server says goodbye on every socket (1001, going away).</summary>
    public static void Stopping()
    {
        lock (World.Gate) Kick(_ => true, (int)WebSocketCloseStatus.EndpointUnavailable, "server_stopping");
    }

    private void RequestLogout()
    {
        if (logoutAt != default) return;
        logoutAt = DateTimeOffset.UtcNow.AddSeconds(LogoutSeconds);
        TickLogout();
    }

    private void CancelLogout()
    {
        logoutAt = default;
        SetLogoutRemaining(0);
    }

    /// <summary>Counts the logout down in whole seconds; at zero the socket closes with 4015.</summary>
    private bool TickLogout()
    {
        if (logoutAt == default) return false;
        var left = logoutAt - DateTimeOffset.UtcNow;
        if (left > TimeSpan.Zero)
        {
            SetLogoutRemaining((long)Math.Ceiling(left.TotalSeconds) * 1000);
            return false;
        }
        CancelLogout();
        Close(4015, "logout");
        return true;
    }

    private void SetLogoutRemaining(long ms)
    {
        if (pilot.State.LogoutRemainingMs == ms) return;
        pilot.State.LogoutRemainingMs = ms;
        pilot.StateChanged();
    }
}
