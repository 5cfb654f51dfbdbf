/*
 * End-to-end tests of the game's account flows. Each starts a local server with Server.Start,
 * often seeded with accounts as name:password pairs, then the game against its URL with
 * Game.Start. The game is driven with text commands through Send, and ShowUntil and ShowWithout
 * wait for the printed screen to hold, or to lose, the given localisation keys and texts. Some
 * tests also read PlayerPrefs.json in the game's data folder, check its Output for [OpenURL] lines
 * or call the server's HTTP API directly, and the last two call TermsConsent and RememberedLogin
 * in process. The static constructor points SELBEVAN_DATA at a folder from Repo.TempDir before any
 * test of the class runs.
 */
using System.Text.RegularExpressions;
using Selbevan.Client;
using UnityEngine;
using Xunit;

namespace Selbevan.Tests;

// The account jobs from the title screen and the account pages: register, resume, forgotten password,
// demo, server address, language and legal links, the pickers, account card, devices, privacy,
// feedback, support and the update check.
[Collection("engine")]
public class AccountTests
{
    // The in-process engine stand-in (PlayerPrefs) keeps its files in a folder of its own.
    static AccountTests() => Environment.SetEnvironmentVariable("SELBEVAN_DATA", Repo.TempDir());

    /// <summary>
    /// Registration needs both the terms tick and the age tick: with only the terms ticked the
    /// register button must show as disabled, and only after the age tick does the press lead into
    /// play with the new name in the HUD.
    /// </summary>
    [Fact]
    public void RegisterNeedsBothTicksThenPlays()
    {
        using var server = Server.Start();
        using var game = Game.Start(server.Url);
        game.ShowUntil(30, "auth.needAccount");
        // A fresh start shows the privacy dialog first, so ui.privacy.save is clicked before
        // anything on the login form, as PrivacySwitchIsKeptInPlayerPrefs shows.
        game.Send("click ui.privacy.save", "click auth.needAccount",
            "type auth.username rookie_7", "type auth.password longpass123", "click auth.acceptTerms");
        game.ShowUntil(10, "\"auth.register\" (disabled)");
        game.Send("click auth.ageConfirm", "click auth.register");
        game.ShowUntil(40, "h-name", "rookie_7");
    }

    [Fact]
    public void TheRememberedLoginResumesOnTheNextStart()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        // Both game starts share this data folder, and it is what carries the remembered login
        // from the first run to the second.
        string data = Repo.TempDir();
        using (var first = Game.Start(server.Url, data))
        {
            first.LogIn("pilot", "secret123");
            first.ShowUntil(40, "h-name", "pilot");
            // The first game is quit and must exit with code 0 before the second one starts on the
            // same folder.
            first.Send("quit");
            Assert.Equal(0, first.WaitExit(30));
        }
        using var again = Game.Start(server.Url, data);
        // The second start must show ui.otherAccount before play resumes, with no LogIn call in
        // between.
        again.ShowUntil(30, "ui.otherAccount");
        // Nothing typed or clicked: the card counts down and resumes by itself.
        again.ShowUntil(30, "h-name", "pilot");
    }

    [Fact]
    public void ForgottenPasswordIsSentAndAnInvitationNeedsConsent()
    {
        using var server = Server.Start();
        using var game = Game.Start(server.Url);
        game.ShowUntil(30, "auth.forgotPassword");
        game.Send("click ui.privacy.save", "click auth.forgotPassword", "type auth.email me@example.org", "click auth.forgotSubmit");
        // The reset request must end in the success notice with the sent message.
        game.ShowUntil(20, "k-notice--success", "auth.forgotSentNotice");
        game.Send("click auth.backToLogin", "click ui.inviteRequest.link", "type ui.inviteRequest.email me@example.org",
            "click ui.inviteRequest.submit");
        // Submitting the invitation request without the consent box must give the danger notice,
        // and this screen text is kept to find the box.
        string form = game.ShowUntil(20, "k-notice--danger");
        // The consent box says nothing: it is clicked by the index that show prints before it.
        string box = Regex.Match(form, @"(\[\d+\]) +Button \.unity-text-element\n.*""ui.inviteRequest.consent""").Groups[1].Value;
        game.Send("click " + box, "click ui.inviteRequest.submit");
        game.ShowUntil(20, "ui.inviteRequest.thanks");
    }

    [Fact]
    public void TheDemoPlaysWithItsPillAndCountdown()
    {
        using var server = Server.Start();
        using var game = Game.Start(server.Url);
        game.ShowUntil(30, "ui.demo.play");
        game.Send("click ui.privacy.save", "click ui.demo.play");
        string hud = game.ShowUntil(40, "ui.demo.badge", "ui.demo.claim");
        // The demo player gets a name starting with guest_.
        Assert.Contains("guest_", hud);
        // The countdown must read 29:xx or 30:xx, and 29 leaves room for the seconds already spent
        // before this screen was printed.
        Assert.Matches("\"(29|30):[0-5][0-9]\"", hud);
        // Logging out of a demo asks first: the demo is lost unless claimed.
        game.Send("click lumen", "click factionPicker.confirm", "wait 1", "click ui.nav.menu", "click ui.nav.system",
            "click ui.logout", "click ui.pause.really");
        game.ShowUntil(20, "ui.demo.logoutWarn");
        game.Send("click ui.demo.logoutAnyway");
        game.ShowUntil(20, "auth.login");
    }

    [Fact]
    public void TheDemoIsClaimedAsAnAccountThatLogsInAgain()
    {
        using var server = Server.Start();
        using var game = Game.Start(server.Url);
        game.ShowUntil(30, "ui.demo.play");
        game.Send("click ui.privacy.save", "click ui.demo.play");
        game.ShowUntil(40, "ui.demo.badge");
        // ui.demo.claim is clicked twice: first to open the claim form, then, after the fields and
        // both ticks are filled in, to submit it.
        game.Send("click lumen", "click factionPicker.confirm", "wait 1", "click ui.demo.claim", "wait 1",
            "type auth.username kept_pilot", "type auth.password longpass123", "click auth.acceptTerms", "click auth.ageConfirm",
            "click ui.demo.claim");
        game.ShowUntil(40, "h-name", "kept_pilot");
        // The rejoin's Welcome no longer says demo.
        game.ShowWithout(20, new[] { "ui.demo.badge" }, "h-name", "kept_pilot");
        // A separate HTTP login against the server proves that the claimed account takes the
        // password typed in the game.
        using var http = new HttpClient();
        var login = http.PostAsync(server.Url + "/api/auth/login", new StringContent(
            "{\"username\":\"kept_pilot\",\"password\":\"longpass123\"}", System.Text.Encoding.UTF8, "application/json")).Result;
        Assert.True(login.IsSuccessStatusCode);
    }

    [Fact]
    public void ServerAddressLanguageAndLegalLinks()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        using var game = Game.Start(server.Url);
        game.ShowUntil(30, "Stand-in 0.0.0");
        // After switching to Deutsch, the language choice must offer "English", and the privacy
        // link is opened while German is active, which the ?lang=de check at the end depends on.
        game.Send("click ui.privacy.save", "click Deutsch", "click ui.legal.privacy");
        game.ShowUntil(10, "\"English\"");
        // An address on a free port makes the login fail with the connection-lost message naming
        // that address, and the second try with the real URL then reaches play.
        string down = "http://127.0.0.1:" + Repo.FreePort();
        game.Send("click ✓ Stand-in 0.0.0", "type ui.server " + down,
            "type auth.username pilot", "type auth.password secret123", "click auth.login");
        game.ShowUntil(30, "hud.connectionLost (" + down + ")");
        game.Send("type ui.server " + server.Url, "click auth.login");
        game.ShowUntil(40, "h-name", "pilot");
        Assert.Contains("[OpenURL] " + server.Url + "/legal/datenschutz?lang=de", game.Output);
    }

    [Fact]
    public void FactionThenNamePickerOnFirstPlayTakenNameRefused()
    {
        using var server = Server.Start("--account", "pilot:secret123,other:secret123");
        using var game = Game.Start(server.Url);
        game.LogIn("pilot", "secret123");
        game.ShowUntil(40, "factionPicker.title");
        game.Send("click tide", "click factionPicker.confirm");
        game.ShowUntil(20, "namePicker.title");
        // "other" is already an account name on this server, so the picker must refuse it with an
        // input error before Nova_Ace is accepted.
        game.Send("type options.displayNameLabel other", "click namePicker.confirm");
        game.ShowUntil(20, "k-input__error");
        game.Send("type options.displayNameLabel Nova_Ace", "click namePicker.confirm");
        game.ShowUntil(20, "h-name", "Nova_Ace");
        // ShowWithout waits until the picker title is gone, so the text checked for the tide mark
        // comes from play and not from the picker.
        string hud = game.ShowWithout(10, new[] { "namePicker.title" }, "h-name", "Nova_Ace");
        Assert.Contains("faction-mark--tide", hud);
    }

    [Fact]
    public void AccountCardRenamesForItsPriceSetsEmailAndDeletesTheAccount()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        using var game = Game.Start(server.Url);
        game.LogIn("pilot", "secret123");
        game.ShowUntil(40, "factionPicker.title");
        game.Send("click ember", "click factionPicker.confirm");
        game.ShowUntil(20, "namePicker.title");
        game.Send("type options.displayNameLabel Ace_One", "click namePicker.confirm");
        game.ShowUntil(20, "h-name", "Ace_One");
        // In play the rename is bought: the first press names the price, the second pays it.
        game.Send("key C", "wait 1", "type options.displayNameLabel Nova_Ace", "click options.saveDisplayName");
        // The first save must show a confirmation naming the 10,000 price, the name changes only
        // after ui.prices.confirmFor is clicked, and the next screen shows the new name together
        // with 5,000.
        game.ShowUntil(20, "ui.prices.confirmFor", "10,000");
        game.Send("click ui.prices.confirmFor");
        game.ShowUntil(20, "\"Nova_Ace\"", "5,000");

        // A wrong password keeps the address and says so, with no "saved" notice.
        game.Send("click ui.nav.system", "click ui.nav.system.account",
            "type auth.email ace@example.org", "type ui.account.emailPassword wrong", "click options.saveEmail");
        // The screen that shows the wrong-password error and an apiError key must lack the saved
        // notice.
        Assert.DoesNotContain("ui.net.email.saved", game.ShowUntil(20, "ui.account.deleteWrongPassword", "apiError."));
        game.Send("type ui.account.emailPassword secret123", "click options.saveEmail");
        game.ShowUntil(20, "ui.net.email.pending", "ui.net.email.saved");

        game.Send("click ui.account.delete", "type auth.password secret123", "click ui.account.deleteConfirm");
        // Deleting ends on the login screen with the account_deleted close reason and an emptied
        // username field, and no login.remembered key may be left in PlayerPrefs.json.
        string start = game.ShowUntil(30, "auth.login", "closeReason.account_deleted");
        Assert.Contains("label \"auth.username\" = \"\"", start);
        Assert.DoesNotContain("login.remembered", File.ReadAllText(Path.Combine(game.DataDir, "Data", "PlayerPrefs.json")));
    }

    [Fact]
    public void DevicesListRevokeOthersAndExportLink()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        using var game = Game.Start(server.Url);
        game.LogIn("pilot", "secret123");
        game.ShowUntil(40, "h-name", "pilot");
        // A second device signs in.
        using (var http = new HttpClient())
        {
            var answer = http.PostAsync(server.Url + "/api/auth/login", new StringContent(
                "{\"username\":\"pilot\",\"password\":\"secret123\"}", System.Text.Encoding.UTF8, "application/json")).Result;
            Assert.True(answer.IsSuccessStatusCode);
        }
        game.Send("key Tab", "click ui.nav.system", "click ui.nav.system.account");
        game.ShowUntil(20, "ui.devices.revokeOthers", "ui.devices.lastSeen");
        game.Send("click ui.devices.revokeOthers");
        // Revoking the others must remove ui.devices.lastSeen from the screen and show the revoked
        // notice.
        game.ShowWithout(20, new[] { "ui.devices.lastSeen" }, "ui.devices.revoked");
        game.Send("click ui.export.open");
        game.ShowUntil(10, "ui.export.title");
        Assert.Contains("[OpenURL] " + server.Url + "/account/export", game.Output);
    }

    [Fact]
    public void PrivacySwitchIsKeptInPlayerPrefs()
    {
        using var server = Server.Start();
        using var game = Game.Start(server.Url);
        game.ShowUntil(30, "ui.privacy.title");
        // One click on ui.on, then saving, must store privacy.crash as 1 while privacy.stats stays
        // 0 in the data folder's PlayerPrefs.json.
        game.Send("click ui.on", "click ui.privacy.save");
        game.ShowUntil(20, "auth.login");
        string prefs = File.ReadAllText(Path.Combine(game.DataDir, "Data", "PlayerPrefs.json"));
        Assert.Contains("\"privacy.crash\": 1", prefs);
        Assert.Contains("\"privacy.stats\": 0", prefs);
    }

    [Fact]
    public void FeedbackSupportAndUpdateCheckFromTheHelpPage()
    {
        // The server publishes build 9 while the game is told that build 3 is installed, so the
        // update bar must appear before any login.
        using var server = Server.Start("--account", "pilot:secret123", "--published-build", "9");
        using var game = Game.Start(server.Url, null, "-updates", server.Url, "-installedbuild", "3");
        // A newer published build shows the update bar.
        game.ShowUntil(30, "ui.update.available", "ui.update.install");
        game.LogIn("pilot", "secret123");
        game.ShowUntil(40, "h-name", "pilot");
        game.Send("key Tab", "click ui.nav.system", "click ui.nav.system.help", "click ui.feedback");
        game.ShowUntil(20, "feedback.placeholder");
        game.Send("type feedback.placeholder The radar is lovely", "click feedback.send");
        game.ShowUntil(10, "feedback.sent");
        // The shell closed for the dialog; the support card is on the same page.
        game.Send("wait 2", "key Tab", "click ui.nav.system", "click ui.nav.system.help");
        game.ShowUntil(20, "ui.support.give");
        // "3 €" is the button text of a support amount, and the press must open the checkout link
        // checked at the end while the support card stays on screen.
        game.Send("click 3 €");
        game.ShowUntil(10, "ui.support.give");
        // The server prints each feedback body it receives, so the text typed in the dialog must
        // appear there as JSON.
        Assert.Contains("[feedback] {\"text\":\"The radar is lovely\"}", server.Output);
        Assert.Contains("[OpenURL] " + server.Url + "/checkout/support-coffee", game.Output);
    }

    [Fact]
    public void UpdateCheckSaysUpToDateWhenNothingNewerIsPublished()
    {
        // Published and installed build are both 3, so the help page must report the game as
        // current.
        using var server = Server.Start("--account", "pilot:secret123", "--published-build", "3");
        using var game = Game.Start(server.Url, null, "-updates", server.Url, "-installedbuild", "3");
        game.LogIn("pilot", "secret123");
        game.ShowUntil(40, "h-name", "pilot");
        game.Send("key Tab", "click ui.nav.system", "click ui.nav.system.help");
        game.ShowUntil(20, "ui.update.current");
    }

    // ---- rules

    [Fact]
    public void LoginLocksAfterTooManyTriesForRetryAfter()
    {
        using var server = Server.Start("--account", "pilot:secret123");
        using var game = Game.Start(server.Url);
        // LogIn makes the first wrong try, and each pass waits for its error before pressing login
        // again, so six wrong tries are made before the lock is expected.
        game.LogIn("pilot", "wrong-password");
        for (int i = 0; i < 5; i++)
        {
            game.ShowUntil(20, "apiError.");
            game.Send("click auth.login", "wait 1");
        }
        // The lock shows as a retry countdown with the login button disabled, and play must not
        // have started.
        string locked = game.ShowUntil(20, "ui.net.retryIn", "\"auth.login\" (disabled)");
        Assert.DoesNotContain("h-name", locked);
    }

    [Fact]
    public void TermsConsentCheckAnswersTheMissingTickFirst()
    {
        // Check reports the terms first: with neither tick and with only the age tick it answers
        // TERMS_NOT_ACCEPTED, and only with the terms ticked alone AGE_NOT_CONFIRMED, so DevTick
        // takes the terms tick first and then the age tick.
        var consent = new TermsConsent(() => null);
        Assert.False(consent.Complete);
        Assert.Equal("TERMS_NOT_ACCEPTED", consent.Check().Result);
        consent.DevTick(false, true);
        Assert.Equal("TERMS_NOT_ACCEPTED", consent.Check().Result);
        consent.DevTick(true, false);
        Assert.Equal("AGE_NOT_CONFIRMED", consent.Check().Result);
        consent.DevTick(true, true);
        Assert.True(consent.Complete);
        // Reset must clear both ticks.
        consent.Reset();
        Assert.False(consent.Terms || consent.Age);
    }

    [Fact]
    public void RememberedLoginIsKeptPerSuffix()
    {
        // Suffix is static and shared by every later use in the process, so the finally block puts
        // it back to empty whatever the asserts do.
        try
        {
            RememberedLogin.Suffix = "";
            // Each suffix keeps its own record: the one saved under "" must come through untouched
            // by everything done under ".world".
            RememberedLogin.ForgetAll();
            new RememberedLogin { username = "local", session = "t1", level = 4 }.Save();
            RememberedLogin.Suffix = ".world";
            RememberedLogin.ForgetAll();
            new RememberedLogin { username = "tester", session = "t2" }.Save();
            // ForgetSession empties the session but keeps the username of the current suffix's
            // record.
            RememberedLogin.ForgetSession();
            Assert.Equal("", RememberedLogin.Load().session);
            Assert.Equal("tester", RememberedLogin.Load().username);

            RememberedLogin.Suffix = "";
            var local = RememberedLogin.Load();
            // The level saved as 4 must come back too.
            Assert.Equal(("local", "t1", 4), (local.username, local.session, local.level));
            // A record without a name counts as none.
            new RememberedLogin { username = "" }.Save();
            Assert.Null(RememberedLogin.Load());
            RememberedLogin.ForgetAll();
            Assert.Null(RememberedLogin.Load());
        }
        finally { RememberedLogin.Suffix = ""; }
    }
}
