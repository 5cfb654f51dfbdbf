using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// The UI kit: small templates the screens are made of. Everything here returns VisualElements
    /// styled through USS classes, so a new screen is a handful of Kit calls, not hand-rolled style
    /// mutations.
    /// </summary>
    public static class K
    {
        // -- content -------------------------------------------------------------------------

        public static Label Text(string text, params string[] classes)
        {
            // PickingMode.Ignore lets clicks pass through text to whatever sits beneath it.
            return new Label(text ?? "") { pickingMode = PickingMode.Ignore }.Cls(classes);
        }

        public static Label Caption(string text)
        {
            return Text(text ?? "", "t-label");
        }

        public static Label Section(string text, bool first = false)
        {
            var label = Text(text ?? "", "k-section");
            if (first)
            {
                label.AddToClassList("k-section--first");
            }
            return label;
        }

        // -- containers ----------------------------------------------------------------------

        public static VisualElement Row(params string[] classes)
        {
            return new VisualElement().Cls("row").Cls(classes);
        }

        public static VisualElement Col(params string[] classes)
        {
            return new VisualElement().Cls("col").Cls(classes);
        }

        public static VisualElement Box(params string[] classes)
        {
            return new VisualElement().Cls(classes);
        }

        /// <summary>A flex spacer that pushes neighbouring children apart.</summary>
        public static VisualElement Spacer()
        {
            return new VisualElement().Cls("grow");
        }

        public static VisualElement Divider()
        {
            return new VisualElement().Cls("hline");
        }

        /// <summary>A surface: a module on the HUD, a well inside a page.</summary>
        public static VisualElement Card(params string[] classes)
        {
            return new VisualElement().Cls("k-card").Cls(classes);
        }

        public static VisualElement Well(params string[] classes)
        {
            return new VisualElement().Cls("k-well").Cls(classes);
        }

        public static ScrollView Scroll(params string[] classes)
        {
            return new ScrollView(ScrollViewMode.Vertical)
            {
                horizontalScrollerVisibility = ScrollerVisibility.Hidden,
            }.Cls("k-scroll").Cls(classes);
        }

        public static Label Empty(string text)
        {
            return Text(text, "k-empty");
        }

        public static VisualElement KeyValue(string key, string value, string valueClass = null)
        {
            var row = new VisualElement().Cls("k-kv");
            Text(key, "k-kv__k").In(row);
            var val = Text(value, "k-kv__v").In(row);
            if (valueClass != null)
            {
                val.AddToClassList(valueClass);
            }
            return row;
        }

        /// <summary>A number with its caption on top.</summary>
        public static VisualElement Stat(string caption, string value, string colorClass = "c-primary",
            bool big = false)
        {
            var stat = new VisualElement().Cls("k-stat");
            Caption(caption).In(stat);
            var number = Text(value, "k-stat__value", colorClass).In(stat);
            if (big)
            {
                number.AddToClassList("k-stat__value--big");
            }
            return stat;
        }

        // -- icons ---------------------------------------------------------------------------

        /// <summary>A UI icon from Resources/Icons/art, tinted by a grey derived from the given
        /// colour's brightness.</summary>
        public static VisualElement Icon(string name, float size, Color tint)
        {
            var icon = new VisualElement
            {
                pickingMode = PickingMode.Ignore,
                style =
                {
                    width = size, height = size, flexShrink = 0f,
                    backgroundImage = ArtIcon(name),
                    unityBackgroundImageTintColor = Dim(tint),
                },
            };
            icon.AddToClassList("k-icon--art");
            icon.style.backgroundSize = new BackgroundSize(BackgroundSizeType.Contain);
            icon.style.backgroundPositionX = new BackgroundPosition(BackgroundPositionKeyword.Center);
            icon.style.backgroundPositionY = new BackgroundPosition(BackgroundPositionKeyword.Center);
            icon.style.backgroundRepeat = new BackgroundRepeat(Repeat.NoRepeat, Repeat.NoRepeat);
            return icon;
        }

        public static void SetIconTint(VisualElement icon, Color tint)
        {
            icon.style.unityBackgroundImageTintColor = Dim(tint);
        }

        /// <summary>The raw icon texture, for pictures drawn without a tint.</summary>
        public static Texture2D Art(string name)
        {
            return ArtIcon(name);
        }

        /// <summary>
        /// The icon a goods id is drawn with: its own icon when "Icons/art/" has one, else the
        /// definition's art key, else the caller's fallback.
        /// </summary>
        public static string DefIcon(string id, string artKey, string fallback)
        {
            // The art key is looked up as "art." plus the key. Example: id "module.laser_2" with
            // art key "laser" gives the id itself if "Icons/art/module.laser_2" exists, else
            // "art.laser" if that exists, else the fallback.
            return DefIcon(id, string.IsNullOrEmpty(artKey) ? fallback : DefIcon("art." + artKey, fallback));
        }

        /// <summary>The id's own icon, with an upgraded good ("id+n") reaching back to its base's
        /// icon; the fallback when there is none.</summary>
        public static string DefIcon(string id, string fallback)
        {
            if (string.IsNullOrEmpty(id))
            {
                return fallback;
            }
            // Only a '+' after the first character counts as an upgrade suffix, so "module.x+3"
            // reads as "module.x"; an id starting with '+' is kept whole.
            var plus = id.IndexOf('+');
            if (plus > 0)
            {
                id = id.Substring(0, plus);
            }
            // Returns the trimmed base id, not the original, whenever the base has an icon.
            return ArtIcon(id) != null ? id : fallback;
        }

        /// <summary>The full picture bundled as "Portraits/&lt;id&gt;", cached.</summary>
        private static readonly Dictionary<string, Texture2D> portraits = new Dictionary<string, Texture2D>();
        public static Texture2D Portrait(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            // A missing portrait caches null too, so a failed load is not retried on every call.
            if (!portraits.TryGetValue(id, out var art))
            {
                portraits[id] = art = Resources.Load<Texture2D>("Portraits/" + id);
            }
            return art;
        }

        private static readonly Dictionary<string, Texture2D> artIcons = new Dictionary<string, Texture2D>();

        private static readonly Dictionary<string, Sprite[]> loops = new Dictionary<string, Sprite[]>();

        private static Texture2D ArtIcon(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (!artIcons.TryGetValue(name, out var icon))
            {
                // Nulls are cached as well; an icon missing at first lookup stays missing for the
                // session.
                artIcons[name] = icon = Resources.Load<Texture2D>("Icons/art/" + name);
            }
            return icon;
        }

        /// <summary>A grey multiplier from the tint's brightest channel: very dark tints leave the
        /// art untouched, the rest dim it between 0.55 and full brightness. Alpha is kept.</summary>
        private static Color Dim(Color tint)
        {
            var top = Mathf.Max(tint.r, Mathf.Max(tint.g, tint.b));
            // Below 0.25 brightness the art is left at full strength. Otherwise brightness is
            // mapped from 0.45..0.8 onto 0.55..1: a top channel of 0.45 or less gives 0.55, 0.625
            // gives about 0.78, 0.8 or more gives 1.
            var keep = top < 0.25f
                ? 1f
                : Mathf.Lerp(0.55f, 1f, Mathf.InverseLerp(0.45f, 0.8f, top));
            return new Color(keep, keep, keep, tint.a);
        }

        // -- currency --------------------------------------------------------------------------------

        /// <summary>Two tokens: one for credits, one for the premium currency.</summary>
        public static string CurrencyIconName(Currency currency)
        {
            // Any currency other than Premium is drawn with the credits token.
            return currency == Currency.Premium ? "currency-premium" : "currency-money";
        }

        public static VisualElement CurrencyIcon(Currency currency, float size, bool affordable = true)
        {
            // Being out of reach takes priority over the currency colour.
            var icon = Icon(CurrencyIconName(currency), size,
                !affordable ? Theme.Danger : currency == Currency.Premium ? Theme.ValuePremium : Theme.ValueCredits);
            // Only premium tokens of 20 or more animate; smaller ones stay still.
            if (currency == Currency.Premium && size >= 20f)
            {
                K.Loop(icon, "currency-premium", 8f);
            }
            return icon;
        }

        /// <summary>A resource's world art (the same sprites the map uses) ahead of a name, added
        /// to `into`. Returns null when there is none, so callers can fall back to text.</summary>
        public static VisualElement ResourceIcon(string resourceId, float size, VisualElement into)
        {
            var art = Shapes.World(WorldView.ResourceArtKey(resourceId));
            // Nothing is added to `into` when there is no art.
            if (art == null) return null;
            var icon = new VisualElement { pickingMode = PickingMode.Ignore };
            icon.style.width = size;
            icon.style.height = size;
            icon.style.flexShrink = 0f;
            // The gap to the following name scales with the icon: a 20 icon gets a right margin of
            // 8.
            icon.style.marginRight = Mathf.Round(size * 0.4f);
            icon.style.backgroundImage = new StyleBackground(art);
            icon.style.backgroundSize = new BackgroundSize(BackgroundSizeType.Contain);
            into.Add(icon);
            return icon;
        }

        // -- animated icons --------------------------------------------------------------------------

        /// <summary>Loops a 4x4 flipbook sheet, Resources/Icons/art/&lt;name&gt;.flip4x4, at
        /// framesPerSecond. With animations off the icon keeps its still background.</summary>
        public static void Loop(VisualElement icon, string name, float framesPerSecond)
        {
            LoopSheet(icon, "Icons/art/" + name + ".flip4x4", framesPerSecond);
        }

        /// <summary>Loop() for any 4x4 sheet, whatever its path: 16 frames read row by row from
        /// the top, cut once and cached.</summary>
        public static void LoopSheet(VisualElement icon, string path, float framesPerSecond)
        {
            // A sheet that failed to load is cached as null, so it is not reloaded, and the icon
            // keeps its still image.
            if (!loops.TryGetValue(path, out var frames))
            {
                var sheet = Resources.Load<Texture2D>(path);
                if (sheet != null)
                {
                    // Integer division drops any remainder pixels, so a sheet whose sides are not
                    // multiples of 4 loses its right and top edge.
                    var cellWidth = sheet.width / 4;
                    var cellHeight = sheet.height / 4;
                    frames = new Sprite[16];
                    for (var i = 0; i < 16; i++)
                    {
                        frames[i] = Sprite.Create(sheet,
                            new Rect((i % 4) * cellWidth, (3 - i / 4) * cellHeight, cellWidth, cellHeight),
                            new Vector2(0.5f, 0.5f));
                    }
                }
                loops[path] = frames;
            }
            if (frames == null)
            {
                return;
            }
            // The still image is captured once when the loop starts, so restyling the icon
            // afterwards is overwritten while animations run.
            var still = icon.style.backgroundImage;
            var frame = 0;
            var moving = false;
            // The schedule runs with the element's panel, so the loop stops when the icon is
            // detached.
            icon.schedule.Execute(() =>
            {
                if (Gfx.Animations == 0) // 'Off': resting on the still frame, never frozen mid-blink
                {
                    if (moving)
                    {
                        moving = false;
                        icon.style.backgroundImage = still;
                    }
                    return;
                }
                moving = true;
                // Reduced: each frame held twice, so the loop runs at half speed.
                frame = (frame + 1) % (Gfx.Animations == 1 ? 32 : 16);
                // At the reduced setting frame runs 0..31 and frame/2 shows each sprite for two
                // ticks.
                icon.style.backgroundImage = new StyleBackground(frames[Gfx.Animations == 1 ? frame / 2 : frame]);
            }).Every((long)(1000f / framesPerSecond));
        }

        // -- buttons -------------------------------------------------------------------------

        public enum Tone
        {
            Primary,
            Secondary,
            Danger,
            Ghost
        }

        public enum Size
        {
            S,
            M,
            L
        }

        /// <summary>
        /// An icon+label button: primary, secondary, danger or ghost (text-only), in three sizes.
        /// </summary>
        public static Button Button(string text, Action onClick, Tone tone = Tone.Primary,
            Size size = Size.M, string icon = null)
        {
            var b = new Button(onClick);
            // The stock classes are removed so only the kit's USS styles the button.
            b.RemoveFromClassList("unity-button");
            b.RemoveFromClassList("unity-text-element");
            b.AddToClassList("k-btn");
            if (tone == Tone.Secondary)
            {
                b.AddToClassList("k-btn--secondary");
            }
            else if (tone == Tone.Danger)
            {
                b.AddToClassList("k-btn--danger");
            }
            else if (tone == Tone.Ghost)
            {
                b.AddToClassList("k-btn--ghost");
            }
            if (size == Size.S)
            {
                b.AddToClassList("k-btn--s");
            }
            else if (size == Size.L)
            {
                b.AddToClassList("k-btn--l");
            }
            if (icon != null)
            {
                // Tinted to sit on the button's own surface, so the mark never fights the label.
                var tint = tone switch
                {
                    Tone.Ghost => Theme.TextSecondary,
                    Tone.Danger => Theme.Danger,
                    Tone.Primary => Theme.TextInverse,
                    _ => Theme.TextPrimary,
                };
                // The icon keeps its slot class either way; the gap class only comes with a label.
                var chip = Icon(icon, size == Size.S ? 14 : 16, tint).In(b);
                chip.AddToClassList("k-btn__icon-slot");
                if (!string.IsNullOrEmpty(text))
                {
                    chip.AddToClassList("k-btn__icon");
                }
            }
            // The label always exists, even when hidden, so SetButtonText can find it later.
            Text(text ?? "", "k-btn__label").In(b).Show(!string.IsNullOrEmpty(text));
            return b;
        }

        /// <summary>Re-caption a drawn button: the icon slot follows the text, or a stale gap stays.</summary>
        public static void SetButtonText(Button button, string text)
        {
            var label = button.Q<Label>(null, "k-btn__label");
            if (label == null)
            {
                return;
            }
            label.text = text ?? "";
            label.Show(!string.IsNullOrEmpty(text));
            // The gap class is toggled together with the label so an icon-only button has no space
            // left over.
            button.Q(null, "k-btn__icon-slot")?.EnableInClassList("k-btn__icon", !string.IsNullOrEmpty(text));
        }

        public static Button IconButton(string icon, Action onClick, string tooltip = null)
        {
            var b = new Button(onClick) { tooltip = tooltip };
            b.RemoveFromClassList("unity-button");
            b.AddToClassList("k-iconbtn");
            Icon(icon, 18f, Theme.TextSecondary).In(b);
            return b;
        }

        public static Label Key(string text)
        {
            return Text(text, "k-key");
        }

        // -- badges, notices, prices -----------------------------------------------------------

        public enum BadgeTone
        {
            Neutral, Accent, Success, Warning, Danger, Info, Premium
        }

        public static Label Badge(string text, BadgeTone tone = BadgeTone.Neutral)
        {
            var b = Text(text ?? "", "k-badge");
            switch (tone)
            {
                case BadgeTone.Accent: b.AddToClassList("k-badge--accent"); break;
                case BadgeTone.Success: b.AddToClassList("k-badge--success"); break;
                case BadgeTone.Warning: b.AddToClassList("k-badge--warning"); break;
                case BadgeTone.Danger: b.AddToClassList("k-badge--danger"); break;
                case BadgeTone.Info: b.AddToClassList("k-badge--info"); break;
                case BadgeTone.Premium: b.AddToClassList("k-badge--premium"); break;
            }
            return b;
        }

        public enum NoticeTone
        {
            Info, Success, Warning, Danger
        }

        /// <summary>The tip a notice hangs off, built from its words (null when none applies).
        /// Set once at boot.</summary>
        public static Func<string, VisualElement> NoticeTip;

        public static VisualElement Notice(NoticeTone tone, string title, string text = null)
        {
            var card = new VisualElement().Cls("k-notice");
            if (tone == NoticeTone.Success)
            {
                card.AddToClassList("k-notice--success");
            }
            else if (tone == NoticeTone.Warning)
            {
                card.AddToClassList("k-notice--warning");
            }
            else if (tone == NoticeTone.Danger)
            {
                card.AddToClassList("k-notice--danger");
            }
            var col = Col("grow").In(card);
            if (!string.IsNullOrEmpty(title))
            {
                Text(title, "k-notice__title").In(col);
            }
            if (!string.IsNullOrEmpty(text))
            {
                Text(text, "k-notice__text").In(col);
            }
            // Not on success notices (nothing to learn), and only when a tip answers for the text
            // or, failing that, the title.
            if (tone != NoticeTone.Success && NoticeTip != null)
            {
                // The text is tried first, then the title; when there is no text the title is
                // asked only once.
                var tip = NoticeTip(string.IsNullOrEmpty(text) ? title : text) ??
                          (string.IsNullOrEmpty(text) ? null : NoticeTip(title));
                if (tip != null)
                {
                    // FlexStart keeps the tip at its own width instead of stretching across the
                    // column.
                    tip.Cls("mt-8").In(col).style.alignSelf = Align.FlexStart;
                }
            }
            return card;
        }

        /// <summary>
        /// An amount with its currency: credits and premium in their own colours, out-of-reach red.
        /// </summary>
        public static VisualElement Price(long amount, Currency currency = Currency.Money, bool affordable = true)
        {
            var premium = currency == Currency.Premium;
            var color = !affordable
                ? Theme.Danger
                : premium
                    ? Theme.ValuePremium
                    : Theme.ValueCredits;
            var row = Row("no-shrink");
            CurrencyIcon(currency, 16, affordable).In(row);
            var text = Text(I18n.Number(amount), "t-14", "t-medium").In(row);
            text.style.color = color;
            text.style.marginLeft = 5;
            return row;
        }

        // -- inputs --------------------------------------------------------------------------

        /// <summary>A labelled text field.</summary>
        public static KInput Input(string label, bool password = false, int maxLength = 64, string hint = null)
        {
            return new KInput(label, password, maxLength, hint);
        }

        // -- dialog chrome ---------------------------------------------------------------------

        /// <summary>
        /// A dialog: dimmed scrim, a card with a title bar (and a close X when asked), then body and
        /// footer. Returns the scrim; add it to the screen.
        /// </summary>
        public static VisualElement Dialog(string title, out VisualElement body, out VisualElement footer,
            Action onClose = null, float width = 420f)
        {
            var scrim = new VisualElement().Cls("k-scrim");
            AudioDirector.Watch(scrim);
            var card = new VisualElement().Cls("k-dialog").In(scrim);
            card.style.width = width;
            var head = new VisualElement().Cls("k-dialog__head").In(card);
            Text(title, "k-dialog__title").In(head);
            if (onClose != null)
            {
                IconButton("x", onClose).In(head);
            }
            body = new VisualElement().Cls("k-dialog__body").In(card);
            footer = new VisualElement().Cls("k-dialog__foot").In(card);
            return scrim;
        }
    }

    /// <summary>
    /// A capacity bar: a track with a fill, optionally a left label and a number read-out.
    /// </summary>
    public class KBar : VisualElement
    {
        public enum Tone
        {
            Hull,
            Shield,
            Energy,
            Cargo,
            Accent,
            Success
        }

        private readonly Tone tone;
        private readonly Label valueLabel;
        private readonly VisualElement fill;
        private readonly bool showNumbers;

        public KBar(string label, Tone tone, bool showNumbers = true, char size = 'm')
        {
            this.tone = tone;
            this.showNumbers = showNumbers;
            AddToClassList("k-bar");
            if (size == 's')
            {
                AddToClassList("k-bar--s");
            }
            else if (size == 'l')
            {
                AddToClassList("k-bar--l");
            }
            // The non-short-circuit | evaluates both sides; the head exists when there is a label
            // or numbers are shown.
            if (!string.IsNullOrEmpty(label) | showNumbers)
            {
                var head = new VisualElement().Cls("k-bar__head").In(this);
                K.Text(label ?? "", "k-bar__label").In(head);
                valueLabel = K.Text("", "k-bar__value").In(head);
            }
            var track = new VisualElement().Cls("k-bar__track").In(this);
            fill = new VisualElement().Cls("k-bar__fill").In(track);
            // Starting at 0 of 1 gives an empty fill with the tone's colour, and "0 / 1" when
            // numbers are shown.
            Set(0, 1);
        }

        public void Set(double value, double max)
        {
            // A max of zero or less shows an empty bar instead of dividing by zero; ratios are
            // clamped to 0..1.
            var ratio = max > 0 ? Mathf.Clamp01((float)(value / max)) : 0f;
            var color = tone switch
            {
                Tone.Hull => Theme.HullColor(ratio),
                Tone.Shield => Theme.VitalShield,
                Tone.Energy => Theme.VitalEnergy,
                Tone.Cargo => ratio >= 1f ? Theme.Warning : Theme.ValueCargo,
                Tone.Success => Theme.Success,
                _ => Theme.Accent,
            };
            fill.style.width = Length.Percent(ratio * 100f);
            fill.style.backgroundColor = color;
            // Only the hull flashes critical, below 20%.
            EnableInClassList("k-bar--critical", tone == Tone.Hull && ratio < 0.2f);
            if (valueLabel != null && showNumbers)
            {
                // Numbers are rounded, not clamped, so an overfilled bar can read "120 / 100"
                // while its fill stops at full.
                valueLabel.text = string.Format("{0:0} / {1:0}", Math.Round(value), Math.Round(max));
                valueLabel.style.color = color;
            }
        }

        public void SetText(string text)
        {
            if (valueLabel != null)
            {
                // The text stays until the next Set call rewrites it when numbers are shown.
                valueLabel.text = text;
            }
        }
    }

    /// <summary>
    /// Sub-tabs: a segmented row of buttons, each with an optional count.
    /// </summary>
    public class KTabs : VisualElement
    {
        public string Value { get; private set; }
        private readonly List<(string id, Button button)> tabs = new List<(string, Button)>();
        private readonly Action<string> onChange;

        public KTabs(Action<string> onChange, bool block = false)
        {
            this.onChange = onChange;
            AddToClassList("k-tabs");
            if (block)
            {
                AddToClassList("k-tabs--block");
            }
        }

        public KTabs Add(string id, string label, string count = null)
        {
            // A click notifies onChange; the first tab added is selected silently.
            var tab = new Button(() => Select(id, true));
            tab.RemoveFromClassList("unity-button");
            tab.AddToClassList("k-tab");
            tab.text = label;
            if (!string.IsNullOrEmpty(count))
            {
                K.Text(count, "k-tab__count").In(tab);
            }
            Add(tab);
            tabs.Add((id, tab));
            // The first tab added becomes the selection without notifying onChange.
            if (Value == null)
            {
                Select(id);
            }
            return this;
        }

        public void Select(string id, bool notify = false)
        {
            // Any id is accepted; an id matching no tab leaves every tab inactive.
            Value = id;
            foreach (var (tabId, tab) in tabs)
            {
                tab.EnableInClassList("k-tab--active", tabId == id);
            }
            if (notify)
            {
                onChange?.Invoke(id);
            }
        }
    }
}
