using UnityEngine;

namespace Selbevan.Client
{
    /// <summary>
    /// Client-owned visual tokens (docs/ui/design-system.md §2.4). No network, gameplay or server
    /// module may call this — the same boundary as <see cref="EntityAppearance"/>: no second copy of
    /// truth, only a local re-mapping of shared enum values to a look.
    ///
    /// A token not listed in <see cref="Token"/> falls back to text-secondary (design-rules.md D9.1).
    /// Values mirror the contract's §4 reference palette by eye — if the contract's reference is ever
    /// enforced generatively, this table must generate from it.
    /// </summary>
    public static class Theme
    {
        /// <summary>
        /// The parse result is ignored, and alpha always replaces whatever the string carried, so
        /// an eight-digit hex loses its own alpha.
        /// </summary>
        public static Color Hex(string hex, float alpha = 1f)
        {
            ColorUtility.TryParseHtmlString(hex, out var c);
            c.a = alpha;
            return c;
        }

        // --- Surfaces -------------------------------------------------------------------------
        public static readonly Color SurfaceVoid     = Hex("#05070C");
        public static readonly Color SurfaceBase     = Hex("#0B0F17");
        public static readonly Color SurfaceRaised   = Hex("#131A25");
        public static readonly Color SurfaceOverlay  = Hex("#1B2432");
        public static readonly Color SurfaceInset    = Hex("#080C13");
        public static readonly Color SurfaceDisabled = Hex("#182029");
        /// <summary>
        /// These are SurfaceVoid's channels as floats (0x05/255 ≈ 0.0196, 0x0C/255 ≈ 0.0471) at 72%
        /// alpha. They do not follow SurfaceVoid if it changes.
        /// </summary>
        public static readonly Color SurfaceScrim    = new Color(0.019607844f, 0.02745098f, 0.047058824f, 0.72f);
        /// <summary>
        /// This is SurfaceRaised (#131A25) as floats at 82% alpha, kept in step by hand.
        /// </summary>
        public static readonly Color SurfaceGlass    = new Color(0.07450981f, 0.101960786f, 0.14509805f, 0.82f);

        // --- Strokes --------------------------------------------------------------------------
        public static readonly Color Border       = Hex("#2A3646");
        public static readonly Color BorderStrong = Hex("#556A86");
        public static readonly Color Divider      = Hex("#1B2431");

        // --- Text (use ALPHA for emphasis beside it, never for a different colour —
        //     design-rules.md D8.4) -----------------------------------------------------------
        public static readonly Color TextPrimary   = Hex("#F2F5FA");
        /// <summary>
        /// These are TextPrimary's channels (0xF2/255 ≈ 0.949) at 68% alpha. TextMuted is the same
        /// colour at 42%, following the alpha-only rule above.
        /// </summary>
        public static readonly Color TextSecondary = new Color(0.9490196f, 0.9607843f, 0.98039216f, 0.68f);
        public static readonly Color TextMuted     = new Color(0.9490196f, 0.9607843f, 0.98039216f, 0.42f);
        public static readonly Color TextInverse   = Hex("#0A0D13");

        // --- Accent ("forge") -----------------------------------------------------------------
        public static readonly Color Accent      = Hex("#F2A73B");
        public static readonly Color AccentHover = Hex("#FFBB55");
        /// <summary>
        /// The channels are Accent written as floats (0xA7/255 ≈ 0.655), so neither this nor
        /// SurfaceSelected moves when Accent changes.
        /// </summary>
        public static readonly Color AccentLine  = new Color(0.9490196f, 0.654902f, 0.23137255f, 0.42f);  // Accent 42% — NOT the brand mark

        // --- Signal ---------------------------------------------------------------------------
        public static readonly Color VitalHull        = Hex("#F2F5FA");  // healthy hull = text-primary, never green
        /// <summary>
        /// Several Signal values share a hex: warn equals Warning, critical equals Danger and
        /// EntityHostile, and Shield equals Info and EntityFriendly. They are separate fields so
        /// each can be retuned alone.
        /// </summary>
        public static readonly Color VitalHullWarn    = Hex("#FFC24D");
        public static readonly Color VitalHullCritical = Hex("#FF4D6E");
        public static readonly Color VitalShield      = Hex("#4FA3FF");
        public static readonly Color VitalEnergy      = Hex("#B197FF");
        public static readonly Color Success          = Hex("#3FD39B");
        public static readonly Color Warning          = Hex("#FFC24D");
        public static readonly Color Danger           = Hex("#FF4D6E");
        public static readonly Color Info             = Hex("#4FA3FF");
        /// <summary>
        /// These are Danger (#FF4D6E) and Info (#4FA3FF) as floats at 14% alpha, e.g. 0x4D/255 ≈
        /// 0.302.
        /// </summary>
        public static readonly Color DangerQuiet      = new Color(1f, 0.3019608f, 0.43137255f, 0.14f);
        public static readonly Color InfoQuiet        = new Color(0.30980393f, 0.6392157f, 1f, 0.14f);

        // --- Value tiers ----------------------------------------------------------------------
        public static readonly Color ValueCargo                  = Hex("#9FB4CC");
        public static readonly Color ValueCredits                = Hex("#E6C56B"); // gold allowed ONLY here
        public static readonly Color ValuePremium                = Hex("#FFA64D");    // Premium ≠ Credits
        public static readonly Color PortalGlow                  = Hex("#8CE0FF");

        // --- Brands / accents -----------------------------------------------------------------
        public static readonly Color BrandLight = Hex("#F1ECE1"); // the wordmark on dark

        // --- World / map ----------------------------------------------------------------------
        public static readonly Color WorldGrid      = new Color(0.52156866f, 0.5764706f, 0.6509804f, 0.14f);
        /// <summary>
        /// This has the same RGB as WorldGrid; only the alpha differs, 0.24 against 0.14.
        /// </summary>
        public static readonly Color WorldGridMajor = new Color(0.52156866f, 0.5764706f, 0.6509804f, 0.24f);
        public static readonly Color EntitySelf     = Hex("#FFFFFF");
        /// <summary>
        /// This is EntitySelf at 85% alpha.
        /// </summary>
        public static readonly Color EntitySelfRing = new Color(1f, 1f, 1f, 0.85f);
        public static readonly Color EntityHostile  = Hex("#FF4D6E"); // NOT a faction color — a Signal
        public static readonly Color EntityResource = Hex("#5BE3B4");
        public static readonly Color EntityPlatform = Hex("#9FB4CC");
        public static readonly Color EntityFriendly = Hex("#4FA3FF");  // friendly can never read hostile-red (D8.1)

        // --- Faction accents — Signal colors, never Value tiers -------------------------------
        public static readonly Color FactionEmber = Hex("#F26A3A");
        public static readonly Color FactionTide  = Hex("#2FB3E8");
        public static readonly Color FactionLumen = Hex("#B96BDE");

        // --- FX -------------------------------------------------------------------------------
        public static readonly Color FxLaserCore = Hex("#FFE9A6");
        public static readonly Color FxHit       = Hex("#FFF0C2");
        public static readonly Color FxDestroy   = Hex("#FF7A45"); // NOT hostile-blood red
        public static readonly Color FxRespawn   = Hex("#3FD39B");

        // --- Highlight tints ------------------------------------------------------------------
        // Low-alpha states for the one view that paints this token system (docs/ui/menu-families.md
        // menu:onboarding): hover = one level up, selected = warm accent, neither = any flat fill.
        public static readonly Color SurfaceHover    = new Color(0.9098039f, 0.92941177f, 0.95686275f, 0.08f);
        public static readonly Color SurfaceSelected = new Color(0.9490196f, 0.654902f, 0.23137255f, 0.16f); // Accent at 0.16

        /// <summary>
        /// The thresholds are strict: 0.2 gives warn and 0.5 gives the plain hull colour. Values
        /// above 1 and NaN also fall through to plain.
        /// </summary>
        public static Color HullColor(float fraction)
        {
            if (fraction < 0.2f) return VitalHullCritical;
            if (fraction < 0.5f) return VitalHullWarn;
            return VitalHull;
        }

        public static Color Token(string token)
        {
            // Matching is exact and case-sensitive on the full name with its leading dashes. A
            // null token reaches the default too.
            switch (token)
            {
                case "--surface-void":   return SurfaceVoid;
                case "--surface-base":   return SurfaceBase;
                case "--surface-raised": return SurfaceRaised;
                case "--surface-overlay": return SurfaceOverlay;
                case "--border":         return Border;
                case "--border-strong":  return BorderStrong;
                case "--accent-line":    return AccentLine;
                case "--brand-light":    return BrandLight;
                case "--danger-quiet":   return DangerQuiet;
                case "--info-quiet":     return InfoQuiet;
                case "--world-grid":     return WorldGrid;
                case "--world-grid-major": return WorldGridMajor;
                case "--entity-self":    return EntitySelf;
                case "--entity-self-ring": return EntitySelfRing;
                case "--entity-platform": return EntityPlatform;
                case "--vital-shield":   return VitalShield;
                case "--vital-hull-warn": return VitalHullWarn;
                case "--vital-hull-critical": return VitalHullCritical;
                case "--text-primary":   return TextPrimary;
                case "--text-secondary": return TextSecondary;
                case "--text-muted":     return TextMuted;
                case "--entity-hostile": return EntityHostile;
                case "--entity-resource": return EntityResource;
                case "--vital-energy":   return VitalEnergy;
                case "--info":           return Info;
                case "--accent":         return Accent;
                case "--success":        return Success;
                case "--warning":        return Warning;
                case "--danger":         return Danger;
                case "--value-credits":  return ValueCredits;
                case "--value-premium":  return ValuePremium;
                case "--value-cargo":    return ValueCargo;
                case "--faction-ember":  return FactionEmber;
                case "--faction-tide":   return FactionTide;
                case "--faction-lumen":  return FactionLumen;
                // Fields without a case here, such as SurfaceInset, Divider, TextInverse,
                // VitalHull and the FX colours, cannot be reached by name and also come back as
                // TextSecondary.
                default:                 return TextSecondary;
            }
        }
    }
}
