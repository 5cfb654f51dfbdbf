// Hull visuals from the world art: an untextured hull is a filled shape block at gameplay zoom, a
// textured one reads as a ship.
//
//  - Each hull has a base sprite, "ship-<short>", and may ship per-variant sprites,
//    "ship-<short>-<variant>", for the "ivory" and "obsidian" variants.
//  - Decoration lands on ITS OWN child layer drawn OVER the hull, "<sprite>-accent", tinted with the
//    design's accent colour, so colouring the hull never reaches it.
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;
using Color = UnityEngine.Color;
using Object = UnityEngine.Object;

namespace Selbevan.Client
{
    public static class ShipArt
    {
        // ship_type.id is "ship.<name>" with '_'; the art is per hull: "ship-<short>".
        static string Short(string shipTypeId)
        {
            if (string.IsNullOrEmpty(shipTypeId))
            {
                return "";
            }
            // Example: "ship.heavy_hauler" becomes "heavy-hauler".
            var trimmed = shipTypeId.StartsWith("ship.") ? shipTypeId.Substring("ship.".Length) : shipTypeId;
            return trimmed.Replace('_', '-');
        }

        // Hull ids without art of their own, resolved to the art that stands in for them.
        static readonly System.Collections.Generic.Dictionary<string, string> Hulls = new System.Collections.Generic.Dictionary<string, string>
        {
            { "skiff", "splinter" }, { "courier", "vanguard" }, { "hauler", "sovereign" }, { "lancer", "lancer" },
        };

        static readonly System.Collections.Generic.Dictionary<(string, string), string> spriteNames = new System.Collections.Generic.Dictionary<(string, string), string>();

        /// <summary>
        /// The sprite base name for one hull and variant. A short with no art of its own takes the art
        /// mapped for it, or else the splinter's; the variants "ivory" and "obsidian" use the hull's
        /// variant sprite when one is shipped, and anything else falls back to the plain hull.
        /// </summary>
        public static string SpriteName(string shipTypeId, string variant = "")
        {
            // The result is cached per id and variant pair, and that pair includes which art
            // existed on the first call.
            if (spriteNames.TryGetValue((shipTypeId ?? "", variant ?? ""), out var cached))
            {
                return cached;
            }
            return spriteNames[(shipTypeId ?? "", variant ?? "")] = FindSpriteName(shipTypeId, variant);
        }

        static string FindSpriteName(string shipTypeId, string variant)
        {
            var hull = Short(shipTypeId);
            string name;
            // The hull's own art wins over the mapping table, so the table only matters when
            // "ship-<short>" is missing.
            if (hull.Length > 0 && Shapes.World("ship-" + hull) != null)
            {
                name = hull;
            }
            else if (Hulls.TryGetValue(hull.Replace('-', '_'), out var mapped))
            {
                name = mapped;
            }
            else
            {
                name = "splinter";
            }
            if (variant == "ivory" || variant == "obsidian")
            {
                // A variant with no sprite for the resolved hull quietly uses the plain hull
                // sprite.
                if (Shapes.World($"ship-{name}-{variant}") != null)
                {
                    return $"ship-{name}-{variant}";
                }
            }
            return $"ship-{name}";
        }

        /// <summary>The hull silhouette for one hull and design — or null, for plain colour.</summary>
        public static Sprite Sprite(string shipTypeId, DesignInfo design)
        {
            return Shapes.World(SpriteName(shipTypeId, design?.Variant));
        }

        /// <summary>The hull's own decoration layer for one hull and design — or null.</summary>
        public static Sprite Accent(string shipTypeId, DesignInfo design)
        {
            return Shapes.World($"{SpriteName(shipTypeId, design?.Variant)}-accent");
        }

        // The accent colour of the ivory variant.
        static readonly Color IvoryAccent = new Color(0.36f, 0.68f, 0.86f);

        static readonly Color FallbackAccent = Theme.Accent;

        /// <summary>The decoration layer's colour: the variant's own, else the design's colour.</summary>
        public static Color AccentColor(DesignInfo design)
        {
            // The variant colours win over the design's own colour, even a valid one.
            if (design != null && design.Variant == "obsidian") return Theme.BrandLight;
            if (design != null && design.Variant == "ivory") return IvoryAccent;
            // A design without a readable colour gets the theme's accent.
            if (design == null || !ColorUtility.TryParseHtmlString(design.Color, out var c)) return FallbackAccent;
            return c;
        }

        /// <summary>Applies a hull's art to a UI element, accents included (cleared where a hull has none).</summary>
        public static void Show(VisualElement box, string shipTypeId, DesignInfo design)
        {
            var hull = Sprite(shipTypeId, design);
            // Missing art clears the background explicitly, so the previous hull's image is not
            // left behind on a reused element.
            box.style.backgroundImage = hull != null ? new StyleBackground(hull) : new StyleBackground(StyleKeyword.None);
            var layer = box.Q<VisualElement>("ship-accent");
            var accent = Accent(shipTypeId, design);
            if (accent == null)
            {
                // The layer is removed rather than hidden, and it is rebuilt on demand the next
                // time a hull has an accent.
                layer?.RemoveFromHierarchy();
                return;
            }
            // The decoration lands on its own child, stacked OVER the hull it illuminates, so the
            // colour that paints the hull box can never reach it.
            if (layer == null)
            {
                layer = new VisualElement { name = "ship-accent", pickingMode = PickingMode.Ignore };
                layer.style.position = Position.Absolute;
                layer.style.left = layer.style.top = layer.style.right = layer.style.bottom = 0f;
                box.Add(layer);
            }
            layer.style.backgroundImage = new StyleBackground(accent);
            layer.style.unityBackgroundImageTintColor = AccentColor(design);
        }
    }
}
