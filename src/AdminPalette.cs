using System;
using System.Collections.Generic;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>
    /// The left-hand list of the admin console: commands grouped by topic, topic
    /// intros, and earlier lines to recall.
    ///
    /// The selected row opens DIRECTLY BELOW ITSELF: syntax, examples and every
    /// parameter in its own hint-row.
    /// </summary>
    public sealed class AdminPalette
    {
        /// <summary>A topic's block in the list: title, description, its
        /// commands and its recalled lines.</summary>
        public sealed class Section
        {
            public string Title = "";
            public string Description = "";
            public readonly List<AdminCommandDef> Commands = new List<AdminCommandDef>();
            /// <summary>
            /// Each pair holds the history entry to recall and the line shown for it.
            /// </summary>
            public readonly List<(AdminHistory.Entry, string)> Lines = new List<(AdminHistory.Entry, string)>();
        }

        public event Action<AdminCommandDef> Chosen;
        public event Action<AdminHistory.Entry> Recalled;

        public readonly ScrollView Root;

        private readonly Dictionary<AdminCommandDef, VisualElement> rows = new Dictionary<AdminCommandDef, VisualElement>();
        /// <summary>
        /// selected and detail are always set and cleared together by Select.
        /// </summary>
        private VisualElement selected;   // the row that is open right now
        private VisualElement detail;     // its detail pane, parked directly beneath

        public AdminPalette()
        {
            Root = K.Scroll("adm-list");
        }

        public void Show(IList<Section> sections, AdminCommandDef current, string query, AdminRole viewer,
            bool serverListedAny)
        {
            Root.Clear();
            rows.Clear();
            // Rows are rebuilt, so the old references would point to removed elements.
            selected = detail = null;

            bool any = false;
            foreach (var section in sections) any |= section.Commands.Count > 0;
            // Sections holding only recalled lines still count as empty here.
            if (!any)
            {
                // Two different reasons, two different sentences: the server
                // listed nothing at all, versus a filter that simply matched nothing.
                K.Empty(!serverListedAny
                    ? I18n.T("ui.admin.empty.commands")
                    : I18n.T("ui.admin.empty.search", ("query", query))).In(Root).enableRichText = false;
                return;
            }

            foreach (var section in sections)
            {
                // A topic with nothing in it gets no header.
                if (section.Commands.Count == 0 && section.Lines.Count == 0) continue;

                VisualElement header = K.Col("adm-topic").In(Root);
                AdminText.Plain(section.Title, "adm-topic__name").In(header);
                if (section.Description.Length > 0) AdminText.Plain(section.Description, "adm-topic__desc").In(header);

                // The user's own lines first, so what was typed is found.
                foreach (var (entry, line) in section.Lines)
                {
                    // Copied to a local so the click handler gets this entry and not the
                    // deconstructed loop variable.
                    var typed = entry;
                    var lineButton = AdminText.RowButton(() => Recalled?.Invoke(typed), "adm-row").In(Root);
                    AdminText.Plain(line, "adm-row__line").In(lineButton);
                }

                foreach (var def in section.Commands)
                {
                    // Captured per row so each click reports its own command.
                    var captured = def;
                    var button = AdminText.RowButton(() => Chosen?.Invoke(captured), "adm-row").In(Root);
                    button.Add(AdminText.Plain(def.Name, "adm-row__name"));
                    button.Add(AdminText.Plain(def.Description, "adm-row__desc"));
                    // The role a command needs shows only to viewers from
                    // Gamemaster up, and only for commands above Moderator.
                    if (viewer >= AdminRole.GameMaster && viewer != AdminRole.Unknown
                        && def.MinRole > AdminRole.Moderator && def.MinRole != AdminRole.Unknown)
                    {
                        button.Add(K.Badge(AdminBackend.RoleText(def.MinRoleToken), K.BadgeTone.Neutral).Cls("ml-8", "no-shrink"));
                    }
                    // Commands that ask for confirmation carry a warning sign.
                    if (def.Confirm) button.Add(K.Icon("triangle-alert", 14f, Theme.TextMuted).Cls("ml-8"));
                    // A command listed in two sections keeps only its last row, which is the one
                    // Select opens.
                    rows[def] = button;
                }
            }

            // The selection is restored after rebuilding. A current command that is now filtered
            // out opens nothing.
            Select(current);
        }

        /// <summary>Opens the detail pane directly under its own row.</summary>
        public void Select(AdminCommandDef def)
        {
            selected?.RemoveFromClassList("adm-row--on");
            // The previous pane is removed first, so there is never more than one pane in the
            // list.
            detail?.RemoveFromHierarchy();
            selected = detail = null;

            if (def == null || !rows.TryGetValue(def, out var row)) return;

            selected = row;
            row.AddToClassList("adm-row--on");
            detail = Detail(def);
            // Inserted directly after its own row in the same scroll list, so it appears under
            // that row.
            Root.Insert(Root.IndexOf(row) + 1, detail);

            // Make sure the pair is actually on screen: a long topic description
            // above it would otherwise leave the pane perfectly placed and
            // completely out of sight.
            Root.schedule.Execute(() =>
            {
                // Skipped if the list was rebuilt or another row was selected before this ran.
                if (row.panel != null && selected == row) Root.ScrollTo(row);
            });
        }

        private static VisualElement Detail(AdminCommandDef def)
        {
            var box = K.Col("adm-detail");

            var syntax = K.Row("adm-detail__line").In(box);
            K.Text(I18n.T("ui.admin.syntax"), "adm-detail__key").In(syntax);
            AdminText.Plain(AdminText.Syntax(def), "adm-detail__mono").In(syntax);

            for (int i = 0; i < def.Examples.Count; i++)
            {
                var line = K.Row("adm-detail__line").In(box);
                // Only the first example line gets the label; the rest keep an empty key cell so
                // the columns stay aligned.
                K.Text(i == 0 ? I18n.T("ui.admin.example") : "", "adm-detail__key").In(line);
                AdminText.Plain(def.Examples[i], "adm-detail__mono").In(line);
            }

            // One hint-row per parameter.
            foreach (var arg in def.Args)
            {
                var line = K.Row("adm-detail__line").In(box);
                AdminText.Plain(arg.Name, "adm-detail__key", "adm-detail__key--arg").In(line);
                AdminText.Plain(AdminText.HintLine(arg), "adm-detail__hint").In(line);
            }
            // Commands with no arguments show a single note instead.
            if (def.Args.Count == 0)
            {
                K.Text(I18n.T("ui.admin.noArgs"), "adm-detail__hint").In(box);
            }

            return box;
        }
    }

    /// <summary>Display-only strings derived from <see cref="AdminArg"/>. Anything
    /// that DECIDES something lives in <see cref="AdminRules"/> — nothing here
    /// parses, matches or ranks.</summary>
    public static class AdminText
    {
        /// <summary>
        /// Most display types map to their own key. Definition ids share "DefId", reference ids
        /// share "RefId", and everything else uses its own name.
        /// </summary>
        private static string Kind(AdminArgType type) =>
            type == AdminArgType.Enum || type == AdminArgType.Bool || type == AdminArgType.Reason
            || type == AdminArgType.Secret || type == AdminArgType.Code || type == AdminArgType.Clan
                ? type.ToString()
                : AdminRules.NamesAThing(type) ? "DefId"
                : type == AdminArgType.EntityId || type == AdminArgType.StructureId || type == AdminArgType.MessageId
                    ? "RefId" : type.ToString();

        public static string TypeName(AdminArg arg) => I18n.T("ui.admin.type." + arg.Type);
        public static string Placeholder(AdminArg arg) => I18n.T("ui.admin.ph." + Kind(arg.Type));

        /// <summary>Plainly worded reason a value was refused; every numeric type
        /// shares the Number message.</summary>
        public static string Bad(AdminArg arg) => I18n.T("ui.admin.bad." +
            (AdminRules.Numeric(arg.Type) ? "Number" : arg.Type.ToString()));

        /// <summary>What the field expects, in plain words.</summary>
        public static string Hint(AdminArg arg)
        {
            // A hint key with no translation falls through to the usage text or the type hint.
            if (arg.HintKey.Length > 0 && I18n.Has(arg.HintKey)) return I18n.T(arg.HintKey);
            return arg.RawUsage.Length > 0 ? arg.RawUsage : I18n.T("ui.admin.hint." + Kind(arg.Type));
        }

        /// <summary>Everything the detail pane shows after the name, all of it in
        /// ONE text so a narrow row wraps instead of overflowing: unit, keywords,
        /// default, and whether it is optional.</summary>
        public static string HintLine(AdminArg arg)
        {
            string line = Hint(arg);
            if (arg.Unit.Length > 0) line += "  ·  " + (I18n.Has("ui.admin.unit." + arg.Unit) ? I18n.T("ui.admin.unit." + arg.Unit) : arg.Unit);
            // Keyword lists for yes/no and keyword fields are left out, since those choices make
            // up the field itself.
            if (arg.Choices.Count > 0 && arg.Type != AdminArgType.Enum && arg.Type != AdminArgType.Bool)
            {
                line += "  ·  " + I18n.T("ui.admin.keywords", ("values", string.Join(", ", arg.Choices)));
            }
            if (arg.Default.Length > 0) line += "  ·  " + I18n.T("ui.admin.default", ("value", arg.Default));
            if (!arg.Required) line += "  ·  " + I18n.T("ui.admin.optional");
            return line;
        }

        /// <summary>A value spelt back to the USER, a secret masked.</summary>
        public static string Shown(AdminArg arg, string value) =>
            AdminRules.Hidden(arg) && value.Length > 0 ? AdminRules.Mask : value;

        /// <summary>The command's name followed by its usage.</summary>
        public static string Syntax(AdminCommandDef def)
        {
            var usage = def.Usage();
            return usage.Length > 0 ? def.Name + " " + usage : def.Name;
        }

        /// <summary>A label whose text is shown verbatim — any command name or piece
        /// of server output is free to contain rich-text tags.</summary>
        public static Label Plain(string text, params string[] classes)
        {
            var label = K.Text(text, classes);
            // Server text and names may contain tags that must show as typed.
            label.enableRichText = false;
            return label;
        }

        /// <summary>A clickable palette row built as a PLAIN button, without the
        /// base <c>.unity-button</c> / <c>.unity-text-element</c> classes and with
        /// keyboard focus refused.</summary>
        public static Button RowButton(Action onClick, params string[] classes)
        {
            var button = new Button(onClick);
            // Not focusable, so keyboard focus stays in the console input.
            button.focusable = false;
            // Without these built-in classes the row takes only the palette's own styles.
            button.RemoveFromClassList("unity-button");
            button.RemoveFromClassList("unity-text-element");
            return button.Cls(classes);
        }
    }
}
