/*
 * Holds string constants that code adds to elements as USS classes. They fall into groups: layout,
 * the mt, mb, ml and mr families, type, colour, and the deck's shop parts. Because these are
 * const, each value is copied into every place it is used. A new or renamed class must match the
 * selector the stylesheet uses.
 */
namespace Selbevan.Client
{
    /// <summary>
    /// The USS class names the shop is built with, as constants so a misspelt class is a compile
    /// error instead of a silently unstyled element. Spelling rule: a single _ is a hyphen,
    /// __Part is the block's part (__part) and a state modifier is --state.
    /// </summary>
    public static class Flex
    {
        // -- layout utilities --
        public const string Row = "row";
        public const string RowEnd = "row-end";
        public const string RowTop = "row-top";
        public const string WrapRow = "wrap-row";
        public const string Grow = "grow";
        public const string NoShrink = "no-shrink";
        public const string Wrap = "wrap";
        public const string Nowrap = "nowrap";

        /// <summary>
        /// The number in each of these names is carried into the class string unchanged, so Mt12
        /// becomes "mt-12".
        /// </summary>
        public const string Mt4 = "mt-4";
        public const string Mt8 = "mt-8";
        public const string Mt12 = "mt-12";
        public const string Mb4 = "mb-4";
        public const string Mb8 = "mb-8";
        public const string Mb12 = "mb-12";
        public const string Mb18 = "mb-18";
        public const string Ml8 = "ml-8";
        public const string Ml12 = "ml-12";
        public const string Mr8 = "mr-8";
        public const string Mr12 = "mr-12";

        // -- type --
        public const string T12 = "t-12";
        public const string T13 = "t-13";
        public const string T14 = "t-14";
        public const string T16 = "t-16";
        public const string T18 = "t-18";
        public const string T24 = "t-24";
        /// <summary>
        /// Here the single underscore becomes a hyphen, so T_Light is "t-light".
        /// </summary>
        public const string T_Light = "t-light";
        public const string T_Medium = "t-medium";

        // -- colour --
        public const string C2 = "c-2";
        public const string CMuted = "c-muted";
        public const string CDanger = "c-danger";
        public const string CSuccess = "c-success";
        public const string CPremium = "c-premium";

        // -- the deck's shop parts --
        public const string D_Head = "d-head";
        public const string D_Show = "d-show";
        public const string D_List = "d-list";
        public const string D_Grid = "d-grid";
        public const string D_Buy = "d-buy";
        public const string D_H2 = "d-h2";
        public const string D_Price = "d-price";
        public const string D_Amount = "d-amount";
        public const string D_Swatch = "d-swatch";

        public const string D_Li = "d-li";
        public const string D_Li__Img = "d-li__img";
        public const string D_Li__Name = "d-li__name";
        public const string D_Li__Sub = "d-li__sub";
        public const string D_Li__Orb = "d-li__orb";
        /// <summary>
        /// In these two constants the double underscore maps to the --on and --off state rather
        /// than a __ part, so only the string tells a part from a state.
        /// </summary>
        public const string D_Li__On = "d-li--on";
        public const string D_Li__Off = "d-li--off";

        public const string D_Chip = "d-chip";
        public const string D_Chip__Dot = "d-chip__dot";
        /// <summary>
        /// Both rules apply at once: the first __ is the dot part and the second is the --on state.
        /// </summary>
        public const string D_Chip__Dot__On = "d-chip__dot--on";

        /// <summary>
        /// The underscore inside Hp_Label is the hyphen in "hp-label".
        /// </summary>
        public const string D_Hp_Label = "d-hp-label";
        public const string D_Hp_Label__On = "d-hp-label--on";

        public const string D_Pips = "d-pips";
        public const string D_Pip = "d-pip";
        /// <summary>
        /// Full and Half are states of the pip, written with --.
        /// </summary>
        public const string D_Pip__Full = "d-pip--full";
        public const string D_Pip__Half = "d-pip--half";

        public const string D_Node = "d-node";
        public const string D_Node__Dot = "d-node__dot";
        public const string D_Node__Num = "d-node__num";
        public const string D_Node__Title = "d-node__title";
        public const string D_Node__Sub = "d-node__sub";
        /// <summary>
        /// Sel, Done and Lock are node states, while Dot, Num, Title and Sub are its parts.
        /// </summary>
        public const string D_Node__Sel = "d-node--sel";
        public const string D_Node__Done = "d-node--done";
        public const string D_Node__Lock = "d-node--lock";

        public const string D_Tiers = "d-tiers";
        public const string D_Tier = "d-tier";
        public const string D_Tier__Art = "d-tier__art";
        /// <summary>
        /// On is a tier state, and Art is a tier part.
        /// </summary>
        public const string D_Tier__On = "d-tier--on";
    }
}
