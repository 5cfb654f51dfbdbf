/*
 * Runs the demo account's on-screen experience: a floating pill with the countdown and a claim
 * button, plus one dialog at a time, either the claim form or the logout confirmation. Root's
 * first child is always the pill, and every later child is dialog content, which IsOpen and Close
 * rely on. Update polls the session each time it is called: it shows or hides the pill, rewrites
 * the time only when the seconds change, and drops a dialog once the account is no longer a demo.
 * Claim checks the terms consent, calls ClaimDemo and then Me, and then closes the dialog and
 * rejoins the session with the permanent account.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>The demo experience: a countdown pill, the password claim dialog, and the
    /// logout confirmation a demo pilot gets instead of losing a career built into nothing.</summary>
    public class DemoBanner
    {
        /// <summary>
        /// The pill is added first and must stay at index 0, because IsOpen and Close treat every
        /// later child as dialog content.
        /// </summary>
        public readonly VisualElement Root;
        private readonly SelbevanApp app;
        private readonly VisualElement pill;
        private readonly Label time;
        /// <summary>
        /// Starts at -1 so that any non-negative count differs from it and is written on the first
        /// visible Update.
        /// </summary>
        private int shownSeconds = -1;

        /// <summary>
        /// The open claim form or logout confirmation; null when no dialog is shown.
        /// </summary>
        private VisualElement dialog;

        public bool IsOpen => Root.childCount > 1;

        public DemoBanner(SelbevanApp app)
        {
            this.app = app;
            Root = Ui.Layer("layer");

            bool phone = SelbevanApp.Device == DeviceClass.Phone;
            pill = Ui.In(K.Box("glass", "row"), Root);
            pill.style.position = Position.Absolute;
            // The pill sits at a different inset and height on phones than on other devices.
            pill.style.right = phone ? 8 : 24;
            pill.style.top = phone ? 128 : 214;
            pill.style.alignItems = Align.Center;
            pill.style.paddingLeft = 14;
            pill.style.paddingRight = 6;
            pill.style.paddingTop = pill.style.paddingBottom = 6;
            pill.style.borderTopLeftRadius = pill.style.borderTopRightRadius =
                pill.style.borderBottomLeftRadius = pill.style.borderBottomRightRadius = 24;
            Ui.In(K.Text(I18n.T("ui.demo.badge"), "t-13", "t-medium"), pill).style.color = Theme.Warning;
            time = Ui.In(K.Text("", "c-2", "t-13"), pill);
            time.style.marginLeft = 8;
            time.style.marginRight = 10;
            Ui.In(K.Button(I18n.T("ui.demo.claim"), Open, K.Tone.Primary, K.Size.S), pill);
            pill.tooltip = I18n.T("ui.demo.hint");
            // Starts hidden; Update decides visibility from the session state.
            Ui.Show(pill, false);
        }

        public void Update()
        {
            GameSession session = app.Session;
            // The pill shows only for a demo session in the Playing phase while the shell is
            // closed.
            bool visible = session.IsDemo && session.Phase == SessionPhase.Playing && !app.Shell.IsOpen;
            Ui.Show(pill, visible);

            // A successful claim replaces this account, so the dialog must not
            // outlive the demo it was opened from.
            if (!session.IsDemo && dialog != null && !busy)
            {
                // The busy check leaves a claim in flight alone, since Claim closes the dialog
                // itself after fetching the account.
                Close();
            }
            if (!visible)
            {
                return;
            }
            int seconds = session.DemoSecondsLeft;
            if (seconds == shownSeconds)
            {
                return;
            }
            shownSeconds = seconds;
            // Minutes and zero-padded seconds; for example, 125 seconds gives 125/60 = 2 and
            // 125%60 = 5, shown as "2:05".
            time.text = $"{seconds / 60}:{seconds % 60:00}";
        }

        public void Open()
        {
            // A second call while any dialog is open does nothing, so the claim form is never
            // stacked.
            if (dialog != null)
            {
                return;
            }
            app.CloseOverlays();
            dialog = Ui.In(K.Dialog(I18n.T("ui.demo.claimTitle"), out VisualElement content, out VisualElement actions, Close), Root);
            Ui.In(K.Text(I18n.T("ui.demo.hint"), "c-2", "wrap", "mb-12"), content);
            username = Ui.In(K.Input(I18n.T("auth.username"), false, 32), content);
            password = Ui.In(K.Input(I18n.T("auth.password"), true, 256), content);
            invite = Ui.In(K.Input(I18n.T("auth.inviteCode"), false, 64, I18n.T("auth.inviteCodeHint")), content);
            // The lambda reads app.Api each time it is used rather than capturing the client at
            // construction.
            terms = new TermsConsent(() => app.Api);
            Ui.In(terms.Root, content);
            terms.Changed += OnConsentChanged;
            error = Ui.In(K.Text("", "t-13", "wrap", "mt-8"), content);
            error.style.color = Theme.Danger;
            Ui.Show(error, false);
            Ui.In(Ui.Cls(K.Button(I18n.T("feedback.cancel"), Close, K.Tone.Secondary), "mr-8"), actions);
            submit = Ui.In(K.Button(I18n.T("ui.demo.claim"), () => Claim(), K.Tone.Primary), actions);
            // Submit stays disabled until OnConsentChanged finds the terms consent complete.
            submit.SetEnabled(false);
            // On touch devices this lifts the dialog above the software keyboard while one of its
            // fields is focused.
            TouchText.Guard(dialog);
        }

        /// <summary>A demo pilot's logout is gated: the career behind it is unrecoverable.</summary>
        public void ConfirmLogout()
        {
            // Any current dialog is replaced instead of stacked.
            if (dialog != null)
            {
                Close();
            }
            app.CloseOverlays();
            dialog = Ui.In(K.Dialog(I18n.T("ui.logout"), out VisualElement content, out VisualElement actions, Close), Root);
            Ui.In(K.Text(I18n.T("ui.demo.logoutWarn"), "c-2", "wrap"), content);
            // Close must run before Open, because Open returns early while a dialog is still set.
            Ui.In(Ui.Cls(K.Button(I18n.T("ui.demo.claim"), () => { Close(); Open(); }, K.Tone.Primary), "mr-8"), actions);
            Ui.In(K.Button(I18n.T("ui.demo.logoutAnyway"), () => { Close(); app.Session.Logout(); }, K.Tone.Danger), actions);
        }

        // Smoke hooks: drive the banner's own widgets so tests read back what a
        // player would see.
        public void DevTerms(bool accept, bool age) => terms?.DevTick(accept, age);
        public bool DevSubmitEnabled => submit != null && submit.enabledSelf;
        public string DevError => error != null && error.style.display != DisplayStyle.None ? error.text : "";
        public bool DevOpen => dialog != null;
        /// <summary>
        /// Requires the claim dialog to have been opened, since only Open creates the input fields.
        /// </summary>
        public Task DevClaim(string user, string pass, string inviteCode)
        {
            username.Value = user;
            password.Value = pass;
            invite.Value = inviteCode;
            return Claim();
        }

        public void Close()
        {
            // Removing from the end down to index 1 keeps the pill and keeps the remaining indexes
            // valid as children shift.
            for (int i = Root.childCount - 1; i >= 1; i--)
            {
                Root.RemoveAt(i);
            }
            dialog = null;
        }

        private async Task Claim()
        {
            // The busy flag blocks double submission; a null dialog means the form was closed.
            if (busy || dialog == null)
            {
                return;
            }
            busy = true;
            submit.SetEnabled(false);
            Ui.Show(error, false);
            try
            {
                string refused = await terms.Check();
                // Returns to the main thread after the await, before any UI element is touched.
                await Awaiters.MainThread;
                if (refused != null)
                {
                    // A non-null result is a refusal code, raised as an ApiException so that the
                    // catch block shows it; TERMS_VERSION_OUTDATED gets status 409, so the check
                    // further down calls terms.Outdated.
                    throw new ApiException(refused == "TERMS_VERSION_OUTDATED" ? 409 : 400, refused, 0);
                }
                // Username and invite code are trimmed, but the password is sent as typed.
                await app.Api.ClaimDemo(username.Value.Trim(), password.Value, invite.Value.Trim(), terms);
                // The rotated tokens are already stored by now; fetch the now
                // permanent account under them, exactly like a login.
                AccountInfo fresh = await app.Api.Me();
                await Awaiters.MainThread;
                Close();
                app.Session.Rejoin(fresh);
                app.Session.Notify(I18n.T("ui.demo.claimed"));
            }
            catch (ApiException e)
            {
                await Awaiters.MainThread;
                // The dialog may have been cancelled during the await, in which case no error is
                // shown.
                if (dialog != null)
                {
                    error.text = e.Code == "NETWORK_ERROR"
                        ? I18n.T("hud.connectionLost")
                        : I18n.ApiError(e.Code);
                    Ui.Show(error, true);
                    if (e.Code == "TERMS_VERSION_OUTDATED" && e.Status == 409)
                    {
                        await terms.Outdated();
                    }
                }
            }
            finally
            {
                await Awaiters.MainThread;
                busy = false;
                if (dialog != null)
                {
                    // Re-enables submit only when consent is complete; a null terms object counts
                    // as complete.
                    submit.SetEnabled(terms == null || terms.Complete);
                }
            }
        }

        private KInput username, password, invite;
        private Label error;
        private Button submit;
        private TermsConsent terms;
        private bool busy;

        private void OnConsentChanged()
        {
            // Stays disabled while a claim is running, even if consent becomes complete.
            submit?.SetEnabled(!busy && terms.Complete);
            if (error != null)
            {
                // Any change to the consent hides an error left from the last attempt.
                Ui.Show(error, false);
            }
        }
    }
}
