using System.Collections.Generic;

namespace Selbevan.Client
{
    /// <summary>
    /// A parsed result, not a pre-rendered one, so that any surface can present it its own way.
    /// </summary>
    public sealed class AdminResult
    {
        public AdminResultKind Kind;
        public bool Ok;
        public AdminTable Table;
        /// <summary>
        /// Never null by default; the feed reads its length without checks.
        /// </summary>
        public string Text = "";

        /// <summary>
        /// A machine-readable token for the result, so a surface can draw a translated note for it.
        /// </summary>
        public string Code = "";
    }

    /// <summary>
    /// A result laid out as columns and rows, with an optional caption and footer.
    /// </summary>
    public sealed class AdminTable
    {
        public readonly List<string> Columns = new List<string>();
        /// <summary>
        /// A row may have fewer cells than there are columns, and a cell may be null.
        /// </summary>
        public readonly List<List<string>> Rows = new List<List<string>>();
        public string Caption = "";
        public string Footer = "";
    }

}
