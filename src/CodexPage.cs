using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>The knowledge deck — the overall completion on top, then one
    /// tab per category. Found tiles show their name and count; the rest stay
    /// dark with a question mark, so the page also reads as an index to hunt
    /// through.</summary>
    public class CodexPage : DeckPage
    {
        public override string Id => "codex";
        public override string Icon => "book-open";

        private readonly ProfileStore store;
        /// <summary>
        /// Used until the server's categories arrive; if no category has this id, the first one is
        /// taken instead.
        /// </summary>
        private string category = "npcs_seen";

        public CodexPage(GameSession session, SelbevanApp app, ProfileStore store) : base(session, app)
        {
            this.store = store;
            // Repaint when the server's bookkeeping arrives, if this page is
            // on screen.
            store.Changed += () => { if (Visible) Refresh(); };
            PageTouch.Mark(Root);
        }

        private bool Visible => App.Shell != null && App.Shell.IsOpen && App.Shell.CurrentId == Id;

        public void DevCategory(string id) { category = id; Refresh(); }

        public override void Show()
        {
            // Asks for fresh data, then draws whatever is cached now; the Changed handler repaints
            // when the reply lands.
            store.RequestCodex();
            Refresh();
        }

        public override void Refresh()
        {
            Root.Clear();
            // The whole page is rebuilt on every refresh, so nothing from an earlier draw
            // survives.
            Header("", Root);
            CodexState codex = store.Codex;
            if (codex == null)
            {
                Ui.In(K.Empty(I18n.T("ui.codex.loading")), Root);
                return;
            }

            // Hero — the overall completion as a big number over a wide bar.
            // The page reads by completion, not by count, so that is the figure
            // worth leading with.
            VisualElement hero = Ui.In(K.Box("row", Narrow ? "mb-8" : "mb-12"), Root);
            hero.style.alignItems = Align.Center;
            hero.style.flexShrink = 0;
            // The percent is shown as the server sends it and also fills the bar against a maximum
            // of 100.
            var percent = Ui.In(K.Text(codex.Percent + " %", Narrow ? "t-24" : "t-40", "t-light", "nowrap"), hero);
            percent.style.flexShrink = 0;
            percent.style.marginRight = 18;
            Ui.In(Ui.Cls(new KBar(I18n.T("ui.codex.complete"), KBar.Tone.Accent), "grow"), hero)
                .Set(codex.Percent, 100);

            // One tab per category, each with its found and total count.
            KTabs tabs = new KTabs(id => { category = id; Refresh(); });
            CodexCategoryState current = null;
            foreach (CodexCategoryState cat in codex.Categories)
            {
                // A category with no translation shows its raw id, so a new category still gets a
                // tab.
                tabs.Add(cat.Category, (I18n.Has("codexCategory." + cat.Category)
                    ? I18n.T("codexCategory." + cat.Category) : cat.Category) + "  ·  "
                    + cat.Found + " / " + cat.Total);
                if (cat.Category == category) current = cat;
            }
            // Covers a chosen category that is missing from this snapshot: falls back to the first
            // tab and remembers it.
            if (current == null && codex.Categories.Count > 0)
            {
                current = codex.Categories[0];
                category = current.Category;
            }
            tabs.Select(category, false);
            VisualElement strip = Ui.In(K.Box("row", Narrow ? "mb-8" : "mb-12"), Root);
            strip.style.flexShrink = 0;
            TabStrip(tabs, strip);
            // With no categories at all only the hero and an empty tab strip are drawn.
            if (current == null) return;

            ScrollView scroll = Ui.In(K.Scroll("grow"), Root);
            VisualElement grid = Ui.In(K.Box("cx-grid"), scroll);
            // Found tiles first, then the question marks — an index that starts
            // with what has been hunted and finishes with what has not.
            for (int pass = 0; pass < 2; pass++)
                foreach (CodexEntryState entry in current.Entries)
                    if (entry.Found == (pass == 0)) Tile(grid, current.Category, entry);
        }

        private void Tile(VisualElement into, string list, CodexEntryState entry)
        {
            VisualElement tile = Ui.In(K.Box("cx-tile"), into);
            if (!entry.Found) tile.AddToClassList("cx-tile--missing");

            // A picture — what is known of it, darkened when it is not found.
            VisualElement art = Ui.In(K.Box("cx-art"), tile);
            Catalogue catalogue = Session.Catalogue;
            Sprite sprite = null;
            Color? swatch = null;
            // Designs look for a colour swatch in the catalogue; resources and everything else
            // look for a sprite.
            if (list == "designs")
            {
                if (catalogue != null)
                    foreach (DesignInfo d in catalogue.Designs)
                        if (d.Id == entry.Id) swatch = ShipArt.AccentColor(d);
            }
            else if (list == "resources") sprite = Shapes.World(WorldView.ResourceArtKey(entry.Id));
            else sprite = WorldView.NpcSprite(Session, entry.Id);
            // Only entries outside designs and resources are asked for a portrait, and a portrait
            // wins over a sprite.
            Texture2D portrait = list == "designs" || list == "resources" ? null : K.Portrait(entry.Id);
            if (portrait != null)
            {
                // Whoever has a portrait shows its face.
                VisualElement img = Ui.In(K.Box("cx-img", "cx-img--portrait"), art);
                img.style.backgroundImage = new StyleBackground(portrait);
                if (!entry.Found) img.style.unityBackgroundImageTintColor =
                    new Color(0.16f, 0.19f, 0.25f);
            }
            else if (sprite != null)
            {
                VisualElement img = Ui.In(K.Box("cx-img"), art);
                img.style.backgroundImage = new StyleBackground(sprite);
                if (!entry.Found) img.style.unityBackgroundImageTintColor =
                    new Color(0.16f, 0.19f, 0.25f);
            }
            else if (list == "designs")
            {
                // A design has no mesh — its own icon stands in for it.
                VisualElement icon = Ui.In(ItemArt.Icon(Session, entry.Id, 64f), art);
                if (!entry.Found) icon.style.unityBackgroundImageTintColor =
                    new Color(0.16f, 0.19f, 0.25f);
            }
            else if (swatch.HasValue && entry.Found)
                Ui.In(K.Box("cx-swatch"), art).style.backgroundColor = new StyleColor(swatch.Value);
            else if (entry.Found)
                Ui.In(K.Icon(list == "resources" ? "gem"
                    : list == "designs" ? "palette" : "crosshair", 26, Theme.TextSecondary), art);
            else
                Ui.In(K.Text("?", "t-30", "t-light", "c-muted"), art);

            Ui.In(K.Text(entry.Found ? Session.NameOf(entry.Id) : "?",
                "t-13", entry.Found ? "t-medium" : "c-muted", "center-text", "wrap", "mt-4"), tile);
            // A count of zero shows no line; resources read as collected, everything else as
            // defeated.
            if (entry.Found && entry.Count > 0)
            {
                Ui.In(K.Text(I18n.T(list == "resources" ? "ui.codex.collected" : "ui.codex.defeated",
                        ("count", I18n.Number(entry.Count))), "t-12", "c-muted", "center-text"), tile);
            }
        }
    }
}
