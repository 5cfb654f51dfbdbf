using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Selbevan.Client
{
    /// <summary>Rules the admin console's palette, fields and command line
    /// share: how values are normalised, checked, quoted and split into words,
    /// and how usage strings and server tables are read back.</summary>
    public static class AdminRules
    {
        public const string True = "on";
        public const string False = "off";

        /// <summary>Shown in place of a secret.</summary>
        public const string Mask = "******";

        /// <summary>
        /// Split with a null separator array splits on every whitespace character, so rest-of-line
        /// values and queries break on tabs and runs of spaces too.
        /// </summary>
        private static readonly char[] White = null;
        /// <summary>
        /// Compared after trimming and lowering, so any case of these words counts; an entry must
        /// be lower case to ever match.
        /// </summary>
        private static readonly string[] Yes = { "on", "true", "yes", "y", "ja", "j", "1", "an" };
        private static readonly string[] No = { "off", "false", "no", "n", "nein", "0", "aus" };

        /// <summary>
        /// Only a sign and a decimal point are allowed, always with the invariant culture: "1.5"
        /// and "-3" pass, while "1,5", "1e3", thousands separators and surrounding spaces do not.
        /// </summary>
        public static bool IsNumber(string value) => double.TryParse(
            value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out _);

        /// <summary>The word Command.parse accepts for a yes/no as text; null
        /// when it is neither.</summary>
        public static string ParseBool(string value)
        {
            // A null value is treated as empty, and empty matches neither list, so the result is
            // null.
            string word = (value ?? "").Trim().ToLowerInvariant();
            return Array.IndexOf(Yes, word) >= 0 ? True : Array.IndexOf(No, word) >= 0 ? False : null;
        }

        /// <summary>Masked wherever a command is spelt out again.</summary>
        public static bool Hidden(AdminArg arg) => arg.Type == AdminArgType.Secret;

        /// <summary>Additionally never stored.</summary>
        public static bool Unstored(AdminArg arg) =>
            arg.Type == AdminArgType.Secret || arg.Type == AdminArgType.Code;

        public static bool Numeric(AdminArgType type) =>
            type == AdminArgType.Number || type == AdminArgType.Duration
            || type == AdminArgType.EntityId || type == AdminArgType.StructureId
            || type == AdminArgType.MessageId;

        /// <summary>The spelling the server hands back, when the value is one of
        /// the declared keywords (any case).</summary>
        private static string Choice(AdminArg arg, string value)
        {
            // The first case-insensitive match wins, so two declared keywords that differ only in
            // case resolve to the earlier one.
            foreach (var candidate in arg.Choices)
            {
                if (string.Equals(candidate, value, StringComparison.OrdinalIgnoreCase)) return candidate;
            }
            return null;
        }

        /// <summary>What a value is saved under: empty for "not entered", the
        /// declared spelling for a keyword, the word the server parses for a
        /// yes/no, and the value itself otherwise — never invented.</summary>
        public static string Normalize(AdminArg arg, string value)
        {
            string current = (value ?? "").Trim();
            if (current.Length == 0) return "";
            string choice = Choice(arg, current);
            if (choice != null) return choice;
            // A yes/no word that is not recognised is kept as typed rather than dropped, so
            // WellFormed can still refuse it.
            return arg.Type != AdminArgType.Bool ? current : ParseBool(current) ?? current;
        }

        /// <summary>Whether a value can pass the server's own check: empty or a
        /// declared keyword always can, a numeric field needs a number, a yes/no
        /// without keywords needs on or off, and a keyword list with entries
        /// needs one of them.</summary>
        public static bool WellFormed(AdminArg arg, string value)
        {
            // Choices.Contains is case-sensitive, so a keyword passes here only in its declared
            // spelling; Normalize produces that spelling.
            if (string.IsNullOrEmpty(value) || arg.Choices.Contains(value)) return true;
            if (Numeric(arg.Type)) return IsNumber(value);
            // A yes/no field with declared keywords accepts only those keywords, not on or off; a
            // keyword list with no entries accepts anything.
            return arg.Type == AdminArgType.Bool ? arg.Choices.Count == 0 && (value == True || value == False)
                : arg.Type != AdminArgType.Enum || arg.Choices.Count == 0;
        }

        /// <summary>
        /// Whether Space ends the field and hands over to the next one. A
        /// rest-of-line value and free text take spaces as part of the value.
        /// </summary>
        public static bool SpaceEnds(AdminArg arg)
        {
            // A rest-of-line field keeps spaces whatever its type, so this check comes before the
            // type switch.
            if (arg.Rest) return false;
            switch (arg.Type)
            {
                case AdminArgType.Text:
                case AdminArgType.Reason:
                case AdminArgType.Secret:
                case AdminArgType.Code:
                case AdminArgType.Clan:
                case AdminArgType.ConfigKey:
                    return false;
            }
            return true;
        }

        /// <summary>Whether a field's type names a defined thing, rather than a
        /// number, free text, yes/no, keyword, secret or code.</summary>
        public static bool NamesAThing(AdminArgType type) => !Numeric(type)
            && type != AdminArgType.Text && type != AdminArgType.Bool
            && type != AdminArgType.Enum && type != AdminArgType.Secret && type != AdminArgType.Code;

        /// <summary>Index of the last non-empty value, -1 when none.</summary>
        public static int LastFilled(IList<string> values)
        {
            // Walks from the end so the first non-empty value found is the last one.
            for (int i = values.Count - 1; i >= 0; i--) if (!string.IsNullOrEmpty(values[i])) return i;
            return -1;
        }

        /// <summary>Index of the last non-empty *positional*, -1 when none.</summary>
        public static int LastPositional(AdminCommandDef def, IList<string> values)
        {
            // Bounded by both lengths, so a values list shorter or longer than the argument list
            // never indexes out of range.
            for (int i = Math.Min(values.Count, def.Args.Count) - 1; i >= 0; i--)
            {
                // Whitespace-only counts as empty here, unlike LastFilled, which only skips null
                // and "".
                if (!def.Args[i].Flag && !string.IsNullOrWhiteSpace(values[i])) return i;
            }
            return -1;
        }

        /// <summary>Wraps a value holding a space in double quotes, so the
        /// server's Command.parse takes it as ONE token. Double quotes inside
        /// are dropped, since they would change where the token ends.</summary>
        public static string Quote(string value)
        {
            if (value == null) value = "";
            // Only a plain space triggers quoting; a value holding a tab but no space is returned
            // unquoted.
            if (value.IndexOf(' ') < 0) return value;
            // For example, say "hi" there becomes "say hi there", still as one quoted token.
            return "\"" + value.Replace("\"", "") + "\"";
        }

        /// <summary>Words of a command's values as sent: a flag's name before its
        /// value, a rest-of-line value split into its words. With shown, the
        /// form for display instead: secrets masked, other values quoted unless
        /// they run to the end of the line.</summary>
        public static List<string> Words(AdminCommandDef def, IList<string> values, bool shown = false)
        {
            var words = new List<string>();
            for (int i = 0; i < def.Args.Count && i < values.Count; i++)
            {
                var arg = def.Args[i];
                string value = (values[i] ?? "").Trim();
                // Empty values are skipped entirely, so an empty flag does not even send its name.
                if (value.Length == 0) continue;
                if (arg.Flag) words.Add(arg.Name);
                if (shown)
                {
                    // A rest-of-line value is left unquoted because it already runs to the end of
                    // the line.
                    words.Add(Hidden(arg) ? Mask : arg.Rest ? value : Quote(value));
                    continue;
                }
                if (arg.Rest) words.AddRange(value.Split(White, StringSplitOptions.RemoveEmptyEntries));
                else words.Add(value);
            }
            return words;
        }

        /// <summary>Words of the values before <paramref name="index"/>, plus the
        /// flag's name when the field at that index is a flag.</summary>
        public static List<string> WordsBefore(AdminCommandDef def, IList<string> values, int index)
        {
            // Capped at values.Count, so an index past the end only copies what exists.
            var taken = new string[Math.Min(index, values.Count)];
            for (int i = 0; i < taken.Length; i++) taken[i] = values[i];
            var words = Words(def, taken);
            if (index < def.Args.Count && def.Args[index].Flag) words.Add(def.Args[index].Name);
            return words;
        }

        /// <summary>The command as it is shown again — masked, because that line
        /// is written down in clear text.</summary>
        public static string Line(AdminCommandDef def, IList<string> values)
        {
            var words = Words(def, values, shown: true);
            return words.Count > 0 ? def.Name + " " + string.Join(" ", words) : def.Name;
        }

        /// <summary>What a row-by-row console types until the cursor came to a
        /// stop — the line up to and including the LAST value actually in use,
        /// skipping secrets and, after the first empty positional, everything
        /// but flags.</summary>
        public static string CliLine(AdminCommandDef def, IList<string> values, out int last, out bool more)
        {
            var sb = new StringBuilder(def.Name);
            last = -1;
            more = false;
            bool stopped = false;
            for (int i = 0; i < def.Args.Count; i++)
            {
                var arg = def.Args[i];
                string value = i < values.Count ? (values[i] ?? "").Trim() : "";
                // A secret never reaches this line. After the first positional that is empty or
                // skipped, further positionals are held back too, since the server would assign
                // them to the wrong slot; flags still go through by name.
                if (value.Length == 0 || Hidden(arg) || stopped && !arg.Flag)
                {
                    more = true;
                    // Skipping a flag does not stop later positionals; only a skipped positional
                    // does.
                    stopped |= !arg.Flag;
                    continue;
                }
                if (arg.Flag) sb.Append(' ').Append(arg.Name);
                sb.Append(' ').Append(arg.Rest ? value : Quote(value));
                last = i;
            }
            return sb.ToString();
        }

        /// <summary>Words the way the server's Command.parse takes them apart:
        /// plain whitespace splits the line, a double-quoted group is ONE
        /// token with the quotes themselves swallowed, and an opening quote that
        /// is never closed means everything up to the end of the line is a
        /// single token.</summary>
        public static List<string> Tokenize(string line, out bool open)
        {
            var words = new List<string>();
            var sb = new StringBuilder();
            bool inQuotes = false;
            bool started = false;
            string source = line ?? "";
            for (int i = 0; i < source.Length; i++)
            {
                char c = source[i];
                if (c == '"')
                {
                    // The quote character itself is never added to the token. Setting started
                    // means "" still yields an empty token.
                    inQuotes = !inQuotes;
                    started = true;
                    continue;
                }
                if (char.IsWhiteSpace(c) && !inQuotes)
                {
                    // A run of whitespace yields no empty tokens, because started is reset after
                    // each split.
                    if (started) words.Add(sb.ToString());
                    sb.Clear();
                    started = false;
                    continue;
                }
                sb.Append(c);
                started = true;
            }
            if (started) words.Add(sb.ToString());
            // True whenever the line does not end in whitespace, so the last word is still open
            // for typing. That includes an unclosed quote.
            open = started;
            return words;
        }

        private static int Positional(AdminCommandDef def, int from)
        {
            for (int i = from; i < def.Args.Count; i++) if (!def.Args[i].Flag) return i;
            return -1;
        }

        private static int FlagNamed(AdminCommandDef def, string word)
        {
            for (int i = 0; i < def.Args.Count; i++)
            {
                // Flag names are matched case-sensitively and exactly.
                if (def.Args[i].Flag && def.Args[i].Name == word) return i;
            }
            return -1;
        }

        /// <summary>Walks the server's Command.parse over a line already cut
        /// into words and returns the value of every field: a flag's name opens
        /// its own field, other words fill the positional fields in order, and a
        /// rest-of-line field takes every word after it. <paramref name="last"/>
        /// is the field the last word went to, <paramref name="next"/> the field
        /// typing continues in.</summary>
        public static string[] Assign(AdminCommandDef def, IList<string> words,
            out int last, out int next)
        {
            var fields = new string[def.Args.Count];
            for (int i = 0; i < fields.Length; i++) fields[i] = "";
            int spot = Positional(def, 0);
            int rest = -1;
            last = -1;
            foreach (var word in words)
            {
                if (rest < 0)
                {
                    int flagged = FlagNamed(def, word);
                    if (flagged >= 0)
                    {
                        rest = last = flagged;
                        // A repeated flag resets its field, so the last occurrence wins.
                        fields[flagged] = "";
                        continue;
                    }
                    if (spot >= 0)
                    {
                        // A rest-of-line positional stays open and takes every following word,
                        // flag names included.
                        rest = def.Args[spot].Rest ? spot : -1;
                        last = spot;
                        fields[spot] = word;
                        spot = Positional(def, spot + 1);
                        continue;
                    }
                    // Words beyond the last positional field join the field
                    // filled last.
                    if (last >= 0) fields[last] += " " + word;
                    continue;
                }
                fields[rest] = fields[rest].Length > 0 ? fields[rest] + " " + word : word;
                last = rest;
                // A flag takes exactly one word and then closes; a rest-of-line field stays open.
                if (!def.Args[rest].Rest) rest = -1;
            }
            // Where typing continues: the field still open, else the next
            // positional field.
            next = rest >= 0 ? rest : spot;
            return fields;
        }

        /// <summary>Columns alone, for callers that keep no position.</summary>
        public static string[] FromTokens(AdminCommandDef def, IList<string> words)
        {
            return Assign(def, words, out _, out _);
        }

        // ----- the usage string → a model we can type into -----

        private static readonly Regex UsageToken = new Regex(@"<[^>]+>|\[[^\]]+\]|\S+",
            RegexOptions.Compiled);

        /// <summary>Placeholder prefixes and the id type each stands for.</summary>
        private static readonly (string, AdminArgType)[] Starts =
        {
            ("sector", AdminArgType.SectorId), ("ship", AdminArgType.ShipId),
            ("module", AdminArgType.ModuleId), ("design", AdminArgType.DesignId),
            ("quest", AdminArgType.QuestId), ("npc", AdminArgType.NpcId),
            ("resource", AdminArgType.ResourceId), ("ammo", AdminArgType.AmmoId),
            ("drone", AdminArgType.DroneId), ("ability", AdminArgType.AbilityId),
            ("recipe", AdminArgType.RecipeId), ("achievement", AdminArgType.AchievementId),
            ("talent", AdminArgType.TalentId), ("event", AdminArgType.WorldEventId),
            ("faction", AdminArgType.FactionId), ("clan", AdminArgType.Clan),
        };

        private static readonly string[] Texts = { "name", "text", "message", "note", "reason", "email", "kind", "tag" };
        private static readonly string[] Numbers = { "amount", "count", "value", "level", "x", "y", "minutes", "seconds", "hours", "days",
            "duration", "streak", "rank", "units", "limit", "n", "number", "points" };

        /// <summary>
        /// Splits a usage string into the model the palette and the console
        /// both type into. From the first token not shaped like the notation
        /// on, the rest comes back as ONE rest-of-line text, which is then typed
        /// exactly as before; a grammar this code does not know yet is never
        /// turned into fields it might get wrong.
        /// </summary>
        public static List<AdminArg> ParseUsage(string usage)
        {
            var result = new List<AdminArg>();
            if (string.IsNullOrWhiteSpace(usage)) return result;
            var tokens = UsageToken.Matches(usage);
            for (int t = 0; t < tokens.Count; t++)
            {
                string raw = tokens[t].Value;
                bool required = raw[0] == '<';
                bool group = raw[0] == '[';
                // A token matching \S+ that is not bracketed leaves inner empty, so it falls into
                // the trailing rest-of-line text below.
                string inner = required || group ? raw.Substring(1, raw.Length - 2).Trim() : "";
                bool rest = inner.EndsWith("...", StringComparison.Ordinal);
                if (rest) inner = inner.Substring(0, inner.Length - 3).Trim();
                // A "..." token counts only as the last token; one in the middle, a flag such as
                // [-f], or a bare word ends field parsing.
                bool trail = inner.Length > 0 && inner[0] != '-' && (!rest || t >= tokens.Count - 1);
                if (!trail)
                {
                    // The raw remainder of the usage string is kept so the hint can show it
                    // verbatim.
                    string line = usage.Substring(tokens[t].Index).Trim();
                    result.Add(new AdminArg { Name = "args", Type = AdminArgType.Text, Required = false, Rest = true, RawUsage = line });
                    break;
                }
                var arg = Guess(inner);
                arg.Required = required;
                arg.Rest = rest;
                result.Add(arg);
            }
            return result;
        }

        private static AdminArg Guess(string inner)
        {
            var arg = new AdminArg { Name = inner };
            var parts = inner.Split('|');
            bool typed = false;
            foreach (var raw in parts)
            {
                string part = raw.Trim();
                if (part.Length == 0) continue;
                // Only the first recognised alternative sets the type; later recognised ones
                // become keywords.
                if (!typed && Known(part, out var type))
                {
                    typed = true;
                    arg.Type = type;
                    continue;
                }
                // A single unrecognised name is not a keyword; it stays a typed or plain-text
                // placeholder.
                if (parts.Length > 1) arg.Choices.Add(part);
            }
            // Alternatives with no recognised type become a keyword list.
            if (!typed && parts.Length > 1) arg.Type = AdminArgType.Enum;
            return arg;
        }

        /// <summary>Placeholders the grammar spells exactly; any other word is
        /// not recognised and stays plain text.</summary>
        private static bool Known(string name, out AdminArgType type)
        {
            // Spaces and dashes become underscores, so "ship id" and "ship-id" both become
            // "ship_id".
            string key = name.ToLowerInvariant().Replace(' ', '_').Replace('-', '_');
            type = AdminArgType.Text;
            // Any key containing "password" counts as secret, while token and secret must match
            // exactly.
            if (key.Contains("password") || key == "token" || key == "secret") { type = AdminArgType.Secret; return true; }
            if (key == "code") { type = AdminArgType.Code; return true; }
            if (key == "character" || key == "player" || key == "target") { type = AdminArgType.Character; return true; }
            if (key == "account" || key == "username") { type = AdminArgType.Account; return true; }
            if (Array.IndexOf(Numbers, key) >= 0) { type = AdminArgType.Number; return true; }
            foreach (var (prefix, kind) in Starts)
            {
                // A prefix match is enough, so "ship_id", "shipyard" and "ships" all count as
                // ShipId. The table is checked in order.
                if (!key.StartsWith(prefix, StringComparison.Ordinal)) continue;
                type = kind;
                return true;
            }
            // An id of some kind, or one of the plain text placeholders.
            if (key == "id" || key.EndsWith("_id", StringComparison.Ordinal) || Array.IndexOf(Texts, key) >= 0) return true;
            return false;
        }

        private static bool Boundary(char c) => c == '-' || c == '_' || c == '.' || c == ' ';

        /// <summary>0..1500 — how well <paramref name="query"/> matches <paramref name="text"/>.
        /// An exact start beats a word start beats a scattered subsequence.</summary>
        public static int Fuzzy(string query, string text)
        {
            // An empty query keeps every item with the lowest non-zero score.
            if (query.Length == 0) return 1;
            if (string.IsNullOrEmpty(text)) return 0;
            int hit = text.IndexOf(query, StringComparison.OrdinalIgnoreCase);
            // Shorter names rank higher. For "ban": "ban" gives 1500-3=1497, and "banlist" gives
            // 1000-7=993.
            if (hit == 0) return (text.Length == query.Length ? 1500 : 1000) - Math.Min(text.Length, 200);
            // Later hits lose up to 100. For "list" in "ban-list", after a dash at 4: 700-4=696.
            if (hit > 0) return (Boundary(text[hit - 1]) ? 700 : 500) - Math.Min(hit, 100);

            int need = 0, score = 300, last = -1;
            for (int i = 0; i < text.Length && need < query.Length; i++)
            {
                if (char.ToLowerInvariant(text[i]) != char.ToLowerInvariant(query[need])) continue;
                // The first letter loses up to 40 for its offset, and each gap costs 4 per skipped
                // character, up to 40.
                score -= last < 0 ? Math.Min(i, 20) * 2 : Math.Min(i - last - 1, 10) * 4;
                if (i == 0 || Boundary(text[i - 1])) score += 12;
                last = i;
                need++;
            }
            // The score is at least 1, so a complete subsequence match always differs from no
            // match, which is 0.
            return need == query.Length ? Math.Max(score, 1) : 0;
        }

        /// <summary>Substring matching with a bonus at a word boundary — used for
        /// the topic and description.</summary>
        private static int Contains(string word, string text, int score)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            int hit = text.IndexOf(word, StringComparison.OrdinalIgnoreCase);
            if (hit < 0) return 0;
            return hit == 0 || Boundary(text[hit - 1]) ? score + 40 : score;
        }

        /// <summary>Score for a whole command row: every space-separated word must
        /// match somewhere, otherwise the command is dropped entirely.</summary>
        public static int Score(AdminCommandDef def, string query)
        {
            int score = 0;
            foreach (var raw in query.Split(White, StringSplitOptions.RemoveEmptyEntries))
            {
                // Name matches are tripled, so even a scattered name match can beat a topic or
                // description hit.
                int best = Math.Max(Fuzzy(raw, def.Name) * 3,
                                    Math.Max(Contains(raw, def.TopicName, 260), Contains(raw, def.Description, 120)));
                // Every query word must hit, otherwise the whole row scores 0.
                if (best == 0) return 0;
                score += best;
            }
            return score;
        }

        // ----- the console's tables, read back into what they hold -----

        private static readonly Regex CodeMark = new Regex(@"^([a-z][A-Za-z0-9_]+): ", RegexOptions.Compiled);
        /// <summary>
        /// Single spaces stay inside a cell, so cell text may contain words separated by one space.
        /// </summary>
        private static readonly Regex Cells = new Regex(@"\s{2,}|\t", RegexOptions.Compiled);

        /// <summary>The word a server-reported failure leads with, when there is
        /// one (`inUseByShip: …`) — read from the last line of a successful text
        /// reply, or from the whole of a failed one.</summary>
        public static string TextCode(AdminResult result)
        {
            // Only text replies are considered; null, other kinds and empty text give null.
            if (result == null || result.Kind != AdminResultKind.Text || string.IsNullOrEmpty(result.Text)) return null;
            var text = result.Text.Replace("\r", "").TrimEnd('\n');
            // When there is no newline, LastIndexOf returns -1 and the whole text is used.
            var after = result.Ok ? text.Substring(text.LastIndexOf('\n') + 1) : text;
            var match = CodeMark.Match(after);
            return match.Success ? match.Groups[1].Value : null;
        }

        /// <summary>Reads a server table back into its parts: `=`/`-` bars are
        /// decoration, cells split on two or more spaces or a tab, and every row
        /// must have as many cells as the header line — at least three.</summary>
        public static AdminTable DetectTable(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            var lines = new List<string>();
            foreach (var raw in text.Replace("\r", "").Split('\n'))
            {
                string line = raw.Trim();
                // Lines made only of bar characters are dropped as decoration.
                if (line.Length == 0 || line.Trim('-', '=', '+', '|', ' ').Length == 0) continue;
                lines.Add(line);
            }
            // A trailing error code isn't data.
            if (lines.Count > 1 && CodeMark.IsMatch(lines[lines.Count - 1])) lines.RemoveAt(lines.Count - 1);
            // A table needs a header and at least two rows.
            if (lines.Count < 3) return null;

            var table = new AdminTable();
            table.Columns.AddRange(Cells.Split(lines[0]));
            if (table.Columns.Count < 3) return null;
            for (int i = 1; i < lines.Count; i++)
            {
                var cells = Cells.Split(lines[i]);
                // A single ragged row rejects the whole table, so misaligned text is never shown
                // as a grid.
                if (cells.Length != table.Columns.Count) return null;
                table.Rows.Add(new List<string>(cells));
            }
            return table;
        }
    }
}
