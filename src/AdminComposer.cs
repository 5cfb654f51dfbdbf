using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;

namespace Selbevan.Client {

    // ── Composer: palette ⇄ steps ⇄ prompt ────────────────────────────────────
    //
    // Owns the single text field.  Two states: IDLE (the field is a search box
    // over the command list) and ACTIVE (a command is chosen and its arguments
    // are being collected one at a time).
    //
    //  - Enter CONFIRMS the current entry; it never executes the command.
    //    Executing takes a second step from the review line.
    //  - ↑/↓ moves through the palette while searching, recalls recently
    //    used commands when the field is empty, and moves through the active
    //    argument's suggestions.
    //
    // While typing, the field holds ONLY the value being typed.

    public sealed class AdminComposer {
        // Two presentations of the same command: Graphical walks the
        // arguments one at a time; Cli shows the command line as one editable
        // string with completion.  The chosen mode is remembered in PlayerPrefs.
        public readonly VisualElement InputRow;
        public readonly VisualElement Suggestions;
        /// <summary>Steps not reached yet, below the prompt.</summary>
        public readonly VisualElement StepsBelow;
        /// <summary>The command and completed steps; scrolls above the prompt.</summary>
        public readonly ScrollView StepsAbove;
        /// <summary>
        /// Validation / usage line under the prompt.  Empty means "nothing to
        /// say".
        /// </summary>
        public readonly Label Hint;
        /// <summary>The prompt.</summary>
        public readonly KInput Input;

        readonly AdminBackend backend;
        readonly AdminHistory history;
        readonly AdminPalette palette;
        readonly VisualElement prefix, suggestionHost;
        readonly ScrollView suggestionStrip;
        readonly Label prefixIndex, prefixName, prefixType;
        readonly Button run;

        AdminCommandDef command;
        string[] values = Array.Empty<string>();
        /// <summary>
        /// Read once at construction.
        /// </summary>
        readonly bool touch = SelbevanApp.Touch;
        readonly bool phone = PageTouch.Phone;
        int active;
        bool attempted;   // Enter was pressed on an empty required step
        bool armed;       // the destructive-command "press again" gate
        /// <summary>
        /// Sequence shared by graphical and CLI requests. Bumping it makes every answer still in
        /// flight be ignored.
        /// </summary>
        int completeSeq;
        string suggestedFor;
        /// <summary>
        /// -1 means history is not being browsed; otherwise this is the index of the entry shown.
        /// </summary>
        int historyIndex = -1;

        // ── CLI-mode editing state ───────────────────────────────────────
        // Reset wherever it could otherwise go stale: recalling a command,
        // switching mode, and submitting.
        int cliHistory = -1;
        /// <summary>
        /// The line typed before CLI history browsing started, restored by ↓ past the newest entry.
        /// </summary>
        string cliDraft = "";
        List<AdminSuggestion> cliCandidates = new List<AdminSuggestion>();
        int cliPick = -1;
        /// <summary>
        /// The text before the word the candidates replace.
        /// </summary>
        string cliHead = "";
        bool cliArmed;
        /// <summary>
        /// The exact text the last non-final CliApply wrote. Tab cycles only while the field still
        /// equals it.
        /// </summary>
        string cliCycle;
        const int DebounceMs = 150;
        const int PaletteLimit = 60;
        const int FrequentShown = 5;
        const int RecentShown = 3;
        const int StripCommands = 10;
        const string ModePref = "admin.mode";
        const AdminMode DefaultMode = AdminMode.Graphical;
        /// <summary>
        /// -1 until measured.
        /// </summary>
        float stepRoom = -1f;

        // The step column is capped at the measured room above the prompt on
        // touch, and at a fixed height on desktop.
        const float DesktopStepRoom = 248f;

        // ── Events ──────────────────────────────────────────────────────────
        /// <summary>Fired with the validated command, its words, its line and its history entry.</summary>
        public event Action<string, IList<string>, string, AdminHistory.Entry> Run;
        /// <summary>
        /// Fired when a command is handled entirely in the client
        /// (help / ? / help &lt;command&gt;).
        /// </summary>
        public event Action<string, AdminResult> Local;
        /// <summary>Fired whenever the composer's state may have changed.</summary>
        public event Action Changed;
        /// <summary>Fired when the presentation changes.</summary>
        public event Action ModeChanged;
        /// <summary>Fired when Escape is pressed in the field.</summary>
        public event Action EscapePressed;

        public AdminMode Mode { get; private set; }
        bool Cli => Mode == AdminMode.Cli;
        /// <summary>
        /// Below values.Length a step is open; at values.Length the review line shows.
        /// </summary>
        bool Filling => command != null && active < values.Length;
        bool Reviewing => command != null && active >= values.Length;

        /// <summary>
        /// False in CLI mode regardless of command.
        /// </summary>
        public bool HasCommand => !Cli && command != null;

        /// <summary>
        /// What the user has typed toward a command while NO command is
        /// active; "" once a command is active or while in CLI mode.
        /// </summary>
        public string Query => Cli || command != null ? "" : Input.Value.Trim();

        // ── Construction ────────────────────────────────────────────────────
        public AdminComposer(AdminBackend backend, AdminHistory history, AdminPalette palette) {
            this.backend = backend;
            this.history = history;
            this.palette = palette;
            // A stored 1 means CLI; anything else, including no stored value, means Graphical.
            Mode = PlayerPrefs.GetInt(ModePref, 0) == 1 ? AdminMode.Cli : AdminMode.Graphical;

            InputRow = K.Row("adm-inrow");
            prefix = K.Row("adm-prefix").In(InputRow);
            prefixIndex = K.Text("", "adm-prefix__index").In(prefix);
            prefixName = AdminText.Plain("", "adm-prefix__name").In(prefix);
            prefixType = K.Text("", "adm-prefix__type").In(prefix);

            Input = K.Input(null).Cls("grow").In(InputRow);
            Input.Field.style.marginBottom = 0;
            // A null new value is treated as "".
            Input.Field.RegisterValueChangedCallback(evt => OnTyped(evt.newValue ?? ""));
            // Registered for trickle-down so these keys are handled, and stopped, before the field
            // acts on them.
            Input.Field.RegisterCallback<KeyDownEvent>(OnKey, TrickleDown.TrickleDown);
            // Navigation moves must not leave the field for another control.
            Input.Field.RegisterCallback<NavigationMoveEvent>(
                evt => {
                    evt.StopPropagation();
                    // IgnoreEvent keeps the focus controller from acting on the move as well.
                    Input.Field.focusController?.IgnoreEvent(evt);
                },
                TrickleDown.TrickleDown);

            // Quiet makes the Run button unfocusable, so pressing it does not take focus from the
            // prompt.
            run = Quiet(K.Button("", () => OnRunPressed())).Cls("adm-run", "no-shrink").In(InputRow);

            StepsAbove = K.Scroll("adm-steps");
            StepsBelow = K.Col("adm-steps-below");

            suggestionStrip = new ScrollView(ScrollViewMode.Horizontal) {
                horizontalScrollerVisibility = ScrollerVisibility.Hidden,
                verticalScrollerVisibility = ScrollerVisibility.Hidden,
            };
            suggestionStrip.Cls("adm-strip", "d-hscroll");
            Suggestions = suggestionStrip;
            suggestionHost = suggestionStrip.contentContainer;
            Hint = K.Text("", "adm-hint");
            // Rich text is off, so names and values in the hint appear literally and no markup in
            // them is interpreted.
            Hint.enableRichText = false;

            palette.Chosen += def => {
                Choose(def);
                Focus();
            };
            palette.Recalled += entry => {
                Recall(entry);
                Focus();
            };
            backend.Changed += OnCommandsChanged;
        }

        public void Open() {
            ConfigureField();
            RefreshRun();
            if (Cli) {
                CliRefresh();
            } else if (command == null) {
                Search();
            } else {
                RefreshSteps();
                RefreshHint();
            }
        }

        /// <summary>
        /// Put the caret in the prompt.  Touch is excluded: focusing the
        /// TextField would raise an on-screen keyboard.
        /// </summary>
        public void Focus() {
            if (touch) {
                return;
            }
            // Deferred 30 ms. The panel check skips the focus if the field was detached meanwhile.
            Input.Field.schedule.Execute(() => {
                if (Input.Field.panel != null) {
                    Input.Field.Focus();
                }
            }).StartingIn(30);
        }

        /// <summary>False when there is nothing to go back from and the caller should close.</summary>
        public bool StepBack() {
            if (Cli) {
                return CliStepBack();
            }
            // A pending confirmation is the first thing Escape undoes.
            if (armed) {
                armed = false;
                RefreshRun();
                RefreshHint();
                return true;
            }
            // On the bare palette, Escape first clears typed text and returns false only once the
            // field is empty.
            if (command == null) {
                if (Input.Value.Length == 0) {
                    return false;
                }
                SetField("");
                historyIndex = -1;
                Search();
                Changed?.Invoke();
                return true;
            }
            Reset();
            return true;
        }

        /// <summary>Drop the selection and return to the bare palette.</summary>
        public void Reset() {
            command = null;
            values = Array.Empty<string>();
            active = 0;
            attempted = armed = false;
            historyIndex = -1;
            // CLI editing state is dropped too.
            CliForget();
            ClearSuggestions();
            ConfigureField();
            SetField("");
            RefreshSteps();
            RefreshRun();
            if (Cli) {
                CliRefresh();
            } else {
                Search();
            }
            Changed?.Invoke();
        }

        /// <summary>
        /// Start where a past line left off — the same command with the same
        /// values, ready to inspect and run again.
        /// </summary>
        public bool Recall(AdminHistory.Entry entry) {
            AdminCommandDef def = Find(entry.Command);
            // Nothing changes when the command is no longer in the catalogue.
            if (def == null) {
                return false;
            }
            if (Cli) {
                CliLoad(def, entry);
            } else {
                Load(entry, def);
            }
            historyIndex = -1;
            return true;
        }

        /// <summary>Cap the step column at the measured room above the prompt (see field).</summary>
        public void SetStepRoom(float height) {
            // Changes under half a pixel are ignored, so small layout differences do not refit the
            // column.
            if (Mathf.Abs(stepRoom - height) < 0.5f) {
                return;
            }
            stepRoom = height;
            FitStepHeight();
        }

        void FitStepHeight() {
            // The height is estimated from the line count. On desktop, 5 lines × 31 = 155 fits
            // under 248, while 9 lines (279) are capped at 248 and scroll.
            float content = StepsAbove.contentContainer.childCount * StepLineHeight;
            float room = touch ? stepRoom : DesktopStepRoom;
            // stepRoom stays -1 until measured, so on touch the column is uncapped until
            // SetStepRoom is called.
            StepsAbove.style.height = room >= 0 ? Mathf.Min(content, room) : content;
            ScrollStepsToEnd();
        }

        float StepLineHeight => touch ? 48 : 31;

        void OnCommandsChanged() {
            if (Cli) {
                CliRefresh();
                return;
            }
            if (command == null) {
                Search();
                return;
            }
            AdminCommandDef fresh = Find(command.Name);
            // Only the argument count is compared. A command with the same name and count keeps
            // its values and its active step.
            if (fresh == null || fresh.Args.Count != command.Args.Count) {
                Reset();
                return;
            }
            if (!ReferenceEquals(fresh, command)) {
                // A new revision kept the shape, so values and position still fit.
                command = fresh;
                ConfigureField();
                RefreshSteps();
                RefreshHint();
            }
        }

        AdminCommandDef Find(string name) {
            foreach (AdminCommandDef def in backend.Commands) {
                if (def.Name == name) {
                    return def;
                }
            }
            return null;
        }

        // ── Syntax mode (Graphical ↔ CLI) ───────────────────────────────────

        /// <summary>Switch between the two presentations of the same command.</summary>
        public void ToggleMode() => SetMode(Cli ? AdminMode.Graphical : AdminMode.Cli);

        /// <summary>
        /// Set the presentation explicitly.  The current command and its
        /// values are carried across, and the choice is remembered.
        /// </summary>
        public void SetMode(AdminMode mode) {
            if (mode == Mode) {
                return;
            }
            if (mode == AdminMode.Cli) {
                string line = Input.Value;
                if (command != null) {
                    // The in-progress argument's typed value must be part of
                    // the rendered line.
                    if (Filling) {
                        values[active] = AdminRules.Normalize(command.Args[active], Input.Value);
                    }
                    int finishedIndex;
                    bool finished;
                    line = AdminRules.CliLine(command, values, out finishedIndex, out finished);
                    // When CliLine reports the line finished, a trailing space starts the next
                    // word. The space is left off when finishedIndex is the step still being
                    // filled, so that value stays open for editing.
                    if (!(Filling && finishedIndex == active) && finished) {
                        line += " ";
                    }
                }
                // In CLI mode the line lives only in the field and is parsed again on each change;
                // no command or values are held here.
                command = null;
                values = Array.Empty<string>();
                active = 0;
                attempted = armed = false;
                historyIndex = -1;
                Mode = mode;
                ClearSuggestions();
                ConfigureField();
                SetField(line);
                RefreshSteps();
                RefreshRun();
                CliRefresh();
            } else {
                List<string> words = AdminRules.Tokenize(Input.Value, out bool open);
                CliForget();
                Mode = mode;
                // Only the first word is looked up. An unknown word stays in the field as search
                // text, and the rest of the line is dropped.
                AdminCommandDef def = words.Count > 0 ? Find(words[0]) : null;
                ClearSuggestions();
                ConfigureField();
                SetField(def == null && words.Count > 0 ? words[0] : "");
                RefreshSteps();
                Search();
                if (def != null) {
                    // Finding def implies at least one word, so the range is valid. announce is
                    // false because Changed is raised below.
                    Choose(def, words.GetRange(1, words.Count - 1), !open, announce: false);
                }
            }
            // Stored as 1 for CLI and 0 for Graphical. The constructor reads any value other than
            // 1 as Graphical.
            PlayerPrefs.SetInt(ModePref, mode == AdminMode.Cli ? 1 : 0);
            PlayerPrefs.Save();
            ModeChanged?.Invoke();
            Changed?.Invoke();
        }

        // ── Keys ────────────────────────────────────────────────────────────
        void OnKey(KeyDownEvent evt) {
            if (evt.shiftKey) {
                // The plain-character and control-character variants of the shortcut are swallowed
                // too. Only the event carrying KeyCode.K toggles, so one press toggles once.
                if ((evt.ctrlKey || evt.commandKey) &&
                    (evt.keyCode == KeyCode.K || evt.character == 'K' || evt.character == 'k' || evt.character == '\v')) {
                    evt.StopPropagation();
                    Input.Field.focusController?.IgnoreEvent(evt);
                    if (evt.keyCode == KeyCode.K) {
                        ToggleMode();
                    }
                    return;
                }
            }

            switch (evt.keyCode) {
                case KeyCode.Escape:
                    // Escape is only reported here; what it undoes is left to the EscapePressed
                    // handler.
                    evt.StopPropagation();
                    EscapePressed?.Invoke();
                    break;
                case KeyCode.Tab:
                    // Tab is always stopped here, so it never moves focus out of the field.
                    evt.StopPropagation();
                    if (Cli) {
                        CliTab(evt.shiftKey ? -1 : 1);
                    } else if (evt.shiftKey) {
                        Previous();
                    } else {
                        Complete();
                    }
                    break;
                case KeyCode.UpArrow:
                    evt.StopPropagation();
                    Move(-1);
                    break;
                case KeyCode.DownArrow:
                    evt.StopPropagation();
                    Move(1);
                    break;
                case KeyCode.Return:
                case KeyCode.KeypadEnter:
                    evt.StopPropagation();
                    Submit();
                    break;
                case KeyCode.Backspace:
                    // In Graphical mode, Backspace in an empty step (or on
                    // the review line) walks back a step.
                    if (!Cli && command != null &&
                        (!Filling || Input.Value.Length <= 0)) {
                        evt.StopPropagation();
                        Backspace();
                    }
                    break;
            }
        }

        /// <summary>
        /// ↑/↓: move the palette highlight while searching, recall
        /// recently used commands while the field is empty, or move through
        /// the active argument's suggestions.
        /// </summary>
        void Move(int direction) {
            if (Cli) {
                CliBrowse(direction);
                return;
            }
            if (command == null) {
                // With nothing typed ↑/↓ walks the recently used commands.
                if (Input.Value.Length == 0) {
                    Browse(direction);
                    return;
                }
                if (matches.Count == 0) {
                    return;
                }
                // The palette highlight stops at both ends, while suggestions below wrap.
                matchIndex = Mathf.Clamp(matchIndex + direction, 0, matches.Count - 1);
                palette.Select(matches[matchIndex]);
                MarkSuggestion();
                return;
            }
            // While a recalled command is shown, ↑/↓ keep walking history instead of suggestions.
            // Any keystroke ends this, because OnTyped clears historyIndex.
            if (historyIndex != -1) {
                Browse(direction);
                return;
            }
            if (!Filling || suggestions.Count == 0) {
                return;
            }
            // With four suggestions, ↓ from index 3 gives (3 + 1 + 4) % 4 = 0. From no highlight,
            // ↓ takes 0 and ↑ takes 3.
            suggestionIndex = suggestionIndex < 0
                ? (direction > 0 ? 0 : suggestions.Count - 1)
                : (suggestionIndex + direction + suggestions.Count) % suggestions.Count;
            MarkSuggestion();
        }

        // ── Recently used ────────────────────────────────────────────────────
        // ↑/↓ with an empty field recalls recently used commands with their
        // values.  Stepping past the newest one returns to an empty palette.

        /// <summary>Step one recent command's worth in `direction` (-1 older, +1 newer).</summary>
        void Browse(int direction) {
            int at = historyIndex;
            while (true) {
                if (direction < 0) {
                    // From the draft (-1), ↑ starts at the newest entry. With an empty history
                    // that index is -1, so nothing happens.
                    at = at == -1 ? history.Count - 1 : at - 1;
                    if (at < 0) {
                        return; // already at the oldest — stay put
                    }
                } else {
                    if (at == -1) {
                        return; // already at the draft
                    }
                    ++at;
                    if (at >= history.Count) {
                        Reset(); // back to the empty palette
                        return;
                    }
                }
                // Entries whose command has left the catalogue are skipped by looping on in the
                // same direction.
                AdminCommandDef def = Find(history[at].Command);
                if (def != null) {
                    Load(history[at], def);
                    historyIndex = at;
                    return;
                }
            }
        }

        /// <summary>Start again from a past line's command and remembered values.</summary>
        void Load(AdminHistory.Entry entry, AdminCommandDef def) {
            string[] filled = new string[def.Args.Count];
            for (int i = 0; i < filled.Length; ++i) {
                // Missing remembered values become "", and extra ones are dropped.
                filled[i] = i < entry.Values.Count ? entry.Values[i] : "";
            }

            // The target is the lowest-index required argument that is empty, otherwise the review
            // line. Example: with three arguments where the second and third are required and
            // empty, the target is 1.
            int target = filled.Length;
            for (int i = filled.Length - 1; i >= 0; --i) {
                if (filled[i].Length == 0 && def.Args[i].Required) {
                    target = i;
                }
            }
            Begin(def, filled, target, announce: true);
        }

        /// <summary>Type a whole line into the prompt and optionally press Enter.</summary>
        public void DevType(string text, bool enter) {
            if (Cli) {
                Input.Value = text;
                if (enter) {
                    CliSubmit();
                }
                return;
            }
            if (command != null) {
                Reset();
            }
            Input.Value = text;
            if (!enter) {
                return;
            }
            if (command == null) {
                Submit();
                return;
            }
            // When setting the text chose a command, its value is committed and a run is tried at
            // once, since Enter would only confirm one step.
            Commit();
            TryRun();
        }

        /// <summary>Enter / keypad Enter.</summary>
        void Submit() {
            if (Cli) {
                CliSubmit();
                return;
            }
            if (command == null) {
                if (matchIndex < 0 || matchIndex >= matches.Count) {
                    return;
                }
                AdminCommandDef chosen = matches[matchIndex];
                Choose(chosen);
                // An argument-less command runs on this same Enter. A Confirm command is still
                // only armed by it.
                if (chosen.Args.Count == 0) {
                    TryRun(); // an argument-less command has nothing else to check
                }
                return;
            }
            if (Filling) {
                Confirm();
            } else {
                TryRun();
            }
        }

        /// <summary>The Run button does what Enter does and keeps the caret in the prompt.</summary>
        void OnRunPressed() {
            Submit();
            Focus();
        }

        /// <summary>
        /// Enter while filling CONFIRMS the current entry — it commits and
        /// advances, and never executes the command.  A highlighted
        /// suggestion is taken first.
        /// </summary>
        void Confirm() {
            // A highlighted suggestion wins over the typed text.
            if (suggestionIndex >= 0 && suggestionIndex < suggestions.Count) {
                Accept(suggestions[suggestionIndex]);
                return;
            }

            Commit();
            // attempted stays set after a failed check, so a missing value shows as an error until
            // a later confirm or accept succeeds.
            if (ProblemAt(active) != Problem.None) {
                attempted = true;
                RefreshSteps();
                RefreshHint();
                return;
            }
            attempted = false;
            SetActive(active + 1);
        }

        /// <summary>
        /// Tab completes: the highlighted palette match while the command is
        /// being typed, otherwise the highlighted (or first) suggestion for
        /// the current argument, falling back to confirming what is typed.
        /// </summary>
        void Complete() {
            if (command == null) {
                // Palette Tab needs typed text. With no highlight, the first match is taken.
                if (matches.Count > 0 && Input.Value.Length > 0) {
                    Choose(matches[Mathf.Max(matchIndex, 0)]);
                }
                return;
            }
            if (!Filling) {
                return;
            }
            AdminArg arg = command.Args[active];
            int highlighted = suggestionIndex;
            bool namedValue = AdminRules.NamesAThing(arg.Type)
                || arg.Type == AdminArgType.Enum
                || arg.Type == AdminArgType.Bool;
            string fragment = Input.Value.Trim();
            if (highlighted < 0 && namedValue && fragment.Length > 0) {
                // Request suggestions if this fragment's have not arrived
                // yet; accept the first when there is one, otherwise confirm
                // the typed fragment.
                if (suggestedFor != fragment) {
                    RequestSuggestions(immediate: true, then: () => {
                        if (suggestions.Count > 0) {
                            Accept(suggestions[0]);
                        } else {
                            Confirm();
                        }
                    });
                    return;
                }
                if (suggestions.Count > 0) {
                    highlighted = 0;
                }
            }
            if (highlighted >= 0 && highlighted < suggestions.Count) {
                Accept(suggestions[highlighted]);
                return;
            }
            Confirm();
        }

        /// <summary>Shift+Tab re-opens the step before this one with its stored value.</summary>
        void Previous() {
            if (command == null || values.Length == 0) {
                return;
            }
            // The typed value is kept before moving. On the first step it is only committed.
            Commit();
            if (active > 0) {
                SetActive(active - 1);
            }
        }

        void Backspace() {
            if (values.Length == 0 || active <= 0) {
                // Backing out of the first step, or of an argument-less review line, drops the
                // command and leaves its name in the search field to edit.
                string line = command.Name;
                Reset();
                SetField(line);
                Search();
                Changed?.Invoke();
                return;
            }

            SetActive(active - 1);
        }

        // ── Typing ──────────────────────────────────────────────────────────
        void OnTyped(string value) {
            if (Cli) {
                CliTyped();
                return;
            }
            historyIndex = -1;
            if (Reviewing) {
                // The review line is read-only; a text change is ignored.
                return;
            }
            if (command == null) {
                int space = value.IndexOf(' ');
                // Typing a known command name followed by a space chooses that command at once and
                // spreads the remaining words over its arguments. A leading space never matches.
                AdminCommandDef typed = space > 0 ? Find(value.Substring(0, space)) : null;
                if (typed != null) {
                    List<string> tokens = AdminRules.Tokenize(value.Substring(space + 1), out bool open);
                    Choose(typed, tokens, !open, live: true);
                    return;
                }
                Search();
                Changed?.Invoke();
                return;
            }

            AdminArg arg = command.Args[active];
            // A field whose value ends at a space commits and advances on it.
            if (!touch && AdminRules.SpaceEnds(arg)
                && value.EndsWith(" ", StringComparison.Ordinal)) {
                string normalized = AdminRules.Normalize(arg, value);
                values[active] = normalized;
                // Advances only with a non-empty value and a step after this one.
                if (normalized.Length > 0 && active < values.Length - 1) {
                    SetActive(active + 1);
                    return;
                } else {
                    // No step to advance to, so redraw the normalized value.
                    SetField(normalized);
                }
            } else {
                values[active] = value;
                if (!touch && value.EndsWith(" ", StringComparison.Ordinal)) {
                    // Other arguments go through a name lookup when a space ends the text.
                    NameThenSpace(value);
                }
            }
            suggestionIndex = -1;
            RefreshHint();
            RefreshRun();
            RequestSuggestions(immediate: false);
        }

        /// <summary>
        /// Space after a typed name: the name is looked up, and when exactly
        /// one known name matches it (ignoring case) and no longer name starts
        /// with the typed text, that name is committed and the step advances.
        /// </summary>
        void NameThenSpace(string typed) {
            AdminCommandDef def = command;
            int index = active;
            AdminArg arg = def.Args[index];
            bool named = arg.Type == AdminArgType.PlayerOnline
                || arg.Type == AdminArgType.Character
                || arg.Type == AdminArgType.Account
                || arg.Type == AdminArgType.Clan;
            string name = typed.Substring(0, typed.Length - 1);
            // Skipped for types that are not names, for Rest arguments, on the last step, for an
            // empty name and for a second space.
            if (!named || arg.Rest || index >= values.Length - 1 || name.Length == 0
                || name.EndsWith(" ", StringComparison.Ordinal)) {
                return;
            }
            backend.Complete(def, index, AdminRules.WordsBefore(def, values, index), name, false,
                found => {
                    // Dropped if the step or the text changed in the meantime.
                    if (!ReferenceEquals(command, def) || active != index
                        || Input.Value != typed || found == null) {
                        return;
                    }
                    string value = null;
                    foreach (AdminSuggestion suggestion in found) {
                        // Example: "alpha " with candidates "Alpha" and "alpha two" does not
                        // advance, because the second continues past the space. With only "Alpha",
                        // that casing is stored.
                        if (string.Equals(suggestion.Value, name, StringComparison.OrdinalIgnoreCase)) {
                            value = suggestion.Value;
                        } else if (suggestion.Value.StartsWith(typed, StringComparison.OrdinalIgnoreCase)) {
                            // Another name continues past this space: do not advance.
                            return;
                        }
                    }
                    if (value == null) {
                        return;
                    }
                    values[index] = value;
                    SetActive(index + 1);
                });
        }

        /// <summary>Draw the field, without re-entering the change handler.</summary>
        void SetField(string text) {
            text = text ?? "";
            // Equal text returns early and leaves the caret where it is.
            if (text == Input.Value) {
                return;
            }
            // On touch, drop focus before writing so the text change does not
            // bring up the on-screen keyboard.
            if (touch) {
                Blur();
            }
            Input.Field.SetValueWithoutNotify(text);
            int end = text.Length;
            // The caret is moved to the end in a scheduled callback rather than immediately.
            Input.Field.schedule.Execute(() => {
                Input.Field.textSelection.cursorIndex = end;
                Input.Field.textSelection.selectIndex = end;
            });
        }

        // Blurs the focused element when it is the field or inside it.
        void Blur() {
            VisualElement focused = Input.Field.focusController?.focusedElement as VisualElement;
            // The focused element can be a child of the field, so its ancestors are walked up to
            // the field.
            for (VisualElement ancestor = focused; ancestor != null; ancestor = ancestor.parent) {
                if (ancestor == Input.Field) {
                    focused.Blur();
                    return;
                }
            }
        }

        // ── Chrome ──────────────────────────────────────────────────────────
        void ConfigureField() {
            AdminArg arg = Cli || !Filling ? null : command.Args[active];
            bool review = !Cli && Reviewing;
            // Sensitive arguments are masked; the text itself is untouched.
            Input.Field.isPasswordField = arg != null && AdminRules.Hidden(arg);
            // The review line is read-only; its text is the rendered command line.
            Input.Field.isReadOnly = review;
            if (touch) {
                Input.Field.keyboardType = arg != null && AdminRules.Numeric(arg.Type)
                    ? TouchScreenKeyboardType.NumbersAndPunctuation
                    : TouchScreenKeyboardType.Default;
            }
            Input.Placeholder(
                Cli ? I18n.T("ui.admin.cli.placeholder")
                : command == null ? I18n.T("ui.admin.search")
                : arg == null ? ""
                : AdminText.Placeholder(arg));
            InputRow.EnableInClassList("adm-inrow--cli", Cli);
            InputRow.EnableInClassList("adm-inrow--review", review);
            // The step counter, name and type live on the prompt row.
            prefix.Show(Cli || command != null);
            if (Cli) {
                prefixIndex.text = ">";
                prefixName.text = prefixType.text = "";
            } else if (arg != null) {
                // The third of five arguments shows "3/5".
                prefixIndex.text = (active + 1) + "/" + values.Length;
                prefixName.text = arg.Name;
                prefixType.text = AdminText.TypeName(arg) + (arg.Required ? "" : "  ·  " + I18n.T("ui.admin.optional"));
            } else if (review) {
                prefixIndex.text = "";
                prefixName.text = I18n.T("ui.admin.summary");
                prefixType.text = "";
            }
            prefixIndex.Show(prefixIndex.text.Length > 0);
            prefixType.Show(prefixType.text.Length > 0);
        }

        // ── Palette ─────────────────────────────────────────────────────────
        readonly List<AdminCommandDef> matches = new List<AdminCommandDef>();
        int matchIndex = -1;

        void Search() {
            if (Cli) {
                return;
            }
            matches.Clear();
            string query = Input.Value.Trim();
            // `help` or `?` shows the whole command list.
            if (query == "help" || query == "?") {
                query = "";
            }
            var sections = new List<AdminPalette.Section>();

            var position = new Dictionary<AdminCommandDef, int>();
            // List.Sort is not stable, so catalogue positions are recorded as an explicit
            // tie-break for equal scores.
            for (int i = 0; i < backend.Commands.Count; ++i) {
                position[backend.Commands[i]] = i;
            }
            var topicOrder = new Dictionary<string, int>();
            foreach (AdminTopic topic in backend.Topics) {
                topicOrder[topic.Id] = topic.Order;
            }
            // Topics with no entry in backend.Topics sort after every known topic.
            int Rank(string id) => topicOrder.TryGetValue(id, out int r) ? r : int.MaxValue;

            var visible = new List<AdminCommandDef>();
            if (query.Length == 0) {
                // The empty palette: frequently used commands, the most
                // recent lines, then every command.
                var frequent = new AdminPalette.Section {
                    Title = I18n.T("ui.admin.frequent"),
                    Description = I18n.T("ui.admin.frequent.desc"),
                };
                // Up to 15 names are read. Names with no current command are skipped, and at most
                // FrequentShown are kept.
                foreach (string name in history.Frequent(15)) {
                    AdminCommandDef def = Find(name);
                    if (def != null && frequent.Commands.Count < FrequentShown) {
                        frequent.Commands.Add(def);
                    }
                }
                // The frequent section is added even when empty. The recent section is added only
                // when the catalogue has commands.
                sections.Add(frequent);

                var recent = new AdminPalette.Section {
                    Title = I18n.T("ui.admin.recent"),
                    Description = I18n.T("ui.admin.recent.desc"),
                };
                for (int i = history.Count - 1; i >= 0 && recent.Lines.Count < RecentShown; --i) {
                    AdminCommandDef def = Find(history[i].Command);
                    if (def != null) {
                        recent.Lines.Add((history[i], AdminRules.Line(def, history[i].Values)));
                    }
                }

                if (backend.Commands.Count > 0) {
                    sections.Add(recent);
                }
                // The empty palette lists the whole catalogue in catalogue order, without
                // PaletteLimit.
                visible = new List<AdminCommandDef>(backend.Commands);
            } else {
                var hits = new List<(AdminCommandDef def, int score)>();
                var topicScore = new Dictionary<string, int>();
                foreach (AdminCommandDef def in backend.Commands) {
                    int score = AdminRules.Score(def, query);
                    // A score of 0 means no match.
                    if (score != 0) {
                        hits.Add((def, score));
                        if (!topicScore.TryGetValue(def.Topic, out int best) || score > best) {
                            topicScore[def.Topic] = score;
                        }
                    }
                }
                // Topics are ordered by their own best match (then by topic
                // order); commands within a topic by score, then declaration order.
                hits.Sort((a, b) => {
                    if (a.def.Topic != b.def.Topic) {
                        int byBest = topicScore[b.def.Topic].CompareTo(topicScore[a.def.Topic]);
                        if (byBest != 0) {
                            return byBest;
                        }
                        int byTopic = Rank(a.def.Topic).CompareTo(Rank(b.def.Topic));
                        return byTopic != 0 ? byTopic : string.CompareOrdinal(a.def.Topic, b.def.Topic);
                    }
                    int byScore = b.score.CompareTo(a.score);
                    return byScore != 0 ? byScore : position[a.def].CompareTo(position[b.def]);
                });
                foreach ((AdminCommandDef def, int _) in hits) {
                    if (visible.Count >= PaletteLimit) {
                        break;
                    }
                    visible.Add(def);
                }
            }

            AdminPalette.Section current = null;
            string currentTopic = null;
            // A new section starts whenever the topic differs from the previous command's. In the
            // empty palette, a topic split across the catalogue therefore appears as separate
            // sections. After sorting, the hits of one topic are adjacent.
            foreach (AdminCommandDef def in visible) {
                if (def.Topic != currentTopic) {
                    currentTopic = def.Topic;
                    AdminTopic topic = null;
                    foreach (AdminTopic t in backend.Topics) {
                        if (t.Id == def.Topic) {
                            topic = t;
                        }
                    }
                    current = new AdminPalette.Section {
                        Title = topic != null ? topic.Name : def.Topic,
                        Description = topic != null ? topic.Description : ""
                    };
                    sections.Add(current);
                }
                current.Commands.Add(def);
                matches.Add(def);
            }
            // Only a typed query gets a highlight. On the bare palette Enter does nothing, and the
            // Run button stays disabled.
            matchIndex = query.Length > 0 && matches.Count > 0 ? 0 : -1;
            palette.Show(sections, matchIndex >= 0 ? matches[matchIndex] : null,
                query, backend.Role, backend.Commands.Count > 0);
            RenderSuggestions();
            RefreshHint();
            RefreshRun();
        }

        void Choose(AdminCommandDef def, IList<string> tokens = null, bool closed = false,
            bool live = false, bool announce = true) {
            int firstValue = -1;
            int lastValue = -1;
            string[] filled = tokens != null
                ? AdminRules.Assign(def, tokens, out firstValue, out lastValue)
                : new string[def.Args.Count];
            for (int i = 0; i < filled.Length; ++i) {
                // Slots that Assign leaves null become "", so later code can use Length and Trim
                // on every value.
                filled[i] ??= "";
            }

            // With no tokens assigned, the first step opens. For an argument-less command that is
            // already the review line.
            int target = 0;
            if (firstValue >= 0) {
                if (!closed) {
                    target = firstValue;
                } else if (live && firstValue == filled.Length - 1
                    && !AdminRules.SpaceEnds(def.Args[firstValue])) {
                    filled[firstValue] += " ";
                    target = firstValue;
                } else {
                    target = lastValue >= 0 ? lastValue : firstValue + 1;
                }
                // Every value but the focused one is normalized now.
                for (int i = 0; i < filled.Length; ++i) {
                    if (i == target) {
                        // The focused value keeps its raw keystrokes.
                        continue;
                    }
                    filled[i] = AdminRules.Normalize(def.Args[i], filled[i]);
                }
            }
            Begin(def, filled, target, announce);
        }

        void Begin(AdminCommandDef def, string[] filled, int target, bool announce) {
            command = def;
            values = filled;
            attempted = armed = false;
            historyIndex = -1;
            ClearSuggestions();
            SetActive(target);
            // announce is false when the caller raises Changed itself.
            if (announce) {
                Changed?.Invoke();
            }
        }

        void SetActive(int index) {
            // Clamped to 0..values.Length, where values.Length is the review line.
            active = Mathf.Clamp(index, 0, values.Length);
            suggestionIndex = -1;
            suggestedFor = null;
            // Any step change disarms a pending confirmation.
            armed = false;
            ConfigureField();
            if (Reviewing) {
                completeSeq++; // anything still in flight is for a step that no longer exists
                debounce?.Pause();
                suggestions = new List<AdminSuggestion>();
                // The review line shows the whole command line.
                SetField(AdminRules.Line(command, values));
                RenderSuggestions();
            } else {
                SetField(values[active]);
            }
            RefreshSteps();
            RefreshHint();
            RefreshRun();
            if (Filling) {
                RequestSuggestions(immediate: true);
            }
        }

        /// <summary>Normalize the value being committed and store it.</summary>
        void Commit() {
            if (!Filling) {
                return;
            }
            string normalized = AdminRules.Normalize(command.Args[active], Input.Value);
            values[active] = normalized;
            // The field is redrawn only when normalizing changed the text.
            if (normalized != Input.Value) {
                SetField(normalized);
            }
        }

        void Accept(AdminSuggestion suggestion) {
            if (command == null) {
                // With no command held, a suggestion's value is a command name.
                AdminCommandDef chosen = Find(suggestion.Value);
                if (chosen != null) {
                    Choose(chosen);
                }
                return;
            }

            if (!Filling) {
                return;
            }

            // The suggestion is stored as given, without Normalize.
            values[active] = suggestion.Value;
            attempted = false;
            SetActive(active + 1);
        }

        // ── Validation ──────────────────────────────────────────────────────
        /// <summary>What is wrong with an argument's value, if anything.</summary>
        enum Problem {
            None,
            Missing,
            Malformed,
        }

        Problem ProblemAt(int index) {
            AdminArg arg = command.Args[index];
            string value = values[index];
            // A whitespace-only value counts as empty.
            bool empty = value.Trim().Length == 0;
            if (empty) {
                // An empty optional argument still counts as missing when it is not a flag and its
                // index is below AdminRules.LastPositional for the current values.
                bool needed = arg.Required
                    || (!arg.Flag && index < AdminRules.LastPositional(command, values));
                return needed ? Problem.Missing : Problem.None;
            }
            // Only Strict arguments are checked for form. Others accept any non-empty text.
            if (arg.Strict && !AdminRules.WellFormed(arg, value)) {
                return Problem.Malformed;
            }
            return Problem.None;
        }

        void TryRun() {
            // Every argument is re-checked right here.
            for (int i = 0; i < values.Length; ++i) {
                // Stops on the first argument with a problem and opens that step. Marking it
                // attempted makes a missing value show as an error.
                if (ProblemAt(i) != Problem.None) {
                    attempted = true;
                    SetActive(i);
                    return;
                }
            }
            if (!Reviewing) {
                // This can be reached from a filling step (DevType). Moving to the review first
                // means the full line is shown before a confirmation is asked.
                SetActive(values.Length); // land on the review so its summary line shows
            }
            // The first pass only arms and returns. The command runs only on a later Submit, and
            // any step change, Reset, mode switch or Escape clears armed in between.
            if (command.Confirm && !armed) {
                armed = true;
                RefreshRun();
                RefreshHint();
                return;
            }
            AdminCommandDef runDef = command;
            // History and the Run event get their own copy of the values.
            string[] runValues = (string[])values.Clone();
            history.Add(runDef, runValues);
            AdminHistory.Entry entry = history[history.Count - 1];
            // Return to a ready palette for the next command.
            Reset();
            Run?.Invoke(runDef.Name, AdminRules.Words(runDef, runValues, false), AdminRules.Line(runDef, runValues), entry);
        }

        // ── Step pane ───────────────────────────────────────────────────────
        void RefreshSteps() {
            VisualElement above = StepsAbove.contentContainer;
            above.Clear();
            StepsBelow.Clear();
            bool any = !Cli && command != null;
            StepsAbove.Show(any);
            if (any) {
                // The chosen command is the first step; the arguments extend it.
                Button head = AdminText.RowButton(() => {
                    Reset();
                    Focus();
                }, "adm-step", "adm-step--cmd").In(above);
                AdminText.Plain(command.Name, "adm-step__cmd").In(head);
                AdminText.Plain(command.Description, "adm-step__desc").In(head);
                AdminText.Plain(command.Example.Length > 0
                    ? I18n.T("ui.admin.exampleShort", ("line", command.Example))
                    : AdminText.Syntax(command), "adm-step__example").In(head);
                K.Icon("x", 12, Theme.TextSecondary).Cls("adm-step__x").In(head);

                // The active step is the prompt itself. Earlier steps go above it and later ones
                // below.
                for (int i = 0; i < values.Length; ++i) {
                    if (i == active) {
                        continue;
                    }
                    bool confirmed = i < active;
                    // On phones, empty steps not reached yet are not listed.
                    if (!confirmed && phone && values[i].Length == 0) {
                        continue;
                    }
                    StepLine(i, confirmed).In(confirmed ? above : StepsBelow);
                }
            }
            StepsBelow.Show(StepsBelow.childCount > 0);
            FitStepHeight();
        }

        VisualElement StepLine(int index, bool confirmed) {
            AdminArg arg = command.Args[index];
            string value = values[index].Trim();

            Button row = AdminText.RowButton(() => {
                // The current value is committed before jumping, so clicking another step does not
                // lose it.
                Commit();
                historyIndex = -1;
                SetActive(index);
                Focus();
            }, "adm-step");

            Problem problem = ProblemAt(index);
            row.EnableInClassList("adm-step--pending", !confirmed && value.Length == 0);
            // Malformed is always marked. Missing is marked only once the step is passed or Enter
            // was pressed on it.
            row.EnableInClassList("adm-step--bad",
                problem == Problem.Malformed || (problem == Problem.Missing && (confirmed || attempted)));

            K.Text("" + (index + 1), "adm-step__index").In(row);
            AdminText.Plain(arg.Name, "adm-step__name").In(row);
            if (value.Length > 0) {
                AdminText.Plain(AdminText.Shown(arg, value), "adm-step__value").In(row);
            } else if (!confirmed) {
                AdminText.Plain(AdminText.Hint(arg), "adm-step__hint").In(row);
            } else {
                K.Text(problem == Problem.Missing
                        ? I18n.T("ui.admin.step.missing")
                        : arg.Default.Length > 0 ? I18n.T("ui.admin.default", ("value", arg.Default)) : I18n.T("ui.admin.step.skipped"),
                    "adm-step__value", "adm-step__value--empty").In(row);
            }

            if (!arg.Required) {
                K.Text(I18n.T("ui.admin.optional"), "adm-step__opt").In(row);
            }
            return row;
        }

        // Keep the newest step line in view.
        void ScrollStepsToEnd() {
            StepsAbove.schedule.Execute(() => {
                VisualElement content = StepsAbove.contentContainer;
                if (content.childCount > 0) {
                    StepsAbove.ScrollTo(content[content.childCount - 1]);
                }
            });
        }

        void RefreshRun() {
            string label = Cli
                ? (cliArmed ? "ui.admin.runConfirm" : "ui.admin.run")
                : command == null ? "ui.admin.choose"
                : Filling ? (!command.Args[active].Required && Input.Value.Trim().Length == 0 ? "ui.admin.skip" : "ui.admin.next")
                : (armed ? "ui.admin.runConfirm" : "ui.admin.run");
            K.SetButtonText(run, I18n.T(label));
            run.EnableInClassList("adm-run--armed", Cli ? cliArmed : armed);
            // The button is disabled only on the bare palette with no highlighted match.
            run.SetEnabled(Cli || command != null || matchIndex >= 0);
        }

        void RefreshHint() {
            if (Cli) {
                CliHint();
                return;
            }
            string text = "";
            string tone = "";
            if (Reviewing) {
                if (armed) {
                    // The key is built from suffixes. On touch without backend.Schema it is
                    // "ui.admin.confirm.unmarked.touch".
                    text = ConfirmText(command.Name);
                    tone = "warn";
                } else {
                    text = I18n.T(touch ? "ui.admin.review.touch" : "ui.admin.review");
                }
            } else if (Filling) {
                AdminArg arg = command.Args[active];
                Problem problem = ProblemAt(active);
                if (problem == Problem.Malformed) {
                    text = AdminText.Bad(arg);
                    tone = "bad";
                } else if (problem == Problem.Missing && attempted) {
                    text = I18n.T("ui.admin.missing", ("name", arg.Name));
                    tone = "bad";
                } else {
                    text = AdminText.HintLine(arg);
                    if (!arg.Required && !touch) {
                        text += "  ·  " + I18n.T("ui.admin.skipHint");
                    }
                }
            }
            SetHint(text, tone);
        }

        /// <summary>The "Run &lt;command&gt;?" sentence shared by every confirmation.</summary>
        string ConfirmText(string name) => I18n.T(
            "ui.admin.confirm" + (backend.Schema ? "" : ".unmarked") + (touch ? ".touch" : ""), ("name", name));

        void SetHint(string text, string tone) {
            // On phones the hint row is shown only while it has text.
            Hint.text = text;
            Hint.EnableInClassList("adm-hint--warn", tone == "warn");
            Hint.EnableInClassList("adm-hint--bad", tone == "bad");
            // On desktop the hint row stays shown even when empty.
            Hint.Show(!phone || text.Length > 0);
        }

        // ── Suggestions ─────────────────────────────────────────────────────
        List<AdminSuggestion> suggestions = new List<AdminSuggestion>();
        readonly List<Button> suggestionChips = new List<Button>();
        int suggestionIndex = -1;
        IVisualElementScheduledItem debounce;

        void ClearSuggestions() {
            completeSeq++;
            debounce?.Pause();
            suggestions = new List<AdminSuggestion>();
            suggestionIndex = -1;
            suggestedFor = null;
            RenderSuggestions();
        }

        void RequestSuggestions(bool immediate, Action then = null) {
            int seq = ++completeSeq;
            debounce?.Pause();
            if (!Filling) {
                return;
            }

            AdminCommandDef def = command;
            int index = active;
            if (immediate) {
                Ask();
                return;
            }

            // Each keystroke pauses the previous scheduled ask, so a burst of typing sends one
            // request, 150 ms after the last key.
            debounce = InputRow.schedule.Execute(Ask).StartingIn(DebounceMs);

            void Ask() {
                // completeSeq is shared by every request in both modes. Any newer request, any
                // ClearSuggestions, or a move to the review line makes this pending ask, and its
                // answer, do nothing.
                if (seq != completeSeq || command != def || active != index) {
                    return;
                }
                string typed = Input.Value.Trim();
                backend.Complete(def, index, AdminRules.WordsBefore(def, values, index), typed, false,
                    found => {
                        // An answer is kept only while no newer request or clear has happened
                        // since. `then` runs only for a current answer.
                        if (seq != completeSeq) {
                            return;
                        }
                        suggestions = found ?? new List<AdminSuggestion>();
                        suggestionIndex = -1;
                        // suggestedFor records the trimmed text these results answer. Complete
                        // compares it with the field to tell whether the held suggestions are
                        // current.
                        suggestedFor = typed;
                        RenderSuggestions();
                        then?.Invoke();
                    });
            }
        }

        /// <summary>
        /// The strip is ONE horizontally scrolling row.  The highlighted
        /// candidate is scrolled into view as ↑/↓ select it.
        /// </summary>
        void RenderSuggestions() {
            suggestionHost.Clear();
            suggestionChips.Clear();
            if (Cli) {
                foreach (AdminSuggestion candidate in cliCandidates) {
                    SuggestionChip(candidate, candidate.Value,
                        candidate.Recent ? I18n.T("ui.admin.recentValue") : candidate.Label);
                }
            } else if (command == null) {
                // On touch, matching command names are offered as chips while
                // the command is being typed.
                if (touch && Input.Value.Trim().Length > 0) {
                    for (int i = 0; i < matches.Count && i < StripCommands; ++i) {
                        AdminSuggestion suggestion = new AdminSuggestion(matches[i].Name, "", false);
                        SuggestionChip(suggestion, matches[i].Name, matches[i].TopicName);
                    }
                }
            } else if (Filling) {
                AdminArg arg = command.Args[active];
                foreach (AdminSuggestion suggestion in suggestions) {
                    string label = suggestion.Recent ? I18n.T("ui.admin.recentValue")
                        : arg.Default.Length > 0 && suggestion.Value == arg.Default
                            ? I18n.T("ui.admin.defaultValue")
                        : suggestion.Label;
                    SuggestionChip(suggestion, AdminText.Shown(arg, suggestion.Value), label);
                }
            }
            // On touch the strip is hidden when there are no chips. On desktop it shows in CLI
            // mode or while filling, even when empty.
            Suggestions.Show(touch ? suggestionChips.Count > 0 : Cli || Filling);
            MarkSuggestion();
        }

        void SuggestionChip(AdminSuggestion suggestion, string value, string label) {
            // The chip's index is captured so a click in CLI mode applies that exact candidate.
            int index = suggestionChips.Count;
            Button chip = AdminText.RowButton(() => {
                // Pointing at a completion commits it.
                historyIndex = -1;
                if (Cli) {
                    CliApply(index, final: true);
                } else {
                    Accept(suggestion);
                }
                Focus();
            }, "adm-sug").In(suggestionHost);
            AdminText.Plain(value, "adm-sug__value").In(chip);
            // The label follows the value on the same line; hidden when empty.
            if (!string.IsNullOrEmpty(label)) {
                AdminText.Plain(label, "adm-sug__label").In(chip);
            }
            suggestionChips.Add(chip);
        }

        void MarkSuggestion() {
            // The highlighted index comes from cliPick, the palette's matchIndex or
            // suggestionIndex, depending on the state.
            int keep = Cli ? cliPick : (command == null ? matchIndex : suggestionIndex);
            for (int i = 0; i < suggestionChips.Count; ++i) {
                suggestionChips[i].EnableInClassList("adm-sug--on", i == keep);
            }
            if (keep < 0 || keep >= suggestionChips.Count) {
                return;
            }
            Button chip = suggestionChips[keep];
            // Scrolling is deferred, and skipped if the chip has been removed by then.
            suggestionStrip.schedule.Execute(() => {
                if (chip.panel != null) {
                    suggestionStrip.ScrollTo(chip);
                }
            });
        }

        static Button Quiet(Button button) {
            button.focusable = false;
            return button;
        }

        // ── CLI mode ────────────────────────────────────────────────────────
        // A submitted line is parsed into values with the same tokeniser and
        // rules the step flow uses.

        /// <summary>No editing state can outlive a line it was written against.</summary>
        void CliForget() {
            cliHistory = -1;
            cliDraft = "";
            cliArmed = false;
            cliCandidates = new List<AdminSuggestion>();
            cliPick = -1;
            cliHead = "";
            cliCycle = null;
        }

        /// <summary>The field changed some other way (Back, a catalogue refresh): redraw.</summary>
        void CliRefresh() {
            cliCycle = null;
            CliHint();
            CliRequest(immediate: true, then: null);
        }

        /// <summary>Escape in CLI mode: disarm, else clear the line.</summary>
        bool CliStepBack() {
            if (cliArmed) {
                cliArmed = false;
                RefreshRun();
                CliHint();
                return true;
            }
            if (Input.Value.Length == 0) {
                return false;
            }
            CliForget();
            SetField("");
            CliRefresh();
            return true;
        }

        /// <summary>Any edit supersedes an armed confirmation and stops history browsing.</summary>
        void CliTyped() {
            cliHistory = -1;
            cliCycle = null;
            if (cliArmed) {
                cliArmed = false;
                RefreshRun();
            }
            CliHint();
            CliRequest(immediate: false, then: null);
        }

        /// <summary>Load a past command into the line, rebuilt from its values.</summary>
        void CliLoad(AdminCommandDef def, AdminHistory.Entry entry) {
            CliForget();
            int loadedIndex;
            bool loadedOpen;
            string loaded = AdminRules.CliLine(def, entry.Values, out loadedIndex, out loadedOpen);
            SetField(loadedOpen ? loaded + " " : loaded);
            RefreshRun();
            CliRefresh();
        }

        /// <summary>
        /// Where the field's content falls in the grammar: the resolved
        /// command (null while the first word is unfinished), the completed
        /// words before the active word, the active argument's index (-1
        /// while the command itself is being typed), the word under the
        /// caret, and the line up to where that word begins.
        /// </summary>
        void CliContext(string line, out AdminCommandDef def, out List<string> before,
            out int argIndex, out string partial, out string head) {
            List<string> words = AdminRules.Tokenize(line, out bool closed);
            // The head ends where the last word BEGINS — its quote for a
            // quoted word or its first letter for a bare one.
            int wordStart = line.Length;
            bool quoted = false;
            bool inWord = false;
            for (int i = 0; i < line.Length; ++i) {
                char c = line[i];
                // A quote toggles quoting, and whitespace inside quotes does not end a word.
                if (c != '"' && char.IsWhiteSpace(c) && !quoted) {
                    inWord = false;
                    continue;
                }
                if (!inWord) {
                    inWord = true;
                    wordStart = i;
                }
                if (c == '"') {
                    quoted = !quoted;
                }
            }
            // When Tokenize's flag is set, the last word is the one under the caret: it becomes
            // partial and is not counted as completed. Otherwise the caret is on a new, empty word
            // and the whole line is head.
            partial = closed ? words[words.Count - 1] : "";
            // For `give "iron sword` the last word begins at the quote, so head is `give ` and the
            // candidate replaces everything after it.
            head = closed ? line.Substring(0, wordStart) : line;
            int completed = closed ? words.Count - 1 : words.Count;
            def = completed > 0 ? Find(words[0]) : null;
            // before is null only while no word is completed; callers use that to tell the command
            // word is being typed. With one unfinished word, completed is 0 and before is null.
            before = completed > 0 ? words.GetRange(1, completed - 1) : null;
            argIndex = -1;
            if (def != null) {
                AdminRules.Assign(def, before, out _, out argIndex);
            }
        }

        /// <summary>Run the line, or answer help locally.</summary>
        void CliSubmit() {
            List<string> tokens = AdminRules.Tokenize(Input.Value, out _);
            if (tokens.Count == 0) {
                return; // the empty prompt runs nothing and records nothing
            }
            // The trimmed line is what Run reports for unknown commands.
            string run = Input.Value.Trim();
            string cmd = tokens[0];
            List<string> args = tokens.GetRange(1, tokens.Count - 1);
            // help and ? are answered locally and never recorded in history.
            if (cmd == "help" || cmd == "?") {
                // Answered from the command catalogue on this side.
                AdminResult helped = CliHelp(args);
                CliClear();
                Local?.Invoke(run, helped);
                return;
            }
            AdminCommandDef typed = Find(cmd);
            // Commands that need confirmation take a second Enter.
            if (typed != null && typed.Confirm && !cliArmed) {
                cliArmed = true;
                RefreshRun();
                CliHint();
                return;
            }
            AdminHistory.Entry entry = null;
            // Unknown commands are still raised through Run with the raw words, the trimmed line
            // and a null entry. Known ones are recorded, and their line is rebuilt by
            // AdminRules.Line.
            if (typed != null) {
                string[] strings = AdminRules.FromTokens(typed, args);
                history.Add(typed, strings);
                entry = history[history.Count - 1];
                run = AdminRules.Line(typed, strings);
            }
            CliClear();
            Run?.Invoke(cmd, args, run, entry);
        }

        /// <summary>Empty the field after a submission.</summary>
        void CliClear() {
            CliForget();
            SetField("");
            RefreshRun();
            CliRefresh();
            Changed?.Invoke();
        }

        /// <summary>↑/↓ over remembered lines; ↓ past the newest restores what was being typed.</summary>
        void CliBrowse(int direction) {
            int at = cliHistory;
            while (true) {
                if (direction < 0) {
                    at = at == -1 ? history.Count - 1 : at - 1;
                    if (at < 0) {
                        return;
                    }
                } else {
                    if (at == -1) {
                        return;
                    }
                    at++;
                }
                string line;
                if (at >= history.Count) {
                    // ↓ past the newest returns to the saved draft and ends browsing.
                    at = -1;
                    line = cliDraft;
                } else {
                    AdminCommandDef def = Find(history[at].Command);
                    if (def == null) {
                        continue; // gone since then: skip it
                    }
                    bool open;
                    int loadedIndex;
                    string loaded = AdminRules.CliLine(def, history[at].Values,
                        out loadedIndex, out open);
                    line = open ? loaded + " " : loaded;
                }
                // The draft is saved only when leaving it, so stepping through several entries
                // does not overwrite it.
                if (cliHistory == -1) {
                    cliDraft = Input.Value; // remember what was being typed
                }
                cliHistory = at;
                cliArmed = false;
                SetField(line);
                RefreshRun();
                CliRefresh();
                return;
            }
        }

        // Candidates for the word under the caret.  Every request takes a
        // new sequence number, and results for a stale request are dropped.
        void CliRequest(bool immediate, Action then) {
            int seq = ++completeSeq;
            debounce?.Pause();
            string line = Input.Value;
            if (immediate) {
                Ask();
            } else {
                debounce = InputRow.schedule.Execute(() => Ask()).StartingIn(DebounceMs);
            }

            void Ask() {
                if (seq != completeSeq || !Cli || Input.Value != line) {
                    return;
                }
                CliContext(line, out AdminCommandDef def, out List<string> before,
                    out int argIndex, out string partial, out string head);
                if (before == null) {
                    // The command word itself is being typed.
                    OnCandidates(head, CliCommands(partial));
                    return;
                }
                if (def == null) {
                    // An unknown command has no argument catalogue.
                    OnCandidates(head, null);
                    return;
                }
                backend.Complete(def, argIndex, before, partial, true,
                    found => OnCandidates(head, found));
            }

            void OnCandidates(string head, List<AdminSuggestion> found) {
                if (seq != completeSeq || !Cli) {
                    return; // something newer exists, or CLI mode was left
                }
                cliCandidates = found ?? new List<AdminSuggestion>();
                cliPick = -1;
                cliHead = head;
                RenderSuggestions();
                then?.Invoke();
            }
        }

        /// <summary>
        /// Command names for the first word: with nothing typed, the most
        /// used first; then prefix matches, then contained matches, in
        /// catalogue order.
        /// </summary>
        List<AdminSuggestion> CliCommands(string prefix) {
            List<AdminSuggestion> found = new List<AdminSuggestion>();
            HashSet<string> seen = new HashSet<string>();
            void Take(AdminCommandDef def) {
                // At most 20 names are kept, and a command already taken by an earlier pass is not
                // added again.
                if (found.Count >= AdminBackend.SuggestionLimit || !seen.Add(def.Name)) {
                    return;
                }
                found.Add(new AdminSuggestion(def.Name, "", false));
            }
            // With an empty prefix every name passes the prefix check, so the frequent names lead
            // and the catalogue follows.
            if (prefix.Length == 0) {
                foreach (string name in history.Frequent(FrequentShown)) {
                    AdminCommandDef def = Find(name);
                    if (def != null) {
                        Take(def);
                    }
                }
            }
            foreach (AdminCommandDef def in backend.Commands) {
                if (def.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
                    Take(def);
                }
            }
            // Contained matches come after all prefix matches.
            foreach (AdminCommandDef def in backend.Commands) {
                if (def.Name.IndexOf(prefix, StringComparison.OrdinalIgnoreCase) >= 0) {
                    Take(def);
                }
            }
            return found;
        }

        /// <summary>Tab cycles the candidates (wrapping) while the line is what the last cycle produced; otherwise it requests them first.</summary>
        void CliTab(int direction) {
            if (cliCycle != null && cliCycle == Input.Value && cliCandidates.Count > 0) {
                // With three candidates, Tab from pick 2 gives (2 + 1 + 3) % 3 = 0, and Shift+Tab
                // from pick 0 gives 2.
                CliApply((Math.Max(cliPick, 0) + direction + cliCandidates.Count)
                    % cliCandidates.Count, false);
                return;
            }
            // Otherwise candidates are fetched first. Tab then takes the first and Shift+Tab the
            // last.
            CliRequest(immediate: true, then: () => {
                if (cliCandidates.Count > 0) {
                    CliApply(direction > 0 ? 0 : cliCandidates.Count - 1, false);
                }
            });
        }

        /// <summary>
        /// Apply a candidate, quoted when it has to be.  A final pick (or the
        /// only candidate) gets the trailing space.
        /// </summary>
        void CliApply(int pick, bool final) {
            if (pick < 0 || pick >= cliCandidates.Count) {
                return;
            }
            string line = cliHead + AdminRules.Quote(cliCandidates[pick].Value);
            // A single candidate is always applied as final.
            final = final || cliCandidates.Count == 1;
            cliHistory = -1;
            cliArmed = false;
            RefreshRun();
            if (final) {
                // A final pick gets a trailing space and a fresh request, which moves completion
                // on to the next word.
                SetField(line + " ");
                CliRefresh();
                return;
            }
            cliPick = pick;
            cliCycle = line; // exactly what the field is about to hold
            SetField(line);
            MarkSuggestion();
            CliHint();
        }

        void CliHint() {
            string line = Input.Value;
            CliContext(line, out AdminCommandDef def, out _, out int argIndex, out _, out _);
            List<string> tokens = AdminRules.Tokenize(line, out _);
            bool sensitive = def != null && argIndex >= 0 && AdminRules.Hidden(def.Args[argIndex]);
            if (def != null) {
                // The line is masked when any sensitive value already on it
                // is filled, not only the one being typed.
                string[] completed = AdminRules.FromTokens(def, tokens.GetRange(1, tokens.Count - 1));
                for (int i = 0; i < completed.Length; ++i) {
                    sensitive |= completed[i].Length > 0 && AdminRules.Hidden(def.Args[i]);
                }
            }
            Input.Field.isPasswordField = sensitive;
            if (cliArmed) {
                // The sentence names the first typed word.
                SetHint(ConfirmText(tokens.Count > 0 ? tokens[0] : ""), "warn");
                return;
            }
            if (def == null) {
                SetHint(line.Trim().Length == 0
                    ? I18n.T(touch ? "ui.admin.cli.hint.touch" : "ui.admin.cli.hint")
                    : "", "");
                return;
            }
            string hint = AdminText.Syntax(def);
            if (argIndex >= 0 && argIndex < def.Args.Count) {
                hint += "   ·   " + def.Args[argIndex].Name + ": " + AdminText.HintLine(def.Args[argIndex]);
            } else if (def.Args.Count == 0) {
                hint += "   ·   " + def.Description;
            }
            SetHint(hint, "");
        }

        /// <summary>
        /// help / ?: the whole catalogue grouped by topic, or one command's
        /// syntax, description, examples and arguments.
        /// </summary>
        AdminResult CliHelp(List<string> args) {
            StringBuilder text = new StringBuilder();
            if (args.Count > 0) {
                AdminCommandDef def = Find(args[0]);
                if (def == null) {
                    // An unknown name answers with Ok false and the empty-search message.
                    return new AdminResult { Ok = false, Text = I18n.T("ui.admin.empty.search", ("query", args[0])) };
                }
                text.Append(AdminText.Syntax(def)).Append('\n').Append(def.Description);
                foreach (string example in def.Examples) {
                    text.Append('\n').Append(I18n.T("ui.admin.exampleShort", ("line", example)));
                }
                // Argument names are padded the same way, to the longest name plus two.
                int optionWidth = 0;
                foreach (AdminArg arg in def.Args) {
                    optionWidth = Math.Max(optionWidth, arg.Name.Length);
                }
                foreach (AdminArg arg in def.Args) {
                    text.Append("\n  ").Append(arg.Name.PadRight(optionWidth + 2)).Append(AdminText.HintLine(arg));
                }
                return new AdminResult { Ok = true, Text = text.ToString() };
            }
            if (backend.Commands.Count == 0) {
                return new AdminResult { Ok = false, Text = I18n.T("ui.admin.empty.commands") };
            }
            // Names are padded to the longest plus two. With "ban" and "teleport", the width is 8
            // and each name fills 10 columns.
            int width = 0;
            foreach (AdminCommandDef def in backend.Commands) {
                width = Math.Max(width, def.Name.Length);
            }
            string lastTopic = null;
            foreach (AdminCommandDef def in backend.Commands) {
                // A topic header starts whenever the topic changes, so grouping follows catalogue
                // order.
                if (def.Topic != lastTopic) {
                    lastTopic = def.Topic;
                    string description = "";
                    foreach (AdminTopic topic in backend.Topics) {
                        if (topic.Id == lastTopic) {
                            description = topic.Description;
                        }
                    }
                    if (text.Length > 0) {
                        text.Append("\n\n");
                    }
                    text.Append(def.TopicName.ToUpperInvariant());
                    if (description.Length > 0) {
                        text.Append(" — ").Append(description);
                    }
                }
                text.Append("\n  ").Append(def.Name.PadRight(width + 2)).Append(def.Description);
            }
            return new AdminResult { Ok = true, Text = text.ToString() };
        }
    }
}
