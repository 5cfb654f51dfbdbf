using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>The pilot's logbook: the catalogue <c>HandbookEntry</c> rows grouped by category, in their sort order
    /// within each chapter, marking what has been opened, with a "show me" link pointing at the thing the entry is
    /// about. Entries above the player's level are listed greyed with the level they unlock at, rather than spoiled:
    /// the list stays honest about what is still ahead. Everything arrives once on the catalogue; reading an entry
    /// costs no round trip.</summary>
    public class HandbookPage : DeckPage
    {
        public override string Id => "handbook";
        public override string Icon => "book-open";

        private readonly HandbookStore store;
        /// <summary>
        /// Empty matches no entry, so nothing is chosen until the pilot picks one or a preselect
        /// arrives.
        /// </summary>
        private string selected = "";
        private bool detail;

        // Set around the selection-triggered mark-read inside Refresh, so its Changed echo does not trigger a second
        // full-page rebuild that clears what was just drawn.
        private bool drawing;

        /// <summary>Set before opening, from outside, to land on a specific entry.</summary>
        public static string Preselect = "";

        public HandbookPage(GameSession session, SelbevanApp app, HandbookStore store) : base(session, app)
        {
            this.store = store;
            // Store changes redraw the page only while it is the open page, and never in the
            // middle of Refresh's own mark-read.
            store.Changed += () => { if (!drawing && App.Shell != null && App.Shell.IsOpen && App.Shell.CurrentId == Id) Refresh(); };
            PageTouch.Mark(Root);
        }

        public override void Show()
        {
            if (Preselect.Length > 0)
            {
                selected = Preselect;
                // Cleared on use so a later plain open does not jump back to the same entry.
                Preselect = "";
                detail = true; // a preselect is always the one entry, so it opens straight on it, even on a phone
            }
            else detail = false;
            Refresh();
        }

        public override bool Back()
        {
            // On the desk the list and body sit side by side, so Back has nothing to close there.
            if (!Narrow || !detail) return false;
            detail = false;
            Refresh();
            return true;
        }

        public override void Refresh()
        {
            var chosen = store.Entry(selected);
            // Never read out an entry above the level: the list shows it locked, so an entry handed in from outside
            // (a preselect) is treated as not there.
            if (chosen != null && store.Locked(chosen)) chosen = null;
            // Reading an entry is what marks it: on the phone once its body is open, on the desk as soon as it is
            // picked, since the body shows beside the list.
            if (chosen != null && (!Narrow || detail) && !store.Seen(chosen.Id))
            {
                drawing = true;
                store.Open(chosen);
                // Reset right after Open so later store changes redraw the page again.
                drawing = false;
            }

            Root.Clear();
            Header("", Root);

            var catalogue = Session.Catalogue;
            if (catalogue == null || !store.Available)
            {
                Root.Add(K.Empty(I18n.T("ui.handbook.none")));
                return;
            }

            // A phone is one column at a time: the list, or the body of the entry read off it.
            VisualElement mainCol;
            VisualElement sideCol;
            if (Narrow)
            {
                var page = Root.Scroll(flex: true).contentContainer;
                // A detail flag left set with no readable entry falls back to the list.
                if (detail && chosen != null) Detail(page, chosen);
                else List(page, catalogue);
                return;
            }
            Columns(Root, out mainCol, out sideCol);

            List(mainCol, catalogue);
            if (chosen != null) Detail(sideCol, chosen);
            else sideCol.Card().Add(K.Text(I18n.T("ui.handbook.pick"), "c-muted", "wrap"));
        }

        private void List(VisualElement into, Catalogue catalogue)
        {
            // The levels still ahead, so a short list of entries is not taken for the end of what there is to read.
            var level = Session.Player != null ? Session.Player.Level : 0;
            var nextUnlock = 0;
            foreach (var entry in catalogue.HandbookEntries)
                if (entry.UnlockLevel > level && (nextUnlock == 0 || entry.UnlockLevel < nextUnlock)) nextUnlock = entry.UnlockLevel;
            if (nextUnlock > 0)
                into.Add(K.Text(I18n.T("ui.handbook.nextUnlock", ("level", nextUnlock)), "c-muted", "t-12", "mb-8"));

            // Categories in the catalogue's own order, each chapter's entries in their sort order.
            var first = true;
            foreach (var category in catalogue.HandbookCategories)
            {
                var entries = new List<HandbookEntryInfo>();
                foreach (var entry in catalogue.HandbookEntries)
                    if (entry.Category == category.Id) entries.Add(entry);
                // Empty chapters are skipped, heading and banner included.
                if (entries.Count == 0) continue;
                entries.Sort((a, b) => a.Sort.CompareTo(b.Sort));

                into.Section(I18n.Def("handbookCategories", category.NameKey), first);

                // The chapter's banner, above its own entries; a chapter with no banner goes without.
                var banner = Resources.Load<Texture2D>("Banners/handbook." + category.Id);
                if (banner != null) into.Box("hb-chapter").style.backgroundImage =
                    new StyleBackground(banner);

                first = false;
                foreach (var eachEntry in entries)
                {
                    // Copied so each row's tap handler selects its own entry.
                    var entry = eachEntry;
                    var locked = store.Locked(entry);
                    var row = into.Box("d-row", locked ? "" : "d-row--click");
                    if (entry.Id == selected && !Narrow) row.AddToClassList("d-row--on");
                    row.Add(K.Icon(locked ? "lock" : K.Art(entry.Icon) != null ? entry.Icon : "book-open", 16f,
                        locked ? Theme.TextMuted : Theme.TextSecondary));
                    row.Add(K.Text(HandbookStore.Title(entry), "t-14", locked ? "c-muted" : "t-medium", "grow", "wrap").Cls("ml-12"));
                    if (locked) row.Add(K.Text(I18n.T("ui.handbook.fromLevel", ("level", entry.UnlockLevel)),
                        "c-muted", "t-12", "no-shrink"));
                    else if (!store.Seen(entry.Id)) row.Add(K.Badge(I18n.T("ui.handbook.new"), K.BadgeTone.Accent));
                    // Locked rows get no tap and no click style, so they cannot be opened from the
                    // list.
                    if (!locked) row.OnTap(() => { selected = entry.Id; detail = true; Refresh(); });
                }
            }
        }

        private void Detail(VisualElement into, HandbookEntryInfo entry)
        {
            var card = into.Card("mb-8");
            card.Add(K.Text(HandbookStore.Title(entry), "t-24", "t-light", "wrap"));
            card.Add(K.Text(HandbookStore.Body(entry), "c-2", "wrap", "mt-12"));

            // The link shows for a target the menu tree knows, or for any waypoint landmark kind
            // even with no target.
            if (!string.IsNullOrEmpty(entry.Target) && App.Shell.Tree.Find(entry.Target) != null || !string.IsNullOrEmpty(entry.WaypointLandmarkKind))
            {
                var link = card.Box("row", "mt-18");
                link.Add(K.Button(I18n.T("ui.handbook.showMe"), () =>
                {
                    // The menu closes first so the place is shown on the HUD, not behind the menu.
                    App.Shell.Close();
                    App.Hud.ShowHandbookPlace(entry);
                }, K.Tone.Primary, K.Size.M, "chevron-right"));
            }
        }
    }
}
