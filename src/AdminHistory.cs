using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Selbevan.Client
{
    /// <summary>
    /// What the console has been used for, per signed-in identity: the recent commands with the values typed for them, and how often each command
    /// was used. Both are kept in player prefs under the identity's scope.
    /// </summary>
    public sealed class AdminHistory
    {
        public const int Limit = 50;
        /// <summary>
        /// Stored per scope, so each identity keeps its own history and counts.
        /// </summary>
        private const string KeyPrefix = "admin.history2.";
        private const string UsePrefix = "admin.usage.";

        /// <summary>
        /// One submitted command, with each argument's value, name and type up to the last filled argument. A value that must not be stored is kept empty.
        /// </summary>
        public sealed class Entry
        {
            public string Command = "";
            public readonly List<string> Values = new List<string>();
            public readonly List<string> Names = new List<string>();
            public readonly List<AdminArgType> Types = new List<AdminArgType>();
        }

        public int Count => entries.Count;
        public Entry this[int index] => entries[index];

        private readonly List<Entry> entries = new List<Entry>();
        private readonly Dictionary<string, int> uses = new Dictionary<string, int>();
        private string scope = "";

        /// <summary>Binds the console to an identity, loading what it recalls; an empty scope recalls nothing and remembers nothing.</summary>
        public void Use(string newScope)
        {
            // Null is treated as the empty scope; the same scope again keeps what is loaded.
            newScope ??= "";
            if (newScope == scope)
                return;

            scope = newScope;
            entries.Clear();
            uses.Clear();
            if (scope.Length == 0)
                return;

            foreach (var line in PlayerPrefs.GetString(KeyPrefix + scope, "").Split('\n'))
            {
                var entry = Parse(line);
                if (entry != null)
                    entries.Add(entry);
            }

            foreach (var line in PlayerPrefs.GetString(UsePrefix + scope, "").Split('\n'))
            {
                var pair = line.Split(FieldBreak);
                if (pair.Length == 2 && pair[0].Length > 0 && int.TryParse(pair[1], out var count) && count > 0)
                    uses[pair[0]] = count;
            }

            // With no stored counts, usage is rebuilt as one per recalled entry.
            if (uses.Count == 0)
            {
                foreach (var entry in entries)
                    uses[entry.Command] = uses.TryGetValue(entry.Command, out var c) ? c + 1 : 1;
            }
        }

        /// <summary>
        /// The commands used most, capped. Ties go to the one asked most recently and then to name order.
        /// </summary>
        public List<string> Frequent(int max)
        {
            var last = new Dictionary<string, int>();
            // Later indices are newer, so each command ends up with its newest position.
            for (var i = 0; i < entries.Count; i++)
                last[entries[i].Command] = i;

            var ranked = new List<string>(uses.Keys);
            ranked.Sort((a, b) =>
            {
                var byCount = uses[b].CompareTo(uses[a]);
                if (byCount != 0)
                    return byCount;

                // Commands counted but no longer in recent history rank as oldest.
                var ia = last.TryGetValue(a, out var ka) ? ka : -1;
                var ib = last.TryGetValue(b, out var kb) ? kb : -1;
                return ia == ib ? string.CompareOrdinal(a, b) : ib.CompareTo(ia);
            });

            if (ranked.Count > max)
                ranked.RemoveRange(max, ranked.Count - max);

            return ranked;
        }

        /// <summary>Records a command as typed; an identical command moves to the newest place rather than repeating.</summary>
        public void Add(AdminCommandDef def, IList<string> values)
        {
            var entry = new Entry { Command = def.Name };
            var last = AdminRules.LastFilled(values);
            // Arguments after the last filled one are not stored, so a trailing blank never makes
            // an entry differ.
            for (var a = 0; a <= last && a < def.Args.Count; a++)
            {
                var arg = def.Args[a];
                entry.Values.Add(AdminRules.Unstored(arg) || arg.Type == AdminArgType.Password || arg.Type == AdminArgType.Repeat ? "" : Clean(values[a]));
                entry.Names.Add(Clean(arg.Name));
                entry.Types.Add(arg.Type);
            }

            // Equality covers command and values only; names and types do not count.
            entries.RemoveAll(other => Same(other, entry));
            entries.Add(entry);
            // Oldest entries sit at index zero and go first once past fifty.
            while (entries.Count > Limit)
                entries.RemoveAt(0);

            uses[def.Name] = uses.TryGetValue(def.Name, out var prior) ? prior + 1 : 1;

            Save();
        }

        /// <summary>
        /// Previously typed values for a slot of the same type, newest first and unique: matched by argument name unless the type names a thing on
        /// its own. Unstored, boolean and enumerated slots have none.
        /// </summary>
        public IEnumerable<string> Recent(AdminArg arg, int max = 5)
        {
            if (AdminRules.Unstored(arg) || arg.Type == AdminArgType.Bool || arg.Type == AdminArgType.Enum)
                yield break;

            var byType = AdminRules.NamesAThing(arg.Type);
            var seen = new HashSet<string>();
            // Newest entries first, stopping once max distinct values are found.
            for (var h = entries.Count - 1; h >= 0 && seen.Count < max; h--)
            {
                var entry = entries[h];
                for (var i = 0; i < entry.Values.Count && seen.Count < max; i++)
                {
                    if (entry.Types[i] != arg.Type || entry.Values[i].Length == 0)
                        continue;

                    // Types that name a thing share values across argument names; other types need
                    // the same name.
                    if (!byType && entry.Names[i] != arg.Name)
                        continue;

                    if (seen.Add(entry.Values[i]))
                        yield return entry.Values[i];
                }
            }
        }

        private static bool Same(Entry a, Entry b)
        {
            if (a.Command != b.Command || a.Values.Count != b.Values.Count)
                return false;

            for (var i = 0; i < a.Values.Count; i++)
            {
                if (a.Values[i] != b.Values[i])
                    return false;
            }

            return true;
        }

        private static string Clean(string value)
        {
            // Both separators and line breaks become spaces so a value cannot split a stored line.
            return (value ?? "").Replace(FieldBreak, ' ').Replace(PartBreak, ' ').Replace('\n', ' ').Replace('\r', ' ');
        }

        private void Save()
        {
            // An empty scope never writes to player prefs.
            if (scope.Length == 0)
                return;

            var builder = new StringBuilder();
            foreach (var entry in entries)
            {
                if (builder.Length > 0) builder.Append('\n');
                builder.Append(entry.Command);

                for (var i = 0; i < entry.Values.Count; i++)
                    builder.Append(FieldBreak).Append((int)entry.Types[i]).Append(PartBreak).Append(entry.Names[i]).Append(PartBreak).Append(entry.Values[i]);
            }

            PlayerPrefs.SetString(KeyPrefix + scope, builder.ToString());

            var counts = new StringBuilder();
            foreach (var pair in uses)
            {
                if (counts.Length > 0) counts.Append('\n');
                // Counts use the same tab separator that loading splits on.
                counts.Append(pair.Key).Append(FieldBreak).Append(pair.Value);
            }

            PlayerPrefs.SetString(UsePrefix + scope, counts.ToString());
            PlayerPrefs.Save();
        }

        /// <summary>Separates the fields in a stored line, so no command or argument value may contain one.</summary>
        private const char FieldBreak = '\t';
        /// <summary>Separates a value's type, name and text within a field, so no value may contain one.</summary>
        private const char PartBreak = '\u001F';

        private static Entry Parse(string line)
        {
            if (string.IsNullOrEmpty(line))
                return null;

            var parts = line.Split(FieldBreak);
            if (parts[0].Length == 0)
                return null;

            var entry = new Entry { Command = parts[0] };

            for (var i = 1; i < parts.Length; i++)
            {
                var pair = parts[i].Split(PartBreak);
                // One bad field discards the whole line instead of loading a partial entry.
                if (pair.Length != 3 || !int.TryParse(pair[0], out var raw) || !Enum.IsDefined(typeof(AdminArgType), raw))
                    return null;

                var type = (AdminArgType)raw;
                entry.Types.Add(type);
                entry.Names.Add(pair[1]);

                // Values of these types are never recalled from storage.
                entry.Values.Add(type == AdminArgType.Password || type == AdminArgType.Repeat ? "" : pair[2]);
            }

            return entry;
        }
    }
}
