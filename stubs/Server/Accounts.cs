// Stand-in for the game's server: accounts, device sessions and socket tickets, kept in memory.
using System.Security.Cryptography;

namespace Selbevan.Server;

public sealed class Account
{
    public long Id;
    public string Username = "";
    public string Password = "";
    public string DisplayName = "";
    public bool NameChoicePending;
    public string FactionId = "";
    public string Locale = "en";
    public bool IsDemo;
    public DateTimeOffset DemoEndsAt;
    public string Email = "";
    public bool EmailVerified;
    public bool OnboardingDismissed;
    public string HudSettings = "";

    public bool IsAdmin => Accounts.AdminName.Length > 0
        && string.Equals(Username, Accounts.AdminName, StringComparison.OrdinalIgnoreCase);
}

/// <summary>One signed-in device: the bearer token and what the device said about itself.</summary>
public sealed class DeviceSession
{
    public long Id;
    public string Token = "";
    public Account Account;
    public string Client = "";
    public string Os = "";
    public DateTimeOffset LastSeen;
}

/// <summary>All of it is guarded by World.Gate.</summary>
public static class Accounts
{
    public const int DemoMinutes = 30;
    private const int TicketSeconds = 60;
    private const int FailuresAllowed = 5;
    private static readonly TimeSpan FailureWindow = TimeSpan.FromMinutes(1);

    public static string AdminName = "";

    private static readonly Dictionary<string, Account> byName = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, DeviceSession> byToken = new();
    private static readonly Dictionary<string, (DeviceSession session, DateTimeOffset expires)> tickets = new();
    private static readonly Dictionary<string, List<DateTimeOffset>> failures = new(StringComparer.OrdinalIgnoreCase);
    private static long nextAccountId;
    private static long nextSessionId;

    public static Account Create(string username, string password, string email, bool demo)
    {
        lock (World.Gate)
        {
            var account = new Account
            {
                Id = ++nextAccountId,
                Username = username,
                Password = password,
                DisplayName = username,
                NameChoicePending = !demo,
                Email = email ?? "",
                IsDemo = demo,
                DemoEndsAt = demo ? DateTimeOffset.UtcNow.AddMinutes(DemoMinutes) : default,
            };
            byName[username] = account;
            return account;
        }
    }

    public static Account Find(string username) =>
        byName.TryGetValue(username ?? "", out var account) ? account : null;

    public static IEnumerable<Account> All => byName.Values;

    public static void Rename(Account account, string username)
    {
        byName.Remove(account.Username);
        account.Username = username;
        byName[username] = account;
    }

    public static void Delete(Account account)
    {
        byName.Remove(account.Username);
        foreach (var session in SessionsOf(account).ToList()) byToken.Remove(session.Token);
    }

    public static DeviceSession OpenSession(Account account, string userAgent)
    {
        // "Selbevan/1.0 Unity (LinuxPlayer)": the client before the space, the platform in brackets.
        userAgent ??= "";
        var open = userAgent.IndexOf('(');
        var close = userAgent.IndexOf(')', Math.Max(0, open));
        var session = new DeviceSession
        {
            Id = ++nextSessionId,
            Token = NewSecret(),
            Account = account,
            Client = userAgent.Split(' ')[0],
            Os = open >= 0 && close > open ? userAgent.Substring(open + 1, close - open - 1) : "",
            LastSeen = DateTimeOffset.UtcNow,
        };
        byToken[session.Token] = session;
        return session;
    }

    public static DeviceSession ByToken(string token) =>
        token != null && byToken.TryGetValue(token, out var session) ? session : null;

    public static IEnumerable<DeviceSession> SessionsOf(Account account) =>
        byToken.Values.Where(s => s.Account == account);

    public static void EndSession(DeviceSession session) => byToken.Remove(session.Token);

    public static string IssueTicket(DeviceSession session)
    {
        var ticket = NewSecret();
        tickets[ticket] = (session, DateTimeOffset.UtcNow.AddSeconds(TicketSeconds));
        return ticket;
    }

    /// <summary>The session a ticket was issued to; a ticket works once, within its minute, while its session lives.</summary>
    public static DeviceSession TakeTicket(string ticket)
    {
        lock (World.Gate)
        {
            if (!tickets.Remove(ticket ?? "", out var entry)) return null;
            if (entry.expires < DateTimeOffset.UtcNow || ByToken(entry.session.Token) == null) return null;
            return entry.session;
        }
    }

    /// <summary>Seconds until the next login try for that name, 0 when it may try now.</summary>
    public static int LockedFor(string username)
    {
        if (!failures.TryGetValue(username ?? "", out var list)) return 0;
        list.RemoveAll(t => DateTimeOffset.UtcNow - t > FailureWindow);
        if (list.Count < FailuresAllowed) return 0;
        return (int)Math.Ceiling((list[0] + FailureWindow - DateTimeOffset.UtcNow).TotalSeconds);
    }

    public static void Failed(string username)
    {
        if (!failures.TryGetValue(username ?? "", out var list)) failures[username ?? ""] = list = new List<DateTimeOffset>();
        list.Add(DateTimeOffset.UtcNow);
    }

    public static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
}
