using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// The one icon system for everything the player owns or can buy: resources, lasers, engines,
    /// hulls, ammunition, abilities, ships and drones. Currencies get their own tokens, resources
    /// and drones their world art, ships their ship art; everything else resolves through the art
    /// key the server ships on its definition (ModuleInfo.ArtKey, for instance) and finally through
    /// the id itself.
    /// </summary>
    public static class ItemArt
    {
        /// <summary>
        /// Picture for any tradeable id. `size` is the token's edge.
        /// </summary>
        public static VisualElement Icon(GameSession session, string id, float size)
        {
            // A null id is treated as empty, so every prefix test below simply fails and the id
            // falls through to the generic icon.
            id = id ?? "";
            var catalogue = session?.Catalogue;
            // The two currencies are checked first so they always get their tokens, never an
            // art-key lookup.
            if (id == "item.money")
            {
                return K.CurrencyIcon(Currency.Money, size);
            }
            if (id == "item.premium")
            {
                return K.CurrencyIcon(Currency.Premium, size);
            }
            // A resource is drawn as the same world art the map uses, so the hangar, the market
            // and the map speak one picture language.
            if (id.StartsWith("res."))
            {
                // When the resource has no world art this falls through, ending at the name-based
                // icon.
                var voidArt = Shapes.World(WorldView.ResourceArtKey(id));
                if (voidArt != null)
                {
                    return Picture(new StyleBackground(voidArt), size);
                }
            }
            // Ship art needs the catalogue to resolve designs; without a session a ship id falls
            // through to the name-based icon.
            if (catalogue != null && (id.StartsWith("ship.") || id.StartsWith("design.")))
            {
                DesignInfo design = null;
                var type = id;
                if (id.StartsWith("design."))
                {
                    // A design id is resolved to its ship type; the loop does not break, so with
                    // duplicate ids the last match wins. An unknown design keeps the design id as
                    // the type and a null design.
                    foreach (var d in catalogue.Designs)
                    {
                        if (d.Id == id)
                        {
                            design = d;
                            type = d.ShipTypeId;
                        }
                    }
                }
                // Unlike Picture, no background image is set here; ShipArt.Show fills it in on
                // this element.
                var icon = new VisualElement { pickingMode = PickingMode.Ignore, style = {
                    width = size, height = size, flexShrink = 0f,
                    backgroundSize = new BackgroundSize(BackgroundSizeType.Contain),
                } };
                ShipArt.Show(icon, type, design);
                return icon;
            }
            if (id.StartsWith("drone."))
            {
                // A drone's id carries its finish; the player's drone art stands in otherwise.
                var art = Shapes.World("drone-" + id.Substring(6).Replace('_', '-'))
                          ?? Shapes.World("drone-player");
                if (art != null)
                {
                    return Picture(new StyleBackground(art), size);
                }
            }
            // The tint is a theme colour; K.Icon turns it into a grey multiplier rather than
            // colouring the art.
            return K.Icon(Name(session, id), size, Theme.TextPrimary);
        }

        /// <summary>
        /// The icon name for an id: the art key of its module, ammunition or ability definition,
        /// else the id itself, else a generic package.
        /// </summary>
        public static string Name(GameSession session, string id)
        {
            // Without a catalogue no art key is found, and the id alone decides the icon.
            var catalogue = session?.Catalogue;
            string art = "";
            // Only these three prefixes are searched; any other id goes straight to its own icon
            // or the package fallback.
            if (catalogue != null)
            {
                if (id.StartsWith("module."))
                {
                    foreach (var module in catalogue.Modules)
                    {
                        if (module.Id == id)
                        {
                            art = module.ArtKey;
                            break;
                        }
                    }
                }
                else if (id.StartsWith("ammo."))
                {
                    foreach (var ammo in catalogue.Ammo)
                    {
                        if (ammo.Id == id)
                        {
                            art = ammo.ArtKey;
                            break;
                        }
                    }
                }
                else if (id.StartsWith("ability."))
                {
                    foreach (var ability in catalogue.Abilities)
                    {
                        if (ability.Id == id)
                        {
                            art = ability.ArtKey;
                            break;
                        }
                    }
                }
            }
            // The id's own icon wins over the art key, and "package" is the last resort.
            return K.DefIcon(id, art, "package");
        }

        /// <summary>
        /// Untinted, non-interactive square for world art.
        /// </summary>
        private static VisualElement Picture(StyleBackground picture, float size)
        {
            return new VisualElement { pickingMode = PickingMode.Ignore, style = {
                width = size, height = size, flexShrink = 0f,
                backgroundImage = picture,
                backgroundSize = new BackgroundSize(BackgroundSizeType.Contain),
            } };
        }
    }
}
