/*
 * Two overlays whose owner must call Update every frame; everything else reacts to GameSession
 * events or reads session properties. DeathOverlay opens on the Died event and stores a deadline
 * in unscaled time, and Update turns the remaining time into a whole-second label and a ring fill;
 * Respawned, or leaving the Playing phase, closes it. ConnectionOverlay places three parts under
 * one layer: an afk banner, a logout banner with a cancel button, and a modal scrim whose icon,
 * wordmark, text and buttons Update sets from the session phase. Each banner compares against the
 * last second it showed, so its text is only rewritten when the count changes.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    // Death panel: states the loss plainly, says the money is safe, and counts down to respawn on a
    // Ring Meter. There is nothing to press; dismissal is the waiting itself.
    public class DeathOverlay
    {
        public readonly VisualElement Root;
        private readonly GameSession session;
        private readonly Label title;
        private readonly Label lost;
        private readonly Label seconds;
        private readonly RingMeter ring;

        /// <summary>
        /// Deadline measured on Time.unscaledTime, so the countdown ignores the game's time scale.
        /// </summary>
        private float respawnAt;
        /// <summary>
        /// Full respawn length, used as the ring's denominator; it stays 5 until a death supplies
        /// the welcome value.
        /// </summary>
        private float respawnTotal = 5f;

        public DeathOverlay(GameSession session)
        {
            this.session = session;
            Root = K.Box("k-scrim");
            // Pointer picking is ignored on Root, and nothing inside it is a button.
            Root.pickingMode = PickingMode.Ignore;
            var col = Ui.In(K.Col("center"), Root);
            col.style.alignItems = Align.Center;
            var stage = Ui.In(K.Box(), col);
            stage.style.width = stage.style.height = 132;
            stage.style.alignItems = Align.Center;
            stage.style.justifyContent = Justify.Center;
            ring = Ui.In(new RingMeter(132f), stage);
            ring.style.position = Position.Absolute;
            seconds = Ui.In(K.Text("", "t-40", "t-light"), stage);
            title = Ui.In(K.Text("", "t-30", "t-light", "mt-24"), col);
            lost = Ui.In(K.Text("", "c-2", "wrap", "center-text", "mt-8"), col);
            lost.style.maxWidth = 460;
            Ui.In(K.Text(I18n.T("death.moneySafe"), "c-credits", "mt-8"), col);
            if (PageTouch.Phone)
            {
                PageTouch.SafePadding(Root, 12);
                Ui.Cls(title, "wrap", "center-text");
                title.style.maxWidth = lost.style.maxWidth = Length.Percent(92);
            }
            Ui.Show(Root, false);
            session.Died += OnDied;
            // A respawn closes the panel even if the countdown has not reached 0.
            session.Respawned += () => Ui.Show(Root, false);
            session.PhaseChanged += () => { if (session.Phase != SessionPhase.Playing) Ui.Show(Root, false); };
        }

        private void OnDied(long lostCargo, string killer)
        {
            // A finished match has its own results panel.
            if (ArenaStore.In(session)) return;
            // A danger_zone death cause takes precedence over the killer; with no killer name the
            // plain title is used.
            title.text = session.LastDeathCause == "danger_zone" ? I18n.T("death.titleHazard")
                : string.IsNullOrEmpty(killer) ? I18n.T("death.title") : I18n.T("death.titleKilledBy", ("killer", killer));
            // A lostCargo of 0 or less selects the no-cargo-lost line.
            lost.text = lostCargo > 0
                ? I18n.T("death.lostCargo", ("count", lostCargo))
                : I18n.T("death.noCargoLost");
            // The welcome's RespawnSeconds when it is positive, otherwise 5 seconds.
            respawnTotal = session.Welcome != null && session.Welcome.RespawnSeconds > 0 ? (float)session.Welcome.RespawnSeconds : 5f;
            respawnAt = Time.unscaledTime + respawnTotal;
            Ui.Show(Root, true);
        }

        public void Update()
        {
            // Returns at once while Root's display is None, so no work is done between deaths.
            if (Root.style.display == DisplayStyle.None) return;
            // Worked example: with respawnTotal 5 and 3.2 seconds left, the label reads 4 (rounded
            // up) and the ring gets 1 - 3.2 / 5 = 0.36; past the deadline, left clamps to 0, which
            // gives 0 and a full ring.
            float left = Mathf.Max(0f, respawnAt - Time.unscaledTime);
            seconds.text = Mathf.CeilToInt(left).ToString();
            ring.Set(1f - left / respawnTotal);
        }
    }

    // The connection overlay: a full panel while connecting, while a dropped session is being
    // restored and once the session has ended, with Retry and Back to login where they apply.
    // It also carries the afk warning and the logout countdown banners.
    public class ConnectionOverlay
    {
        public readonly VisualElement Root;
        private readonly GameSession session;
        private readonly VisualElement scrim;
        private readonly VisualElement afk;
        private readonly Label title;
        private readonly Label body;
        private readonly Label afkText;
        private readonly VisualElement icon;
        private readonly VisualElement brandWord;
        private readonly Button retry;
        private readonly Button toLogin;
        private readonly Button demoAgain;
        private readonly Button demoAccount;
        private VisualElement logout;
        private Label logoutText;
        /// <summary>
        /// Both start at -1, so the first Update with a count of 0 or more applies the banner's
        /// visibility.
        /// </summary>
        private int afkShown = -1;
        private int logoutShown = -1;

        public ConnectionOverlay(GameSession session, Action backToLogin,
            Action newDemo = null, Action createAccount = null)
        {
            this.session = session;
            Root = Ui.Layer("layer");
            // Children are added in order: afk banner, logout banner, then the scrim, so the
            // scrim, added last, draws over both banners.
            var banner = Ui.In(Ui.Layer(), Root);
            banner.style.position = Position.Absolute;
            banner.style.left = banner.style.right = 0;
            banner.style.top = PageTouch.Phone ? 132 : 96;
            banner.style.alignItems = Align.Center;
            afk = Ui.In(K.Box("glass"), banner);
            // The afk box ignores pointer picking, so it does not take clicks meant for what lies
            // under it.
            afk.pickingMode = PickingMode.Ignore;
            afk.style.maxWidth = 460;
            afk.style.paddingLeft = afk.style.paddingRight = 20;
            afk.style.paddingTop = afk.style.paddingBottom = 14;
            afk.style.borderTopLeftRadius = afk.style.borderTopRightRadius =
                afk.style.borderBottomLeftRadius = afk.style.borderBottomRightRadius = 20;
            var afkTitle = Ui.In(K.Text(I18n.T("afkWarning.title"), "t-14", "t-medium", "center-text"), afk);
            afkTitle.style.color = Theme.Warning;
            afkText = Ui.In(K.Text("", "c-2", "t-13", "wrap", "center-text", "mt-4"), afk);
            Ui.Show(afk, false);

            // Centered like the afk warning, but lower, so both can be on screen at once.
            var logoutBanner = Ui.In(K.Box(), Root);
            // Only the full-width strip ignores pointers; the card inside keeps picking so its
            // cancel button can be pressed.
            logoutBanner.pickingMode = PickingMode.Ignore;
            logoutBanner.style.position = Position.Absolute;
            logoutBanner.style.left = logoutBanner.style.right = 0;
            logoutBanner.style.top = PageTouch.Phone ? 132 : 150;
            logoutBanner.style.alignItems = Align.Center;
            logout = Ui.In(K.Box("glass"), logoutBanner);
            logout.style.maxWidth = 420;
            logout.style.alignItems = Align.Center;
            logout.style.paddingLeft = logout.style.paddingRight = 22;
            logout.style.paddingTop = logout.style.paddingBottom = 16;
            logout.style.borderTopLeftRadius = logout.style.borderTopRightRadius =
                logout.style.borderBottomLeftRadius = logout.style.borderBottomRightRadius = 20;
            logoutText = Ui.In(K.Text("", "t-18", "t-medium", "center-text"), logout);
            Ui.In(K.Text(I18n.T("logout.hint"), "c-2", "t-13", "wrap", "center-text", "mt-4", "mb-12"), logout);
            Ui.In(K.Button(I18n.T("logout.cancel"), () => session.CancelLogout(), K.Tone.Secondary, K.Size.M), logout);
            Ui.Show(logout, false);

            scrim = Ui.In(K.Box("k-scrim"), Root);
            var modal = Ui.In(K.Box("a-card", "glass"), scrim);
            modal.style.width = 440;
            modal.style.alignItems = Align.Center;
            icon = Ui.In(K.Icon("wifi-off", 34, Theme.TextSecondary), modal);
            var word = Brand.Wordmark(26, "mt-12");
            brandWord = Ui.In(word, modal);
            word.style.alignSelf = Align.Center;
            word.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
            Ui.Show(brandWord, false);
            title = Ui.In(K.Text("", "t-24", "t-light", "mt-12", "center-text"), modal);
            // Created without a parent so it can go into a scroll view on phones or straight into
            // the modal on other devices.
            body = K.Text("", "c-2", "wrap", "center-text", "mt-8");
            PageTouch.Mark(scrim);
            PageTouch.SafePadding(scrim);
            if (PageTouch.Phone)
            {
                // Keep this modal inside the safe element even though it is centred. A tall
                // terminal explanation can otherwise push its own buttons under system UI.
                modal.style.maxHeight = Length.Percent(100);
                modal.style.paddingTop = 22;
                modal.style.paddingBottom = 18;
                Ui.Cls(title, "wrap");
                // On phones the body sits in a scroll view that does not grow, so long text
                // scrolls instead of stretching the modal.
                var detail = Ui.In(K.Scroll(), modal);
                detail.style.flexGrow = 0;
                detail.style.alignSelf = Align.Stretch;
                Ui.In(body, detail);
            }
            else Ui.In(body, modal);
            var actions = Ui.In(K.Box("row", PageTouch.Phone ? "mt-12" : "mt-24"), modal);
            // A flexShrink of 0 keeps the button row at full height when the modal's height is
            // limited.
            actions.style.flexShrink = 0;
            toLogin = Ui.In(Ui.Cls(K.Button(I18n.T("auth.backToLogin"), backToLogin, K.Tone.Secondary), "mr-8"), actions);
            retry = Ui.In(K.Button(I18n.T("closeReason.retry"), () => session.RetryNow()), actions);
            demoAgain = Ui.In(Ui.Cls(K.Button(I18n.T("ui.demo.again"),
                () => newDemo?.Invoke(), K.Tone.Secondary), "mr-8"), actions);
            demoAccount = Ui.In(K.Button(I18n.T("ui.demo.claim"),
                () => createAccount?.Invoke()), actions);
            Ui.Show(demoAgain, false);
            Ui.Show(demoAccount, false);
            Ui.Show(scrim, false);
        }

        public void Update()
        {
            UpdateAfk();
            UpdateLogout();
            // Close code 4012 in the Terminated phase shows the two demo buttons; the Terminated
            // case below also hides Back to login for that code.
            bool demoEnded = session.Phase == SessionPhase.Terminated && session.LastCloseCode == 4012;
            Ui.Show(demoAgain, demoEnded);
            Ui.Show(demoAccount, demoEnded);
            // While connecting, the wordmark takes the place of the title.
            Ui.Show(brandWord, session.Phase == SessionPhase.Connecting);
            Ui.Show(title, session.Phase != SessionPhase.Connecting);
            switch (session.Phase)
            {
                case SessionPhase.Connecting:
                    Ui.Show(scrim, true);
                    Ui.Show(icon, false);
                    title.text = "";
                    SetBody(I18n.T("ui.connecting"));
                    Ui.Show(retry, false);
                    Ui.Show(toLogin, false);
                    break;
                case SessionPhase.Reconnecting:
                    Ui.Show(scrim, true);
                    Ui.Show(icon, true);
                    title.text = I18n.T("closeReason.disconnectTitle");
                    // The diagnostic note, when there is one, comes before the retry line.
                    string note = session.ReconnectNote;
                    // Example: with the note "N" the body is "N", a blank line, the retry line
                    // with the seconds filled in, then the disconnect note; with an empty note it
                    // starts at the retry line.
                    SetBody((note.Length > 0 ? note + "\n\n" : "") +
                        I18n.T("closeReason.disconnectRetry", ("seconds", session.ReconnectInSeconds)) +
                        "\n" + I18n.T("closeReason.disconnectNote"));
                    Ui.Show(retry, true);
                    Ui.Show(toLogin, true);
                    break;
                case SessionPhase.Terminated:
                    Ui.Show(scrim, true);
                    Ui.Show(icon, true);
                    title.text = session.TerminalTitle;
                    SetBody(session.TerminalBody);
                    bool demoExpired = session.LastCloseCode == 4012;
                    // Retry appears only when the session reports the end as retryable.
                    Ui.Show(retry, session.TerminalCanRetry);
                    Ui.Show(toLogin, !demoExpired);
                    break;
                // Any other phase hides only the scrim; the buttons keep their last visibility
                // until it shows again.
                default:
                    Ui.Show(scrim, false);
                    break;
            }
        }

        // An empty body is hidden so that it takes no row in the layout.
        private void SetBody(string text)
        {
            // Assigning only on change stops the per-frame call from rewriting identical text.
            if (body.text != text) body.text = text;
            Ui.Show(body, !string.IsNullOrEmpty(text));
        }

        private void UpdateLogout()
        {
            int left = session.LogoutSecondsLeft;
            if (left == logoutShown) return;
            logoutShown = left;
            // A count of zero or below hides the banner and leaves its old text in place.
            Ui.Show(logout, left > 0);
            if (left > 0)
                logoutText.text = I18n.T("logout.countdown", ("seconds", left));
        }

        private void UpdateAfk()
        {
            // Outside the Playing phase the count is forced to 0, which hides the warning.
            int left = session.Phase == SessionPhase.Playing ? session.AfkSecondsRemaining : 0;
            if (left == afkShown) return;
            afkShown = left;
            // The warning is informational; the game stays visible behind it.
            Ui.Show(afk, left > 0);
            if (left > 0)
                afkText.text = I18n.T("afkWarning.note", ("seconds", left));
        }
    }
}
