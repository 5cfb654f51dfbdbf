// Clan: joining or creating a clan from outside one, the clan's info, members and
// management from inside. The wide layout uses two columns; the narrow one pages
// members / about / management behind tabs. ClanPanels is the staff tools
// (storage, level, missions). Members are sorted on our side.
using System;
using System.Collections.Generic;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// Shows the clan screen. When the player has no clan, it shows pending invites and a create
    /// form. Inside a clan, it shows the title, message of the day, invite form, crest picker and a
    /// sorted member list, with actions gated by role. Build creates the element tree once per
    /// locale, as two wide columns or as narrow tabbed pages. Refresh then refills it from
    /// Session.Clan each time and hands the storage, level and missions sections to ClanPanels
    /// inside an extras box. Fields kept between refreshes (seeded MOTD and crest, expanded member,
    /// open sheet, clan tab, section) let a redraw keep what the user typed or picked. Refresh is
    /// driven by Show, store Changed events, a one-second timer and every button that changes a
    /// selection.
    /// </summary>
    public class ClanPage : DeckPage
    {
        /// <summary>
        /// Sends every server request the page makes and supplies shared widgets such as confirm
        /// buttons and name forms.
        /// </summary>
        private readonly SocialActions actions;

        /// <summary>Language the fields were built under, so Refresh can tell when to rebuild.</summary>
        private string builtLocale;
        /// <summary>
        /// Inputs are recreated by each Build; Build reads their old values first so typed text
        /// carries over. Create and Invite read their values from here.
        /// </summary>
        private KInput createName;
        private KInput createTag;
        private KInput inviteName;
        private KInput motdInput;
        private Button createButton;
        /// <summary>
        /// Containers made by Build and refilled by Refresh. The outside and inside containers are
        /// toggled by clan membership.
        /// </summary>
        private VisualElement head;
        private VisualElement outside;
        private VisualElement inside;
        /// <summary>
        /// Refilled by RefreshOutside with the creation price, when the price is above zero.
        /// </summary>
        private VisualElement createCost;
        private VisualElement clanInvites;
        private VisualElement title;
        private VisualElement motdText;
        private VisualElement motdEditor;
        private VisualElement inviteSection;
        private VisualElement inviteNote;
        private VisualElement crestSection;
        private VisualElement members;
        /// <summary>
        /// Shows "count / max" for the MOTD editor; UpdateMotdCount fills it.
        /// </summary>
        private Label motdCount;

        /// <summary>
        /// The MOTD this editor was seeded from, so a refresh doesn't overwrite what was
        /// typed; nulled when leaving the clan.
        /// </summary>
        private string seededMotd;

        /// <summary>
        /// The crest the picker was seeded from, same shape as <see cref="seededMotd"/>.
        /// </summary>
        private string seededCrest;

        /// <summary>
        /// Name of the member whose manage buttons are spelled out inline (pointer layout).
        /// </summary>
        private string expanded;

        /// <summary>
        /// The member whose actions sit in the bottom sheet (touch layout), or null with no
        /// sheet open.
        /// </summary>
        private string sheetMember;
        /// <summary>
        /// The bottom sheet currently attached to Root. Each Refresh removes it, and MemberSheet
        /// may create it again at the end of RefreshInside.
        /// </summary>
        private VisualElement sheet;

        /// <summary>Holder for the narrow layout's clan tabs.</summary>
        private VisualElement tabsHolder;
        /// <summary>
        /// Built only by BuildNarrow, and touched only when Narrow is true; RefreshInside shows
        /// exactly one of them, matching clanTab.
        /// </summary>
        private ScrollView pageMembers;
        private ScrollView pageAbout;
        private ScrollView pageManage;
        private readonly ClanStore clanStore;
        /// <summary>
        /// Draws the storage, level and missions sections into extras, and is handed Refresh so its
        /// actions can redraw this page.
        /// </summary>
        private readonly ClanPanels panels;
        /// <summary>
        /// Box appended to Root after the built content, holding whichever ClanPanels section is
        /// open. It is recreated whenever Build's Root.Clear detaches it.
        /// </summary>
        private VisualElement extras;

        public override string Id => "clan";
        public override string Icon => "shield";

        /// <summary>The crest the picker is set to apply next.</summary>
        private string pickedShape = "";
        /// <summary>
        /// Empty until RefreshCrest seeds it from the clan's crest or falls back to the catalogue's
        /// first entry.
        /// </summary>
        private string pickedColor = "";

        /// <summary>The narrow layout's open sub-page.</summary>
        private string clanTab = "members";

        /// <summary>
        /// One of "clan", "storage", "level" or "missions". Refresh forces it back to "clan"
        /// whenever the section tabs are not offered.
        /// </summary>
        private string section = "clan";

        public ClanPage(GameSession session, SelbevanApp app, SocialActions actions, ClanStore clanStore)
            : base(session, app)
        {
            this.actions = actions;
            this.clanStore = clanStore;
            // Panels receives Refresh so that changes it makes redraw the whole page, including
            // the tab row in head.
            panels = new ClanPanels(session, app, clanStore, actions, Refresh);

            // Store data arrives independently of opening the panel; a showing section
            // folds it in.
            clanStore.Changed += () =>
            {
                // The clan section does not depend on store data, so store changes redraw only
                // while a store section is open.
                if (Showing && section != "clan") Refresh();
            };

            // While a section is showing, Tick notices when the store lapses and asks
            // again; the missions section refreshes every second.
            Root.schedule.Execute(() =>
            {
                // Because && short-circuits, clanStore.Tick() runs only while the page is visible
                // on a store section. The interval is 1000 ms, so missions redraws about once a
                // second even when Tick reports nothing.
                if (Showing && section != "clan" && (clanStore.Tick() || section == "missions")) Refresh();
            }).Every(1000);

            PageTouch.Mark(Root);
        }

        /// <summary>
        /// True only when the shell exists, is open and has this page ("clan") as its current page.
        /// Timer and store callbacks check this before redrawing.
        /// </summary>
        private bool Showing => App.Shell != null && App.Shell.IsOpen && App.Shell.CurrentId == Id;

        public override void Show()
        {
            // A member sheet left open on an earlier visit is not reopened when the page is shown
            // again.
            sheetMember = null;

            // Entering the page reads the shared store afresh.
            clanStore.Forget();
            AskSection();
            Refresh();
        }

        /// <summary>
        /// Asks for the open section's data (storage or missions).
        /// </summary>
        private void AskSection()
        {
            // The "clan" and "level" sections send no request from here.
            if (section == "storage") panels.ShowStorage();
            else if (section == "missions") panels.ShowMissions();
        }

        /// <summary>Dev-menu access to the shared store and its sections.</summary>
        public ClanStore DevStore => clanStore;
        /// <summary>Whether the section tabs are actually offered right now.</summary>
        public bool StorageOffered => Session.Clan != null && Session.Clan.InClan && clanStore.Available;

        /// <summary>
        /// Only records the section. The storage request itself is made by AskSection, which Show
        /// and the tab callback call.
        /// </summary>
        public override void OpenTab(string tab)
        {
            base.OpenTab(tab);
            if (tab == "storage") section = "storage";
        }

        /// <summary>Opens a clan section (dev menu; also how the page moves between them).</summary>
        public void DevSection(string id)
        {
            // Same path as the tab callback: set the section, request its data, redraw. Refresh
            // may still reset the section to "clan" if the tabs are not offered.
            section = id;
            AskSection();
            Refresh();
        }

        /// <summary>
        /// Back closes an open member sheet; otherwise it is left to the shell.
        /// </summary>
        public override bool Back()
        {
            // Returning false leaves the back press to the shell. Returning true consumes it after
            // closing the sheet.
            if (sheetMember == null) return false;
            sheetMember = null;
            Refresh();
            return true;
        }

        /// <summary>
        /// Called by Refresh whenever the current locale differs from builtLocale. It clears Root
        /// and recreates every container, so all references held in fields are replaced.
        /// </summary>
        private void Build()
        {
            // Typed text survives a rebuild.
            string typedName = createName?.Value ?? "";
            string typedTag = createTag?.Value ?? "";
            string typedInvite = inviteName?.Value ?? "";
            string typedMotd = motdInput?.Value ?? "";
            // Recorded before building so the next Refresh in the same locale skips the rebuild.
            builtLocale = I18n.Locale;
            Root.Clear();
            // The previous sheet was a child of Root and went away with Clear.
            sheet = null;
            // The head is Root's first child, so the page header and section tabs sit above either
            // layout.
            head = Ui.In(K.Box(), Root);
            // The narrow layout builds its own tree and returns; everything below is for the wide
            // layout only.
            if (Narrow) { BuildNarrow(typedName, typedTag, typedInvite, typedMotd); return; }
            // Wide outside layout: create form in the left column, pending invites in the right.
            outside = Ui.In(K.Box("d-cols"), Root);
            VisualElement createCol = Ui.In(K.Scroll("d-col"), outside).contentContainer;
            clanInvites = Ui.In(K.Scroll("d-col", "ml-12"), outside).contentContainer;
            Ui.In(K.Section(I18n.T("clan.createTitle"), first: true), createCol);
            VisualElement card = Ui.In(K.Card("mb-8"), createCol);
            Ui.In(K.Text(I18n.T("ui.social.clanCreateHint"), "c-2", "wrap", "mb-12"), card);
            // Input caps: 24 characters for the name, 5 for the tag; the same caps appear in
            // BuildNarrow.
            createName = Ui.In(K.Input(I18n.T("clan.createNamePlaceholder"), maxLength: 24).OnSubmit(Create), card);
            createTag = Ui.In(K.Input(I18n.T("clan.createTagPlaceholder"), maxLength: 5).OnSubmit(Create), card);
            createName.Value = typedName;
            createTag.Value = typedTag;
            VisualElement costActions = Ui.In(K.Row("mt-4"), card);
            createCost = Ui.In(K.Row(), costActions);
            Ui.In(K.Spacer(), costActions);
            createButton = Ui.In(K.Button(I18n.T("clan.createButton"), Create, K.Tone.Primary, K.Size.M), costActions);

            // Wide inside layout: the info column (title, MOTD, invite, crest) on the left,
            // members on the right.
            inside = Ui.In(K.Box("d-cols"), Root);
            VisualElement infoCol = Ui.In(K.Scroll("d-col"), inside).contentContainer;
            members = Ui.In(K.Scroll("d-col", "ml-12"), inside).contentContainer;
            title = Ui.In(K.Box("mb-8"), infoCol);
            Ui.In(K.Section(I18n.T("clan.motdTitle"), first: true), infoCol);
            VisualElement motdCard = Ui.In(K.Card("mb-8"), infoCol);
            motdText = Ui.In(K.Box(), motdCard);
            motdEditor = Ui.In(K.Box(), motdCard);
            // No length cap is set here. RefreshInside sets Field.maxLength from the catalogue on
            // each refresh.
            motdInput = Ui.In(K.Input(null).Multiline().Placeholder(I18n.T("clan.motdPlaceholder")), motdEditor);
            motdInput.Value = typedMotd;
            // Each edit recounts, so the counter and its danger colour follow the text as it is
            // typed.
            motdInput.Field.RegisterValueChangedCallback(_ => UpdateMotdCount());
            VisualElement motdRow = Ui.In(K.Row(), motdEditor);
            motdCount = Ui.In(K.Text("", "c-muted", "t-12", "grow"), motdRow);
            // Sends the editor's current text as it stands.
            Ui.In(K.Button(I18n.T("clan.motdSave"), () => actions.SetClanMotd(motdInput.Value), K.Tone.Secondary, K.Size.S), motdRow);
            inviteSection = Ui.In(K.Box(), infoCol);
            Ui.In(K.Section(I18n.T("clan.inviteTitle")), inviteSection);
            VisualElement inviteCard = Ui.In(K.Card("mb-8"), inviteSection);
            // Created without Ui.In because NameForm wraps the input together with its button.
            inviteName = K.Input(null, maxLength: 24).Placeholder(I18n.T("clan.invitePlaceholder")).OnSubmit(Invite);
            inviteName.Value = typedInvite;
            Ui.In(SocialActions.NameForm(inviteName, I18n.T("clan.inviteButton"), Invite), inviteCard);
            // Filled by RefreshInside with either the full-clan notice or the invite hint.
            inviteNote = Ui.In(K.Box(), inviteCard);
            // Filled, or left empty, by RefreshCrest.
            crestSection = Ui.In(K.Box(), infoCol);
        }

        /// <summary>
        /// Narrow layout: outside a clan, invites above the create form; inside, members,
        /// about and management are pages behind tabs.
        /// </summary>
        private void BuildNarrow(string typedName, string typedTag, string typedInvite, string typedMotd)
        {
            // The tabs and the chat shortcut sit in the inside header rather than in
            // either sub-page.
            outside = Ui.In(K.Box("grow"), Root);
            // Narrow outside: a single scroll with invites above the create form.
            VisualElement outsideCol = Ui.In(K.Scroll("grow"), outside).contentContainer;
            clanInvites = Ui.In(K.Box(), outsideCol);
            // first is false because the invites block sits above this section.
            Ui.In(K.Section(I18n.T("clan.createTitle"), first: false), outsideCol);
            VisualElement card = Ui.In(K.Card("mb-8"), outsideCol);
            Ui.In(K.Text(I18n.T("ui.social.clanCreateHint"), "c-2", "wrap", "mb-12"), card);
            VisualElement nameRow = Ui.In(K.Box("row-top"), card);
            createName = Ui.In(K.Input(I18n.T("clan.createNamePlaceholder"), maxLength: 24)
                .OnSubmit(Create).Cls("grow"), nameRow);
            createTag = Ui.In(K.Input(I18n.T("clan.createTagPlaceholder"), maxLength: 5)
                .OnSubmit(Create).Cls("ml-12"), nameRow);
            // The tag box gets a fixed width while the name box grows to fill the rest of the row.
            createTag.style.width = 200;
            createName.Value = typedName;
            createTag.Value = typedTag;
            VisualElement costActions = Ui.In(K.Row("mt-4"), card);
            createCost = Ui.In(K.Row(), costActions);
            Ui.In(K.Spacer(), costActions);
            createButton = Ui.In(K.Button(I18n.T("clan.createButton"), Create, K.Tone.Primary, K.Size.M), costActions);

            inside = Ui.In(K.Box("grow"), Root);
            // Holds the clan tabs and the chat button above the three pages.
            VisualElement insideHeader = Ui.In(K.Row("mb-8"), inside);
            // Keeps the header at full height when a page below it scrolls.
            insideHeader.style.flexShrink = 0;
            // Refilled by RefreshInside with the members, about and manage tabs.
            tabsHolder = Ui.In(K.Box("grow"), insideHeader);
            Ui.In(K.Button(I18n.T("ui.clan.openChat"), () => SocialActions.OpenChannel(App, ChatChannel.Clan),
                K.Tone.Secondary, K.Size.M, "message-square").Cls("ml-8", "no-shrink"), insideHeader);

            // Three scroll pages are stacked in inside; RefreshInside shows only the one matching
            // clanTab.
            pageMembers = Ui.In(K.Scroll("grow"), inside);
            members = pageMembers.contentContainer;

            pageAbout = Ui.In(K.Scroll("grow"), inside);
            VisualElement infoCol = pageAbout.contentContainer;
            title = Ui.In(K.Box("mb-8"), infoCol);
            Ui.In(K.Section(I18n.T("clan.motdTitle"), first: true), infoCol);
            VisualElement motdCard = Ui.In(K.Card("mb-8"), infoCol);
            motdText = Ui.In(K.Box(), motdCard);
            motdEditor = Ui.In(K.Box(), motdCard);
            motdInput = Ui.In(K.Input(null).Multiline().Placeholder(I18n.T("clan.motdPlaceholder")), motdEditor);
            motdInput.Value = typedMotd;
            motdInput.Field.RegisterValueChangedCallback(_ => UpdateMotdCount());
            VisualElement motdRow = Ui.In(K.Row(), motdEditor);
            motdCount = Ui.In(K.Text("", "c-muted", "t-12", "grow"), motdRow);
            Ui.In(K.Button(I18n.T("clan.motdSave"), () => actions.SetClanMotd(motdInput.Value), K.Tone.Secondary, K.Size.S), motdRow);

            // The manage page holds the invite form and the crest picker, the parts shown only to
            // managers.
            pageManage = Ui.In(K.Scroll("grow"), inside);
            VisualElement manageCol = pageManage.contentContainer;
            inviteSection = Ui.In(K.Box(), manageCol);
            // first is true here, unlike the wide layout, because invites open this page.
            Ui.In(K.Section(I18n.T("clan.inviteTitle"), first: true), inviteSection);
            VisualElement inviteCard = Ui.In(K.Card("mb-8"), inviteSection);
            inviteName = K.Input(null, maxLength: 24).Placeholder(I18n.T("clan.invitePlaceholder")).OnSubmit(Invite);
            inviteName.Value = typedInvite;
            Ui.In(SocialActions.NameForm(inviteName, I18n.T("clan.inviteButton"), Invite), inviteCard);
            inviteNote = Ui.In(K.Box(), inviteCard);
            crestSection = Ui.In(K.Box(), manageCol);
        }

        private void Create()
        {
            // Require gives null for a field with no usable value; both name and tag must be
            // present before anything is sent.
            string name = SocialActions.Require(createName);
            string tag = SocialActions.Require(createTag);
            if (name == null || tag == null) return;
            actions.CreateClan(name, tag);
        }

        private void Invite()
        {
            string target = SocialActions.Require(inviteName);
            if (target == null) return;
            actions.InviteToClan(target);
            // Called after the request is sent, passing the input and the ClanActionResult payload
            // case.
            actions.ClearOnSuccess(inviteName, ServerMessage.PayloadOneofCase.ClanActionResult);
        }

        private void UpdateMotdCount()
        {
            // Guards calls made before the first Build has created the counter.
            if (motdCount == null) return;
            // A missing catalogue or a zero cap means no limit, which blanks the counter.
            int max = Session.Catalogue?.ClanMotdMaxLength ?? 0;
            // Counts runes of the normalized text, the same form SocialActions uses for the MOTD.
            // For example, with max 200 and 205 runes after normalizing, the counter reads "205 /
            // 200" in the danger colour.
            int count = SocialActions.Runes(SocialActions.NormalizeMotd(motdInput.Value));
            motdCount.text = max > 0 ? $"{count} / {max}" : "";
            motdCount.EnableInClassList("c-danger", max > 0 && count > max);
        }

        /// <summary>
        /// Redraws from Session.Clan. The order is: rebuild if the locale changed, header, outside
        /// or inside visibility, section tabs, then either a ClanPanels section or the clan view.
        /// </summary>
        public override void Refresh()
        {
            // A changed locale rebuilds the whole tree, carrying typed text over.
            if (builtLocale != I18n.Locale) Build();
            // The head is rebuilt on every refresh, so the header and tabs always reflect the
            // current state.
            head.Clear();
            head.style.flexShrink = 0;

            Header(I18n.T("ui.page.clan"), head);
            ClanState clan = Session.Clan;
            // While Session.Clan is null, both outside and inside stay hidden and a loading line
            // is shown further down.
            Ui.Show(outside, clan != null && !clan.InClan);
            Ui.Show(inside, clan != null && clan.InClan);
            // The sheet is dropped every time; RefreshInside reopens it if sheetMember is still
            // set.
            sheet?.RemoveFromHierarchy();
            sheet = null;

            // The section tabs show only for clan members while the store is available.
            if (extras == null || extras.parent != Root) extras = Ui.In(K.Box("grow"), Root);
            extras.Clear();
            bool offered = clan != null && clan.InClan && clanStore.Available;
            // Leaving the clan or losing the store returns the page to the clan section.
            if (!offered) section = "clan";
            Ui.Show(extras, section != "clan");
            if (offered)
            {
                // Choosing a tab sets the section, requests its data and redraws, the same steps
                // as DevSection.
                KTabs tabs = Ui.In(new KTabs(id =>
                {
                    section = id;
                    AskSection();
                    Refresh();
                }, Narrow).Cls("mb-8"), head);
                tabs.Add("clan", I18n.T("ui.clan2.tab.clan"))
                    .Add("storage", I18n.T("ui.clan2.tab.storage"))
                    .Add("level", I18n.T("ui.clan2.tab.level"))
                    .Add("missions", I18n.T("ui.clan2.tab.missions"));
                // Highlights the section Refresh is about to draw.
                tabs.Select(section);
                if (!Narrow) tabs.style.alignSelf = Align.FlexStart;
            }

            // This branch is reached only when the tabs are offered, which needs InClan, so
            // outside is already hidden and only inside must be hidden.
            if (section != "clan")
            {
                Ui.Show(inside, false);
                if (section == "storage") panels.Storage(extras);
                else if (section == "level") panels.Level(extras);
                else panels.Missions(extras);
                return;
            }

            // No clan state yet: show loading text under the header and draw nothing else.
            if (clan == null) { Ui.In(K.Empty(I18n.T("ui.social.loading")), head); return; }
            if (clan.InClan) RefreshInside(clan);
            else RefreshOutside(clan);
        }

        private void RefreshOutside(ClanState state)
        {
            // Clearing the seeds means that joining a clan later seeds the MOTD editor and crest
            // picker from that clan's values.
            seededMotd = null;
            seededCrest = null;
            expanded = null;

            createCost.Clear();
            // Missing catalogue or player data counts as 0. With cost 500 and money 300, the price
            // shows as unaffordable and Create is disabled; with cost 0, no price is shown and the
            // button is enabled when money is 0 or more.
            long cost = Session.Catalogue?.ClanCreationCost ?? 0;
            long money = Session.Player?.Money ?? 0;
            if (cost > 0)
            {
                Ui.In(K.Text(I18n.T("ui.price"), "c-2", "mr-8"), createCost);
                Ui.In(K.Price(cost, Currency.Money, money >= cost), createCost);
            }
            createButton.SetEnabled(money >= cost);

            // Not in a clan, so no member sheet.
            sheetMember = null;

            // Narrow shows a short line instead of the invites section when there are none.
            clanInvites.Clear();
            // Narrow shows only a short muted line when there are no invites, skipping the section
            // heading.
            if (Narrow && state.PendingInvites.Count == 0)
            {
                Ui.In(K.Text(I18n.T("ui.mp.clan.noInvites"), "c-muted", "wrap", "mb-4"), clanInvites);
                return;
            }

            Ui.In(K.Section(I18n.T("clan.invitesTitle"), first: true), clanInvites);
            // The wide layout keeps the heading and shows an empty state under it.
            if (state.PendingInvites.Count == 0)
            {
                Ui.In(K.Empty(I18n.T("ui.social.clanNoInvites")), clanInvites);
                return;
            }
            foreach (ClanInviteInfo invite in state.PendingInvites)
            {
                // Accept and decline identify the invite by clan name alone.
                string clanName = invite.ClanName;
                VisualElement row = SocialActions.PersonRow(
                    clanInvites, Tagged(invite.ClanTag, clanName), I18n.T("clan.inviteFrom", ("name", invite.InviterName)));
                row.AddToClassList("d-row--on");
                Ui.In(K.Button(I18n.T("clan.accept"), () => actions.AcceptClanInvite(clanName),
                    K.Tone.Primary, K.Size.S).Cls("mr-8"), row);
                Ui.In(K.Button(I18n.T("clan.decline"), () => actions.DeclineClanInvite(clanName),
                    K.Tone.Ghost, K.Size.S), row);
            }
        }

        private void RefreshInside(ClanState state)
        {
            // Founders and officers both count as managers for the MOTD editor, invite form, crest
            // picker and narrow manage tab.
            bool founder = state.OwnRole == ClanRole.Founder;
            bool officer = state.OwnRole == ClanRole.Officer;
            bool manager = founder || officer;

            // Clears any create-form text left from before joining, so it does not come back after
            // leaving.
            createName.Value = "";
            createTag.Value = "";

            title.Clear();
            VisualElement titleRow = Ui.In(K.Row(), title);
            // The crest is drawn only when both a shape and a colour are set.
            if (state.CrestShape.Length > 0 && state.CrestColor.Length > 0)
            {
                Ui.In(new CrestSwatch(state.CrestShape, state.CrestColor, 44f).Cls("mr-8"), titleRow);
            }
            // The crest sits beside the name rather than under it.
            VisualElement labels = Ui.In(K.Col("grow"), titleRow);
            Ui.In(SocialActions.Plain(Tagged(state.ClanTag, state.ClanName), "d-h2"), labels);
            VisualElement roleLine = Ui.In(K.Row(), labels);
            Ui.In(K.Badge(RoleLabel(state.OwnRole)), roleLine);
            // A shortcut to the clan's chat channel.
            if (!Narrow) Ui.In(K.Button(I18n.T("ui.clan.openChat"), () => SocialActions.OpenChannel(App, ChatChannel.Clan),
                K.Tone.Secondary, K.Size.S, "message-square").Cls("no-shrink"), titleRow);

            // Narrow pages the detail behind tabs, rebuilt with every refresh; the
            // selection is kept in clanTab.
            if (Narrow)
            {
                tabsHolder.Clear();
                // A member who loses officer rank while on the manage tab is moved to members,
                // since that tab is no longer added.
                if (!manager && clanTab == "manage") clanTab = "members";
                // The tabs are rebuilt on every refresh; clanTab keeps the selection across
                // redraws.
                KTabs tabs = Ui.In(new KTabs(id => { clanTab = id; Refresh(); }, true), tabsHolder);
                tabs.Add("members", I18n.T("clan.membersTitle"), state.Members.Count.ToString())
                    .Add("about", I18n.T("clan.motdTitle"));
                if (manager) tabs.Add("manage", I18n.T("ui.social.manage"));
                tabs.Select(clanTab);
                Ui.Show(pageMembers, clanTab == "members");
                Ui.Show(pageAbout, clanTab == "about");
                Ui.Show(pageManage, clanTab == "manage");
            }

            motdText.Clear();
            if (state.Motd.Length > 0)
            {
                Ui.In(SocialActions.Plain(state.Motd, "t-16", "wrap"), motdText);
                VisualElement reportRow = Ui.In(K.Row("mt-8"), motdText);
                Ui.In(K.Spacer(), reportRow);
                // Report goes through a confirm step keyed "clan.motdReport".
                Ui.In(actions.Confirm("clan.motdReport", I18n.T("chat.report"),
                    actions.ReportClanMotd, K.Size.S), reportRow);
            }
            else
            {
                Ui.In(K.Text(I18n.T(manager ? "ui.clan.motdEmptyStaff" : "clan.motdEmpty"), "c-muted", "wrap"), motdText);
            }
            // Everyone sees the MOTD text; only managers get the editor.
            Ui.Show(motdEditor, manager);
            int motdCap = Session.Catalogue?.ClanMotdMaxLength ?? 0;
            // A cap of 0 means no limit, and -1 removes the field's length limit.
            motdInput.Field.maxLength = motdCap > 0 ? motdCap : -1;
            // Overwrites the editor only when the server's MOTD differs from the last seeded one.
            // For example, while an officer types "hi" over "old", the seed stays "old" and the
            // typing is kept; once the server reports "hi", seed and editor both become "hi".
            if (seededMotd != state.Motd)
            {
                seededMotd = state.Motd;
                motdInput.Value = state.Motd;
            }
            motdInput.style.marginTop = 12;
            // Recounts because seeding sets the value directly.
            UpdateMotdCount();

            Ui.Show(inviteSection, manager);
            inviteNote.Clear();
            int maxMembers = Session.Catalogue?.ClanMaxMembers ?? 0;
            // With a cap of 30 and 30 members, the full notice replaces the hint. A cap of 0 means
            // uncapped, so the hint always shows.
            if (maxMembers > 0 && state.Members.Count >= maxMembers)
            {
                Ui.In(K.Notice(K.NoticeTone.Info, I18n.T("ui.clan.full", ("max", maxMembers)))
                    .Cls("mt-12"), inviteNote);
            }
            else
            {
                Ui.In(K.Text(I18n.T("ui.social.clanInviteHint"), "c-2", "wrap", "mt-12"), inviteNote);
            }

            RefreshCrest(state, manager);
            RefreshMembers(state, founder, officer);
            // Drawn last so the sheet sits on top of the member list.
            if (sheetMember != null) MemberSheet(state, founder, officer);
        }

        private void RefreshMembers(ClanState state, bool founder, bool officer)
        {
            members.Clear();
            int maxMembers = Session.Catalogue?.ClanMaxMembers ?? 0;
            // The heading shows "current / max" only when the catalogue gives a cap above zero.
            Ui.In(K.Section(maxMembers > 0 ? I18n.T("ui.social.membersCount", ("current", state.Members.Count), ("max", maxMembers)) : I18n.T("clan.membersTitle"), first: true), members);

            // Sorts a copy, so the order in the session's state is left untouched.
            var sorted = new List<ClanMemberInfo>(state.Members);
            // Sorts by role (founder, officer, member) and then by ordinal name. Ordinal order
            // puts uppercase before lowercase, so "Zed" comes before "alice".
            sorted.Sort((a, b) => RoleOrder(a.Role) == RoleOrder(b.Role)
                ? string.CompareOrdinal(a.DisplayName, b.DisplayName)
                : RoleOrder(a.Role).CompareTo(RoleOrder(b.Role)));

            foreach (ClanMemberInfo member in sorted)
            {
                string name = member.DisplayName;
                bool self = actions.IsSelf(name);

                VisualElement row = Ui.In(K.Box("d-row"), members);
                // The row stacks vertically so that an expanded action line sits under the name
                // row.
                row.style.flexDirection = FlexDirection.Column;
                row.style.alignItems = Align.Stretch;
                row.style.justifyContent = Justify.Center;
                VisualElement nameRow = Ui.In(K.Row(), row);
                LevelEmblem.InRow(nameRow, member.Level, self ? Nameplate.Self : Nameplate.Clan, 26f);
                VisualElement identity = Ui.In(K.Col("grow"), nameRow);
                Ui.In(SocialActions.Plain(name, "t-14", "t-medium", "nowrap"), identity);
                Ui.In(K.Text(SocialActions.LastActive(member.LastActiveUnixMs), "t-12", "c-muted", "nowrap"), identity);
                if (self) Ui.In(K.Badge(I18n.T("ui.social.you"), K.BadgeTone.Neutral).Cls("mr-8"), nameRow);
                Ui.In(K.Badge(RoleLabel(member.Role)), nameRow);

                // On touch, the row itself is the control: tapping it opens the member sheet. Your
                // own row has no tap and no chevron.
                if (PageTouch.Touch)
                {
                    if (!self)
                    {
                        SocialActions.Chevron(nameRow);
                        // Setting sheetMember and redrawing makes RefreshInside call MemberSheet
                        // for that name.
                        PageTouch.Tap(row, () => { sheetMember = name; Refresh(); });
                    }
                }
                else
                {
                    if (!self)
                    {
                        Ui.In(K.IconButton("message-square", () => SocialActions.Whisper(App, name),
                            I18n.T("ui.chat.whisper")).Cls("ml-8"), nameRow);
                    }
                    // Kick rule: never yourself or the founder. A founder may kick officers and
                    // members; an officer may kick members only. An officer viewing another
                    // officer gets nothing.
                    bool managing = !self && member.Role != ClanRole.Founder
                        && (founder || (officer && member.Role == ClanRole.Member));
                    // Founders get the expandable manage line, which includes kick. Officers fall
                    // through to the bare kick button through managing.
                    if (founder && !self && member.Role != ClanRole.Founder)
                    {
                        // expanded holds one name, so opening a member closes any other; pressing
                        // again collapses it.
                        bool open = expanded == name;
                        Ui.In(K.Button(I18n.T("ui.social.manage"), () => { expanded = open ? null : name; Refresh(); },
                            open ? K.Tone.Secondary : K.Tone.Ghost, K.Size.S, open ? "chevron-up" : "chevron-down")
                            .Cls("ml-8"), nameRow);
                        if (open)
                        {
                            row.AddToClassList("d-row--on");
                            VisualElement line = Ui.In(K.Box("wrap-row", "mt-8"), row);
                            Ui.In(K.Button(I18n.T("ui.chat.inviteGroup"), () => actions.InviteToGroup(name),
                                K.Tone.Secondary, K.Size.S).Cls("mr-8", "mb-4"), line);
                            // Members can be promoted and officers demoted; the founder never
                            // reaches this line.
                            if (member.Role == ClanRole.Member)
                            {
                                Ui.In(K.Button(I18n.T("clan.promote"), () => actions.PromoteClanMember(name),
                                    K.Tone.Secondary, K.Size.S).Cls("mr-8", "mb-4"), line);
                            }
                            else
                            {
                                Ui.In(K.Button(I18n.T("clan.demote"), () => actions.DemoteClanMember(name),
                                    K.Tone.Secondary, K.Size.S).Cls("mr-8", "mb-4"), line);
                            }
                            // The member's name is part of each confirm key, so every row's
                            // confirmation is separate.
                            Ui.In(actions.Confirm("clan.transfer." + name, I18n.T("clan.transfer"),
                                () => actions.TransferClanLeadership(name), K.Size.S).Cls("mr-8", "mb-4"), line);
                            Ui.In(actions.Confirm("clan.kick." + name, I18n.T("clan.kick"),
                                () => actions.KickFromClan(name), K.Size.S).Cls("mb-4"), line);
                        }
                    }
                    else if (managing)
                    {
                        Ui.In(actions.Confirm("clan.kick." + name, I18n.T("clan.kick"),
                            () => actions.KickFromClan(name), K.Size.S).Cls("ml-8"), nameRow);
                    }
                }
            }

            VisualElement leaveRow = Ui.In(K.Row("mt-12"), members);
            // Founders see a hint beside the leave button; everyone else gets a spacer that pushes
            // the button right.
            if (founder)
            {
                Ui.In(K.Text(I18n.T("ui.social.founderLeaveHint"), "c-muted", "t-12", "wrap", "grow"), leaveRow);
            }
            else
            {
                Ui.In(K.Spacer(), leaveRow);
            }
            Ui.In(actions.Confirm("clan.leave", I18n.T("clan.leave"), actions.LeaveClan, K.Size.M).Cls("ml-8", "no-shrink"), leaveRow);
        }

        /// <summary>The member's actions as the bottom sheet, the same panel the chat
        /// rosters use (PageTouch.Sheet).</summary>
        private void MemberSheet(ClanState state, bool founder, bool officer)
        {
            // Scans the whole list without stopping, so with duplicate names the last match wins.
            ClanMemberInfo member = null;
            foreach (ClanMemberInfo it in state.Members)
            {
                if (it.DisplayName == sheetMember) member = it;
            }
            // A member who has left or been kicked, or yourself, closes the sheet silently; sheet
            // stays null.
            if (member == null || actions.IsSelf(sheetMember)) { sheetMember = null; return; }

            string name = member.DisplayName;
            // Closing the sheet clears sheetMember and redraws, which is also what Back does.
            sheet = PageTouch.Sheet(Root, name, () => { sheetMember = null; Refresh(); },
                out VisualElement manage, out VisualElement buttons);
            Ui.In(K.Text(RoleLabel(member.Role) + "  ·  "
                + SocialActions.LastActive(member.LastActiveUnixMs), "c-2", "wrap"), manage);

            PageTouch.Action(buttons, I18n.T("ui.chat.whisper"), () => SocialActions.Whisper(App, name),
                K.Tone.Secondary, "message-square");
            // Same kick rule as the pointer layout. The self check is not needed because self was
            // rejected above.
            bool managing = member.Role != ClanRole.Founder
                && (founder || (officer && member.Role == ClanRole.Member));
            // Founder-only actions, mirroring the expanded line in RefreshMembers.
            if (founder && member.Role != ClanRole.Founder)
            {
                PageTouch.Action(buttons, I18n.T("ui.chat.inviteGroup"), () => this.actions.InviteToGroup(name),
                    K.Tone.Secondary, "users");
                if (member.Role == ClanRole.Member)
                {
                    PageTouch.Action(buttons, I18n.T("clan.promote"), () => this.actions.PromoteClanMember(name),
                        K.Tone.Secondary);
                }
                else
                {
                    PageTouch.Action(buttons, I18n.T("clan.demote"), () => this.actions.DemoteClanMember(name),
                        K.Tone.Secondary);
                }
                // Transfer and kick are confirm buttons added directly to buttons, not PageTouch
                // actions, so each keeps its confirm step.
                Ui.In(this.actions.Confirm("clan.transfer." + name, I18n.T("clan.transfer"),
                    () => this.actions.TransferClanLeadership(name), K.Size.M), buttons);
            }
            if (managing)
            {
                Ui.In(this.actions.Confirm("clan.kick." + name, I18n.T("clan.kick"),
                    () => this.actions.KickFromClan(name), K.Size.M), buttons);
            }
        }

        /// <summary>
        /// Founders and officers' crest picker: the preview shows what the crest will look
        /// like before setting. Empty catalogue lists leave the whole editor out; colors
        /// that unlock at a higher clan level than the current one stay locked.
        /// </summary>
        private void RefreshCrest(ClanState state, bool staff)
        {
            // Cleared first, so losing staff rank or catalogue entries leaves the section empty.
            crestSection.Clear();
            Catalogue catalogue = Session.Catalogue;
            if (!staff || catalogue == null || catalogue.ClanCrestShapes.Count == 0
                || catalogue.ClanCrestColors.Count == 0)
            {
                return;
            }
            // Shape and colour are combined into one key; the picks reseed only when the clan's
            // actual crest changes, so picks made between refreshes persist.
            string current = state.CrestShape + "|" + state.CrestColor;
            if (seededCrest != current)
            {
                seededCrest = current;
                pickedShape = state.CrestShape;
                pickedColor = state.CrestColor;
            }
            // An empty or unlisted current crest falls back to the catalogue's first shape and
            // first colour.
            if (!catalogue.ClanCrestShapes.Contains(pickedShape)) pickedShape = catalogue.ClanCrestShapes[0];
            if (!catalogue.ClanCrestColors.Contains(pickedColor)) pickedColor = catalogue.ClanCrestColors[0];

            Ui.In(K.Section(I18n.T("clan.crestTitle")), crestSection);
            VisualElement card = Ui.In(K.Card("mb-8"), crestSection);
            Ui.In(K.Text(I18n.T("ui.social.crestHint"), "c-2", "wrap", "mb-12"), card);
            Ui.In(K.Text(I18n.T("clan.crestShapeLabel"), "t-12", "c-muted", "mb-4"), card);
            VisualElement shapes = Ui.In(K.Box("wrap-row", "mb-8"), card);
            foreach (string shape in catalogue.ClanCrestShapes)
            {
                // Each shape preview uses the picked colour, so the row shows the combination that
                // would be set.
                string id = shape;
                Swatch(shapes, new CrestSwatch(id, pickedColor, 22f), id == pickedShape,
                    I18n.T("clan.crestShapeOption", ("shape", ShapeLabel(id))), () => { pickedShape = id; Refresh(); });
            }

            Ui.In(K.Text(I18n.T("clan.crestColorLabel"), "t-12", "c-muted", "mb-4"), card);
            VisualElement colors = Ui.In(K.Box("wrap-row", "mb-8"), card);
            // With no standing, the level counts as 0, and the rung check below is skipped anyway.
            int level = state.Standing != null ? state.Standing.Level : 0;
            int pickedLock = 0;
            foreach (string color in catalogue.ClanCrestColors)
            {
                string id = color;
                int unlock = 0;
                // unlock ends as the level of the last rung in the list that grants this colour
                // above the current level. For example, at level 2 a colour granted at rung 5 gets
                // unlock 5, is dimmed and shows a locked tooltip. With no rules or no standing,
                // every colour is open.
                if (catalogue.ClanProgressRules != null && state.Standing != null)
                {
                    foreach (ClanLevelInfo rung in catalogue.ClanProgressRules.Levels)
                    {
                        if (rung.UnlockCrestColors.Contains(id) && rung.Level > level) unlock = rung.Level;
                    }
                }
                // Records whether the currently picked colour is locked, which gates the warning
                // and the Set button.
                if (id == pickedColor) pickedLock = unlock;
                // Colour options are previewed as circles whatever shape is picked.
                CrestSwatch swatch = new CrestSwatch("circle", id, 22f);
                if (unlock > 0) swatch.style.opacity = 0.3f;
                Swatch(colors, swatch, id == pickedColor,
                    unlock > 0 ? I18n.T("ui.clan2.crestLocked", ("level", unlock))
                               : I18n.T("clan.crestColorOption", ("color", id)),
                    () => { pickedColor = id; Refresh(); });
            }
            if (pickedLock > 0)
            {
                Ui.In(K.Text(I18n.T("ui.clan2.crestLocked", ("level", pickedLock)), "c-warning", "t-12", "wrap", "mb-8"), card);
            }

            VisualElement row = Ui.In(K.Row("mt-4"), card);
            // Clear is offered only when the clan has a full crest; otherwise a "no crest" line
            // takes its place.
            if (state.CrestShape.Length > 0 && state.CrestColor.Length > 0)
            {
                Ui.In(actions.Confirm("clan.crestClear", I18n.T("clan.crestClearButton"),
                    actions.ClearClanCrest, K.Size.S), row);
            }
            else
            {
                Ui.In(K.Text(I18n.T("clan.crestNone"), "c-muted", "t-12"), row);
            }
            Ui.In(K.Spacer(), row);
            // Set is disabled while the picked colour is above the clan's level.
            Ui.In(K.Button(I18n.T("clan.crestSetButton"), () => actions.SetClanCrest(pickedShape, pickedColor),
                K.Tone.Secondary, K.Size.S), row).SetEnabled(pickedLock == 0);
        }

        /// <summary>A square button around a swatch, lit when selected.</summary>
        private static void Swatch(VisualElement into, CrestSwatch swatch, bool selected, string tooltip, System.Action onClick)
        {
            // An empty label makes the swatch the button's only visible content.
            Button button = Ui.In(K.Button("", onClick, K.Tone.Secondary, K.Size.S)
                .Cls("mr-8", "mb-4"), into);
            button.tooltip = tooltip;
            button.style.paddingLeft = button.style.paddingRight = 10;
            if (selected) button.AddToClassList("k-btn--active");
            Ui.In(swatch, button);
        }

        /// <summary>The bare name, or "[TAG] Name" when a tag is set: the page's one tag style.</summary>
        private static string Tagged(string tag, string name)
            => string.IsNullOrEmpty(tag) ? name : "[" + tag + "] " + name;

        /// <summary>Founder, officer, member: the order the member list sorts by before name.</summary>
        private static int RoleOrder(ClanRole role) => role switch
        {
            ClanRole.Founder => 0,
            ClanRole.Officer => 1,
            _ => 2,
        };

        /// <summary>
        /// Any role other than founder or officer is labelled as member, matching RoleOrder's
        /// default.
        /// </summary>
        private static string RoleLabel(ClanRole role) => role switch
        {
            ClanRole.Founder => I18n.T("clan.role_founder"),
            ClanRole.Officer => I18n.T("clan.role_officer"),
            _ => I18n.T("clan.role_member"),
        };

        /// <summary>
        /// A crest shape's localized label, falling back to the shape id itself so a shape
        /// this client has no text for still shows.
        /// </summary>
        private static string ShapeLabel(string shape)
        {
            // An empty id gives an empty label, which also keeps shape[0] from throwing.
            if (string.IsNullOrEmpty(shape)) return "";
            // Builds the key by uppercasing the first character, for example "star" becomes
            // "clan.crestShapeStar".
            string key = "clan.crestShape" + char.ToUpperInvariant(shape[0]) + shape.Substring(1);
            return I18n.Has(key) ? I18n.T(key) : shape;
        }
    }
}
