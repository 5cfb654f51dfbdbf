/*
 * Builds the game's navigation catalogue and answers lookups on it. Build creates root nodes
 * (areas or places) and hangs tab and action children under them, registering each node in an id
 * map and each page once in a shared page list. A child's id is its parent's id, a dot and its own
 * id, so "fit" under "ship" becomes "ship.fit". One page object can back several tabs, which then
 * differ only in PageTab. All walks every root followed by its direct children; FirstTab and
 * Problems work over those lists, with Problems checking icons, texts, hotkeys and missing pages.
 */
using System;
using System.Collections.Generic;

namespace Selbevan.Client
{
    /// <summary>
    /// What a node is: an area, a place, a page's tab or a command.
    /// </summary>
    public enum NavKind { Area, Place, Tab, Action }

    /// <summary>
    /// One thing you can do in the game: an area, a place, a page or a command.
    /// </summary>
    public sealed class NavNode
    {
        /// <summary>
        /// For a root this is the bare id such as "ship"; for a child it is the combined id such as
        /// "ship.fit". Find and Label both use it.
        /// </summary>
        public string Id = "";
        public NavNode Parent;
        public NavKind Kind;
        public string Icon = "";

        /// <summary>The key that opens the node; empty for none.</summary>
        public string Hotkey = "";

        /// <summary>The page the node shows.</summary>
        public IDeckPage Page;

        /// <summary>What an action node runs.</summary>
        public Action Run;
        /// <summary>
        /// Called each time it is asked rather than cached, so a gate set in Build follows live
        /// state. FirstTab skips tabs for which it returns false.
        /// </summary>
        public Func<bool> Shown = () => true;

        /// <summary>The page's own tab that this node selects.</summary>
        public string PageTab = "";

        /// <summary>
        /// Build only attaches children directly to roots, so one step up the parent chain reaches
        /// the root; a root returns itself.
        /// </summary>
        public NavNode Root => Parent ?? this;
        /// <summary>
        /// The text key is the node id with a prefix, e.g. "ui.nav.ship.fit"; Problems reports ids
        /// whose key is missing.
        /// </summary>
        public string Label => I18n.T("ui.nav." + Id);

        public readonly List<NavNode> Children = new List<NavNode>();
    }

    /// <summary>
    /// The navigation catalogue: the areas and the places, each with its tabs and commands.
    /// </summary>
    public sealed class NavTree
    {
        /// <summary>
        /// Every distinct page hosted by a root or tab, in the order it was first hosted.
        /// </summary>
        public IReadOnlyList<IDeckPage> Pages => pages;

        public readonly List<NavNode> Areas = new List<NavNode>();
        public readonly List<NavNode> Places = new List<NavNode>();

        /// <summary>
        /// A later registration with the same id replaces the earlier one, so Find returns the last
        /// node added under that id.
        /// </summary>
        private readonly Dictionary<string, NavNode> byId = new Dictionary<string, NavNode>();
        private readonly List<IDeckPage> pages = new List<IDeckPage>();

        /// <summary>
        /// Roots are added in the order written here, which fixes the order of Areas, Places and
        /// All. Pages shared by several tabs (ship, shop, mailbox, clan, options, map, station) are
        /// built once before their tabs so every tab gets the same object.
        /// </summary>
        public static NavTree Build(GameSession session, SelbevanApp app, SocialActions social,
            MapStore mapStore, StationStore stationStore, AuctionStore auctionStore)
        {
            NavTree t = new NavTree();
            // The only root given a page directly; it has no children, so FirstTab returns the
            // root itself.
            t.Root(NavKind.Area, "overview", "layout-dashboard", "", new OverviewPage(session, app));

            ShipPage ship = new ShipPage(session, app);
            NavNode shipArea = t.Root(NavKind.Area, "ship", "ship", "I");
            t.Tab(shipArea, "fit", "wrench", ship, "loadout");
            t.Tab(shipArea, "hangar", "warehouse", ship, "hangar");
            t.Tab(shipArea, "inventory", "boxes", ship, "modules");
            t.Tab(shipArea, "designs", "palette", ship, "extras");
            // Tab returns the node, so the visibility gate is set on it afterwards; the drone tab
            // appears only while DronePreview.On is true.
            t.Tab(shipArea, "drones", "role-laser", new DroneBayPage(session, app, () => DroneSources.Current(session)))
                .Shown = () => DronePreview.On;

            NavNode pilot = t.Root(NavKind.Area, "pilot", "user", "C");
            AccountCard account = new AccountCard(session);
            t.Tab(pilot, "profile", "user-round", new ProfilePage(session, app, account));
            t.Tab(pilot, "codex", "book-open", new CodexPage(session, app, app.Profiles));
            t.Tab(pilot, "talents", "zap", new TalentsPage(session, app), hotkey: "T");
            t.Tab(pilot, "achievements", "award", new AchievementsPage(session, app));

            QuestsPage quests = new QuestsPage(session, app);
            NavNode log = t.Root(NavKind.Area, "missions", "scroll-text", "J");
            t.Tab(log, "quests", "list-checks", quests);
            t.Tab(log, "daily", "calendar", new DailyPage(session, app));
            t.Tab(log, "events", "activity", new EventsPage(session, app, mapStore));

            NavNode compete = t.Root(NavKind.Area, "compete", "trophy", "L");
            t.Tab(compete, "season", "flame", new SeasonPage(session, app, app.SeasonPass));
            t.Tab(compete, "arena", "swords", new ArenaPage(session, app, app.Arena)).Shown = () => app.Arena.Available;
            t.Tab(compete, "leaderboards", "chart-column", new LeaderboardPage(session, app));
            t.Tab(compete, "war", "flag", new FactionPage(session, app, mapStore));

            ShopPage shop = new ShopPage(session, app);
            NavNode trade = t.Root(NavKind.Area, "trade", "store", "B");
            t.Tab(trade, "shop", "rocket", shop, "shop");
            // The icon name comes from the premium currency rather than a fixed string.
            t.Tab(trade, "premium", K.CurrencyIconName(Priviria.V1.Currency.Premium), shop, "premium");
            // The mailbox is reachable from the trade area and the station; both tabs share one page.
            MailboxPage mailbox = new MailboxPage(session, app, auctionStore);
            // The same mailbox page is hosted again under the station; Host keeps a single entry
            // for it.
            t.Tab(trade, "mailbox", "inbox", mailbox).Shown = () => auctionStore.Available;

            NavNode community = t.Root(NavKind.Area, "social", "users", "G");
            t.Tab(community, "friends", "user-round", new FriendsPage(session, app, social));
            t.Tab(community, "group", "users", new GroupPage(session, app, social));
            ClanPage clanPage = new ClanPage(session, app, social, new ClanStore(session));
            t.Tab(community, "clan", "crown", clanPage);
            MailStore mailStore = MailStore.For(session);
            t.Tab(community, "mail", "mail", new MailPage(session, app, mailStore)).Shown = () => mailStore.Available;

            OptionsPage options = new OptionsPage(session, app, account);
            NavNode system = t.Root(NavKind.Area, "system", "settings", "");
            t.Tab(system, "game", "play", new SystemPage(session, app));
            // The options page backs three tabs here (options, account, help), each selecting a
            // different PageTab; only the options tab has a hotkey.
            t.Tab(system, "options", "sliders-horizontal", options, "options", hotkey: "O");
            t.Tab(system, "account", "shield-check", options, "account");
            t.Tab(system, "handbook", "book-open", new HandbookPage(session, app, app.Handbook)).Shown = () => app.Handbook.Available;
            t.Tab(system, "help", "circle-question-mark", options, "info");
            // An action node has no page: it closes the shell and opens the admin view, and is
            // offered only while app.Admin exists and is Available.
            t.ActionNode(system, "admin", "terminal", () => { app.Shell.Close(); app.Admin.Open(); },
                () => app.Admin != null && app.Admin.Available, "P");

            MapPage map = new MapPage(session, app, mapStore);
            // Kind Place sends this root to Places instead of Areas.
            NavNode place = t.Root(NavKind.Place, "map", "map", "M");
            t.Tab(place, "sector", "compass", map, "here");
            t.Tab(place, "galaxy", "globe", map, "sectors");
            t.Tab(place, "outposts", "hard-hat", new StructuresPage(session, app));
            t.Tab(place, "markers", "map-pin", map, "markers");

            StationPage station = new StationPage(session, app, stationStore);
            NavNode stationPlace = t.Root(NavKind.Place, "station", "anchor", "V");
            t.Tab(stationPlace, "services", "wrench", station, "services");
            t.Tab(stationPlace, "market", "coins", station, "market");
            t.Tab(stationPlace, "crafting", "flask-conical", station, "crafting");
            // Passes the map store's SectorName to the contract store before the contracts page is
            // created.
            ContractStore.For(session).SectorName = mapStore.SectorName;
            t.Tab(stationPlace, "contracts", "clipboard-list", new ContractsPage(session, app));
            t.Tab(stationPlace, "auction", "gavel", new AuctionPage(session, app, auctionStore)).Shown = () => auctionStore.Available;
            // Ids stay distinct ("trade.mailbox" and "station.mailbox") while both tabs show the
            // same page and share one gate.
            t.Tab(stationPlace, "mailbox", "inbox", mailbox).Shown = () => auctionStore.Available;
            // The clan page's storage tab is listed under the station and gated on
            // clanPage.StorageOffered.
            t.Tab(stationPlace, "clanstore", "boxes", clanPage, "storage")
                .Shown = () => clanPage.StorageOffered;
            return t;
        }

        /// <summary>The node with that id, or null.</summary>
        public NavNode Find(string id) => id != null && byId.TryGetValue(id, out NavNode n) ? n : null;

        /// <summary>
        /// Yields Areas before Places; within each list a root is yielded and then its children in
        /// insertion order. Deeper nodes would not be visited, though Build never creates them.
        /// </summary>
        public IEnumerable<NavNode> All
        {
            get
            {
                foreach (List<NavNode> roots in new[] { Areas, Places })
                    foreach (NavNode root in roots)
                    {
                        yield return root;
                        foreach (NavNode child in root.Children) yield return child;
                    }
            }
        }

        /// <summary>
        /// Returns the first child that is a tab and currently shown; action children are skipped.
        /// With no such child it returns the root, e.g. the overview root, which has no children.
        /// </summary>
        public static NavNode FirstTab(NavNode root)
        {
            foreach (NavNode child in root.Children)
                if (child.Kind == NavKind.Tab && child.Shown())
                    return child;
            return root;
        }

        /// <summary>Anything wrong with the tree itself.</summary>
        public List<string> Problems()
        {
            // The checks below are independent, so one node can produce several lines.
            List<string> found = new List<string>();
            Dictionary<string, string> seen = new Dictionary<string, string>();
            Dictionary<string, string> areaIcons = new Dictionary<string, string>();
            foreach (NavNode node in All)
            {
                // An empty icon name and a name that K.Art cannot resolve are reported separately.
                if (node.Icon.Length == 0) found.Add(node.Id + " has no icon");
                else if (K.Art(node.Icon) == null) found.Add(node.Id + ": icon " + node.Icon + " is missing");
                // Texts are checked only in the current locale.
                if (!I18n.Has("ui.nav." + node.Id)) found.Add(node.Id + " has no text in " + I18n.Locale);

                if (node.Hotkey.Length > 0)
                {
                    // The first node to claim a key keeps it; each later claimant is reported with
                    // both ids. Nodes with an empty hotkey are skipped.
                    if (seen.TryGetValue(node.Hotkey, out string held)) found.Add("key " + node.Hotkey + " opens " + held + " and " + node.Id);
                    else seen[node.Hotkey] = node.Id;
                }

                // Two roots on one icon could not be told apart.
                if (node.Parent == null)
                {
                    // Only roots are compared; tabs may share icons, as "user-round" does for
                    // pilot.profile and social.friends, and "wrench" for ship.fit and
                    // station.services.
                    if (areaIcons.TryGetValue(node.Icon, out string other)) found.Add("icon " + node.Icon + " stands for " + other + " and " + node.Id);
                    else areaIcons[node.Icon] = node.Id;
                }

                // Action nodes carry Run instead of a page and are exempt from this check.
                if (node.Kind == NavKind.Tab && node.Page == null) found.Add(node.Id + " has no page");
            }
            return found;
        }

        /// <summary>
        /// Any kind other than Place is filed under Areas. The page is optional and hosted only if
        /// given.
        /// </summary>
        private NavNode Root(NavKind kind, string id, string icon, string hotkey, IDeckPage page = null)
        {
            NavNode node = new NavNode { Id = id, Kind = kind, Icon = icon, Hotkey = hotkey, Page = page };
            (kind == NavKind.Place ? Places : Areas).Add(node);
            byId[id] = node;
            Host(page);
            return node;
        }

        private NavNode Tab(NavNode parent, string id, string icon, IDeckPage page, string pageTab = "", string hotkey = "")
        {
            // The node's Shown keeps its default of true unless the caller sets it on the returned
            // node.
            NavNode node = new NavNode { Id = parent.Id + "." + id, Parent = parent, Kind = NavKind.Tab, Icon = icon, Page = page, PageTab = pageTab, Hotkey = hotkey };
            parent.Children.Add(node);
            byId[node.Id] = node;
            Host(page);
            return node;
        }

        private NavNode ActionNode(NavNode parent, string id, string icon, Action run, Func<bool> shown, string hotkey = "")
        {
            // Unlike Tab, this takes its visibility gate as an argument and never hosts a page.
            NavNode node = new NavNode { Id = parent.Id + "." + id, Parent = parent, Kind = NavKind.Action, Icon = icon, Run = run, Shown = shown, Hotkey = hotkey };
            parent.Children.Add(node);
            byId[node.Id] = node;
            return node;
        }

        private void Host(IDeckPage page)
        {
            // Deduplicates with List.Contains and keeps the first position; null is ignored.
            if (page != null && !pages.Contains(page)) pages.Add(page);
        }
    }
}
