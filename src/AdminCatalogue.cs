using System;
using System.Collections.Generic;
using System.Text;

namespace Selbevan.Client
{
    /// <summary>
    /// One category of the command catalogue: its order in the list, a stable identity, its two text keys and their resolved words.
    /// </summary>
    public sealed class AdminTopic
    {
        /// <summary>
        /// Its place in the list. <see cref="Name"/> and <see cref="Description"/> hold the already-resolved words for the two keys.
        /// </summary>
        public int Order;
        public string Id = "";
        public string NameKey = "";
        public string DescriptionKey = "";
        public string Name = "";
        public string Description = "";
    }

    /// <summary>
    /// One argument of a command: its token, its type, and how the operator is meant to supply it.
    /// </summary>
    public sealed class AdminArg
    {
        public string Name = "";
        public AdminArgType Type;
        public bool Required = true;

        public bool Strict;

        /// Restricts the values the server accepts.
        public readonly List<string> Choices = new List<string>();

        public string Default = "";

        /// <summary>
        /// Swallows everything typed after it.
        /// </summary>
        public bool Rest;

        /// <summary>
        /// Presence-sets rather than value-sets; shown with a trailing ellipsis in the usage line.
        /// </summary>
        public bool Flag;

        /// <summary>The key of the hint shown for this argument.</summary>
        public string HintKey = "";

        public string RawUsage = "";

        /// A number's measuring unit.
        public string Unit = "";
    }

    /// <summary>
    /// One command: its token, its description, and the arguments with which it must be supplied.
    /// </summary>
    public sealed class AdminCommandDef
    {
        /// <summary>
        /// Its place among every command.
        /// </summary>
        public int Order;
        public string Name = "";
        public string Topic = "";
        public string Description = "";
        public readonly List<AdminArg> Args = new List<AdminArg>();
        public AdminRole MinRole;

        public string TopicName = "";

        public string DescriptionKey = "";

        /// <summary>
        /// The command's example lines, each a whole line as an operator would type it; the first is the one shown where only one fits.
        /// </summary>
        public readonly List<string> Examples = new List<string>();
        /// <summary>
        /// Empty when the command has no examples.
        /// </summary>
        public string Example => Examples.Count > 0 ? Examples[0] : "";

        public bool Confirm;

        /// <summary>
        /// The server's own description and usage line, used instead of the catalogue's where given.
        /// </summary>
        public string ServerDescription = "";
        public string ServerUsage = "";
        public string MinRoleToken = "";

        /// <summary>
        /// The usage line: the server's own when it gave one, else built from the arguments, with required ones in angle brackets and optional ones
        /// in square brackets.
        /// </summary>
        public string Usage()
        {
            // A server-given usage line replaces the built one whole.
            if (ServerUsage.Length > 0)
                return ServerUsage;

            var builder = new StringBuilder();
            foreach (var arg in Args)
            {
                if (builder.Length > 0) builder.Append(' ');
                builder.Append(arg.Required ? '<' : '[')
                    .Append(arg.Name)
                    .Append(arg.Flag ? " …" : "")
                    .Append(arg.Rest ? "..." : "")
                    .Append(arg.Required ? '>' : ']');
            }

            return builder.ToString();
        }
    }

    /// <summary>
    /// One candidate the console's autocomplete can show for an argument: the value that would be inserted, an optional display label that
    /// differs from it, and whether it comes from recent use.
    /// </summary>
    public readonly struct AdminSuggestion
    {
        public AdminSuggestion(string value, string label = "", bool recent = false)
        {
            // Null becomes empty so readers never see a null string.
            Value = value ?? "";
            Label = label ?? "";
            Recent = recent;
        }

        public readonly string Value;
        public readonly string Label;
        public readonly bool Recent;
    }
}
