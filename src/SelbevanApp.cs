/*
 * Starts and runs the game client. Awake reads options from the command line, or from the page URL
 * on web, then sets up graphics, locale, the server client, the camera and the UI document. It
 * then builds the session, the world view, every screen and input, and finally starts one of three
 * paths: a probe run, an autopilot run or an attempt to resume a stored login. Each frame, Update
 * drives the login screen, the safe-area insets, the frame counter and the per-frame updates of
 * the screens, in a fixed order. Static helpers work out the device class, default server, channel
 * and argument list once and cache them. The static Instance set in Awake lets static helpers such
 * as LegalUrl reach the live ApiClient, and uiPressed is shared between the pointer callbacks and
 * Update.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    public class SelbevanApp : MonoBehaviour
    {
        /// <summary>
        /// Cache for DefaultServer, filled on the first read and kept for the rest of the process.
        /// </summary>
        static string defaultServer;

        public static string DefaultServer => defaultServer ??= LoadServer();

        static string LoadServer()
        {
            var asset = Resources.Load<TextAsset>("server");
            var url = (asset != null ? asset.text.Trim().TrimEnd('/') : "");
            defaultServer = url.StartsWith("http") ? url : "https://cosmos.dev.example";
            return defaultServer;
        }
        /// <summary>
        /// Maps a page name to a server path. It stays null until LoadLegalPaths gets a non-null
        /// answer, so until then LegalUrl builds "/legal/&lt;page&gt;".
        /// </summary>
        static Dictionary<string, string> legalPaths;

        /// <summary>
        /// Builds origin + path + "?lang=" + current locale. The origin comes from the live
        /// ApiClient if one exists, else from the page origin on web, else from DefaultServer, so
        /// it also works before Awake has run. Example: page "terms" with no server map, locale
        /// "de" gives origin + "/legal/terms?lang=de".
        /// </summary>
        public static string LegalUrl(string page)
        {
            string path;
            if (!(legalPaths != null && legalPaths.TryGetValue(page, out path)))
            {
                path = "/legal/" + page;
            }
            string origin;
            if (Instance != null && Instance.Api != null)
            {
                origin = Instance.Api.BaseUrl;
            }
            else if (IsWeb)
            {
                origin = WebOrigin();
            }
            else
            {
                origin = DefaultServer;
            }
            return origin + path + "?lang=" + I18n.Locale;
        }

        /// <summary>
        /// Called at the end of BuildScreens. Besides the legal paths, it fetches the support offer
        /// into the static Support that SupportOpen reads, but only on the desktop.
        /// </summary>
        async void LoadLegalPaths()
        {
            var paths = await Api.LegalPaths();
            if (paths != null)
            {
                legalPaths = paths;
            }
            // Same desktop, non-touch test that SupportOpen uses, and it is also skipped for store
            // screenshot runs.
            if (!Application.isMobilePlatform && !Touch && !HasArg("-msstoreshots"))
            {
                Support = await Api.Support();
            }
        }

        /// <summary>
        /// Set first thing in Awake. Static helpers check it for null and fall back when it isn't
        /// set yet.
        /// </summary>
        public static SelbevanApp Instance { get; private set; }

        /// <summary>
        /// SetServer replaces this and hands the new client to Session.Configure. TryResume,
        /// Remember and Probe always read the current one.
        /// </summary>
        public ApiClient Api { get; private set; }

        public GameSession Session { get; private set; }

        public WorldView World { get; private set; }

        public AuthScreen Auth { get; private set; }

        public Hud Hud { get; private set; }

        public CommandShell Shell { get; private set; }

        public MapStore Maps { get; private set; }

        public NavTarget Nav { get; private set; }

        public StationStore Stations { get; private set; }

        public AuctionStore Auctions { get; private set; }

        public HandbookStore Handbook { get; private set; }

        public SeasonPassStore SeasonPass { get; private set; }

        public Badges Badges { get; private set; }

        public SocialActions Social { get; private set; }

        public Updater Updates { get; private set; }

        public TradeDialog Trade { get; private set; }

        public InstanceResult InstanceResult { get; private set; }

        public BossReport BossReport { get; private set; }

        public ArenaStore Arena { get; private set; }

        public ProfileStore Profiles { get; private set; }

        public AudioDirector Audio { get; private set; }

        public PrivacyPrompt Privacy { get; private set; }

        public AdminConsole Admin { get; private set; }

        public ArenaOverlay ArenaView { get; private set; }

        public FeedbackDialog Feedback { get; private set; }

        public DemoBanner Demo { get; private set; }

        public PlayerCard Players { get; private set; }

        public Wallet Wallet { get; private set; }

        /// <summary>
        /// The UIDocument's root element, assigned in Awake. Every screen root and the world layer
        /// are added under it.
        /// </summary>
        public VisualElement UiRoot => root;

        public FactionPicker Factions => factionPicker;

        public NamePicker Names => namePicker;

        /// <summary>
        /// True for Phone and Tablet, including the -phone and -tablet previews forced on a
        /// desktop.
        /// </summary>
        public static bool Touch => Device != DeviceClass.Desktop;

        /// <summary>
        /// Cache for Device. It is worked out once and then never changes for the run, even if the
        /// window is resized.
        /// </summary>
        static DeviceClass? device;

        /// <summary>
        /// Checked in order: the -phone and -tablet flags, then browser detection, then native
        /// desktop, and last the physical screen size on native mobile.
        /// </summary>
        public static DeviceClass Device
        {
            get
            {
                if (device.HasValue)
                {
                    return device.Value;
                }
                if (HasArg("-phone"))
                {
                    device = DeviceClass.Phone;
                }
                else if (HasArg("-tablet"))
                {
                    device = DeviceClass.Tablet;
                }
                else if (IsWeb)
                {
                    // A mobile or touch browser counts as a phone only when its CSS short side is
                    // above 0 and below 600. A short side reported as 0 falls to Tablet.
                    device = Application.isMobilePlatform || WebDevice.Touch
                        ? (WebDevice.CssShortSide > 0f && WebDevice.CssShortSide < 600f ? DeviceClass.Phone : DeviceClass.Tablet)
                        : DeviceClass.Desktop;
                }
                else if (!Application.isMobilePlatform)
                {
                    device = DeviceClass.Desktop;
                }
                else
                {
                    // The fallback dpi is used when Screen.dpi reports 0 or less. Example: a
                    // 1170×2532 screen at 460 dpi has a short side of 1170/460 ≈ 2.54 inches,
                    // which is under 3.9, so it is a Phone.
                    var dpi = Screen.dpi > 0 ? Screen.dpi : 326f;
                    var shortInches = Mathf.Min(Screen.width, Screen.height) / dpi;
                    device = shortInches < 3.9f ? DeviceClass.Phone : DeviceClass.Tablet;
                }
                return device.Value;
            }
        }

        /// <summary>
        /// Awake uses this only on touch devices, as the height of the panel reference resolution.
        /// The width is CanvasHeight*16/9 in integer maths: 480 gives 853×480 and 760 gives
        /// 1351×760. On desktop the loaded panel asset is kept unchanged.
        /// </summary>
        public static int CanvasHeight => Device == DeviceClass.Phone ? 480 : Device == DeviceClass.Tablet ? 760 : 900;

        public static float WorldViewHeight => Device == DeviceClass.Phone ? 720f : Device == DeviceClass.Tablet ? 860f : 900f;

        /// <summary>
        /// ApplySafeArea compares this value against the last rectangle it applied, so it redoes
        /// the layout only when the value changes.
        /// </summary>
        public static Rect SafeArea => IsWeb ? WebDevice.SafeArea : Screen.safeArea;

        public const string DesktopDownloadPath = "/download";
        /// <summary>
        /// Once the server has reported a version, the label uses the server's channel, version and
        /// commit. Before that, the local application version is shown under the "alpha" channel.
        /// </summary>
        public static string VersionLabel => ServerVersion.Length > 0 ? ReleaseLabel(ServerChannel, ServerVersion, ServerCommit) : ReleaseLabel("alpha", Application.version, "");

        /// <summary>
        /// Normalises the version in steps: it drops an "alpha-" prefix, cuts at '+' (keeping the
        /// tail as commit if none was given), cuts at the first '-', shortens a leading "20NN." to
        /// "NN.", and turns "dev" into an empty string. Example: channel "Beta", version
        /// "alpha-3.2-rc+f00" gives "3.2", then "Beta 3.2" when no translation exists. The trailing
        /// Trim removes the gap when either part is empty.
        /// </summary>
        public static string ReleaseLabel(string channel, string version, string commit)
        {
            // Null inputs become empty strings, so every later Substring and StartsWith call works
            // on a real string.
            channel = (channel ?? "").Trim().ToLowerInvariant();
            version = (version ?? "").Trim();
            if (version.StartsWith("alpha-"))
            {
                version = version.Substring(6);
            }
            var plus = version.IndexOf('+');
            if (plus >= 0)
            {
                if (string.IsNullOrEmpty(commit))
                {
                    commit = version.Substring(plus + 1);
                }
                version = version.Substring(0, plus);
            }
            var dash = version.IndexOf('-');
            if (dash >= 0)
            {
                version = version.Substring(0, dash);
            }
            if (version.Length > 4 && version.StartsWith("20") && char.IsDigit(version[2]) && char.IsDigit(version[3]) && version[4] == '.')
            {
                version = version.Substring(2);
            }
            if (version == "dev")
            {
                version = "";
            }
            // "stable" or an empty channel shows no name. Any other channel uses its translation
            // key if one exists, else the channel with its first letter capitalised, as in "beta"
            // → "Beta".
            var name = channel.Length == 0 || channel == "stable"
                ? ""
                : I18n.Has("ui.channel." + channel)
                    ? I18n.T("ui.channel." + channel)
                    : char.ToUpperInvariant(channel[0]) + channel.Substring(1);
            var shown = (name + " " + version).Trim();
            // The dev channel adds the staging label. Example: channel "dev" with version "dev"
            // shows only the dev name followed by that label.
            if (channel == "dev")
            {
                shown = (shown + " " + I18n.T("ui.channel.staging")).Trim();
            }
            return shown;
        }

        public static bool IsWeb => Application.platform == RuntimePlatform.WebGLPlayer;

        /// <summary>
        /// Returns the scheme, host and port of the page address. If the address can't be parsed,
        /// for example when it is empty, it falls back to DefaultServer.
        /// </summary>
        public static string WebOrigin()
        {
            try
            {
                return new Uri(Application.absoluteURL).GetLeftPart(UriPartial.Authority);
            }
            catch (Exception)
            {
                return DefaultServer;
            }
        }

        /// <summary>
        /// The only query keys that become flags on web. Any other key in the page URL is ignored.
        /// </summary>
        static readonly string[] WebArgs = { "autopilot", "perf", "perf-variant", "perf-deep", "demo" };
        /// <summary>
        /// Cache of the web argument list. Native builds read the real command line on every call
        /// instead.
        /// </summary>
        static string[] webArgs;

        /// <summary>
        /// On web the list always starts with "web". The query string is parsed only when
        /// DefaultServer contains one of three host fragments, two of them loopback names. Example:
        /// "?perf=2&amp;demo&amp;x=1" gives {"web","-perf","2","-demo"}. Keys and values are
        /// URL-unescaped.
        /// </summary>
        static string[] Args()
        {
            if (!IsWeb)
            {
                return Environment.GetCommandLineArgs();
            }
            if (webArgs != null)
            {
                return webArgs;
            }
            var list = new List<string> { "web" };
            if (DefaultServer.Contains("cosmos.dev.") || DefaultServer.Contains("127.0.0.1") || DefaultServer.Contains("localhost"))
            {
                var url = Application.absoluteURL ?? "";
                var q = url.IndexOf('?');
                if (q >= 0)
                {
                    foreach (var pair in url.Substring(q + 1).Split('&', StringSplitOptions.RemoveEmptyEntries))
                    {
                        var e = pair.IndexOf('=');
                        var key = Uri.UnescapeDataString(e < 0 ? pair : pair.Substring(0, e));
                        if (Array.IndexOf(WebArgs, key) >= 0)
                        {
                            list.Add("-" + key);
                            if (e >= 0)
                            {
                                list.Add(Uri.UnescapeDataString(pair.Substring(e + 1)));
                            }
                        }
                    }
                }
            }
            return webArgs = list.ToArray();
        }

        /// <summary>
        /// Returns the token after the first exact match of name. A flag in the last position, or
        /// one that is absent, gives null. Note that a flag followed directly by another flag
        /// returns that flag as its value.
        /// </summary>
        public static string Arg(string name)
        {
            var args = Args();
            for (var i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == name)
                {
                    return args[i + 1];
                }
            }
            return null;
        }

        /// <summary>
        /// Matches the token anywhere in the list, so a value token that happens to equal name also
        /// counts.
        /// </summary>
        public static bool HasArg(string name)
        {
            return Array.IndexOf(Args(), name) >= 0;
        }

        /// <summary>
        /// The order here matters. Instance comes first for the static helpers. Graphics prefs load
        /// before the argument overrides. I18n is ready before any text lookup. Api exists before
        /// Session.Configure. The camera and document exist before WorldView. The screens exist
        /// before OnPhaseChanged reads Auth and Hud.
        /// </summary>
        void Awake()
        {
            Instance = this;
            // WantsToQuit can veto a quit while a live session is being played.
            Application.wantsToQuit += WantsToQuit;
            Application.runInBackground = true;
            Gfx.Unthrottled = HasArg("-autopilot") || HasArg("-probe");
            Gfx.Load();
            // An explicit -gfx turns the automatic preset off. Any value other than low, high or
            // ultra means Balanced.
            var gfx = Arg("-gfx");
            if (gfx != null)
            {
                Gfx.Auto = false;
                Gfx.Use(gfx == "low" ? Gfx.Preset.Low : gfx == "high" ? Gfx.Preset.High : gfx == "ultra" ? Gfx.Preset.Ultra : Gfx.Preset.Balanced);
            }
            var anim = Arg("-animations");
            if (anim != null)
            {
                // "off" gives 0, "reduced" gives 1, and any other value, including an empty one,
                // gives 2.
                Gfx.Animations = anim == "off" ? 0 : anim == "reduced" ? 1 : 2;
            }
            // When auto-quality lowers the preset, the session shows a notice naming the new
            // level. Before a Session exists the notice is dropped, and any preset other than
            // Balanced or Low is called high.
            Gfx.AutoLowered += preset =>
            {
                var s = Session;
                if (s == null)
                {
                    return;
                }
                string key;
                switch (preset)
                {
                    case Gfx.Preset.Balanced:
                        key = "ui.gfx.balanced";
                        break;
                    case Gfx.Preset.Low:
                        key = "ui.gfx.low";
                        break;
                    default:
                        key = "ui.gfx.high";
                        break;
                }
                s.Notify(I18n.T("ui.gfx.autoLowered", ("preset", I18n.T(key))), false);
            };
            // Window mode is applied only in a standalone desktop player that has no forced size,
            // device preview or autopilot. Invoke finds LogWindow by its name, four seconds later,
            // so that method must keep its name.
            if (!IsWeb && !Application.isMobilePlatform && !Application.isEditor
                && Arg("-screen-width") == null && !HasArg("-phone") && !HasArg("-tablet") && !HasArg("-autopilot"))
            {
                Gfx.ApplyWindowMode();
                Invoke("LogWindow", 4f);
            }
            // The suffix keeps the saved logins of these runs apart from the normal one. Store
            // screenshot runs also clear one saved key before anything reads it.
            if (HasArg("-autopilot"))
            {
                RememberedLogin.Suffix = ".autopilot";
            }
            if (HasArg("-storeshots") || HasArg("-msstoreshots"))
            {
                RememberedLogin.Suffix = ".store";
                PlayerPrefs.DeleteKey("login.remembered.store");
            }
            I18n.Init();
            var loc = Arg("-locale");
            if (loc != null)
            {
                I18n.SetLocale(loc);
            }
            // The web build always talks to the origin it was served from. Native builds take
            // -server first, then the "server" saved by SetServer, then DefaultServer.
            var server = IsWeb ? WebOrigin() : (Arg("-server") ?? PlayerPrefs.GetString("server", DefaultServer));
            Api = new ApiClient(server);

            var cam = Camera.main;
            if (cam == null)
            {
                var go = new GameObject("Main Camera");
                go.tag = "MainCamera";
                cam = go.AddComponent<Camera>();
            }
            // The camera is orthographic at z −10 with clip planes at 0.1 and 100, so only content
            // from z −9.9 to 90 is drawn.
            cam.orthographic = true;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = Theme.SurfaceVoid;
            cam.nearClipPlane = 0.1f;
            cam.farClipPlane = 100f;
            cam.transform.position = new Vector3(0, 0, -10);

            document = gameObject.AddComponent<UIDocument>();
            var panel = Resources.Load<PanelSettings>("UI/PanelSettings");
            // On touch the panel asset is copied before its reference resolution is changed, so
            // the loaded asset itself stays untouched.
            if (Touch)
            {
                panel = Instantiate(panel);
                panel.referenceResolution = new Vector2Int(CanvasHeight * 16 / 9, CanvasHeight);
                // Native mobile allows only the two landscape orientations and keeps the screen
                // from sleeping.
                if (Application.isMobilePlatform)
                {
                    Screen.autorotateToLandscapeRight = Screen.autorotateToLandscapeLeft = true;
                    Screen.autorotateToPortraitUpsideDown = Screen.autorotateToPortrait = false;
                    Screen.orientation = ScreenOrientation.AutoRotation;
                    Screen.sleepTimeout = SleepTimeout.NeverSleep;
                }
            }
            document.panelSettings = panel;

            if (IsWeb)
            {
                WebDevice.Landscape(I18n.T("ui.rotate.landscape"));
            }
            Debug.Log($"[device] {Device}, touch {Touch}, web {IsWeb}, installed {WebDevice.Installed}, css short side {WebDevice.CssShortSide}, screen {Screen.width}x{Screen.height}, canvas {CanvasHeight}");

            root = document.rootVisualElement;
            // The root takes no picks, so a pick over empty space finds nothing and
            // IsPointerOverUi reports false, leaving that input to the world.
            root.pickingMode = PickingMode.Ignore;
            foreach (var path in new[] { "UI/kit", "UI/hud", "UI/deck" })
            {
                root.styleSheets.Add(Resources.Load<StyleSheet>(path));
            }
            // Every style sheet under UI/parts is added after the three fixed sheets.
            foreach (var sheet in Resources.LoadAll<StyleSheet>("UI/parts"))
            {
                root.styleSheets.Add(sheet);
            }
            root.AddToClassList("root");
            // The touch classes let the style sheets select the phone or tablet layouts.
            if (Touch)
            {
                root.AddToClassList("touch");
                root.AddToClassList(Device == DeviceClass.Phone ? "phone" : "tablet");
            }
            WheelScroll.Install(root);
            // The world layer is handed to WorldView, and Update hides it while the command shell
            // is open.
            worldLayer = Ui.In(Ui.Layer("layer"), root);

            // Awaiters is added before TryResume awaits Awaiters.MainThread.
            gameObject.AddComponent<Awaiters>();
            Session = gameObject.AddComponent<GameSession>();
            Session.Configure(Api);
            World = gameObject.AddComponent<WorldView>();
            World.Init(Session, cam, worldLayer);

            BuildScreens();
            gameObject.AddComponent<InputController>().Init(this, cam);
            gameObject.AddComponent<GamepadNav>().Init(this);

            // Subscribed first and then called once by hand, so the current phase is shown right
            // away.
            Session.PhaseChanged += OnPhaseChanged;
            OnPhaseChanged();
            Privacy = new PrivacyPrompt();
            root.Add(Privacy.Root);
            Updates = gameObject.AddComponent<Updater>();
            Updates.Init(this, root);

            // Exactly one start path runs. Probe and autopilot skip resuming a stored session.
            if (HasArg("-probe"))
            {
                StartCoroutine(Probe());
            }
            else if (HasArg("-autopilot"))
            {
                gameObject.AddComponent<AutoPilot>();
            }
            else
            {
                TryResume();
            }
        }

        /// <summary>
        /// Waits up to 15 real-time seconds for the login screen to report a server status. It logs
        /// "base -&gt; status", writes the same line to the -report file if one was given, and
        /// exits with 0 only when the status starts with the check mark. Otherwise, including no
        /// answer, it exits with 1.
        /// </summary>
        IEnumerator Probe()
        {
            var deadline = Time.realtimeSinceStartup + 15f;
            while (Auth.ServerStatus.Length == 0 && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }
            var line = Api.BaseUrl + " -> " + (Auth.ServerStatus.Length == 0 ? "no answer" : Auth.ServerStatus);
            Debug.Log("[probe] " + line);
            var report = Arg("-report");
            if (report != null)
            {
                File.WriteAllText(report, line + "\n");
            }
            Application.Quit(Auth.ServerStatus.StartsWith("✓") ? 0 : 1);
        }

        /// <summary>
        /// Builds the stores and screens and adds their roots to the UI root. UI Toolkit draws
        /// later children above earlier ones, so this order decides which layers cover which, with
        /// Auth among the last. Dependencies are built before the screens that take them.
        /// </summary>
        void BuildScreens()
        {
            Social = new SocialActions(Session);
            Wallet = new Wallet(Session, this);
            Hud = new Hud(Session, this);
            root.Add(Hud.Root);

            death = new DeathOverlay(Session);
            root.Add(death.Root);

            Maps = new MapStore(Session);
            Nav = new NavTarget(Session, Maps);
            Stations = new StationStore(Session);
            Auctions = new AuctionStore(Session);
            Handbook = new HandbookStore(Session);
            // The delegate set here returns null while Hud is missing, and otherwise the HUD's
            // handbook tip button for the given text.
            K.NoticeTip = text => Hud == null
                ? null
                : Hud.HandbookTipButton(text, null);
            SeasonPass = new SeasonPassStore(Session);
            // Badges takes the station, auction and season-pass stores, so those three are built
            // just above.
            Badges = new Badges(Session, Stations, Auctions, SeasonPass);
            Arena = new ArenaStore(Session);
            Profiles = new ProfileStore(Session);
            Shell = new CommandShell(Session, this);
            // The navigation tree needs Social, Maps, Stations and Auctions, which all exist by
            // this point.
            Shell.Use(NavTree.Build(Session, this, Social, Maps, Stations, Auctions));
            root.Add(Shell.Root);
            Trade = new TradeDialog(Session, this);
            root.Add(Trade.Root);

            InstanceResult = new InstanceResult(Session, this);
            root.Add(InstanceResult.Root);

            BossReport = new BossReport(Session, this);
            root.Add(BossReport.Root);

            Audio = AudioDirector.Create(Session, this);
            // Registered in the trickle-down phase, so it sees each press before the target does.
            // It counts the press and records a debug line. A press with no enabled control plays
            // nothing. On touch, a press inside a ScrollView only marks the control and waits for
            // release. Any other press plays its sound at once.
            root.RegisterCallback<PointerDownEvent>(evt =>
            {
                Audio.PointerDowns++;
                Audio.LastDown = evt.target.GetType().Name + " " + string.Join(".", (evt.target as VisualElement)?.GetClasses() ?? new string[0]) + " -> " + (AudioDirector.Control(evt.target as VisualElement) is VisualElement c ? c.GetType().Name + (c.enabledInHierarchy ? "" : " disabled") : "no control");
                uiPressed = null;
                var control = AudioDirector.Control(evt.target as VisualElement);
                if (control == null || !control.enabledInHierarchy)
                {
                    return;
                }
                if (Touch && control.GetFirstAncestorOfType<ScrollView>() != null)
                {
                    // may become a swipe — decide on release.
                    uiPressed = control;
                    return;
                }
                Audio.Ui(AudioDirector.UiSound(control));
            }, TrickleDown.TrickleDown);
            // Plays the deferred sound only when the release lands on the same control and that
            // control is still enabled. It clears the pending press in every case.
            void release(VisualElement on)
            {
                if (uiPressed != null && AudioDirector.Control(on) == uiPressed && uiPressed.enabledInHierarchy)
                {
                    // the press that began on a scrolling surface sounds once it is released on its control.
                    Audio.Ui(AudioDirector.UiSound(uiPressed));
                }
                uiPressed = null;
            }
            // The counter keeps pointer-downs and pointer-ups in step for the audio debug text.
            root.RegisterCallback<PointerUpEvent>(evt => { Audio.PointerUps++; release(evt.target as VisualElement); }, TrickleDown.TrickleDown);
            // released elsewhere or dragged past the panel: the press was centred.
            root.RegisterCallback<PointerCaptureOutEvent>(evt => { Audio.PointerUps++; if (evt.relatedTarget == null) release(evt.target as VisualElement); else uiPressed = null; }, TrickleDown.TrickleDown);
            // The audio debug label can also be turned on by any page URL that contains the word.
            if (HasArg("-audiodebug") || (IsWeb && (Application.absoluteURL ?? "").Contains("audiodebug")))
            {
                audioDebug = new Label { pickingMode = PickingMode.Ignore };
                audioDebug.AddToClassList("au-debug");
            }
            ArenaView = new ArenaOverlay(Session, this, Arena);
            root.Add(ArenaView.Root);
            // Added after the arena overlay, so the debug text draws above it.
            if (audioDebug != null)
            {
                root.Add(audioDebug);
            }

            Feedback = new FeedbackDialog(Session, this);
            root.Add(Feedback.Root);
            Players = new PlayerCard(Session, this);
            root.Add(Players.Root);
            root.Add(Wallet.Root);
            Demo = new DemoBanner(this);
            root.Add(Demo.Root);
            Admin = new AdminConsole(Session, this);
            root.Add(Admin.Root);

            factionPicker = new FactionPicker(Session);
            root.Add(factionPicker.Root);
            namePicker = new NamePicker(Session);
            root.Add(namePicker.Root);
            // The three actions are: sign out; sign out and start a demo; sign out and open
            // registration. Auth is read when a callback runs, not here where it is still
            // unassigned.
            connectionOverlay = new ConnectionOverlay(Session,
                () => Session.Logout(),
                () => { Session.Logout(); Auth.ShowStart(); Auth.PlayDemo(); },
                () => { Session.Logout(); Auth.ShowRegister(); });
            root.Add(connectionOverlay.Root);

            // A successful login is saved before the session starts.
            Auth = new AuthScreen(this, account =>
            {
                Remember(account);
                Session.Begin(account);
            });
            // Every player state change saves again. The signature check in Remember skips writes
            // when nothing saved has changed.
            Session.PlayerStateChanged += () => Remember(Session.Account);
            root.Add(Auth.Root);
            LoadLegalPaths();
            // Needs both root and Hud, so it runs only after all the screens exist.
            ApplyQuality();
        }

        /// <summary>
        /// Joined form of the last saved record. A matching signature means the last write already
        /// holds these values.
        /// </summary>
        string rememberedSignature = "";

        /// <summary>
        /// Demo accounts and demo sessions save nothing. Ship and level carry over from the prior
        /// record only for the same username, and are replaced by live values only when account is
        /// the session's own account and a player exists. The signature covers server, username,
        /// faction, ship, level and token. Example: a level-up changes the signature and triggers a
        /// save, while an unchanged state returns early.
        /// </summary>
        void Remember(AccountInfo account)
        {
            if (account == null || account.is_demo || Session.IsDemo) // the fake pilot leaves nothing behind
            {
                return;
            }
            var player = Session.Player;
            // Starts from the existing record, so fields not set below keep their saved values.
            var prior = RememberedLogin.Load() ?? new RememberedLogin();
            var token = Api.SessionToken;
            var sameAccount = prior.username == account.username;
            var shipSprite = sameAccount ? prior.shipSprite : "";
            var level = sameAccount ? prior.level : 0;
            if (player != null && ReferenceEquals(Session.Account, account))
            {
                // the card shows the ship and level the pilot has in the world.
                shipSprite = WorldView.ShipSpriteName(player.ActiveShipId, "");
                level = player.Level;
            }
            var signature = Api.BaseUrl + "|" + account.username + "|" + account.faction_id + "|" + shipSprite + "|" + level + "|" + token;
            if (signature == rememberedSignature)
            {
                return;
            }
            rememberedSignature = signature;
            prior.server = Api.BaseUrl;
            prior.username = account.username;
            prior.displayName = string.IsNullOrEmpty(account.display_name) ? account.username : account.display_name;
            prior.factionId = account.faction_id ?? "";
            var catalogue = Session.Catalogue;
            // The faction colour is updated only when the catalogue is loaded. Otherwise the
            // earlier colour stays.
            var fac = catalogue != null ? Session.Faction(prior.factionId) : null;
            if (fac != null)
            {
                prior.factionColor = "#" + ColorUtility.ToHtmlStringRGB(Theme.Token(fac.ColorToken));
            }
            prior.shipSprite = shipSprite;
            prior.level = level;
            // An empty token keeps the earlier session on native builds. On web it is marked
            // "browser".
            if (token.Length > 0)
            {
                prior.session = token;
            }
            else if (IsWeb)
            {
                prior.session = "browser";
            }
            prior.Save();
        }

        /// <summary>
        /// Recomputed at the end of each half-second window in Update.
        /// </summary>
        public int Fps { get; private set; }

        public float FrameMs { get; private set; }

        /// <summary>
        /// A glass level of 0 turns glass off on the whole UI, while a level of 1 or less turns it
        /// off on the HUD only. The FPS label is created on the first call only and pinned to the
        /// top left, and it is shown only while Stats is above 0.
        /// </summary>
        public void ApplyQuality()
        {
            Gfx.Apply();
            root.EnableInClassList("fx-noglass", Gfx.EffectiveGlass == 0);
            Hud.Root.EnableInClassList("fx-noglass", Gfx.EffectiveGlass <= 1);
            if (fpsLabel == null)
            {
                fpsLabel = K.Text("", "t-mono", "t-11", "c-muted");
                fpsLabel.pickingMode = PickingMode.Ignore;
                fpsLabel.style.position = Position.Absolute;
                fpsLabel.style.left = 8;
                fpsLabel.style.top = 4;
                root.Add(fpsLabel);
            }
            Ui.Show(fpsLabel, Gfx.Stats > 0);
        }

        void OnApplicationFocus(bool focused)
        {
            Gfx.SetFocused(focused);
        }

        /// <summary>
        /// Persists the client's BaseUrl rather than the raw argument. Awake reads it on the next
        /// native start that has no -server flag.
        /// </summary>
        public void SetServer(string url)
        {
            Api = new ApiClient(url);
            Session.Configure(Api);
            PlayerPrefs.SetString("server", Api.BaseUrl);
        }

        /// <summary>
        /// Does nothing for the current locale. Otherwise it passes I18n.Locale rather than the
        /// argument, so the Api gets whatever locale I18n settled on, and then rebuilds the screens
        /// that hold text.
        /// </summary>
        public void SetLocale(string locale)
        {
            if (I18n.Locale == locale)
            {
                return;
            }
            I18n.SetLocale(locale);
            Api.SetLocale(I18n.Locale);
            if (IsWeb)
            {
                WebDevice.Landscape(I18n.T("ui.rotate.landscape"));
            }
            Hud.Rebuild();
            Auth.Rebuild();
            Shell.Relabel();
        }

        /// <summary>
        /// Asks the server who is signed in. It returns to the main thread before touching Session,
        /// and starts only if the player is still logged out, because a manual login may have
        /// happened during the wait. An ApiException leaves the login screen showing.
        /// </summary>
        async void TryResume()
        {
            try
            {
                var account = await Api.Me();
                await Awaiters.MainThread;
                if (account != null && Session.Phase == SessionPhase.LoggedOut)
                {
                    Session.Begin(account);
                }
            }
            catch (ApiException)
            {
                // stay on the login card
            }
        }

        /// <summary>
        /// The login screen shows only while logged out, and the HUD only while Playing or
        /// Reconnecting. On entering the logged-out phase it closes the overlays and resets the
        /// login screen to its start card.
        /// </summary>
        void OnPhaseChanged()
        {
            var login = Session.Phase == SessionPhase.LoggedOut;
            Ui.Show(Auth.Root, login);
            Ui.Show(Hud.Root, Session.Phase == SessionPhase.Playing || Session.Phase == SessionPhase.Reconnecting);
            if (login)
            {
                CloseOverlays();
                Auth.ShowStart();
            }
        }

        public bool DeathShown => death.Root.style.display != DisplayStyle.None;

        public bool OverlayOpen => Demo.IsOpen || Players.IsOpen || Privacy.IsOpen || Shell.IsOpen || Trade.IsOpen || InstanceResult.IsOpen || BossReport.IsOpen || ArenaView.DialogOpen || Feedback.IsOpen || Admin.IsOpen;

        /// Closes the top dialog. False when nothing here is open.
        public bool CloseTopDialog()
        {
            // Checks the dialogs in a fixed priority and closes only the first one found open.
            // When none is open, the arena result gets a chance, and its false answer becomes this
            // method's false.
            if (Demo.IsOpen)
            {
                Demo.Close();
            }
            else if (Players.IsOpen)
            {
                Players.Close();
            }
            else if (Wallet.IsOpen)
            {
                Wallet.Close();
            }
            else if (Admin.IsOpen)
            {
                Admin.Close();
            }
            else if (Feedback.IsOpen)
            {
                Feedback.Close();
            }
            else if (Trade.IsOpen)
            {
                Trade.Close();
            }
            else if (InstanceResult.IsOpen)
            {
                InstanceResult.Close();
            }
            else if (BossReport.IsOpen)
            {
                BossReport.Close();
            }
            else if (!ArenaView.CloseResult())
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Closes the shell and five dialogs without checking whether they are open. The demo
        /// banner, wallet, trade and privacy dialogs are left as they are.
        /// </summary>
        public void CloseOverlays()
        {
            Shell.Close();
            Players.Close();
            Feedback.Close();
            Admin.Close();
            InstanceResult.Close();
            BossReport.Close();
        }

        /// <summary>
        /// Walks from the focused element up through its parents, so focus on an element inside a
        /// TextField also counts as text focus.
        /// </summary>
        public bool TextFocused
        {
            get
            {
                for (VisualElement node = root.focusController?.focusedElement as VisualElement; node != null; node = node.parent)
                {
                    if (node is TextField)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Screen coordinates start at the bottom left and panel coordinates at the top left, hence
        /// the y flip. Because the root takes no picks, empty space returns null.
        /// </summary>
        public bool IsPointerOverUi(Vector2 screen)
        {
            if (root.panel == null)
            {
                return false;
            }
            var point = RuntimePanelUtils.ScreenToPanel(root.panel, new Vector2(screen.x, Screen.height - screen.y));
            return root.panel.Pick(point) != null;
        }

        /// <summary>
        /// On web the browser's own input is blurred as well, since only the panel focus is cleared
        /// above.
        /// </summary>
        public void BlurText()
        {
            (root.focusController?.focusedElement as VisualElement)?.Blur();
            if (IsWeb)
            {
                WebDevice.BlurInput();
            }
        }

        /// <summary>
        /// Starts as the zero rectangle, so the first frame with a valid layout always applies.
        /// </summary>
        Rect appliedSafeArea;

        /// <summary>
        /// Runs every frame but returns early until the layout height resolves and the safe area
        /// changes. The raw SafeArea is compared before the preview override, so a preview
        /// rectangle is applied once. The scale turns pixels into panel units. Example: a panel 480
        /// high on a 1080-pixel screen gives a scale of 0.444, so a 50-pixel inset becomes about
        /// 22.2 units.
        /// </summary>
        void ApplySafeArea()
        {
            var safe = SafeArea;
            var rootHeight = root.resolvedStyle.height;
            if (safe == appliedSafeArea || root.panel == null || Screen.width == 0 || Screen.height == 0
                || float.IsNaN(rootHeight) || rootHeight <= 0f)
            {
                return;
            }
            appliedSafeArea = safe;
            var scale = rootHeight / Screen.height;
            // the phone and tablet previews on a desktop get a notch at the top
            // and a gesture bar at the bottom, as a real device would.
            if (HasArg("-phone") && !Application.isMobilePlatform && !HasArg("-nonotch"))
            {
                safe = new Rect(Screen.width * 0.065f, Screen.height * 0.048f, Screen.width * 0.870f, Screen.height * 0.952f);
            }
            // The tablet preview gets only a 2.4% bottom inset.
            if (HasArg("-tablet") && !Application.isMobilePlatform && !HasArg("-nonotch"))
            {
                safe = new Rect(0f, Screen.height * 0.024f, Screen.width, Screen.height * 0.976f);
            }
            // Screen y grows upward, so yMin is the bottom inset and Screen.height − yMax is the
            // top inset.
            foreach (var layer in new VisualElement[] { Hud.Root })
            {
                layer.style.left = safe.xMin * scale;
                layer.style.right = (Screen.width - safe.xMax) * scale;
                layer.style.bottom = safe.yMin * scale;
                layer.style.top = (Screen.height - safe.yMax) * scale;
            }
            // The arguments are passed in the order left, top, right, bottom.
            Hud.SetBleed(safe.xMin * scale, (Screen.height - safe.yMax) * scale, (Screen.width - safe.xMax) * scale, safe.yMin * scale);
        }

        int fpsFrames;
        float fpsWindowStart;
        /// <summary>
        /// Starts as true, so a session that enters play from the first frame still blurs text
        /// focus once.
        /// </summary>
        bool wasLoggedOut = true;

        /// <summary>
        /// The order matters. The login update and blur come first, then the insets, auto-quality
        /// and frame stats, then the navigation, HUD and shell, then the visibility that depends on
        /// the shell. The dialogs, the deferred press sound and the overlays come last.
        /// </summary>
        void Update()
        {
            if (Session.Phase == SessionPhase.LoggedOut)
            {
                Auth.Update();
            }
            // leaving the login screen drops the text focus.
            if (wasLoggedOut && Session.Phase != SessionPhase.LoggedOut)
            {
                BlurText();
            }
            wasLoggedOut = Session.Phase == SessionPhase.LoggedOut;

            ApplySafeArea();

            // Auto-quality runs only during play, so menus and the login screen never lower the
            // preset.
            if (Session.Phase == SessionPhase.Playing)
            {
                Gfx.AutoTick(Time.unscaledDeltaTime);
            }
            fpsFrames++;
            // Example: 31 frames in 0.52 seconds give Fps = round(59.6) = 60 and FrameMs = 520/31
            // ≈ 16.8. Max(1, …) keeps the division safe.
            if (Time.unscaledTime - fpsWindowStart >= 0.5f)
            {
                var dt = Time.unscaledTime - fpsWindowStart;
                Fps = Mathf.RoundToInt(fpsFrames / dt);
                FrameMs = dt * 1000f / Mathf.Max(1, fpsFrames);
                if (Gfx.Stats > 0 && fpsLabel != null)
                {
                    // Level 1 shows FPS only. Higher levels add frame time, render size and
                    // memory, with bytes turned into whole MiB by integer division by 1048576.
                    fpsLabel.text = Gfx.Stats == 1
                        ? Fps + " fps"
                        : $"{Fps} fps  ·  {FrameMs:0.0} ms  ·  {Mathf.RoundToInt(Screen.width * Gfx.EffectiveScale)}×{Mathf.RoundToInt(Screen.height * Gfx.EffectiveScale)}  ·  VRAM {(Gfx.VramMeasured > 0 ? Gfx.VramMeasured : Gfx.VramEstimate()) / 1048576} / {Gfx.VramAvailable / 1048576} MB  ·  RAM {Gfx.RamProcess / 1048576} / {Gfx.RamInstalled / 1048576} MB";
                }
                fpsFrames = 0;
                fpsWindowStart = Time.unscaledTime;
            }
            PerfProbe.Frame();
            using (PerfProbe.Time("app.nav")) Nav.Update();
            using (PerfProbe.Time("app.hud")) Hud.Update();
            using (PerfProbe.Time("app.shell")) Shell.Update();
            // Visibility, unlike display, keeps the HUD and world laid out while the shell covers
            // them.
            Hud.Root.style.visibility = Shell.IsOpen ? Visibility.Hidden : Visibility.Visible;
            worldLayer.style.visibility = Shell.IsOpen ? Visibility.Hidden : Visibility.Visible;
            // Treated as a menu whenever any full dialog is open, play hasn't started, or the
            // player's ship is dead.
            Gfx.SetMenuOpen(Shell.IsOpen || Trade.IsOpen || InstanceResult.IsOpen || BossReport.IsOpen || Feedback.IsOpen || Admin.IsOpen || Session.Phase != SessionPhase.Playing || !Session.SelfAlive);
            Trade.Update();
            InstanceResult.Update();
            BossReport.Update();
            ArenaView.Update();
            // A panel of null means the control was removed from the UI.
            if (uiPressed != null && uiPressed.panel == null)
            {
                // a menu closed over a centred press: the button still fires.
                Audio.Ui(AudioDirector.UiSound(uiPressed));
                uiPressed = null;
            }
            if (audioDebug != null)
            {
                audioDebug.text = Audio.DebugText(12);
            }
            Demo.Update();
            death.Update();
            connectionOverlay.Update();
        }

        /// <summary>
        /// The control whose sound waits for release. It is set only by touch presses inside a
        /// ScrollView, and cleared by a new press, a release, a capture change, or playback in
        /// Update.
        /// </summary>
        VisualElement uiPressed;
        Label audioDebug;
        UIDocument document;
        VisualElement root;
        VisualElement worldLayer;
        DeathOverlay death;
        ConnectionOverlay connectionOverlay;
        FactionPicker factionPicker;
        NamePicker namePicker;
        Label fpsLabel;
        /// <summary>
        /// Once ServerVersion is set to a non-empty value, VersionLabel switches from the local
        /// version to these three.
        /// </summary>
        public static string ServerVersion = "";
        public static string ServerChannel = "";
        public static string ServerCommit = "";

        static string channel;

        /// <summary>
        /// Uses the text resource "channel" if present and not blank, else a platform default, and
        /// caches the result.
        /// </summary>
        public static string Channel
        {
            get
            {
                if (channel != null)
                {
                    return channel;
                }
                var t = Resources.Load<TextAsset>("channel");
                var c = t != null ? t.text.Trim() : "";
                if (c.Length == 0)
                {
                    c = IsWeb ? "web" : Application.platform == RuntimePlatform.Android ? "android_direct" : Application.platform == RuntimePlatform.IPhonePlayer ? "ios_direct" : "desktop";
                }
                return channel = c;
            }
        }

        /// <summary>
        /// None of the platform defaults ends in "_store", so only a channel resource makes this a
        /// store build.
        /// </summary>
        public static bool StoreBuild => Channel.EndsWith("_store");
        public static string PaymentMode = "";
        public static string[] IapProviders;
        /// <summary>
        /// Store builds follow the store's own answer. Other builds open the shop only in the
        /// "sandbox" or "live" payment mode.
        /// </summary>
        public static bool PremiumShopOpen => StoreBuild ? Purchases.StoreSells : PaymentMode == "sandbox" || PaymentMode == "live";
        public static bool DemoOff;
        public static SupportOffer Support;
        /// <summary>
        /// Uses the same desktop test as LoadLegalPaths, so it stays false wherever the offer is
        /// never fetched.
        /// </summary>
        public static bool SupportOpen => !Application.isMobilePlatform && !Touch && Support != null;

        /// <summary>
        /// Quitting goes through unless a live, non-demo session is playing with the player alive.
        /// The first request closes the overlays, starts an orderly leave and cancels the quit, and
        /// a second request during that leave lets it through.
        /// </summary>
        bool WantsToQuit()
        {
            if (GameSession.QuitAllowed || Session == null || Session.Phase != SessionPhase.Playing || !Session.SelfAlive || Session.IsDemo)
            {
                return true;
            }
            if (Session.Leaving == GameSession.LeaveGoal.Quit)
            {
                // an orderly quit is already under way: a second request means go.
                return true;
            }
            CloseOverlays();
            Session.LeaveOrderly(GameSession.LeaveGoal.Quit);
            return false;
        }

        /// <summary>
        /// Reached only through Invoke by name from Awake.
        /// </summary>
        void LogWindow() { Gfx.LogWindow(); }

        /// <summary>
        /// Real sessions leave in an orderly way with sign-out as the goal, while demos ask the
        /// banner to confirm instead.
        /// </summary>
        public void Logout()
        {
            if (Session.IsDemo)
            {
                // a demo has no server session to drop.
                Demo.ConfirmLogout();
                return;
            }
            Session.LeaveOrderly(GameSession.LeaveGoal.SignOut);
        }
    }
}
