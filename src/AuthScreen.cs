using System;
using System.Linq;
using System.Threading.Tasks;
using Google.Protobuf;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;
using Object = UnityEngine.Object;

namespace Selbevan.Client
{
    /// <summary>
    /// The title screen: the remembered profile, login, registration, password reset,
    /// invitation requests and the demo start. The UI is Toolkit; the world behind it
    /// (starfield, camera) is drawn elsewhere.
    /// </summary>
    public class AuthScreen
    {
        public readonly VisualElement Root;
        private readonly SelbevanApp app;
        private readonly Action<AccountInfo> onAuthenticated;

        private enum Mode { Login, Register, Forgot, Invite }

        private KInput username, password, email, invite;
        private Label serverStatus;

        /// <summary>For QA: the label's text, so a screenshot is not the only way to see a probe result.</summary>
        public string ServerStatus => serverStatus != null ? serverStatus.text : "";
        private Label hint;
        private VisualElement notice;
        private string errorText = "";

        /// <summary>For QA: the notice the screen is showing, so the spec need not scrape the DOM.</summary>
        public string ErrorText => errorText;
        private string infoText = "";
        private string errorCode = ""; // the last failure, to mark the field it belongs to
        private Button submit, toggle, forgot;
        private Mode mode = Mode.Login;
        private bool busy;

        // The server address is an operator setting, not a login field: it sits collapsed in the
        // footer until opened, so its URL never reads as something a player types in. On web the
        // footer line does not open it.
        private KInput server;
        private bool serverOpen;

        // Back-off after a 429: a player hammering login is indistinguishable from an attacker,
        // so the button stays down for the time the server asked.
        private float lockedUntil;

        private const string DesktopHintDismissedKey = "web.desktopHint.dismissed";

        // Invitation request form.
        private KInput inviteName, inviteMessage;
        private VisualElement consentRow, consentMark;
        private Button consentBox, inviteLink;
        private bool inviteConsent;
        private static bool inviteOpen;

        private VisualElement desktopHint;

        // Demo start and its access code.
        private static bool demoLinkUsed;
        private static bool demoCodeOpen;
        private static string demoCodeValue = "";
        private Button demoLink, demoCodeLink;
        private KInput demoCode;

        public AuthScreen(SelbevanApp app, Action<AccountInfo> onAuthenticated)
        {
            this.app = app;
            this.onAuthenticated = onAuthenticated;

            Root = K.Box("veil", "a-wrap");
            // Touch classes ride only on a touch device, so stock styling stays untouched
            // (phone.uss, touch.uss).
            if (SelbevanApp.Touch)
            {
                Ui.Cls(Root, "touch", Phone ? "phone" : "tablet");
            }
            // Every bare Label on this screen (hints, probe results, settings-addendum text) is a
            // UITK default-size target otherwise; no-op on desktop (TouchText.Guard).
            TouchText.Guard(Root);
            Build();
            TitleBackdrop.In(Root);
        }

        /// <summary>
        /// Moves focus to the first usable button, unless something on this screen already has it.
        /// </summary>
        public void FocusFirstAction()
        {
            // Focus already inside this screen is left alone, so a player who has tabbed somewhere
            // is not pulled back.
            var focused = Root.panel?.focusController?.focusedElement as VisualElement;
            if (focused != null && focused.panel != null && Root.Contains(focused))
            {
                return;
            }
            // Only visible, enabled buttons styled as "k-btn" qualify. If none exist, nothing is
            // focused.
            var first = Root.Query<Button>()
                .Where(b => b.enabledInHierarchy
                    && b.resolvedStyle.display != DisplayStyle.None
                    && b.ClassListContains("k-btn"))
                .First();
            if (first == null)
            {
                return;
            }
            // Focus has no effect on an element that is not focusable, so the flag is set first.
            first.focusable = true;
            first.Focus();
        }

        /// <summary>The language toggle: everything on this screen is literal text.</summary>
        public void Rebuild()
        {
            Root.Clear();
            Build();
            TitleBackdrop.In(Root);
        }

        /// <summary>
        /// Phone, by the device's own definition: tablets keep the desktop sizes.
        /// </summary>
        private static bool Phone => SelbevanApp.Device == DeviceClass.Phone;

        /// <summary>
        /// Back to the start: the remembered profile if there is one, otherwise the form.
        /// </summary>
        public void ShowStart()
        {
            useForm = false;
            busy = false;
            Rebuild();
            // A web address with demo=1 starts the demo directly. Once, because the account
            // screen also comes back here on logout.
            if (!demoLinkUsed && SelbevanApp.IsWeb && Application.absoluteURL.Contains("demo=1"))
            {
                demoLinkUsed = true;
                demoCodeValue = CodeFromUrl();
                StartDemo();
            }
        }

        private void Build()
        {
            // A notice the client rendered itself (stale session found at boot, say): shown once,
            // as an error, and the player lands on the form instead of the remembered profile.
            var notice = GameSession.Instance != null ? GameSession.Instance.TakeLogoutNotice() : "";
            // The notice is taken, not peeked, so it shows once. It also forces the form even when
            // a remembered session exists.
            if (notice.Length > 0)
            {
                errorText = notice;
                errorCode = "";
                useForm = true;
            }

            // The client download is for the native desktop game, offered from the browser one
            // (or with -webhint).
            if (SelbevanApp.IsWeb || SelbevanApp.HasArg("-webhint"))
            {
                BuildDesktopHint();
            }

            remembered = RememberedLogin.Load();
            formBuilt = false;
            // A remembered login without a session token still fills the name field but never
            // shows the card.
            if (remembered != null && remembered.session.Length > 0 && !useForm)
            {
                BuildProfile();
            }
            else
            {
                formBuilt = true;
                autoResumeArmed = false;
                BuildForm();
                // A name the player already typed is not overwritten by the remembered one.
                if (remembered != null && username.Value.Length == 0)
                {
                    username.Value = remembered.username;
                    // The name is filled in, so the cursor goes where the work is: the password.
                    if (!SelbevanApp.Touch)
                    {
                        // Delayed so the field is attached and laid out before it takes focus.
                        password.Field.schedule.Execute(password.Field.Focus).StartingIn(80);
                    }
                }
            }
        }

        /// <summary>
        /// Download hint for the native build, shown in the browser; not on touch, and gone for
        /// good once the player has closed it.
        /// </summary>
        private void BuildDesktopHint()
        {
            // A stored 1 means the player closed the hint earlier; any other value shows it.
            if (UnityEngine.PlayerPrefs.GetInt(DesktopHintDismissedKey, 0) == 1 || SelbevanApp.Touch)
            {
                return;
            }
            // "a-enter" is the entry state; removing it after 400 ms below lets the stylesheet
            // animate the row in.
            var row = K.Box("a-hint", "glass", "a-enter").In(Root);
            // Kept as a field: Refresh shows it only while logging in.
            desktopHint = row;
            K.Icon("rocket", 20, Theme.TextPrimary).In(row);
            var copy = K.Col("grow", "ml-12").In(row);
            copy.style.flexShrink = 1;
            K.Text(I18n.T("ui.desktopHint.title"), "t-14", "t-medium").In(copy);
            K.Text(I18n.T("ui.desktopHint.text"), "c-2", "t-12", "wrap").In(copy);
            K.Button(I18n.T("ui.desktopHint.download"), () => Application.OpenURL(SelbevanApp.WebOrigin() + "/download"),
                    K.Tone.Primary, K.Size.S)
                .Cls("ml-12").In(row);
            K.IconButton("x", () =>
            {
                // Closing ends it for good: a remembered choice on this device.
                UnityEngine.PlayerPrefs.SetInt(DesktopHintDismissedKey, 1);
                UnityEngine.PlayerPrefs.Save();
                // The entry class goes back on to play the exit, and the row leaves the tree after
                // 300 ms, once that has had time to run.
                row.AddToClassList("a-enter");
                row.schedule.Execute(row.RemoveFromHierarchy).StartingIn(300);
            }).Cls("ml-8").In(row);
            row.schedule.Execute(() => row.RemoveFromClassList("a-enter")).StartingIn(400);
        }

        /// <summary>
        /// The login *is* a profile card. One click resumes, and after
        /// AutoResumeSeconds without that click it happens by itself (Update). "Other account"
        /// switches to the form.
        /// </summary>
        private void BuildProfile()
        {
            // Column (not column-reverse) so the visual order is markup order, not CSS's story.
            var screen = K.Col().In(Root);
            screen.style.alignItems = Align.Center;
            var frame = screen;
            var tagline = screen;
            if (Phone)
            {
                // On a phone the brand is the whole screen, so the profile stops living
                // in the middle of it. App.uss rides the root and catches this class's descendants.
                screen.AddToClassList("a-start");
                // On a phone the logo, notice and links go into a separate brand column; elsewhere
                // they all share the one column.
                frame = tagline = K.Col("a-start__brand").In(screen);
            }
            Mark().In(frame);
            Brand.Wordmark(Phone ? 24 : 30, "a-brand").In(frame);
            // The card itself is a button: one click resumes.
            var profile = new Button(() => Resume())
                .Cls("a-profile", "glass", "a-enter");
            profile.RemoveFromClassList("unity-button");
            profile.In(screen);

            var avatar = K.Box("a-avatar").In(profile);
            var ring = remembered.factionColor;
            profileRing = new RingMeter(132)
            {
                Color = ColorUtility.TryParseHtmlString(ring, out var c) ? c : Color.white,
                Thickness = 3f,
            };
            profileRing.style.position = Position.Absolute;
            profileRing.Set(1f);
            profileRing.In(avatar);
            // The inner ring, in the faction's colour, shows the auto-resume countdown; this
            // outer one is a slow decorative arc.
            var orbit = new RingMeter(150)
            {
                Color = new Color(1f, 1f, 1f, 0.5f),
                Track = new Color(1f, 1f, 1f, 0f),
                Thickness = 1.5f,
            };
            orbit.Cls("a-orbit").In(avatar);
            orbit.Set(0.18f);

            // Kept rotating so the card never sits still; while Resume works, the orbit spins up.
            var orbitAngle = 0f;
            // Runs every 16 ms: 1.2 degrees a tick at rest, about 75 degrees a second; 9 degrees a
            // tick while busy. The modulo keeps the angle within 0 to 360.
            orbit.schedule.Execute(() =>
            {
                orbitAngle = (orbitAngle + (busy ? 9f : 1.2f)) % 360f;
                orbit.style.rotate = new StyleRotate(new Rotate(orbitAngle));
            }).Every(16);

            var shipView = K.Box("a-avatar__ship").In(avatar);
            // No sprite name, or one Shapes cannot resolve, shows the first letter of the display
            // name instead.
            var hull = remembered.shipSprite.Length > 0 ? Shapes.World(remembered.shipSprite) : null;
            if (hull != null)
            {
                shipView.style.backgroundImage = new StyleBackground(hull);
            }
            else
            {
                K.Text(remembered.displayName.Substring(0, 1).ToUpperInvariant(), "t-56", "t-light").In(shipView);
            }

            K.Text(remembered.displayName, "t-30", "t-light", "mt-18").In(profile);
            profileHint = K.Text(remembered.level > 0
                ? I18n.T("ui.levelShort", ("level", remembered.level)) : "", "c-2", "mt-4")
                .In(profile);
            profileAction = K.Text(I18n.T("ui.resume"), "a-profile__action", "mt-18").In(profile);
            profile.schedule.Execute(() => profile.RemoveFromClassList("a-enter")).StartingIn(40);
            // The arming is spent here, so a Rebuild such as a language switch does not restart
            // the countdown.
            // A countdown not yet started (the start builds the card twice before a frame) stays armed.
            autoResumeAt = autoResumeArmed || autoResumeAt == AutoResumeImplicit ? AutoResumeImplicit : -1f;
            autoResumeArmed = false;

            // Sits under the card; the stale-session message is painted here (below).
            notice = K.Box("mt-12").In(tagline);
            notice.style.maxWidth = 380;
            Link(I18n.T("ui.otherAccount"), () =>
            {
                useForm = true;
                errorText = infoText = "";
                Rebuild();
            }).Cls("mt-12").In(tagline);

            // Footer under the tagline -- the same placement as the form's footer, so either
            // screen reads the same.
            var footer = K.Box("row", "mt-8").In(tagline);
            serverStatus = K.Text("", "c-muted", "t-12").In(footer);
            serverStatus.style.whiteSpace = WhiteSpace.NoWrap;
            serverStatus.style.flexShrink = 0;

            // Resolve which server the card renders next to: on native builds the remembered
            // login's own address wins.
            if (!SelbevanApp.IsWeb && remembered.server != api.BaseUrl)
            {
                app.SetServer(remembered.server);
            }
            ProbeServer();

            // Set by a failed Resume or the logout notice, and painted after the Rebuild that
            // follows.
            if (errorText.Length > 0)
            {
                K.Notice(K.NoticeTone.Danger, errorText).In(notice);
            }
        }

        private ApiClient api => app.Api;

        /// <summary>
        /// Starts true and is cleared by the first Build, so only the first profile card of this
        /// instance counts down by itself. A later return to the card, after logout say, waits for
        /// a click.
        /// </summary>
        private bool autoResumeArmed = true;
        /// <summary>
        /// Seconds the countdown runs on the profile card before it resumes by itself.
        /// </summary>
        private const float AutoResumeSeconds = 5f;
        // -1: off. -2: armed, the countdown starts on the next Update.
        private float autoResumeAt = -1f;
        /// <summary>
        /// A sentinel, not a time: Update turns it into a deadline on the first frame it runs, so
        /// the five seconds count from when the card is actually updated, not from when it was
        /// built.
        /// </summary>
        private const float AutoResumeImplicit = -2f;

        /// <summary>
        /// Per frame while the profile shows: Enter resumes at once; otherwise the countdown runs
        /// and resumes by itself, and Escape stops it.
        /// </summary>
        public void Update()
        {
            // Only the profile card takes keys: the form, a running resume or a card not yet built
            // all skip the frame.
            if (formBuilt || remembered == null || busy || profileAction == null)
            {
                return;
            }
            var kb = UnityEngine.InputSystem.Keyboard.current;
            // A player who presses Enter wants control now: an explicit way resumes.
            if (kb != null && (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame))
            {
                autoResumeAt = -1f;
                _ = Resume();
                return;
            }
            // Turns the sentinel into an absolute deadline, for example unscaledTime 12.0 gives
            // 17.0.
            if (autoResumeAt == AutoResumeImplicit)
            {
                // Unscaled time keeps the countdown running at the same pace when the game's time
                // scale changes.
                autoResumeAt = Time.unscaledTime + AutoResumeSeconds;
            }
            if (autoResumeAt < 0)
            {
                return;
            }
            // Escape stops the countdown in place: the card stays, the hint settles back to the
            // resting text.
            if (kb != null && kb.escapeKey.wasPressedThisFrame)
            {
                autoResumeAt = -1f;
                profileRing.Set(1f);
                profileAction.text = I18n.T("ui.resume");
                profileHint.text = remembered.level > 0
                    ? I18n.T("ui.levelShort", ("level", remembered.level)) : "";
                return;
            }
            // With 3.2 seconds left, the ring reads 1 - 0.64 = 0.36 and the label says 4. Max(1,
            // ...) keeps the label at 1 instead of 0 in the final fraction of a second.
            var left = autoResumeAt - Time.unscaledTime;
            // The ring is the countdown.
            profileRing.Set(1f - Mathf.Clamp01(left / AutoResumeSeconds));
            profileAction.text = I18n.T("ui.resumeIn", ("seconds", Mathf.Max(1, Mathf.CeilToInt(left))));
            profileHint.text = I18n.T("ui.resumeHint");
            // The deadline is cleared before Resume so the next frame cannot fire a second resume.
            // Resume's own busy check is a further guard.
            if (left <= 0)
            {
                autoResumeAt = -1f;
                _ = Resume();
            }
        }

        /// <summary>
        /// Whether the screen currently shows the remembered profile rather than the form.
        /// </summary>
        public bool ShowsProfile => !formBuilt;

        /// <summary>Resumes the remembered account's session.</summary>
        public Task ResumeRemembered() => Resume();

        // Kept as fields: Resume paints the spinner on these.
        private RingMeter profileRing;
        private Label profileHint, profileAction;

        private async Task Resume()
        {
            // Enter, a click and the countdown can all reach here; busy lets only the first one
            // through.
            if (busy)
            {
                return;
            }

            busy = true;
            profileAction.text = I18n.T("ui.connecting");
            try
            {
                // Only native builds hand the remembered token to the client; web builds call Me
                // without setting it.
                if (!SelbevanApp.IsWeb)
                {
                    api.SessionToken = remembered.session;
                }
                var account = await api.Me();
                await Awaiters.MainThread;
                // A null account means the server no longer knows this session. It is forgotten,
                // so the next start shows the form rather than the same dead card.
                if (account != null)
                {
                    onAuthenticated(account);
                }
                else
                {
                    RememberedLogin.ForgetSession();
                    errorText = I18n.T("ui.sessionExpired");
                    useForm = true;
                    busy = false;
                    Rebuild();
                }
            }
            catch (ApiException)
            {
                // Not a refusal: the session is untouched; phrase the failure and let the
                // player act on it rather than leaving the profile spinning.
                await Awaiters.MainThread;
                // The server address is added so the player can see which server failed to answer.
                errorText = I18n.T("hud.connectionLost") + " (" + api.BaseUrl + ")";
                busy = false;
                Rebuild();
            }
            finally
            {
                // This runs after either branch. The hop back to the main thread comes before busy
                // is reset so the flag only changes on the UI thread.
                await Awaiters.MainThread;
                busy = false;
            }
        }

        private void BuildForm()
        {
            // The adaptive sizing applies to the form too: on a phone it is the brand plus the
            // card, not a desktop box left to run off the short edge.
            Root.EnableInClassList("touch", SelbevanApp.Touch);
            Root.EnableInClassList("phone", Phone);
            Root.EnableInClassList("tablet", SelbevanApp.Touch && !Phone);
            var card = K.Box("a-card", "glass").In(Root);
            // Phone: the card keeps the wordmark above the scrolling form; the fields
            // scroll below it.
            var cardTop = card;
            var cardForm = card;
            if (Phone)
            {
                card.AddToClassList("a-card--wide");
                cardTop = K.Col("a-card__brand").In(card);
                // The fields go into the scroll view's content container, not the scroll view
                // itself, so they scroll under the fixed brand header.
                cardForm = K.Scroll("a-card__form").In(card).contentContainer;
            }
            Mark().In(cardTop);
            Brand.Wordmark(Phone ? 24 : 30, "a-brand").In(cardTop);

            hint = K.Text("", "c-2", "wrap", "center-text", "mb-12").In(cardForm);
            notice = K.Box().In(cardForm);

            username = K.Input(I18n.T("auth.username"), false, 24).OnSubmit(() => Submit()).In(cardForm);
            password = K.Input(I18n.T("auth.password"), true, 256).OnSubmit(() => Submit()).In(cardForm);
            email = K.Input(I18n.T("auth.email"), false, 254).OnSubmit(() => Submit()).In(cardForm);
            invite = K.Input(I18n.T("auth.inviteCode"), false, 64, I18n.T("auth.inviteCodeHint"))
                .OnSubmit(() => Submit())
                .In(cardForm);

            // Mandatory, non-prefilled consent.
            // Owns its fetch, preload and success cache; the form only places it and reacts.
            terms = new TermsConsent(() => app.Api);
            terms.Root.In(cardForm);
            terms.Changed += () =>
            {
                // A stale refusal leaves once the player supplies what they were asked about.
                if (errorCode == "TERMS_NOT_ACCEPTED" || errorCode == "AGE_NOT_CONFIRMED")
                {
                    errorText = errorCode = "";
                }
                Refresh();
            };

            inviteName = K.Input(I18n.T("ui.inviteRequest.name"), false, 60).In(cardForm);
            inviteMessage = K.Input(I18n.T("ui.inviteRequest.message"), false, 500)
                .Multiline()
                .In(cardForm);
            consentRow = K.Row("mt-8", "mb-8").In(cardForm);
            consentBox = TermsConsent.CheckBox(() =>
            {
                inviteConsent = !inviteConsent;
                Refresh();
            }, out consentMark);
            consentBox.In(consentRow);
            K.Text(I18n.T("ui.inviteRequest.consent"), "c-2", "t-12", "wrap", "grow", "ml-8").In(consentRow);

            // A single space, not an empty string; Refresh sets the real label straight away.
            submit = K.Button(" ", () => Submit(), K.Tone.Primary, K.Size.L).Cls("mt-12").In(cardForm);

            // Phone: the two card links side by side in one row.
            var links = Phone ? K.Box("row", "a-links").In(cardForm) : cardForm;
            toggle = Link("", () =>
            {
                // Sign-in and create-account share an inscription and a place.
                SetMode(mode == Mode.Login ? Mode.Register : Mode.Login);
            }).In(links);
            forgot = Link(I18n.T("auth.forgotPassword"), () => SetMode(Mode.Forgot)).In(links);
            inviteLink = Link(I18n.T("ui.inviteRequest.link"),
                () => SetMode(Mode.Invite)).In(Phone ? cardForm : links);
            Ui.Show(inviteLink, false);
            demoLink = Link(I18n.T("ui.demo.play"), () => StartDemo()).In(Phone ? cardForm : links);
            Ui.Show(demoLink, !SelbevanApp.DemoOff);
            // Closed deployment: a start may need an access code the operator
            // handed out. The link opens one field; starting sends whatever it holds.
            demoCodeLink = Link(I18n.T(demoCodeOpen ? "ui.demo.startWithCode" : "ui.demo.haveCode"),
                () =>
                {
                    if (demoCodeOpen)
                    {
                        _ = StartDemo();
                    }
                    else
                    {
                        OpenDemoCode("", false);
                    }
                }).In(Phone ? cardForm : links);
            demoCode = K.Input(I18n.T("ui.demo.code"), false, 32).Small()
                .OnSubmit(() => _ = StartDemo())
                .In(cardForm);
            // The code lives in static fields, so what was typed and whether the field is open
            // survive Rebuild and a new screen instance.
            demoCode.Value = demoCodeValue;
            Ui.Show(demoCode, demoCodeOpen);

            // The addendum: server line, then language and legal links in one row. The server
            // field stays collapsed until the server line is clicked.
            var footer = K.Box("col", "mt-12");
            var legal = K.Box("row", "a-footlinks");
            // The footer is added to cardTop before the server field on a phone and after it
            // elsewhere; the order of these In calls sets the visual order.
            if (Phone)
            {
                // On a phone the footer sits above the server field; elsewhere below it.
                footer.In(cardTop);
            }

            // The field appears within the addendum, in place.
            server = K.Input(I18n.T("ui.server"), false, 200).Small().In(cardTop);
            // The field always shows the address currently in use, not one typed earlier.
            server.Value = api.BaseUrl;
            Ui.Show(server, serverOpen);

            if (!Phone)
            {
                footer.In(cardTop);
            }

            var tap = new Button(() =>
            {
                // On web the footer line shows the version only; the server field cannot be opened
                // there.
                if (SelbevanApp.IsWeb)
                {
                    return;
                }
                serverOpen = !serverOpen;
                Ui.Show(server, serverOpen);
            });
            tap.RemoveFromClassList("unity-button");
            tap.Cls("a-link", "grow").In(footer);

            tap.style.unityTextAlign = TextAnchor.MiddleLeft;
            tap.style.marginTop = 0;
            tap.style.alignSelf = Align.FlexStart;
            serverStatus = K.Text("", "c-muted", "t-12").In(tap);
            serverStatus.style.whiteSpace = WhiteSpace.NoWrap;
            serverStatus.style.marginRight = 10;
            legal.In(footer);

            Link(I18n.Locale == "de" ? "English" : "Deutsch", () =>
            {
                var toDe = I18n.Locale != "de";
                I18n.SetLocale(toDe ? "de" : "en");
                // Rebuild() clears the form, so what was typed is carried over.
                var u = username.Value;
                var p = password.Value;
                Rebuild();
                username.Value = u;
                password.Value = p;
            }).In(legal).style.marginTop = 0;

            // Privacy policy and imprint, at the address SelbevanApp.LegalUrl gives.
            Link(I18n.T("ui.legal.privacy"),
                () => Application.OpenURL(SelbevanApp.LegalUrl("datenschutz"))).In(legal).style.marginTop = 0;
            Link(I18n.T("ui.legal.imprint"),
                () => Application.OpenURL(SelbevanApp.LegalUrl("impressum"))).In(legal).style.marginTop = 0;
            ProbeServer();

            Refresh();
            // The name field takes the caret shortly after the form is built; not on touch.
            if (!SelbevanApp.Touch)
            {
                username.Field.schedule.Execute(username.Field.Focus).StartingIn(50);
            }
        }

        private static VisualElement Mark() => Brand.Mark("a-mark");

        private static Button Link(string text, Action onClick)
        {
            var link = new Button(onClick) { text = text };
            link.RemoveFromClassList("unity-button");
            link.style.whiteSpace = WhiteSpace.NoWrap;
            // Zero shrink keeps each label on one line at its full width.
            link.style.flexShrink = 0; // a full-width flex strip must never squeeze single labels apart
            return link.Cls("a-link");
        }

        private void SetMode(Mode next)
        {
            // Switching mode clears every message and error code, so a refusal from one form does
            // not show on another.
            mode = next;
            errorText = infoText = errorCode = "";
            Refresh();
        }

        private bool formBuilt;
        private RememberedLogin remembered;
        private bool useForm;

        /// <summary>
        /// Asks the server for its version and flags (payment, demo, invitations) and shows the
        /// version label in the footer.
        /// </summary>
        private async Task ProbeServer()
        {
            // The client and the label are captured before the await, because Submit can switch
            // servers and Rebuild can replace serverStatus while the request is out.
            var client = api;
            var target = serverStatus;
            try
            {
                var version = await client.Version();
                await Awaiters.MainThread;
                SelbevanApp.ServerVersion = version.version ?? "";
                SelbevanApp.ServerChannel = version.channel ?? "";
                SelbevanApp.ServerCommit = version.commit_hash ?? "";
                SelbevanApp.PaymentMode = version.payment_mode ?? "";
                // Absent fields become empty values, so later readers of these settings never meet
                // null.
                SelbevanApp.IapProviders = version.iap_providers ?? new string[0];
                if (Selbevan.Client.SelbevanApp.HasArg("-shopmock"))
                {
                    Selbevan.Client.SelbevanApp.PaymentMode = "sandbox";
                }
                SelbevanApp.DemoOff = version.demoOff;
                if (demoLink != null)
                {
                    Ui.Show(demoLink, !SelbevanApp.DemoOff);
                }
                // The code link only while logging in.
                if (demoCodeLink != null)
                {
                    Ui.Show(demoCodeLink, mode == Mode.Login);
                }
                inviteOpen = version.invite_requests_open;
                // Refresh returns at once while the profile card shows, so calling it here is
                // harmless before the form exists.
                Refresh();
                var mark = SelbevanApp.IsWeb ? "" : "✓ ";
                // This check and the one below skip the write when a Rebuild has swapped the label
                // during the await, so an old answer never lands on the new screen's footer or on
                // a detached element.
                if (target == serverStatus)
                {
                    target.text = mark + SelbevanApp.VersionLabel;
                }
                if (target == serverStatus)
                {
                    // Store screenshots: the version label stays hidden.
                    if (SelbevanApp.HasArg("-storeshots") || SelbevanApp.HasArg("-msstoreshots"))
                    {
                        target.style.visibility = Visibility.Hidden;
                    }
                }
            }
            catch (ApiException)
            {
                await Awaiters.MainThread;
                // The same stale-label check applies to the failure text.
                if (target == serverStatus)
                {
                    target.text = I18n.T("hud.connectionLost");
                }
            }
        }

        /// <summary>
        /// Renders the form from mode, busy, lock and notice. While the button is locked it
        /// schedules itself again for when the lock ends.
        /// </summary>
        private void Refresh()
        {
            // The form does not exist yet while the profile card is on screen: Refresh runs when
            // the probe's answer arrives and must not touch nulls that are still fields.
            if (!formBuilt)
            {
                return;
            }
            if (desktopHint != null && desktopHint.parent != null)
            {
                // The hint is touched only while still attached; once closed it is detached and
                // left alone.
                Ui.Show(desktopHint, mode == Mode.Login);
            }
            var inviting = mode == Mode.Invite;
            Ui.Show(username, mode != Mode.Forgot && !inviting);
            Ui.Show(password, mode != Mode.Forgot && !inviting);
            Ui.Show(email, mode != Mode.Login);
            Ui.Show(inviteName, inviting);
            Ui.Show(inviteMessage, inviting);
            Ui.Show(consentRow, inviting);
            // The tick shows only once consent is given.
            consentMark.style.visibility = inviteConsent ? Visibility.Visible : Visibility.Hidden;
            email.Field.label = I18n.T(inviting ? "ui.inviteRequest.email" : "auth.email");
            // The invite link needs both a server that accepts requests and the login or register
            // form.
            Ui.Show(inviteLink, inviteOpen && (mode == Mode.Login || mode == Mode.Register));
            Ui.Show(invite, mode == Mode.Register);
            // Register is the only mode that asks for this: login, reset and invitation have no
            // registration for a consent to attach to.
            Ui.Show(terms.Root, mode == Mode.Register);
            // The access code field and its link only while logging in.
            Ui.Show(demoCode, demoCodeOpen && mode == Mode.Login);
            Ui.Show(demoCodeLink, mode == Mode.Login);
            Ui.Show(forgot, mode == Mode.Login);
            K.SetButtonText(submit,
                I18n.T(mode == Mode.Register ? "auth.register"
                    : mode == Mode.Forgot ? "auth.forgotSubmit"
                    : inviting ? "ui.inviteRequest.submit" : "auth.login"));
            toggle.text = I18n.T(mode == Mode.Login ? "auth.needAccount"
                : mode == Mode.Register ? "auth.haveAccount" : "auth.backToLogin");
            hint.text = mode == Mode.Register
                ? I18n.T("auth.usernameHint") + " · " + I18n.T("auth.passwordHint")
                    + "\n" + I18n.T("auth.emailRecoveryHint")
                : mode == Mode.Forgot
                    ? I18n.T("auth.forgotEmailHint") + " " + I18n.T("ui.net.resetInBrowser")
                : inviting
                    ? I18n.T("ui.inviteRequest.hint")
                    : "";
            Ui.Show(hint, hint.text.Length > 0);
            var left = lockedUntil - Time.unscaledTime;
            // Register also waits on the terms widget; every mode waits out busy and the
            // rate-limit lock.
            submit.SetEnabled(!busy && left <= 0 && (mode != Mode.Register || terms.Complete));
            if (left > 0)
            {
                // Re-renders when the lock ends, plus 50 ms so the check then sees it over: 2.3 s
                // left schedules at 2350 ms.
                Root.schedule.Execute(Refresh).StartingIn((long)(left * 1000) + 50);
            }

            // The notice area is rebuilt on every Refresh, so at most one strip shows.
            notice.Clear();
            // The failure lives under the field it belongs to when there is one; only otherwise
            // does it get a strip above the form.
            var markedField = MarkFields();
            // An error whose field is shown sits under that field. One whose field is hidden, or
            // with no field, gets the strip. Info only shows when no error is shown in the strip.
            if (errorText.Length > 0 && !markedField)
            {
                K.Notice(K.NoticeTone.Danger, errorText).Cls("mb-12").In(notice);
            }
            else if (infoText.Length > 0)
            {
                K.Notice(K.NoticeTone.Success, infoText).Cls("mb-12").In(notice);
            }
        }

        /// <summary>Shows a message from outside this screen as the form's error.</summary>
        public void SetError(string text)
        {
            errorText = text ?? "";
            errorCode = "";
            Refresh();
        }

        /// <summary>Mark the field a known refusal belongs to; true if that field is showing.</summary>
        private bool MarkFields()
        {
            // Only these codes map to a field. Every other field has its error cleared, so an old
            // mark never outlives a new failure.
            var field = errorCode == "INVALID_USERNAME" ? username
                : errorCode == "INVALID_PASSWORD" ? password
                : errorCode == "INVALID_INVITE_CODE" ? invite
                : errorCode == "INVALID_EMAIL" || errorCode == "EMAIL_TAKEN" ? email : null;
            foreach (var f in new[] { username, password, invite, email })
            {
                f.SetError(ReferenceEquals(f, field) ? errorText : null);
            }
            // A field hidden by the current mode counts as unmarked, so the caller falls back to
            // the strip.
            return field != null && field.style.display != DisplayStyle.None;
        }

        /// <summary>For self-tests: whether the invitation link is offered.</summary>
        public bool DevInviteOffered => inviteOpen && inviteLink != null
            && inviteLink.style.display != DisplayStyle.None;

        public void DevInviteOpen() => SetMode(Mode.Invite);

        /// <summary>
        /// Fill and submit the invitation form. The consent checkbox stays where the
        /// test sets it: the spec runs both the refusal and the acceptance.
        /// </summary>
        public Task DevInviteSend(string address, string name, string message, bool consent)
        {
            email.Value = address;
            inviteName.Value = name;
            inviteMessage.Value = message;
            inviteConsent = consent;
            Refresh();
            return Submit();
        }

        /// <summary>For self-tests: the announcement the server sent back.</summary>
        public string DevInfo => infoText;

        /// <summary>For self-tests: the failure shown on the account screen.</summary>
        public string DevError => errorText;

        /// <summary>
        /// The access code from the page address (code=...), empty when there is none.
        /// </summary>
        private static string CodeFromUrl()
        {
            var url = Application.absoluteURL ?? "";
            // The first "code=" anywhere is used, and the value runs to the next '&' or '#'. For
            // example "?demo=1&code=ab%20c#top" gives "ab c".
            var at = url.IndexOf("code=", StringComparison.Ordinal);
            if (at < 0)
            {
                return "";
            }
            // 5 is the length of "code=".
            var rest = url.Substring(at + 5);
            var end = rest.IndexOfAny(new[] { '&', '#' });
            return Uri.UnescapeDataString(end >= 0 ? rest.Substring(0, end) : rest).Trim();
        }

        /// <summary>The play button on the account screen.</summary>
        public void PlayDemo() => StartDemo();

        /// <summary>For self-tests: the Play button's own path (StartDemo).</summary>
        public Task DevStartDemo() => StartDemo();

        /// <summary>Opens the form in registration mode.</summary>
        public void ShowRegister()
        {
            useForm = true;
            busy = false;
            errorText = infoText = "";
            // Rebuild happens first so the form exists; SetMode then only switches what it shows.
            Rebuild();
            SetMode(Mode.Register);
        }

        /// <summary>
        /// Starts the demo account: no registration, no email, no invitation. An
        /// access code from the link or the field is sent along. A refused code opens the code
        /// field with the refusal shown next to it.
        /// </summary>
        private async Task StartDemo()
        {
            if (busy)
            {
                return;
            }
            busy = true;
            errorText = infoText = "";
            try
            {
                // The field wins over the link's code only when the form is built. On the card, or
                // straight from the address, the stored value is sent.
                if (formBuilt && demoCode != null)
                {
                    demoCodeValue = demoCode.Value.Trim();
                }
                // Someone already standing on a demo account gets no second start.
                var account = await api.Me();
                if (account == null || !account.is_demo)
                {
                    await api.StartDemo(demoCodeValue);
                    account = await api.Me();
                }
                await Awaiters.MainThread;
                // A start that succeeded but left no session ends here. The finally still runs
                // Refresh, which shows this error if the form is built.
                if (account == null)
                {
                    errorText = I18n.ApiError("DEMO_START_FAILED");
                    return;
                }
                onAuthenticated(account);
            }
            catch (ApiException e)
            {
                await Awaiters.MainThread;
                // Closed access is answered with the fields in place: the refusal
                // is seen next to the code field and the next try needs no second start of the
                // flow.
                if (e.Code == "INVALID_INVITE_CODE")
                {
                    OpenDemoCode(I18n.ApiError(e.Code), true);
                    return;
                }
                // With a code already given, a disabled demo is a plain failure and falls through
                // to Fail below.
                if (e.Code == "DEMO_DISABLED" && demoCodeValue.Length == 0)
                {
                    OpenDemoCode(I18n.ApiError(e.Code) + " " + I18n.T("ui.demo.codeNeeded"), true);
                    return;
                }
                // Any other failure: back to the form, with the failure shown.
                useForm = true;
                Fail(e);
                Rebuild();
            }
            finally
            {
                await Awaiters.MainThread;
                busy = false;
                if (formBuilt)
                {
                    Refresh();
                }
            }
        }

        /// <summary>
        /// Opens the access code field in place, with a message as error or as info.
        /// </summary>
        private void OpenDemoCode(string message, bool isError)
        {
            useForm = true;
            demoCodeOpen = true;
            errorText = isError ? message : "";
            infoText = isError ? "" : message;
            Rebuild();
        }

        /// <summary>
        /// Phrases an API failure; a rate limit or overload locks the button for the time the
        /// server asked.
        /// </summary>
        private void Fail(ApiException e)
        {
            errorCode = e.Code;
            if (e.Code == "NETWORK_ERROR")
            {
                // A network failure names the server address and sets no lock.
                errorText = I18n.T("hud.connectionLost") + " (" + api.BaseUrl + ")";
                return;
            }

            errorText = I18n.ApiError(e.Code);
            if (e.Status == 429 || e.Status == 503)
            {
                // The server's Retry-After wins; without one the lock is 5 seconds. A 429 with
                // Retry-After 30 at unscaledTime 100 locks until 130.
                var seconds = e.RetryAfterSeconds > 0 ? e.RetryAfterSeconds : 5;
                lockedUntil = Time.unscaledTime + seconds;
                errorText += " " + I18n.T("ui.net.retryIn", ("seconds", seconds));
            }
        }

        /// <summary>
        /// Shows the text in the game once the welcome arrives.
        /// </summary>
        private static void AnnounceInGame(string text)
        {
            var session = GameSession.Instance;
            // With no game session the text is dropped.
            if (session == null)
            {
                return;
            }
            // Declared first so the lambda can refer to itself: it unsubscribes on its first call,
            // so the text shows once, on the next welcome only.
            Action once = null;
            once = () =>
            {
                session.WelcomeReceived -= once;
                session.Notify(text, false);
                session.AddSystemLine(text);
            };
            session.WelcomeReceived += once;
        }

        /// <summary>
        /// For self-tests: log in the way a player would. Switches the form on first, if the
        /// remembered profile happens to be what this client starts with.
        /// </summary>
        public Task LoginWith(string user, string pass)
        {
            if (!useForm)
            {
                useForm = true;
                Rebuild();
            }
            username.Value = user;
            password.Value = pass;
            mode = Mode.Login;
            return Submit();
        }

        private async Task Submit()
        {
            // Nothing while busy, or while locked after a rate limit.
            if (busy || Time.unscaledTime < lockedUntil)
            {
                return;
            }

            busy = true;
            errorText = infoText = errorCode = "";
            // Renders the cleared messages and the disabled button before the first await.
            Refresh();
            try
            {
                // The address in the field decides where this account lives: registration
                // has to reach that server before it can create anything there.
                var wanted = server.Value.Trim();
                if (wanted.Length > 0 && wanted != api.BaseUrl)
                {
                    // A bare host gets https prepended; an explicit http or https scheme is kept
                    // as typed.
                    if (!wanted.StartsWith("http://") && !wanted.StartsWith("https://"))
                    {
                        wanted = "https://" + wanted;
                    }
                    app.SetServer(wanted);
                    // The field shows what SetServer actually settled on, not the raw input.
                    server.Value = api.BaseUrl;
                    // Not awaited: the version label updates on its own while the submit goes on.
                    ProbeServer();
                }

                if (mode == Mode.Invite)
                {
                    var inviteAddress = email.Value.Trim();
                    if (inviteAddress.Length == 0)
                    {
                        errorText = I18n.ApiError("INVALID_EMAIL");
                        errorCode = "INVALID_EMAIL";
                        // Any early return still runs the finally, whose Refresh paints the
                        // message.
                        return;
                    }

                    if (!inviteConsent)
                    {
                        // Consent is checked here, before anything is sent.
                        errorText = I18n.ApiError("CONSENT_REQUIRED");
                        // No error code is set, so this always shows as the strip above the form.
                        return;
                    }

                    await api.RequestInvite(inviteAddress, inviteName.Value.Trim(),
                        inviteMessage.Value.Trim(), true);
                    await Awaiters.MainThread;
                    inviteMessage.Value = "";
                    inviteConsent = false;
                    // A successful request lands on the register form with the thanks shown, ready
                    // for the invitation code the player will receive.
                    mode = Mode.Register;
                    infoText = I18n.T("ui.inviteRequest.thanks");
                    return;
                }

                if (mode == Mode.Forgot)
                {
                    var address = email.Value.Trim();
                    if (address.Length == 0)
                    {
                        errorText = I18n.T("ui.forgotNoEmail");
                        errorCode = "INVALID_EMAIL";
                        return;
                    }

                    await api.RequestPasswordReset(address);
                    await Awaiters.MainThread;
                    infoText = I18n.T("auth.forgotSentNotice") + " " + I18n.T("ui.net.resetInBrowser");
                    return;
                }
                // Register falls through to the login below with the same name and password, so a
                // new account is signed in straight away.
                var registered = false;
                var mail = email.Value.Trim();
                if (mode == Mode.Register)
                {
                    // Client-side check first: unchecked or unready means no
                    // registration is sent at all.
                    var refused = await terms.Check();
                    await Awaiters.MainThread;
                    if (refused != null)
                    {
                        errorText = I18n.ApiError(refused);
                        errorCode = refused;
                        return;
                    }
                    await api.Register(username.Value.Trim(), password.Value, mail, invite.Value.Trim(), terms);
                    await Awaiters.MainThread;
                    registered = true;
                    // Switches to login first, so that if the login below fails the form shows
                    // login with this notice.
                    mode = Mode.Login;
                    // Said again in the world once it is shown: login replaces this
                    // screen wholesale, so the notice the form set must not be the only one.
                    if (mail.Length > 0)
                    {
                        infoText = I18n.T("auth.checkInboxNotice");
                    }
                }

                await api.Login(username.Value.Trim(), password.Value);
                var account = await api.Me();
                await Awaiters.MainThread;
                if (account == null)
                {
                    errorText = I18n.ApiError("LOGIN_FAILED");
                    return;
                }

                // The session's locale is set once the account is known, before this screen hands
                // over.
                api.SetLocale(ApiClient.Lang);
                if (registered && mail.Length > 0)
                {
                    AnnounceInGame(I18n.T("auth.checkInboxNotice"));
                }
                infoText = "";
                onAuthenticated(account);
            }
            catch (ApiException e)
            {
                await Awaiters.MainThread;
                Fail(e);
                // The terms changed under the form: fetch the current version so the player can
                // accept that one.
                if (e.Code == "TERMS_VERSION_OUTDATED")
                {
                    // Fail has already set the message; this only refreshes the terms so the next
                    // try sends the new version.
                    await terms.Outdated();
                }
            }
            finally
            {
                await Awaiters.MainThread;
                busy = false;
                // Busy is reset and the form re-rendered after every outcome, success or not.
                Refresh();
            }
        }

        // Mandatory consent: the Toolkit widget owns its own
        // markup, links, age control and fetch — this file only places it and reacts to it.
        private TermsConsent terms;
        public void DevTerms(bool accept, bool age) => terms?.DevTick(accept, age);
        /// <summary>For self-tests: whether the register button may be pressed right now.</summary>
        public bool DevTermsComplete => terms != null && terms.Complete;
        /// <summary>For self-tests: the version the client will send.</summary>
        public string DevTermsVersion => terms?.Version ?? "";
        /// <summary>For self-tests: the button's real state, not this file's opinion of it.</summary>
        public bool DevSubmitEnabled => submit != null && submit.enabledSelf;
        public void DevRegisterOpen() => SetMode(Mode.Register);

        /// <summary>
        /// For self-tests: register through the form, with an optional invite code.
        /// </summary>
        public Task DevRegister(string user, string pass, string inviteCode)
        {
            SetMode(Mode.Register);
            username.Value = user;
            password.Value = pass;
            invite.Value = inviteCode;
            return Submit();
        }
    }
}
