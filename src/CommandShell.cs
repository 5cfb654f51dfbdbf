using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>The command shell: one navigation model for desktop and touch. A header with title,
    /// page zone, balances and search; an area rail beside the content column whose body swaps pages
    /// in place; Escape always goes back one step. Built in C# so every page shares one Root and one
    /// back behaviour.</summary>
    public class CommandShell
    {
        /// <summary>Root children in order: head, main (rail and content), and the search veil.</summary>
        public readonly VisualElement Root;

        /// <summary>
        /// Desktop builds only: the -phone and -tablet flags fake a device's safe area (see
        /// ApplySafeArea), and are ignored on a real mobile platform.
        /// </summary>
        private static readonly bool fakePhone = SelbevanApp.HasArg("-phone") && !Application.isMobilePlatform;
        private static readonly bool fakeTablet = SelbevanApp.HasArg("-tablet") && !Application.isMobilePlatform;
        private static bool Phone => SelbevanApp.Device == DeviceClass.Phone;

        private readonly GameSession session;
        private readonly SelbevanApp app;
        private NavTree tree;
        private readonly Dictionary<string, Button> railButtons = new Dictionary<string, Button>();
        private readonly Dictionary<string, Button> tabButtons = new Dictionary<string, Button>();
        private readonly Dictionary<string, Label> railBadges = new Dictionary<string, Label>();
        private readonly Dictionary<string, Label> tabBadges = new Dictionary<string, Label>();
        /// <summary>Remember each area's active tab across round-trips in the same session.</summary>
        private readonly Dictionary<string, string> lastTab = new Dictionary<string, string>();
        private readonly Label title;
        private readonly VisualElement slot;
        private readonly VisualElement balances;
        private readonly VisualElement rail;
        private readonly VisualElement tabStrip;
        private readonly VisualElement tabRow;
        private readonly VisualElement body;
        private readonly VisualElement searchLayer;
        private readonly VisualElement searchHits;
        // `tabRow` moves between the head (places) and the content column (areas).
        private readonly VisualElement head;
        private readonly VisualElement content;
        /// <summary>
        /// Holds every search match, not only the 12 rows drawn, so Enter runs the top match even
        /// when it is the only one.
        /// </summary>
        private readonly List<(string Title, string Sub, string Icon, Action Run)> results = new List<(string, string, string, Action)>();
        private readonly TextField searchField;
        private string lastNode = "";
        private NavNode current;
        /// <summary>
        /// Set by session signals and read once per Update; Open clears it because Open already
        /// does a full sync.
        /// </summary>
        private bool dirty;
        /// <summary>
        /// Time of the last badge repaint, on the unscaled clock so a paused or slowed game still
        /// repaints badges.
        /// </summary>
        private float badgesAt;

        public bool IsOpen { get; private set; }
        /// <summary>True while the arena window locks Trade, the station card and all ship work.</summary>
        public bool ArenaLocked => IsOpen && arenaLocked;
        public bool SearchOpen { get; private set; }
        public string CurrentId => IsOpen && current?.Page != null ? current.Page.Id : "";
        /// <summary>The current node id, which differs from <see cref="CurrentId"/> for tab children.</summary>
        public string CurrentNode => IsOpen && current != null ? current.Id : "";

        public NavTree Tree => tree;

        public CommandShell(GameSession session, SelbevanApp app)
        {
            this.session = session;
            this.app = app;
            Root = K.Box("screen", "d-screen", "n-shell");
            Ui.Show(Root, false);
            if (SelbevanApp.Touch) Ui.Cls(Root, "touch", Phone ? "phone" : "tablet");

            head = Ui.In(K.Box("n-head"), Root);
            if (SelbevanApp.Touch) Ui.In(Ui.Cls(K.IconButton("chevron-left", Back), "n-head__back"), head);
            title = Ui.In(K.Text("", "n-head__title", "nowrap"), head);
            // The page "zone": every page's programmatic header controls (reset, starter ship…) go here,
            // so no page builds its own header to fight the shell's first child.
            slot = Ui.In(HeaderSlot(null), head);
            balances = Ui.In(K.Box("row", "no-shrink"), head);
            // Desktop also gets the KeyCap beside search: its binding is physical and real.
            Ui.In(Ui.Cls(K.IconButton("search", OpenSearch, SelbevanApp.Touch ? null : I18n.T("ui.nav.search")), "ml-12"), head);
            if (!SelbevanApp.Touch) Ui.In(Ui.Cls(K.Key("Esc"), "ml-12"), head);
            Ui.In(Ui.Cls(K.IconButton("x", Close), "ml-8"), head);

            var main = Ui.In(K.Box("n-main"), Root);
            rail = Ui.In(K.Box("n-rail"), main);
            // The content column holds the active tab row over its body (see SyncRail).
            content = Ui.In(K.Col("grow", "n-content"), main);
            tabRow = Ui.In(K.Box("n-tabrow"), content);
            // The tab rail is one row; on touch it scrolls horizontally instead of wrapping.
            if (SelbevanApp.Touch)
            {
                var scroll = new ScrollView(ScrollViewMode.Horizontal)
                { horizontalScrollerVisibility = ScrollerVisibility.Hidden, verticalScrollerVisibility = ScrollerVisibility.Hidden };
                Ui.In(Ui.Cls(scroll, "d-hscroll", "grow"), tabRow);
                tabStrip = Ui.In(K.Box("n-tabs"), scroll.contentContainer);
            }
            else tabStrip = Ui.In(K.Box("n-tabs"), tabRow);
            // Sits between the tab row and the body, so the lock notice shows above the page it
            // disables.
            arenaLock = Ui.In(Ui.Cls(K.Notice(K.NoticeTone.Warning, I18n.T("ui.arena.locked"), I18n.T("shopResult.arena_locked")), "mb-8"), content);
            arenaLock.style.flexShrink = 0f;
            Ui.Show(arenaLock, false);
            body = Ui.In(K.Box("d-body"), content);
            // The veil fills the root behind the panel; only a click on the veil itself (not one
            // bubbling up from the panel) closes search.
            var back = K.Box("veil", "n-search");
            searchLayer = Ui.In(back, Root);
            Ui.Show(searchLayer, false);
            back.RegisterCallback<ClickEvent>(evt => { if (evt.target == searchLayer) { CloseSearch(); } });
            var panel = K.Box("n-search__panel", "glass");
            Ui.In(panel, searchLayer);
            searchField = Ui.In(Ui.Cls(new TextField { maxLength = 60 }, "n-search__field"), panel);
            searchField.textEdition.placeholder = I18n.T("ui.nav.search");
            searchField.RegisterValueChangedCallback(_ => RenderSearch());
            // Enter runs the top hit and Esc closes.
            searchField.RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
                {
                    evt.StopPropagation();
                    // With an empty filter this runs the first candidate in Candidates order.
                    if (results.Count > 0) RunHit(results[0].Run);
                }
                else if (evt.keyCode == KeyCode.Escape)
                {
                    evt.StopPropagation();
                    CloseSearch();
                }
            }, TrickleDown.TrickleDown);
            searchHits = Ui.In(K.Scroll("n-search__hits"), panel).contentContainer;
            TouchText.Guard(Root);
            // These handlers only flag; the rebuild waits for the next Update, so a burst of
            // signals costs one refresh.
            session.PlayerStateChanged += () => dirty = true;
            session.CatalogueChanged += () => dirty = true;
            session.SocialChanged += () => dirty = true;
        }

        /// <summary>Bind the page registry: every page's root joins the body, hidden.</summary>
        public void Use(NavTree navTree)
        {
            tree = navTree;
            foreach (var page in tree.Pages)
            {
                page.Root.AddToClassList("grow");
                Ui.Show(page.Root, false);
                // Every page lives in the body at once and Open only toggles visibility, so a page
                // keeps its state between visits.
                body.Add(page.Root);
            }
            BuildRail();
        }

        private void BuildRail()
        {
            rail.Clear();
            railButtons.Clear();
            railBadges.Clear();
            foreach (var area in tree.Areas)
            {
                var node = area;
                // The spacer pushes the "system" area and everything after it to the far end of
                // the rail.
                if (node.Id == "system") Ui.In(K.Spacer(), rail);
                var button = new Button(() => Open(node.Id));
                button.RemoveFromClassList("unity-button");
                Ui.In(Ui.Cls(button, "n-rail__item"), rail);
                Ui.In(K.Icon(node.Icon, Phone ? 22 : 20, Theme.TextPrimary), button);
                // Labels hide on phone — the rail collapses to icons, label on tooltip.
                if (!Phone)
                {
                    Ui.In(K.Text(node.Label, "n-rail__label", "nowrap"), button);
                    if (!SelbevanApp.Touch && node.Hotkey.Length > 0) Ui.In(Ui.Cls(K.Key(node.Hotkey), "n-rail__key"), button);
                }
                else button.tooltip = node.Label;
                // Both maps are rebuilt with the rail, so after BuildRail they hold exactly the
                // current areas.
                railBadges[node.Id] = BadgeSlot(button);
                railButtons[node.Id] = button;
            }
        }

        /// <summary>The header zone row: a hidden placeholder label and a spacer; a reused row is
        /// cleared first.</summary>
        public static VisualElement HeaderSlot(VisualElement reuse)
        {
            var slot = reuse ?? K.Box("n-head__slot");
            // Clearing removes the previous page's controls; the hidden label and spacer are
            // re-added so every page starts from the same two children.
            slot.Clear();
            Ui.Show(Ui.In(K.Text(""), slot), false);
            Ui.In(K.Spacer(), slot);
            return slot;
        }

        /// <summary>The page-owned zone in the shell header: programmatic header controls of the current
        /// body page (reset, starter ship…), repopulated from the page's own Refresh.</summary>
        internal VisualElement PageSlot() => HeaderSlot(slot);

        public void Open(string nodeId)
        {
            if (tree == null) return;
            // An unknown id falls back to "overview"; if that is missing or hidden too, nothing
            // opens.
            var node = tree.Find(nodeId) ?? tree.Find("overview");
            if (node == null || !node.Shown()) return;
            // Action nodes run their command and never change the current page, lastNode or
            // lastTab.
            if (node.Kind == NavKind.Action) { node.Run?.Invoke(); return; }
            // A node with tabs defaults to its remembered (else first visible) tab.
            if (node.Children.Count > 0)
            {
                // The remembered tab is used only if it still exists, is shown and is a Tab;
                // otherwise NavTree.FirstTab picks the default.
                NavNode remembered; lastTab.TryGetValue(node.Id, out var id);
                node = (id != null && (remembered = tree.Find(id)) != null && remembered.Shown() && remembered.Kind == NavKind.Tab) ? remembered : NavTree.FirstTab(node);
            }
            // A node without a page returns before Reveal, so the shell does not open onto an
            // empty body.
            if (node.Page == null) return;
            Reveal();
            CloseSearch();
            // The previous page is hidden only when it differs from the new one, since tabs of one
            // area can share a page.
            if (current?.Page != null && current.Page != node.Page) Ui.Show(current.Page.Root, false);
            current = node;
            lastNode = node.Id;
            // Keyed by the root, so reopening an area returns to the tab last opened in it.
            lastTab[node.Root.Id] = node.Id;
            title.text = node.Root.Label;
            // Every page rebuilds the zone from its own Refresh, so a page switch simply clears it
            // here — otherwise the previous page's buttons sit empty until the new Refresh runs.
            PageSlot();
            // Forced, because the header may have been cleared while the player's balances stayed
            // the same.
            SyncBalances(force: true);
            SyncRail();
            BuildTabs();
            // Select the node's tab on the page: OpenTab rebuilds and re-binds the real page actions.
            if (node.Page is DeckPage deck) deck.OpenTab(node.PageTab);
            Ui.Show(node.Page.Root, true);
            SyncArenaLock();
            node.Page.Show();
            // The node is marked seen before SyncBadges, so its badge clears in this same open.
            app.Badges?.MarkSeen(node.Id);
            SyncBadges();
            badgesAt = Time.unscaledTime;
            // Open has just synced everything that dirty would trigger, so a pending flag is
            // dropped.
            dirty = false;
        }

        private bool arenaLocked;
        private IDeckPage arenaLockPage;
        private VisualElement arenaLock;
        private void SyncArenaLock()
        {
            if (current?.Page == null) return;
            // Only places whose mutators the arena rejects lock; the locked screen's own actions stay
            // live and carry the per-action reason.
            var locked = app.Arena is {InArena: true}
                && (current.Root.Id == "trade" || current.Root.Id == "station"
                    || current.Page is TalentsPage || current.Page is ShipPage);
            // The page persists across opens (Refresh only) — SetEnabled(true) on a page whose last
            // state was never false still triggers the whole enabled-transition rebinding cascade.
            if (locked == arenaLocked && ReferenceEquals(current.Page, arenaLockPage)) return;
            // Switching pages re-enables the page that was last gated, so a page never stays
            // disabled after the shell has left it.
            if (arenaLockPage != null && !ReferenceEquals(arenaLockPage, current.Page)) arenaLockPage.Root.SetEnabled(true);
            arenaLocked = locked;
            arenaLockPage = current.Page;
            Ui.Show(arenaLock, locked);
            // Gating the whole page covers every mutating control at once, so no per-control gate can
            // be forgotten.
            current.Page.Root.SetEnabled(!locked);
        }

        /// <summary>Click an area: open it, or close the shell if it is already showing. Clicking a parent
        /// whose tab is showing closes too — the parent button highlights as active, so the click
        /// collapses it in one step instead of a pointless no-op reopen.</summary>
        public void Toggle(string nodeId)
        {
            var node = tree?.Find(nodeId);
            // A parent area also counts as showing while one of its tabs is current, so clicking
            // it closes the shell.
            if (IsOpen && current != null && node != null
                && (ReferenceEquals(current, node) || (node.Children.Count > 0 && ReferenceEquals(current.Root, node))))
            {
                Close();
                return;
            }
            Open(nodeId);
        }

        /// <summary>Toggle the shell on the area you were last in, else on the overview.</summary>
        public void ToggleCentre()
        {
            if (IsOpen) Close();
            else { var node = tree?.Find(lastNode); Open(node != null && node.Root.Kind == NavKind.Area ? lastNode : "overview"); }
        }

        private void Reveal()
        {
            // Idempotent: the open sound, the safe-area pass and closing the HUD happen once per
            // opening, not on every Open.
            if (IsOpen) return;
            IsOpen = true;
            app.Audio?.Ui("open");
            Ui.Show(Root, true);
            ApplySafeArea();
            // The nav is the top surface: panel stacks and held fire close behind it.
            app.Hud.CloseChat();
            app.Hud.ClosePicker();
            // Held fire is released so input pressed when the shell opened does not keep firing
            // behind it.
            session.ReleaseAllFiring();
        }

        /// <summary>Escape semantics: search first, then in-page overlays, then close the shell.</summary>
        public void Back()
        {
            if (!IsOpen) return;
            if (SearchOpen) { CloseSearch(); return; }
            // A DeckPage that returns true has handled the step itself (for instance closing an
            // in-page overlay), so the shell stays open.
            if (current?.Page is DeckPage paged && paged.Back()) return;
            Close();
        }

        public void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            app.Audio?.Ui("close");
            // Search closes with the shell, so reopening never shows a stale search veil.
            CloseSearch();
            // Close over an open soft keyboard defocuses the page input, so Start and the gamepad work.
            if (SelbevanApp.Touch) app.BlurText();
            Ui.Show(Root, false);
        }

        /// <summary>LB/RB: step between the visible top-level areas.</summary>
        public void StepArea(int direction)
        {
            // Only works inside an Area; inside a Place the bumpers do nothing.
            if (!IsOpen || current == null || current.Root.Kind != NavKind.Area) return;
            var areas = new List<NavNode>();
            foreach (var area in tree.Areas) if (area.Shown()) areas.Add(area);
            var index = areas.IndexOf(current.Root);
            // Wraps around: with 5 visible areas, stepping -1 from index 0 gives (0 - 1 + 5) % 5 =
            // 4. The formula stays non-negative only while |direction| is at most the number of
            // areas.
            if (index < 0 || areas.Count == 0) return;
            Open(areas[(index + direction + areas.Count) % areas.Count].Id);
        }

        /// <summary>Step between the current node's visible tab children.</summary>
        public void StepTab(int direction)
        {
            if (!IsOpen || current == null) return;
            var children = new List<NavNode>();
            foreach (var child in current.Root.Children) if (child.Shown() && child.Kind == NavKind.Tab) children.Add(child);
            var index = children.IndexOf(current);
            if (index < 0) return;
            // Unlike StepArea, tabs clamp at the ends instead of wrapping: stepping past the last
            // tab does nothing.
            var next = Mathf.Clamp(index + direction, 0, children.Count - 1);
            if (next != index) Open(children[next].Id);
        }

        /// <summary>Focus the page body's first enabled, visible button after a tab switch.</summary>
        public void FocusFirst()
        {
            if (!IsOpen || current?.Page == null) return;
            var first = current.Page.Root.Query<Button>().Where(b => b.enabledInHierarchy && b.resolvedStyle.display != DisplayStyle.None).First();
            // Later: a tab swap needs a layout pass before Focus lands.
            if (first != null) first.schedule.Execute(() => first.Focus()).StartingIn(50);
            // No page-body control — fall back to the active tab button.
            else if (tabButtons.TryGetValue(current.Id, out var tab)) tab.Focus();
        }

        /// <summary>Open the active node's nth visible child.</summary>
        public void OpenTabNumber(int number)
        {
            if (!IsOpen || current == null) return;
            var index = 0;
            foreach (var child in current.Root.Children)
            {
                if (!child.Shown()) continue;
                // 1-based, counting every shown child. This matches BuildTabs, whose numbers count
                // shown children of any kind, so the key for "3" opens the tab labelled 3.
                if (++index == number) { Open(child.Id); return; }
            }
        }

        private void SyncRail()
        {
            // Places hide the area rail and move their tab row into the head.
            var place = current != null && current.Root.Kind == NavKind.Place;
            Ui.Show(rail, !place);
            Root.EnableInClassList("n-shell--place", place);
            // The places tab row lives on the head row; it goes back to the content column whenever
            // the row goes idle so the area screens are unaffected.
            if (place && tabRow.parent != head) head.Insert(head.IndexOf(balances), tabRow);
            else if (!place && tabRow.parent != content) content.Insert(0, tabRow);
            foreach (var area in tree.Areas)
            {
                if (!railButtons.TryGetValue(area.Id, out var button)) continue;
                Ui.Show(button, area.Shown());
                button.EnableInClassList("n-rail__item--on", current != null && current.Root == area);
            }
        }

        /// <summary>Rebuild the tab strip only when tab identity, visible state or locale changes.
        /// Unconditional rebuilding detached the button that had just received focus.</summary>
        private string tabSignature = "";
        private void BuildTabs()
        {
            var node = current.Root;
            var signature = new System.Text.StringBuilder(node.Id).Append('|').Append(I18n.Locale);
            // One 0/1 digit per child records visibility. Labels are covered only by the locale,
            // which is why Relabel clears the signature to force a rebuild.
            foreach (var child in node.Children) signature.Append(child.Shown() ? '1' : '0');
            if (signature.ToString() != tabSignature)
            {
                tabSignature = signature.ToString();
                tabStrip.Clear();
                tabButtons.Clear();
                tabBadges.Clear();
                var index = 0;
                foreach (var child in node.Children)
                {
                    if (!child.Shown()) continue;
                    var numbered = ++index;
                    var tab = child;
                    var button = new Button(() => Open(tab.Id));
                    button.RemoveFromClassList("unity-button");
                    Ui.In(Ui.Cls(button, "n-tab"), tabStrip);
                    Ui.In(Ui.Cls(K.Icon(tab.Icon, 16, Theme.TextSecondary), "n-tab__icon"), button);
                    Ui.In(K.Text(tab.Label, "n-tab__label", "nowrap"), button);
                    // Numbers only on desktop — on touch an orphaned "1" badge shows with nothing to
                    // match it against and reads as a UI bug.
                    if (!SelbevanApp.Touch && tab.Kind == NavKind.Tab) Ui.In(K.Text(numbered.ToString(), "n-tab__num"), button);
                    tabBadges[tab.Id] = BadgeSlot(button);
                    tabButtons[tab.Id] = button;
                }
            }
            // The whole row is hidden when the root has no visible children.
            Ui.Show(tabRow, tabButtons.Count > 0);
            foreach (var pair in tabButtons) pair.Value.EnableInClassList("n-tab--on", current != null && pair.Key == current.Id);
            if (SelbevanApp.Touch && current != null && tabButtons.TryGetValue(current.Id, out var active))
            {
                // Later: scrolling before layout settles leaves the active tab wherever the stale
                // widths put it.
                active.schedule.Execute(() => { if (active.panel != null) tabRow.Q<ScrollView>()?.ScrollTo(active); }).StartingIn(30);
            }
        }

        private static Label BadgeSlot(VisualElement button)
        {
            var badge = Ui.In(K.Text("", "n-badge"), button);
            // Ignores the pointer so taps on the badge reach the button beneath it.
            badge.pickingMode = PickingMode.Ignore;
            Ui.Show(badge, false);
            return badge;
        }

        internal static void PaintBadge(Label badge, int count, bool dot)
        {
            var on = count > 0 || dot;
            Ui.Show(badge, on);
            if (!on) return;
            badge.text = Badges.Text(count);
            // A dot flag with no count shows as a plain dot; any positive count shows the number.
            badge.EnableInClassList("n-badge--dot", count <= 0);
        }

        private void SyncBadges()
        {
            var attention = app.Badges;
            if (attention == null) return;
            foreach (var area in tree.Areas)
                if (railBadges.TryGetValue(area.Id, out var mark)) PaintBadge(mark, attention.CountOf(area), attention.DotOf(area));
            if (current == null) return;
            foreach (var child in current.Root.Children)
                if (tabBadges.TryGetValue(child.Id, out var mark)) PaintBadge(mark, attention.CountOf(child), attention.DotOf(child));
        }

        private string balanceSignature = "";
        private void SyncBalances(bool force = false)
        {
            var player = session.Player;
            // A missing player signs as "", so losing the player clears the chips once and returns
            // until a player appears.
            var signature = player == null ? "" : player.Money + "|" + player.PremiumCurrency;
            if (!force && signature == balanceSignature) return;
            balanceSignature = signature;
            balances.Clear();
            if (player is null) return;
            // Tappable wallet: every amount is a button to the wallet; the shown figures are grouped
            // while storage stays flat digits.
            Ui.In(app.Wallet.Amount(Currency.Money, 18, out var gold, "d-balance"), balances);
            gold.text = Wallet.Figures(I18n.Number(player.Money));
            Ui.In(app.Wallet.Amount(Currency.Premium, 18, out var premium, "d-balance"), balances);
            premium.text = Wallet.Figures(I18n.Number(player.PremiumCurrency));
        }

        internal static VisualElement BalanceChip(string icon, string value, Color color)
        {
            var chip = K.Box("d-balance");
            Ui.In(K.Icon(icon, 18, color), chip);
            var amount = Ui.In(K.Text(value), chip);
            amount.style.color = color;
            return chip;
        }

        /// <summary>Locale switch: every visible label re-derives; the current page and tab then
        /// repaint through.</summary>
        public void Relabel()
        {
            if (tree == null) return;
            BuildRail();
            tabSignature = "";
            searchField.textEdition.placeholder = I18n.T("ui.nav.search");
            if (IsOpen && current != null) Open(current.Id);
        }

        public void Update()
        {
            if (!IsOpen || current == null) return;
            ApplySafeArea();
            SyncArenaLock();
            // Stock badges tick without the signal bus — re-derive on a 1s clock too.
            if (dirty || Time.unscaledTime - badgesAt > 1f) { badgesAt = Time.unscaledTime; SyncBadges(); }
            if (!dirty) return;
            dirty = false;
            SyncBalances();
            SyncRail();
            BuildTabs();
            // Refresh runs last, after the rail and tabs, so the page repaints inside an already
            // updated frame.
            current.Page.Refresh();
        }

        /// <summary>Search: one input over areas, tabs, places and commands.</summary>
        public void DevSearch(string text)
        {
            if (searchField != null) searchField.value = text;
        }

        public void OpenSearch()
        {
            // Search always opens over a page, so the shell is opened first; if that fails (no
            // tree or no shown overview) search stays closed.
            if (!IsOpen) Open(tree?.Find(lastNode) != null ? lastNode : "overview");
            if (!IsOpen) return;
            SearchOpen = true;
            Ui.Show(searchLayer, true);
            // SetValueWithoutNotify clears the field without triggering the change callback;
            // RenderSearch is called once explicitly.
            searchField.SetValueWithoutNotify("");
            RenderSearch();
            if (!SelbevanApp.Touch) searchField.schedule.Execute(() => searchField.Focus()).StartingIn(30);
        }

        public void CloseSearch()
        {
            if (!SearchOpen) return;
            SearchOpen = false;
            Ui.Show(searchLayer, false);
            app.BlurText();
        }

        private void RunHit(Action run)
        {
            // Search closes before the action runs, so an action that opens a page or closes the
            // shell starts from a closed veil.
            CloseSearch();
            run();
        }

        private void RenderSearch()
        {
            // Case-insensitive substring match on the title only; subtitles and hotkeys are not
            // searched.
            var filter = (searchField.value ?? "").Trim().ToLowerInvariant();
            results.Clear();
            searchHits.Clear();
            foreach (var candidate in Candidates())
                if (filter.Length == 0 || candidate.Title.ToLowerInvariant().Contains(filter)) results.Add(candidate);
            // Only the first 12 matches become rows.
            for (var i = 0; i < results.Count && i < 12; i++)
            {
                var hit = results[i];
                var row = new Button(() => RunHit(hit.Run));
                row.RemoveFromClassList("unity-button");
                Ui.In(Ui.Cls(row, "n-hit"), searchHits);
                if (i == 0 && filter.Length > 0) row.AddToClassList("n-hit--on");
                Ui.In(K.Icon(hit.Icon, 18, Theme.TextSecondary), row);
                Ui.In(K.Text(hit.Title, "grow", "ml-12", "nowrap"), row);
                if (!string.IsNullOrEmpty(hit.Sub)) Ui.In(K.Text(hit.Sub, "c-muted", "t-13", "nowrap"), row);
                if (i == 0 && filter.Length > 0 && !SelbevanApp.Touch) Ui.In(K.Key("↵"), row).style.marginLeft = 10;
            }
            if (results.Count == 0) Ui.In(K.Text(I18n.T("ui.noResults"), "c-muted", "pad-12"), searchHits);
        }

        private IEnumerable<(string Title, string Sub, string Icon, Action Run)> Candidates()
        {
            foreach (var node in tree.All)
            {
                // A node whose parent is hidden is left out even if the node itself is shown.
                if (!node.Shown() || (node.Parent != null && !node.Parent.Shown())) continue;
                var id = node.Id;
                var breadcrumb = node.Parent != null ? node.Parent.Label : "";
                var key = SelbevanApp.Touch ? "" : node.Hotkey;
                // Subtitle joins breadcrumb and hotkey: "Ships" and "F2" give "Ships  ·  F2"; if
                // one is empty the other stands alone.
                yield return (node.Label, breadcrumb.Length > 0 && key.Length > 0 ? breadcrumb + "  ·  " + key : breadcrumb + key, node.Icon, () => Open(id));
            }
            // Handbook entries are listed only while the handbook is available, and locked entries
            // are skipped.
            if (app.Handbook is { Available: true })
                foreach (var entry in session.Catalogue.HandbookEntries)
                {
                    if (app.Handbook.Locked(entry)) continue;
                    var entryId = entry.Id;
                    yield return (HandbookStore.Title(entry), I18n.T("ui.handbook.search"), "book-open",
                        () => { HandbookPage.Preselect = entryId; Open("system.handbook"); });
                }
            var player = session.Player;
            if (player != null && player.AtStation)
            {
                if (GameSession.CargoUnits(player) > 0)
                    yield return (I18n.T("actions.sellFor", ("proceeds", "")).Replace(" · ", "").Trim(), I18n.Number(session.SellEstimate()), K.CurrencyIconName(Currency.Money), () => session.Shop(new ShopAction { Kind = ShopActionKind.Sell }));
                foreach (var (kind, key) in new[] { (ShopActionKind.RepairHull, "stationServices.hull"), (ShopActionKind.RepairShield, "stationServices.shield"), (ShopActionKind.RepairEnergy, "stationServices.energy") })
                    if (session.RepairPrice(kind) is var price && price > 0)
                        yield return (I18n.T(key) + " — " + I18n.T("stationServices.repairFor", ("price", "")).Replace(" · ", "").Trim(), I18n.Number(price), "wrench", () => session.Shop(new ShopAction { Kind = kind }));
                if (session.OverhaulPrice() is var overall && overall > 0)
                    yield return (I18n.T("ui.repairAll"), I18n.Number(overall), "wrench", () => session.Shop(new ShopAction { Kind = ShopActionKind.RepairOverhaul }));
                yield return (I18n.T("stationServices.resupply"), "", "package", () => session.Shop(new ShopAction { Kind = ShopActionKind.ResupplyAmmo }));
            }
            if (app.Hud.CurrentPortalId.Length > 0)
                yield return (I18n.T("portal.enter"), "", "chevron-up", () => { Close(); session.EnterPortal(app.Hud.CurrentPortalId); });
            if (session.Catalogue is { Structures: { Count: > 0 } } && session.SelfAlive)
                // The placement mode, not the panel that parks behind it — same path as the G key.
                yield return (I18n.T("ui.struct.build"), "", "hard-hat", () => { Close(); app.Hud.OpenBuild(null); });
            yield return (I18n.T("actions.nextTarget"), "", "crosshair", () => { Close(); session.CycleTarget(); });
            yield return (I18n.T("ui.feedback"), "", "message-square", () => { Close(); app.Feedback.Open(); });
            yield return (I18n.T("ui.logout"), "", "log-out", () => { Close(); app.Logout(); });
        }

        /// <summary>Keep the root padding in sync with the measured safe area (no accessor exposes
        /// the notch inset as style lengths).</summary>
        // Raw screen pixels, scaled to panel units.
        private float appliedHeight;
        private Rect appliedSafe;
        private void ApplySafeArea()
        {
            // Runs only on touch, and skips zero-size screens and a panel whose height is not laid
            // out yet, so the scale below never divides by zero.
            if (!SelbevanApp.Touch || Root.panel == null || Screen.width == 0 || Screen.height == 0) return;
            var panelHeight = Root.panel.visualTree.layout.height;
            if (float.IsNaN(panelHeight) || panelHeight <= 0) return;
            var safe = SelbevanApp.SafeArea;
            // -phone/-tablet on desktop: the rectangle the named device's chrome leaves.
            if (fakePhone) safe = new Rect(Screen.width * 0.065f, Screen.height * 0.048f, Screen.width * 0.87f, Screen.height * 0.952f);
            if (fakeTablet) safe = new Rect(0, Screen.height * 0.024f, Screen.width, Screen.height * 0.976f);
            // Padding is rewritten only when the safe rectangle or the panel height changes,
            // although this runs every Update.
            if (safe == appliedSafe && Mathf.Approximately(panelHeight, appliedHeight)) return;
            appliedSafe = safe;
            appliedHeight = panelHeight;
            // Screen pixels to panel units: a 1080-unit panel on a 2160 px screen gives 0.5, so a
            // 100 px notch becomes 50 units.
            var scale = panelHeight / Screen.height;
            var left = safe.xMin * scale;
            var right = (Screen.width - safe.xMax) * scale;
            var top = safe.yMin * scale;
            // Screen y grows upward, so yMin is the bottom inset and the space above yMax is the
            // top inset.
            var bottom = (Screen.height - safe.yMax) * scale;
            if (Phone)
            {
                Root.style.paddingLeft = left + 4;
                Root.style.paddingRight = right + 4;
                // The panel's top padding comes from the screen's upper inset (bottom here) and
                // its bottom padding from yMin, because the y axes run in opposite directions.
                Root.style.paddingTop = bottom + 2;
                Root.style.paddingBottom = top;
                return;
            }
            // Larger screens keep a minimum margin, and add a fixed gap beyond any inset.
            Root.style.paddingLeft = Mathf.Max(28, left + 16);
            Root.style.paddingRight = Mathf.Max(32, right + 16);
            Root.style.paddingTop = Mathf.Max(18, bottom + 12);
            Root.style.paddingBottom = Mathf.Max(24, top + 10);
        }
    }
}
