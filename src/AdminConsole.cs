/*
 * Runs the in-game admin console as an overlay: a veil holding a panel that wires a composer, a
 * command palette, a result feed and a backend together. Lines the composer runs go to the
 * backend, which returns a sequence number that the feed keeps; the backend's Result event then
 * resolves that feed entry. Either the palette or the feed is shown at a time, picked by Auto from
 * the composer's mode and state and from the tab last chosen. Esc reaches the console both from
 * the keyboard device (Close) and from the composer (OnEscapeKey), and a shared frame guard turns
 * one keypress into one action. On touch devices a timer keeps resizing the composer's step area
 * to fit above the on-screen keyboard.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    public class AdminConsole
    {
        /// <summary>
        /// View ids, used both as the keys of the bar's tabs and as the values of view and wanted.
        /// </summary>
        private const string Results = "results";
        private const string Commands = "commands";

        /// <summary>
        /// FitSteps counts the step room in whole lines of this height.
        /// </summary>
        private const float TouchLine = 48f; // one step line

        public readonly VisualElement Root;
        public bool IsOpen { get; private set; }
        /// <summary>
        /// Open does nothing while this is false, and a backend change that makes it false hides an
        /// open console.
        /// </summary>
        public bool Available { get { return backend.Available; } }

        private readonly SelbevanApp app;
        private readonly AdminHistory history = new AdminHistory();
        private readonly AdminBackend backend;
        private readonly AdminPalette palette = new AdminPalette();
        private readonly AdminFeed feed = new AdminFeed();
        private readonly AdminComposer composer;

        /// <summary>
        /// Both device flags are read once here, so the layout picked in the constructor stays
        /// fixed for the console's lifetime.
        /// </summary>
        private readonly bool touch = SelbevanApp.Touch;
        private readonly bool phone = PageTouch.Phone;

        /// <summary>
        /// Heights that FitSteps always reserves for the suggestions and the hint before it counts
        /// step lines.
        /// </summary>
        private const float TouchSuggestions = 54f;
        private const float TouchHint = 20f;
        private const float KeyboardGap = 14f; // the step line sits this far over the keyboard

        private VisualElement panel;
        private VisualElement roleSlot;
        private VisualElement tabSlot;
        private VisualElement bar;
        private VisualElement legend;
        private Label title;
        private Label server;
        private Label sector;
        private Button clear;
        private Button modeButton;
        private Button copyAll;

        /// <summary>
        /// view is the tab on screen; wanted is the tab last chosen by the user or forced by a run,
        /// which Auto falls back to; barState is the key of the last tab rebuild.
        /// </summary>
        private string view = Commands;
        private string wanted = Results;
        private string barState = "";

        // Esc is polled from the keyboard device as well as reported by the composer. The frame
        // guard keeps one keypress seen by both routes to a single action.
        private int escapeFrame = -100;
        // Set when the composer's Esc had nothing to step back from and the panel is about to close.
        private bool escapeCloses;

        /// <summary>
        /// The backend and the composer share one history, and the backend is built first because
        /// the composer takes it.
        /// </summary>
        public AdminConsole(GameSession session, SelbevanApp app)
        {
            this.app = app;
            backend = new AdminBackend(session, history);
            composer = new AdminComposer(backend, history, palette);

            Root = K.Box("veil", "adm-root");
            Ui.Show(Root, false);
            // Only a click whose target is the veil itself closes; clicks that bubble up from the
            // panel have another target.
            Root.RegisterCallback<ClickEvent>(e => { if (e.target == Root) Hide(); });
            PageTouch.Mark(Root);
            PageTouch.SafePadding(Root, phone ? 6f : 10f);
            if (touch) Root.AddToClassList("adm-root--touch");

            panel = Ui.In(K.Box("adm-panel"), Root);
            panel.AddToClassList(phone ? "adm-panel--phone" : touch ? "adm-panel--tablet" : "glass");
            // A click on the veil closes; a click on the panel returns focus to the field.
            panel.RegisterCallback<ClickEvent>(_ => composer.Focus());
            TouchText.Guard(panel);

            title = K.Text("", "adm-title");
            roleSlot = K.Row("adm-role", "no-shrink");
            VisualElement conn = K.Row("adm-conn");
            Ui.In(K.Box("adm-conn__dot"), conn);
            // Plain turns rich text off, so host and sector strings are shown exactly as given.
            server = Ui.In(Plain("", "adm-conn__host"), conn);
            sector = Ui.In(Plain("", "adm-conn__sector"), conn);
            // Quiet buttons take no focus, so clicking them leaves the text field focused.
            Button close = Quiet(K.IconButton("x", Hide));
            modeButton = Ui.Cls(Quiet(K.Button("", () => { composer.ToggleMode(); composer.Focus(); },
                K.Tone.Secondary, K.Size.S)), "adm-mode", "no-shrink");
            // The same conn row is placed in the head row here, or in the bar further down on a
            // phone.
            if (phone)
            {
                // A full-width panel has no head row: the role, the mode and x sit in the field row.
                composer.InputRow.Insert(0, roleSlot);
                composer.InputRow.Add(Ui.Cls(modeButton, "ml-8"));
                composer.InputRow.Add(Ui.Cls(close, "ml-8"));
            }
            else
            {
                VisualElement head = Ui.In(K.Row("adm-head"), panel);
                Ui.In(K.Icon("terminal", 18f, Theme.TextSecondary), head);
                Ui.In(title, head);
                Ui.In(roleSlot, head);
                Ui.In(conn, head);
                Ui.In(K.Spacer(), head);
                Ui.In(Ui.Cls(modeButton, "mr-8"), head);
                // Only a physical keyboard gets the Esc hint.
                if (!touch) Ui.In(Ui.Cls(K.Key("Esc"), "mr-8"), head);
                Ui.In(close, head);
            }

            // These are added in this order, which is the top-to-bottom order of the composer's
            // parts.
            panel.Add(composer.StepsAbove);
            panel.Add(composer.InputRow);
            panel.Add(composer.Suggestions);
            panel.Add(composer.Hint);
            panel.Add(composer.StepsBelow);

            bar = Ui.In(K.Row("adm-bar"), panel);
            tabSlot = Ui.In(K.Row("no-shrink"), bar);
            clear = Ui.In(Ui.Cls(Quiet(K.Button("", feed.Clear, K.Tone.Ghost, K.Size.S)), "ml-8"), bar);
            // After copying, the label reads "copied" for 1600 ms and then switches back; Clip.Arm
            // is also given a function for the same feed text.
            copyAll = Ui.In(Ui.Cls(Clip.Arm(Quiet(K.Button("", () =>
            {
                Clip.Copy(feed.AllText());
                K.SetButtonText(copyAll, I18n.T("ui.admin.copied"));
                copyAll.schedule.Execute(() => K.SetButtonText(copyAll, I18n.T("ui.admin.copyAll"))).StartingIn(1600);
            }, K.Tone.Ghost, K.Size.S)), () => feed.AllText()), "ml-8"), bar);
            Ui.In(K.Spacer(), bar);
            // On a phone the connection info moves into the bar.
            if (phone) Ui.In(conn, bar);

            VisualElement body = Ui.In(K.Box("adm-body"), panel);
            body.Add(palette.Root);
            body.Add(feed.Root);

            // The key legend is shown on desktop only.
            legend = Ui.In(K.Row("adm-legend"), panel);
            Ui.Show(legend, !touch);

            composer.Run += OnRun;
            // Local results skip the backend, and they force the Results view and record it as the
            // wanted view.
            composer.Local += (line, result) => { feed.AddLocal(line, result); wanted = Results; Show(Results); };
            composer.Changed += () => Show(Auto());
            composer.ModeChanged += () => { RefreshMode(); Show(Auto()); };
            composer.EscapePressed += OnEscapeKey;
            feed.CountChanged += RefreshBar;
            feed.Again += e => { composer.Recall(e); composer.Focus(); };
            backend.Result += feed.Resolve;
            // Any backend change also refreshes the role, the connection text and the command
            // count on the tab.
            backend.Changed += () => { if (!backend.Available) Hide(); RefreshHeader(); RefreshBar(); };
            // Logout clears all console state, so the next open starts with an empty feed.
            backend.LoggedOut += () => { Hide(); composer.Reset(); feed.Clear(); wanted = Results; };

            // The backend is ticked from this timer every 100 ms, and again by Update whenever the
            // host calls it.
            Root.schedule.Execute(backend.Tick).Every(100);
            if (touch) Root.schedule.Execute(FitSteps).Every(150);
        }

        /// <summary>
        /// Labels are set on each open, so a locale change while the console is closed shows up the
        /// next time it opens.
        /// </summary>
        public void Open()
        {
            if (IsOpen || !Available) return;
            IsOpen = true;

            title.text = I18n.T("ui.admin.name");
            K.SetButtonText(clear, I18n.T("ui.admin.clear"));
            K.SetButtonText(copyAll, I18n.T("ui.admin.copyAll"));

            backend.Retext();
            RefreshMode();
            feed.Retext();
            RefreshHeader();
            // The composer is opened before Show(Auto()) because Auto reads its mode, command and
            // query.
            composer.Open();
            Show(Auto());
            Ui.Show(Root, true);
            backend.ReleaseControls();
            composer.Focus();
        }

        // Esc steps back in the composer first and closes only when there is nothing to step back from.
        public void Close()
        {
            // Example: Esc in frame 500. If the composer already reported it, escapeFrame is 500,
            // so this call hides only when escapeCloses was set. If this call runs first, it
            // records frame 500, so OnEscapeKey ignores the same press. A close that is not an Esc
            // press hides at once.
            if (!IsOpen) return;
            if (EscapeWentDown())
            {
                if (Time.frameCount - escapeFrame <= 1) { if (escapeCloses) Hide(); return; }
                escapeFrame = Time.frameCount;
                // Clearing this cancels any close scheduled by an earlier OnEscapeKey.
                escapeCloses = false;
                if (composer.StepBack()) { composer.Focus(); return; }
            }
            Hide();
        }

        public void Toggle()
        {
            if (IsOpen) Hide();
            else Open();
        }

        public void Update()
        {
            backend.Tick();
        }

        public string DevAllText()
        {
            return feed.AllText();
        }

        /// Types <paramref name="text"/> into the composer, optionally followed by Enter.
        public void DevType(string text, bool enter = false)
        {
            composer.DevType(text, enter);
        }

        private void Hide()
        {
            // Cleared before the IsOpen check, so any call to Hide cancels a pending Esc close.
            escapeCloses = false;
            if (!IsOpen) return;
            IsOpen = false;
            Ui.Show(Root, false);
            app.BlurText();
        }

        private static bool EscapeWentDown()
        {
            Keyboard kb = Keyboard.current;
            return kb != null && kb.escapeKey.wasPressedThisFrame;
        }

        /// Esc reported by the composer: steps back when it can, otherwise closes the panel
        /// shortly after, unless something cancels the close first.
        private void OnEscapeKey()
        {
            // The guard covers the same frame and the next one, so the keyboard route and the
            // composer route together act once.
            if (Time.frameCount - escapeFrame <= 1) return;
            escapeFrame = Time.frameCount;
            if (composer.StepBack()) { composer.Focus(); return; }
            escapeCloses = true;
            // The close is delayed by 60 ms; anything that clears escapeCloses in the meantime
            // (Hide, or Close in a later frame) cancels it.
            Root.schedule.Execute(() => { if (escapeCloses) Hide(); }).StartingIn(60);
        }

        private void OnRun(string command, IList<string> args, string line, AdminHistory.Entry recall)
        {
            // The sequence number links this feed entry to the result the backend reports later.
            int seq = backend.Send(command, args);
            feed.Add(seq, line, recall);
            wanted = Results;
            Show(Results);
        }

        /// <summary>
        /// Example: graphical mode, no command, empty query, three feed entries and wanted =
        /// Commands gives Commands; the same state with an empty feed also gives Commands.
        /// </summary>
        private string Auto()
        {
            if (composer.Mode == AdminMode.Cli) return Results;
            if (composer.HasCommand) return feed.Count > 0 ? Results : Commands;
            if (composer.Query.Length > 0) return Commands;
            return feed.Count > 0 ? wanted : Commands;
        }

        private void Show(string which)
        {
            view = which;
            Ui.Show(palette.Root, view == Commands);
            Ui.Show(feed.Root, view == Results);
            RefreshBar();
        }

        /// Sizes the room for the composer's steps from the space the on-screen keyboard leaves;
        /// re-run while the panel is up.
        private void FitSteps()
        {
            // panel.panel is null while the panel is not attached to a UI panel, and then there is
            // no layout to measure.
            if (!IsOpen || !composer.HasCommand || panel.panel == null) return;
            float kb = TouchText.KeyboardHeight(panel);
            float top = Root.resolvedStyle.paddingTop + composer.StepsAbove.layout.y;
            // Example: keyboard 300, tree height 800: bottom = 800 - 300 - 14 = 486; with top 50
            // and floor 54 + 48 = 102, lines = floor(334 / 48) = 6, so the room is 288.
            float bottom = kb > 0
                ? panel.panel.visualTree.layout.height - kb - KeyboardGap
                : Root.resolvedStyle.paddingTop + panel.layout.height - panel.resolvedStyle.paddingBottom;
            // Layout values can be NaN before the first layout pass.
            if (float.IsNaN(top) || float.IsNaN(bottom)) return;
            // The suggestions and the field line always take room; the hint only without a keyboard.
            float floor = TouchSuggestions + TouchLine + (kb > 0 ? 0f : TouchHint);
            int lines = Mathf.FloorToInt((bottom - top - floor) / TouchLine);
            // Without a keyboard at least one line is kept; with a keyboard the room can shrink to
            // zero.
            composer.SetStepRoom((Mathf.Max(lines, kb > 0 ? 0 : 1)) * TouchLine);
        }

        private void RefreshBar()
        {
            bool cli = composer.Mode == AdminMode.Cli;
            // Visibility is set on every call, but the tabs are rebuilt only when the view, the
            // counts or the locale have changed.
            Ui.Show(clear, view == Results && feed.Count > 0);
            Ui.Show(copyAll, view == Results && feed.Count > 0);
            Ui.Show(tabSlot, !cli);
            // On a phone the bar is hidden while a command is being composed, which frees room for
            // the steps.
            Ui.Show(bar, !phone || !composer.HasCommand);
            string state = view + "|" + feed.Count + "|" + backend.Commands.Count + "|" + I18n.Locale;
            if (state == barState) return;
            barState = state;

            tabSlot.Clear();
            // Picking a tab records it in wanted, so Auto goes back to it later.
            KTabs tabs = new KTabs(id => { wanted = id; Show(id); composer.Focus(); }, false);
            tabs.Add(Results, I18n.T("ui.admin.tab.results") + (feed.Count > 0 ? "  " + feed.Count : ""));
            tabs.Add(Commands, I18n.T("ui.admin.tab.commands") + (backend.Commands.Count > 0 ? "  " + backend.Commands.Count : ""));
            tabs.Select(view, false);
            // The tab chips take no focus, so the field keeps it.
            tabs.Query<Button>().ForEach(b => b.focusable = false);
            Ui.In(tabs, tabSlot);
        }

        private void RefreshHeader()
        {
            roleSlot.Clear();
            // The staff chip appears only for staff tokens; the badge uses the accent tone for
            // Moderator and above, except Unknown.
            if (StaffRanks.IsStaff(backend.RoleToken))
                Ui.In(Ui.Cls(StaffFrame.Chip(backend.RoleToken), "mr-6"), roleSlot);
            if (backend.RoleName.Length > 0)
                Ui.In(K.Badge(backend.RoleName, backend.Role >= AdminRole.Moderator && backend.Role != AdminRole.Unknown ? K.BadgeTone.Accent : K.BadgeTone.Info), roleSlot);
            server.text = backend.Server;
            sector.text = backend.Sector;
        }

        private void RefreshMode()
        {
            bool cli = composer.Mode == AdminMode.Cli;
            // The button is labelled with the mode it switches to, not the current one.
            K.SetButtonText(modeButton, I18n.T(cli ? "ui.admin.mode.graphical" : "ui.admin.mode.cli"));
            panel.EnableInClassList("adm-panel--cli", cli);
            feed.SetCli(cli);
            BuildLegend();
        }

        /// Key hints for the current mode, including the shortcut that toggles the mode.
        private void BuildLegend()
        {
            legend.Clear();
            // On touch the legend is only emptied; it stays hidden there.
            if (touch) return;
            bool cli = composer.Mode == AdminMode.Cli;

            VisualElement moveKeys = Ui.In(K.Row("adm-keys"), legend);
            Ui.In(K.Icon("arrow-up", 10f, Theme.TextSecondary), moveKeys);
            Ui.In(K.Icon("arrow-down", 10f, Theme.TextSecondary), moveKeys);
            Ui.In(K.Text(I18n.T(cli ? "ui.admin.key.move.cli" : "ui.admin.key.move"), "adm-legend__text"), legend);
            Ui.In(K.Key("Tab"), legend);
            Ui.In(K.Text(I18n.T(cli ? "ui.admin.key.tab.cli" : "ui.admin.key.tab"), "adm-legend__text"), legend);
            Ui.In(K.Key("Enter"), legend);
            Ui.In(K.Text(I18n.T(cli ? "ui.admin.key.enter.cli" : "ui.admin.key.enter"), "adm-legend__text"), legend);
            Ui.In(K.Key("Esc"), legend);
            Ui.In(K.Text(I18n.T("ui.admin.key.esc"), "adm-legend__text"), legend);
            Ui.In(K.Key("Ctrl+Shift+K"), legend);
            // Like the mode button, the shortcut is labelled with the mode it switches to.
            Ui.In(K.Text(I18n.T(cli ? "ui.admin.mode.graphical" : "ui.admin.mode.cli"), "adm-legend__text"), legend);
        }

        private static Button Quiet(Button button)
        {
            button.focusable = false;
            return button;
        }

        private static Label Plain(string text, params string[] classes)
        {
            Label label = K.Text(text, classes);
            label.enableRichText = false;
            return label;
        }
    }
}
