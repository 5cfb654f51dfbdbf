// Stand-in for the game's server: the REST interface, JSON with snake_case names, answered from memory.
using System.Text.RegularExpressions;

namespace Selbevan.Server;

public static class Rest
{
    public static string PaymentMode = "sandbox";
    public static long PublishedBuild;

    private static readonly Regex UsernamePattern = new("^[A-Za-z0-9_-]{3,20}$");
    private static readonly Regex EmailPattern = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

    public static void Map(WebApplication app)
    {
        // ----- server facts

        app.MapGet("/api/version", () => Results.Json(new
        {
            version = "0.0.0",
            channel = "stand-in",
            commit_hash = "",
            payment_mode = PaymentMode,
            iap_providers = Array.Empty<string>(),
            demo_off = false,
            invite_requests_open = true,
        }));

        app.MapGet("/api/legal", () => Results.Json(new
        {
            version = Sample.LegalVersion,
            pages = new[] { "agb", "datenschutz", "impressum" }.Select(p => new { page = p, path = "/legal/" + p }),
        }));

        app.MapGet("/legal/{page}", (string page) =>
            Results.Text("Legal page " + page + ", version " + Sample.LegalVersion + ": the server stand-in holds no legal texts.\n"));

        app.MapGet("/api/support", () => Results.Json(new
        {
            currency = "EUR",
            min_cents = 100L,
            max_cents = 50000L,
            presets = new[] { new { key = "coffee", amount_cents = 300L }, new { key = "pizza", amount_cents = 1000L } },
        }));

        app.MapGet("/api/sectors", () => Results.Json(Sample.Sectors()));

        // Nothing is published unless --published-build names a build; no archive is ever served.
        app.MapGet("/download/VERSION.txt", () => Results.Text(string.Concat(
            new[] { "linux", "windows", "macos", "android" }.Select(p => "build-" + p + ": " + PublishedBuild + "\n"))));

        // ----- account

        app.MapPost("/api/auth/register", (HttpContext http, RegisterBody body) =>
        {
            lock (World.Gate)
            {
                var refused = CheckNewAccount(http, body.Username, body.Password, body.TermsVersion, body.AgeConfirmed);
                if (refused != null) return refused;
                var email = (body.Email ?? "").Trim();
                if (email.Length > 0 && !EmailPattern.IsMatch(email)) return Error(http, 400, "INVALID_EMAIL", "The e-mail address is not valid.");
                if (email.Length > 0 && EmailTaken(email, null)) return Error(http, 409, "EMAIL_TAKEN", "The e-mail address is in use.");
                Accounts.Create(body.Username.Trim(), body.Password, email, false);
                return Ok();
            }
        });

        app.MapPost("/api/auth/login", (HttpContext http, LoginBody body) =>
        {
            lock (World.Gate)
            {
                var name = (body.Username ?? "").Trim();
                var wait = Accounts.LockedFor(name);
                if (wait > 0) return Error(http, 429, "RATE_LIMITED", "Too many tries.", wait);
                var account = Accounts.Find(name);
                if (account == null || account.IsDemo || account.Password != body.Password)
                {
                    Accounts.Failed(name);
                    return Error(http, 401, "INVALID_CREDENTIALS", "Wrong name or password.");
                }
                return Results.Json(new { token = Accounts.OpenSession(account, UserAgent(http)).Token });
            }
        });

        app.MapPost("/api/auth/logout", (HttpContext http) =>
        {
            lock (World.Gate)
            {
                var session = SessionOf(http);
                if (session != null) Accounts.EndSession(session);
                return Ok();
            }
        });

        app.MapPost("/api/auth/password-reset", (HttpContext http, EmailBody body) =>
        {
            if (!EmailPattern.IsMatch((body.Email ?? "").Trim())) return Error(http, 400, "INVALID_EMAIL", "The e-mail address is not valid.");
            // No mail leaves this machine; the answer does not say whether the address is known.
            return Ok();
        });

        app.MapPost("/api/invite-requests", (HttpContext http, InviteBody body) =>
        {
            if (!EmailPattern.IsMatch((body.Email ?? "").Trim())) return Error(http, 400, "INVALID_EMAIL", "The e-mail address is not valid.");
            if (!body.Consent) return Error(http, 400, "CONSENT_REQUIRED", "Consent is required.");
            return Ok();
        });

        app.MapGet("/api/me", (HttpContext http) =>
        {
            lock (World.Gate)
            {
                var session = SessionOf(http);
                if (session == null) return NotSignedIn(http);
                var a = session.Account;
                return Results.Json(new
                {
                    id = a.Id,
                    username = a.Username,
                    display_name = a.DisplayName,
                    faction_id = a.FactionId,
                    locale = a.Locale,
                    is_demo = a.IsDemo,
                    has_email = a.Email.Length > 0,
                    email_verified = a.EmailVerified,
                    onboarding_dismissed = a.OnboardingDismissed,
                    hud_settings = a.HudSettings,
                });
            }
        });

        app.MapPatch("/api/me/locale", (HttpContext http, LocaleBody body) => WithAccount(http, (session, a) =>
        {
            var locale = (body.Locale ?? "").Trim();
            if (locale.Length == 0 || locale.Length > 10) return Error(http, 400, "INVALID_LOCALE", "Unknown language.");
            a.Locale = locale;
            return Ok();
        }));

        app.MapPatch("/api/me/faction", (HttpContext http, FactionBody body) => WithAccount(http, (session, a) =>
        {
            if (!Sample.Catalogue.Factions.Any(f => f.Id == body.FactionId && !f.Npc))
                return Error(http, 400, "INVALID_FACTION", "Unknown faction.");
            a.FactionId = body.FactionId;
            // The faction is part of the pilot's state: a fresh PlayerState goes out.
            var pilot = World.PilotOf(a);
            pilot?.StateChanged();
            pilot?.IdentityChanged();
            return Ok();
        }));

        app.MapPatch("/api/me/display-name", (HttpContext http, DisplayNameBody body) => WithAccount(http, (session, a) =>
        {
            var name = (body.DisplayName ?? "").Trim();
            if (name.Length < 3 || name.Length > 20) return Error(http, 400, "INVALID_DISPLAY_NAME", "The name must have 3 to 20 characters.");
            if (Accounts.All.Any(o => o != a && (string.Equals(o.DisplayName, name, StringComparison.OrdinalIgnoreCase)
                                                 || string.Equals(o.Username, name, StringComparison.OrdinalIgnoreCase))))
                return Error(http, 409, "DISPLAY_NAME_TAKEN", "The name is taken.");
            a.DisplayName = name;
            a.NameChoicePending = false;
            var pilot = World.PilotOf(a);
            pilot?.StateChanged();
            pilot?.IdentityChanged();
            return Ok();
        }));

        app.MapPatch("/api/me/email", (HttpContext http, EmailChangeBody body) => WithAccount(http, (session, a) =>
        {
            if (a.Password != body.Password) return Error(http, 401, "INVALID_CREDENTIALS", "Wrong password.");
            var email = (body.Email ?? "").Trim();
            if (!EmailPattern.IsMatch(email)) return Error(http, 400, "INVALID_EMAIL", "The e-mail address is not valid.");
            if (EmailTaken(email, a)) return Error(http, 409, "EMAIL_TAKEN", "The e-mail address is in use.");
            a.Email = email;
            a.EmailVerified = false;
            return Ok();
        }));

        app.MapPost("/api/me/email/verification", (HttpContext http) => WithAccount(http, (session, a) =>
            a.Email.Length == 0 ? Error(http, 400, "INVALID_EMAIL", "No e-mail address is set.") : Ok()));

        app.MapPost("/api/me/delete", (HttpContext http, PasswordBody body) => WithAccount(http, (session, a) =>
        {
            if (!a.IsDemo && a.Password != body.Password) return Error(http, 401, "INVALID_CREDENTIALS", "Wrong password.");
            GameSocket.Kick(s => s.Account == a, 4004, "account_deleted");
            Accounts.Delete(a);
            World.Forget(a);
            return Ok();
        }));

        app.MapGet("/api/me/devices", (HttpContext http) => WithAccount(http, (session, a) => Results.Json(new
        {
            devices = Accounts.SessionsOf(a).OrderBy(s => s.Id).Select(s => new
            {
                id = s.Id,
                current = s == session,
                client = s.Client,
                os = s.Os,
                last_seen_at = s.LastSeen.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
            }).ToList(),
        })));

        app.MapPost("/api/me/devices/revoke", (HttpContext http, RevokeBody body) => WithAccount(http, (session, a) =>
        {
            var ended = Accounts.SessionsOf(a).Where(s => body.Id == 0 ? s != session : s.Id == body.Id).ToList();
            if (body.Id != 0 && ended.Count == 0) return Error(http, 404, "NOT_FOUND", "No such device.");
            foreach (var s in ended) Accounts.EndSession(s);
            GameSocket.Kick(s => ended.Contains(s), 4016, "session_revoked");
            return Results.Json(new { revoked = ended.Count });
        }));

        // ----- demo

        app.MapPost("/api/demo/start", (HttpContext http, DemoBody body) =>
        {
            lock (World.Gate)
            {
                string name;
                do name = "guest_" + Random.Shared.Next(10000, 100000);
                while (Accounts.Find(name) != null);
                var account = Accounts.Create(name, "", "", true);
                return Results.Json(new { token = Accounts.OpenSession(account, UserAgent(http)).Token });
            }
        });

        app.MapPost("/api/demo/claim", (HttpContext http, RegisterBody body) => WithAccount(http, (session, a) =>
        {
            if (!a.IsDemo) return Error(http, 403, "DEMO_NOT_ALLOWED", "This is not a demo account.");
            var refused = CheckNewAccount(http, body.Username, body.Password, body.TermsVersion, body.AgeConfirmed);
            if (refused != null) return refused;
            Accounts.Rename(a, body.Username.Trim());
            a.Password = body.Password;
            a.DisplayName = a.Username;
            a.IsDemo = false;
            a.NameChoicePending = true;
            var pilot = World.PilotOf(a);
            pilot?.StateChanged();
            pilot?.IdentityChanged();
            // The session is rotated: the demo's token ends, the claimed account gets a new one.
            Accounts.EndSession(session);
            return Results.Json(new { token = Accounts.OpenSession(a, UserAgent(http)).Token });
        }));

        // ----- game connection

        app.MapPost("/api/ws-ticket", (HttpContext http) => WithAccount(http, (session, a) =>
            Results.Json(new { ticket = Accounts.IssueTicket(session) })));

        // ----- payments: a checkout page is named, nothing is ever charged or credited here

        app.MapPost("/api/premium/checkout", (HttpContext http, PackageBody body) => WithAccount(http, (session, a) =>
        {
            if (!Sample.Catalogue.PremiumPackages.Any(p => p.Id == body.PackageId))
                return Error(http, 400, "INVALID_PACKAGE", "Unknown package.");
            return Results.Json(new { url = Origin(http) + "/checkout/premium-" + body.PackageId });
        }));

        app.MapPost("/api/support/checkout", (HttpContext http, SupportBody body) =>
        {
            var preset = body.Preset ?? "";
            var ok = preset.Length > 0 ? preset == "coffee" || preset == "pizza" : body.AmountCents >= 100 && body.AmountCents <= 50000;
            if (!ok) return Error(http, 400, "INVALID_AMOUNT", "The amount is out of range.");
            return Results.Json(new { url = Origin(http) + "/checkout/support-" + (preset.Length > 0 ? preset : body.AmountCents.ToString()) });
        });

        app.MapGet("/checkout/{id}", (string id) =>
            Results.Text("Checkout " + id + ": this is the server stand-in. No payment is taken and nothing is credited.\n"));

        // ----- reports from the client

        app.MapPost("/api/feedback", async (HttpContext http) =>
        {
            var text = await new StreamReader(http.Request.Body).ReadToEndAsync();
            Console.WriteLine("[feedback] " + Shorten(text));
            return Ok();
        });

        app.MapPost("/api/client-errors", async (HttpContext http) =>
        {
            var text = await new StreamReader(http.Request.Body).ReadToEndAsync();
            Console.WriteLine("[client-error] " + Shorten(text));
            return Ok();
        });

        app.MapFallback((HttpContext http) => Error(http, 404, "NOT_FOUND", "No such path."));
    }

    // ----- helpers

    private static IResult Ok() => Results.Json(new { });

    /// <summary>The error body ApiClient reads, with Retry-After in seconds when given.</summary>
    private static IResult Error(HttpContext http, int status, string code, string message, int retryAfter = 0)
    {
        if (retryAfter > 0) http.Response.Headers.RetryAfter = retryAfter.ToString();
        return Results.Json(new { code, message }, statusCode: status);
    }

    private static IResult NotSignedIn(HttpContext http) => Error(http, 401, "NOT_AUTHENTICATED", "Not signed in.");

    private static DeviceSession SessionOf(HttpContext http)
    {
        var header = http.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        var session = Accounts.ByToken(header.Substring(7).Trim());
        if (session != null) session.LastSeen = DateTimeOffset.UtcNow;
        return session;
    }

    private static IResult WithAccount(HttpContext http, Func<DeviceSession, Account, IResult> answer)
    {
        lock (World.Gate)
        {
            var session = SessionOf(http);
            return session == null ? NotSignedIn(http) : answer(session, session.Account);
        }
    }

    /// <summary>The refusal of a new name, password or terms consent, or null when all are fine.</summary>
    private static IResult CheckNewAccount(HttpContext http, string username, string password, string termsVersion, bool age)
    {
        var name = (username ?? "").Trim();
        if (!UsernamePattern.IsMatch(name)) return Error(http, 400, "INVALID_USERNAME", "3 to 20 letters, digits, _ or -.");
        if ((password ?? "").Length < 8) return Error(http, 400, "INVALID_PASSWORD", "At least 8 characters.");
        if (string.IsNullOrEmpty(termsVersion)) return Error(http, 400, "TERMS_NOT_ACCEPTED", "The terms must be accepted.");
        if (termsVersion != Sample.LegalVersion) return Error(http, 409, "TERMS_VERSION_OUTDATED", "The terms have changed.");
        if (!age) return Error(http, 400, "AGE_NOT_CONFIRMED", "The age must be confirmed.");
        if (Accounts.Find(name) != null) return Error(http, 409, "USERNAME_TAKEN", "The name is taken.");
        return null;
    }

    private static bool EmailTaken(string email, Account except) =>
        Accounts.All.Any(a => a != except && string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));

    private static string UserAgent(HttpContext http) => http.Request.Headers.UserAgent.ToString();

    private static string Origin(HttpContext http) => http.Request.Scheme + "://" + http.Request.Host;

    private static string Shorten(string text) => text.Length > 300 ? text.Substring(0, 300) + "…" : text;

    // Request bodies, as ApiClient writes them (snake_case names).
    public record RegisterBody(string Username, string Password, string Email, string InviteCode, string TermsVersion, bool AgeConfirmed);
    public record LoginBody(string Username, string Password);
    public record EmailBody(string Email);
    public record InviteBody(string Email, string Name, string Message, bool Consent);
    public record LocaleBody(string Locale);
    public record FactionBody(string FactionId);
    public record DisplayNameBody(string DisplayName);
    public record EmailChangeBody(string Email, string Password);
    public record PasswordBody(string Password);
    public record RevokeBody(long Id);
    public record DemoBody(string Code);
    public record PackageBody(string PackageId);
    public record SupportBody(string Preset, long AmountCents);
}
