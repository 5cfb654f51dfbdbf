using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>
    /// The result feed inside the console: newest first and kept at sixty entries. A pending command draws as waiting, a timeout and an unsolicited
    /// reply draw as their own cases, and server errors draw with an icon and a translated note where one exists. Tables are capped, sortable and can
    /// be shown as text. All answer text is plain selectable text, and a code found in an answer gets its own copy button.
    /// </summary>
    public sealed class AdminFeed
    {
        /// <summary>
        /// Entries past sixty drop from the oldest end, so the feed never draws more than this many
        /// answers.
        /// </summary>
        private const int EntryLimit = 60;
        /// <summary>
        /// Only this many body rows are drawn per table; the rest are counted in a note under it.
        /// </summary>
        private const int RowLimit = 150;
        private const float CopiedSeconds = 1.2f;
        /// <summary>
        /// Matches two runs of five capitals or digits joined by a hyphen, as whole words; each
        /// distinct match gets a copy button.
        /// </summary>
        private static readonly Regex CodePattern = new Regex(@"\b[A-Z0-9]{5}-[A-Z0-9]{5}\b");

        /// <summary>The view to mount anywhere; it is plain layout, the owner decides where it lives.</summary>
        public readonly VisualElement Root;

        /// <summary>Raised after any change to how many entries the feed holds.</summary>
        public event Action CountChanged;

        /// <summary>Asks to run this again, already supplied and confirmed, instead of re-entering it; raised only for an entry that kept its pairs.</summary>
        public event Action<AdminHistory.Entry> Again;

        public int Count => entries.Count;

        private readonly List<Entry> entries = new List<Entry>();
        private readonly ScrollView scroll;
        private readonly Label empty;
        private bool cli;
        /// <summary>
        /// Read once at construction; touch layouts use taller table rows.
        /// </summary>
        private readonly bool touch = SelbevanApp.Touch;

        public AdminFeed()
        {
            // The empty note lives inside the scroll view and is removed when the first entry
            // arrives and put back on clear.
            Root = K.Box("adm-feed");
            scroll = K.Scroll().In(Root);
            empty = K.Empty("").In(scroll);
        }

        public void Retext()
        {
            empty.text = I18n.T(cli ? "ui.admin.empty.cli" : "ui.admin.empty.results");
        }

        public void SetCli(bool on)
        {
            // Redrawing every entry is only worth doing when the surface actually changes.
            if (on == cli)
                return;

            cli = on;
            Root.EnableInClassList("adm-feed--cli", cli);
            Retext();
            // Each entry redraws because the cli surface draws tables as raw text instead of a
            // grid.
            foreach (var entry in entries)
                Render(entry);
        }

        /// <summary>A line answered locally rather than by the server: still an entry, drawn the same way.</summary>
        public void AddLocal(string line, AdminResult result)
        {
            // Ticket zero never matches a resolve, so this entry can only be settled here.
            Add(0, line, null);
            entries[0].Result = result;
            Render(entries[0]);
        }

        public void Clear()
        {
            entries.Clear();
            scroll.Clear();
            // Clearing the scroll view also drops the empty note, so it is re-added to show the
            // empty state.
            scroll.Add(empty);
            CountChanged?.Invoke();
        }

        /// <summary>
        /// Notes a command about to be asked, drawn with the waiting treatment; the result is attached when it arrives. The ticket is what the result
        /// identifies it by. The recall is kept with the entry so its line can be sent again as it was supplied.
        /// </summary>
        public void Add(int ticket, string line, AdminHistory.Entry recall)
        {
            var entry = new Entry { Ticket = ticket, Line = line, Recall = recall };
            Build(entry);

            // The first entry replaces the empty note; later adds find it already detached.
            if (empty.parent != null)
                empty.RemoveFromHierarchy();

            // Newest goes to index zero in both the list and the view, keeping them in the same
            // order.
            entries.Insert(0, entry);
            scroll.Insert(0, entry.Box);

            // Trimming removes from the end, which holds the oldest entry.
            while (entries.Count > EntryLimit)
            {
                entries[entries.Count - 1].Box.RemoveFromHierarchy();
                entries.RemoveAt(entries.Count - 1);
            }

            // Jumps back to the top so the newly added entry is in view.
            scroll.scrollOffset = Vector2.zero;
            CountChanged?.Invoke();
        }

        /// <summary>
        /// Settles a ticketed entry, or adds an entry of its own marked as unsolicited when no entry carries the ticket.
        /// </summary>
        public void Resolve(int ticket, AdminResult result)
        {
            // Ticket zero always counts as unsolicited, even if a local entry also carries zero.
            var entry = ticket != 0 ? entries.Find(candidate => candidate.Ticket == ticket) : null;
            if (entry == null)
            {
                // An answer with no waiting entry still shows, under an unsolicited heading with
                // no recall.
                Add(0, I18n.T("ui.admin.unsolicited"), null);
                entry = entries[0];
            }

            entry.Result = result;
            Render(entry);
        }

        private void Build(Entry entry)
        {
            entry.Box = K.Box("adm-entry");

            var head = K.Row("adm-entry__head").In(entry.Box);
            entry.Icon = K.Icon("rotate-cw", 14f, Theme.TextMuted).Cls("mr-8").In(head);
            K.Text(">", "adm-entry__prompt").In(head);
            Plain(entry.Line, "adm-entry__cmd").In(head);
            // The time is taken when the entry is built, that is when the command is asked, not
            // when it is answered.
            K.Text(DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture), "adm-entry__time").In(head);
            // Again appears only when a recall was kept, so local and unsolicited entries never
            // offer it.
            if (entry.Recall != null) Quiet(K.Button(I18n.T("ui.admin.again"), () => Again?.Invoke(entry.Recall), K.Tone.Ghost, K.Size.S)).In(head);
            entry.Copy = Clip.Arm(Quiet(K.Button(I18n.T("ui.admin.copy"), () => CopyOut(entry), K.Tone.Ghost, K.Size.S)),
                () => TextOf(entry))
                .In(head);

            entry.Body = K.Box("adm-entry__body").In(entry.Box);

            Render(entry);
        }

        private void Render(Entry entry)
        {
            var result = entry.Result;
            // No result yet means waiting; every later check assumes result is set.
            var waiting = result == null;
            var late = !waiting && result.Kind == AdminResultKind.Timeout;
            var good = !waiting && result.Kind == AdminResultKind.Answer && result.Ok;
            // Anything that is neither waiting, a timeout nor an ok answer, including a failed
            // answer and a lost connection, draws as an error.
            var bad = !waiting && !late && !good;

            entry.Box.EnableInClassList("adm-entry--wait", waiting);
            entry.Box.EnableInClassList("adm-entry--late", late);
            entry.Box.EnableInClassList("adm-entry--ok", good);
            entry.Box.EnableInClassList("adm-entry--err", bad);

            entry.Icon.style.backgroundImage = K.Art(good ? "check" : waiting ? "rotate-cw" : "triangle-alert");
            K.SetIconTint(entry.Icon, good ? Theme.Success : bad ? Theme.Danger : late ? Theme.Warning : Theme.TextMuted);
            // Copy shows only for answers; waiting, timeout and lost entries have nothing worth
            // copying.
            entry.Copy.Show(!waiting && result.Kind == AdminResultKind.Answer);

            var body = entry.Body;
            // The body is rebuilt from scratch on every render, so sort and view toggles just call
            // Render again.
            body.Clear();

            if (waiting)
            {
                K.Text(I18n.T("ui.admin.waiting"), "adm-entry__note", "c-muted").In(body);
                return;
            }

            if (late)
            {
                K.Text(I18n.T("ui.admin.timeout", ("seconds", Mathf.RoundToInt(AdminBackend.TimeoutSeconds))), "adm-entry__note", "c-warning").In(body);
                return;
            }

            if (result.Kind == AdminResultKind.ConnectionLost)
            {
                K.Text(I18n.T("ui.admin.lost"), "adm-entry__note", "c-danger").In(body);
                return;
            }

            // The rule-derived code is preferred, falling back to the server's code when it has no
            // translation.
            var catalogued = AdminRules.TextCode(result);
            if (catalogued == null || !I18n.Has("adminResult." + catalogued))
                catalogued = result.Code;

            // Without a translation no note is drawn; the plain text still follows.
            if (!string.IsNullOrEmpty(catalogued) && I18n.Has("adminResult." + catalogued))
                K.Text(I18n.T("adminResult." + catalogued), "adm-entry__note", !result.Ok ? "c-danger" : catalogued == "reload_applied" ? "c-success" : "c-warning").In(body);

            // The cli surface skips the grid and the text toggle and shows the answer as sent.
            if (cli)
            {
                if (result.Text.Length == 0)
                    return;

                if (result.Table != null)
                    body.Add(Wide(result.Text, result.Ok));
                else
                    Plain(result.Text, "adm-entry__text", result.Ok ? "c-2" : "c-danger").In(body);

                Codes(body, result.Text);
                return;
            }

            // A table shown as text falls through to the plain text branch below.
            if (result.Table != null && !entry.AsText)
            {
                if (result.Table.Caption.Length > 0)
                    Plain(result.Table.Caption, "adm-entry__text", result.Ok ? "c-2" : "c-danger").In(body);

                if (result.Table.Rows.Count > 0)
                    body.Add(Table(entry));

                if (result.Table.Footer.Length > 0)
                    Plain(result.Table.Footer, "adm-entry__text", "c-muted").In(body);
            }
            else if (result.Text.Length > 0)
            {
                Plain(result.Text, "adm-entry__text", result.Ok ? "c-2" : "c-danger").In(body);
            }

            // Codes are scanned from the text even when a table is drawn, so copy buttons show in
            // both views.
            Codes(body, result.Text);

            if (result.Table != null)
            {
                Quiet(K.Button(I18n.T(entry.AsText ? "ui.admin.asTable" : "ui.admin.asText"), () =>
                    {
                        entry.AsText = !entry.AsText;
                        Render(entry);
                    }, K.Tone.Ghost, K.Size.S))
                    .Cls("adm-entry__toggle")
                    .In(body);
            }
        }

        /// <summary>
        /// The cli surface's answer body for a table: the server's text as it was sent, in one sideways-scrolling view.
        /// </summary>
        private static VisualElement Wide(string text, bool ok)
        {
            var scroll = new ScrollView(ScrollViewMode.Horizontal) { verticalScrollerVisibility = ScrollerVisibility.Hidden };
            scroll.Cls("adm-table", "d-hscroll");
            scroll.nestedInteractionKind = ScrollView.NestedInteractionKind.StopScrollDragPropagation;

            var label = Plain(text, "adm-entry__text", "adm-entry__text--wide", ok ? "c-2" : "c-danger").In(scroll);

            // Start from an estimate of one line per server line, then follow the label's measured height once it lays out.
            scroll.style.height = text.Split('\n').Length * 16f + 14f;
            label.RegisterCallback<GeometryChangedEvent>(evt =>
            {
                // Ignores the zero-height pass before layout so the estimate is not collapsed.
                if (evt.newRect.height > 1f)
                    scroll.style.height = evt.newRect.height + 14f;
            });

            return scroll;
        }

        private VisualElement Table(Entry entry)
        {
            var table = entry.Result.Table;
            var columns = table.Columns.Count;
            // A copy of the row list, so sorting never reorders the stored table.
            var rows = new List<List<string>>(table.Rows);

            // A sort reorders the drawn rows only, with each row's server position as the tie-break; the stored table is never changed.
            if (entry.SortColumn >= 0 && entry.SortColumn < columns)
            {
                var column = entry.SortColumn;
                var sign = entry.Descending ? -1 : 1;
                // Keyed by row reference, which is unique per row even when two rows hold equal
                // cells.
                var position = new Dictionary<List<string>, int>();
                for (var i = 0; i < rows.Count; i++)
                    position[rows[i]] = i;

                // List.Sort is not stable, so the original position breaks ties to keep equal rows
                // in server order.
                rows.Sort((a, b) =>
                {
                    var order = Compare(Cell(a, column), Cell(b, column)) * sign;
                    return order != 0 ? order : position[a].CompareTo(position[b]);
                });
            }

            // Every column takes the width its widest cell needs, within limits, and counts as numeric when every non-empty cell starts with a number.
            var widths = new float[columns];
            var numeric = new bool[columns];
            for (var c = 0; c < columns; c++)
            {
                // The header gets three extra characters of room, leaving space for the sort
                // arrow.
                var fit = table.Columns[c].Length + 3;
                // A table with no rows marks no column numeric.
                numeric[c] = table.Rows.Count > 0;
                // Widths and numeric flags come from all rows, not just the drawn ones, so they
                // stay the same when sorting.
                foreach (var row in table.Rows)
                {
                    var cell = Cell(row, c);
                    fit = Mathf.Max(fit, cell.Length);
                    if (cell.Length > 0 && !Number(cell, out _))
                        numeric[c] = false;
                }

                // At 7.3 points per character plus 22 padding, a 10-character column is 95 wide;
                // the result stays within 64 to 380.
                widths[c] = Mathf.Clamp(fit * 7.3f + 22f, 64f, 380f);
            }

            var headRow = touch ? 48f : 30f;
            var bodyRow = touch ? 32f : 26f;
            var shown = Mathf.Min(rows.Count, RowLimit);

            // The header and the body share one scrolling root, so each column sits at the same place in both.
            var scroll = new ScrollView(ScrollViewMode.Horizontal) { verticalScrollerVisibility = ScrollerVisibility.Hidden };
            scroll.Cls("adm-table", "d-hscroll");

            // Scroll drags stay in this view rather than moving outer scroll views.
            scroll.nestedInteractionKind = ScrollView.NestedInteractionKind.StopScrollDragPropagation;
            // Height is fixed from the drawn rows: 20 desktop rows give 30 + 20 × 26 + 10 = 560.
            scroll.style.height = headRow + shown * bodyRow + 10f;
            var wide = K.Col("no-shrink").In(scroll);

            var heading = K.Row("adm-tr", "adm-tr--head").In(wide);
            heading.style.height = headRow;
            for (var c = 0; c < columns; c++)
            {
                var index = c;
                var on = entry.SortColumn == c;
                var cell = Quiet(new Button(() =>
                {
                    // Clicking the sorted column flips its direction; clicking another column
                    // starts ascending.
                    entry.Descending = entry.SortColumn == index && !entry.Descending;
                    entry.SortColumn = index;
                    Render(entry);
                })).Cls("adm-th").In(heading);

                // Stripping the default button classes makes the header cell look like a table
                // cell.
                cell.RemoveFromClassList("unity-button");
                cell.RemoveFromClassList("unity-text-element");
                cell.EnableInClassList("adm-th--on", on);
                cell.style.width = widths[c];
                Plain(table.Columns[c], "adm-th__label").In(cell);

                if (on)
                    K.Icon(entry.Descending ? "arrow-down" : "arrow-up", 11f, Theme.TextPrimary).Cls("adm-th__arrow").In(cell);
            }

            for (var r = 0; r < shown; r++)
            {
                var row = K.Row("adm-tr").In(wide);
                row.style.height = bodyRow;
                if (r % 2 == 1)
                    row.AddToClassList("adm-tr--alt");

                for (var c = 0; c < columns; c++)
                {
                    var cell = Plain(Cell(rows[r], c), "adm-td").In(row);
                    cell.style.width = widths[c];
                    if (numeric[c])
                        cell.AddToClassList("adm-td--num");
                }
            }

            // The wrapper and the hidden-rows note are added only when rows were cut off.
            if (rows.Count <= shown)
                return scroll;

            var wrapper = K.Col();
            wrapper.Add(scroll);
            K.Text(I18n.T("ui.admin.moreRows", ("count", rows.Count - shown)), "adm-entry__note", "c-muted").In(wrapper);
            return wrapper;
        }

        private static string Cell(List<string> row, int column)
        {
            // Short rows and null cells read as empty, so ragged rows never throw.
            return column < row.Count ? row[column] ?? "" : "";
        }

        private static bool Number(string cell, out double value)
        {
            // Only the leading numeric run of a cell counts: "73%" reads as 73, while a run that does not parse ("1.2.3", a lone "-") is no number.
            var end = 0;
            while (end < cell.Length && (char.IsDigit(cell[end]) || cell[end] == '.' || (cell[end] == '-' && end == 0)))
                end++;

            value = 0;
            return end > 0 && double.TryParse(cell.Substring(0, end), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value);
        }

        private static int Compare(string a, string b)
        {
            // Two numeric cells compare by value, otherwise by case-insensitive text, so "9" comes
            // before "10" only when both read as numbers.
            return Number(a, out var left) && Number(b, out var right) ? left.CompareTo(right) : string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private void CopyOut(Entry entry)
        {
            // A waiting entry is never copied even though its button exists.
            if (entry.Result == null)
                return;

            Clip.Copy(TextOf(entry));
            K.SetButtonText(entry.Copy, I18n.T("ui.admin.copied"));
            // The label goes back to copy after 1.2 seconds.
            entry.Copy.schedule.Execute(() => K.SetButtonText(entry.Copy, I18n.T("ui.admin.copy"))).StartingIn((long)(CopiedSeconds * 1000));
        }

        private static string TextOf(Entry entry)
        {
            return entry.Result != null ? new StringBuilder("> ").Append(entry.Line).Append('\n').Append(entry.Result.Text).ToString() : ("> " + entry.Line);
        }

        /// <summary>Everything said so far, oldest first, as plain text.</summary>
        public string AllText()
        {
            var text = new StringBuilder();
            // Walks from the end because entries are stored newest first.
            for (var i = entries.Count - 1; i >= 0; i--)
            {
                if (text.Length > 0) text.Append("\n\n");
                text.Append(TextOf(entries[i]));
            }

            return text.ToString();
        }

        private static void Codes(VisualElement body, string text)
        {
            var matches = CodePattern.Matches(text);
            if (matches.Count == 0)
                return;

            var shown = new HashSet<string>();
            var codes = K.Box("adm-codes").In(body);
            foreach (Match match in matches)
            {
                // A code repeated in one answer gets only one row.
                if (!shown.Add(match.Value))
                    continue;

                var code = match.Value;
                var row = K.Row("adm-code").In(codes);
                Plain(code, "adm-code__text").In(row);
                // Declared first so the click handler can reach its own button.
                Button copy = null;
                copy = Clip.Arm(Quiet(K.Button(I18n.T("ui.admin.copy"), () =>
                {
                    Clip.Copy(code);
                    K.SetButtonText(copy, I18n.T("ui.admin.copied"));
                    copy.schedule.Execute(() => K.SetButtonText(copy, I18n.T("ui.admin.copy"))).StartingIn((long)(CopiedSeconds * 1000));
                }, K.Tone.Secondary, K.Size.S)), () => code).In(row);
            }
        }

        /// <summary>A control that never holds keyboard focus, so redrawing it cannot disturb focus.</summary>
        private static Button Quiet(Button button)
        {
            button.focusable = false;
            return button;
        }

        /// <summary>A selectable label that keeps rich-text markup literal: player names and codes must never be parsed as tags.</summary>
        private static Label Plain(string text, params string[] classes)
        {
            var label = K.Text(text, classes);
            label.enableRichText = false;
            label.selection.isSelectable = true;
            return label;
        }

        private sealed class Entry
        {
            public int Ticket;
            public string Line = "";
            public AdminHistory.Entry Recall;
            public AdminResult Result;
            public VisualElement Box;
            public VisualElement Icon;
            public VisualElement Body;
            public Button Copy;
            public int SortColumn = -1;
            public bool Descending;
            public bool AsText;
        }
    }
}
