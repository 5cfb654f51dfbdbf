/*
 * Draws a friends page from Session.Friends. Build lays out a skeleton once per locale: on a
 * narrow screen a tab strip and three scroll pages, otherwise two columns. Refresh then clears and
 * refills the header, the requests area and the friends list. Every interaction works the same
 * way: swipes, tab clicks, row expand toggles and opening or closing a sheet each set tab,
 * expanded or sheetFriend, then call Refresh, which redraws from that state. Friend actions go
 * through SocialActions, and Remove and Block are wrapped by actions.Confirm. On touch a friend
 * row opens a sheet built by FriendSheet, while with a mouse the row expands inline.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// Friends with an Online block first, incoming invitations as proper cards and every Remove /
    /// Block behind a confirm. Phone switches Friends / Requests / Add on a tabs strip, desktop keeps
    /// its two columns. A friends list that does not fit scrolls inside its half. Phone rows tap to a
    /// sheet of actions instead of thin icon buttons strewn down the edge.
    /// </summary>
    public class FriendsPage : DeckPage
    {
        public override string Id => "friends";
        public override string Icon => "users";
        /// <summary>
        /// The order here is the order a swipe steps through, since StepId is handed this array
        /// with the current tab.
        /// </summary>
        static readonly string[] Tabs = { "friends", "requests", "add" };
        /// <summary>
        /// Only read on narrow screens, where it decides which of the three scroll pages is shown.
        /// </summary>
        string tab = "friends";
        readonly SocialActions actions;
        /// <summary>
        /// Starts null, so the first Refresh calls Build whenever I18n.Locale is non-null. After
        /// that Build runs again only when the locale changes.
        /// </summary>
        string builtLocale;
        /// <summary>
        /// Recreated on each Build. Its text survives the rebuild because Build reads it first and
        /// AddCard writes it back.
        /// </summary>
        KInput nameInput;
        /// <summary>
        /// Cleared and refilled on every Refresh. On a phone requests and list sit in separate
        /// scroll pages. On desktop requests sits under the add card in the left column and list
        /// fills the right one.
        /// </summary>
        VisualElement head, requests, list;
        // The inline manage row lives on mouse. On touch a friend is a tap that opens a sheet
        // instead (see PageTouch).
        string expanded;
        /// <summary>
        /// Display name of the friend whose touch sheet is open, or null when none is open. While
        /// it is set, swipes are ignored and Back closes the sheet.
        /// </summary>
        string sheetFriend;
        /// <summary>
        /// The sheet hangs off Root rather than list, so Refresh has to remove it by hand.
        /// </summary>
        VisualElement sheet;
        /// <summary>
        /// Both of these stay unset on desktop, and Refresh only touches them inside its Narrow
        /// branch.
        /// </summary>
        VisualElement tabsHolder;
        ScrollView pageFriends, pageRequests, pageAdd;

        public FriendsPage(GameSession session, SelbevanApp app, SocialActions actions) : base(session, app)
        {
            this.actions = actions;
            PageTouch.Mark(Root);
            // Narrow is read once here, so only a page built narrow gets swipe-to-change-tab.
            if (Narrow)
                Swipe(Root, direction =>
                {
                    if (sheetFriend != null) return;
                    // A swipe counts only while the shell is open on this page, so swipes on other
                    // pages cannot change this tab.
                    if (App.Shell == null || !App.Shell.IsOpen || App.Shell.CurrentId != Id) return;
                    PageTouch.Swiped();
                    // When StepId returns the current tab, as at either end of the strip, nothing
                    // is redrawn.
                    string next = StepId(Tabs, tab, direction);
                    if (next == tab) return;
                    tab = next;
                    Refresh();
                });
        }

        public override void Show()
        {
            // Coming back to the page always starts with no sheet open.
            sheetFriend = null;
            Refresh();
        }

        public override bool Back()
        {
            // Returns false when there is no sheet to close, leaving the back press to the caller.
            // Returns true when closing the sheet used it up.
            if (sheetFriend == null) return false;
            sheetFriend = null;
            Refresh();
            return true;
        }

        void Build()
        {
            // Read before Root.Clear, so a locale change does not lose a half-typed name.
            string typed = nameInput?.Value ?? "";
            builtLocale = I18n.Locale;
            Root.Clear();
            // The old sheet was a child of Root and went away with Root.Clear, so the reference is
            // dropped too.
            sheet = null;
            head = Ui.In(K.Box(), Root);
            if (Narrow)
            {
                tabsHolder = Ui.In(K.Box("mb-8"), Root);
                // Stops the growing scroll pages from squeezing the tab strip.
                tabsHolder.style.flexShrink = 0;
                pageFriends = Ui.In(K.Scroll("grow"), Root);
                list = Ui.In(K.Box(), pageFriends.contentContainer);
                pageRequests = Ui.In(K.Scroll("grow"), Root);
                requests = Ui.In(K.Box(), pageRequests.contentContainer);
                pageAdd = Ui.In(K.Scroll("grow"), Root);
                // The add card is built only here and not in Refresh, so typing survives the many
                // Refresh calls.
                AddCard(pageAdd.contentContainer, typed);
            }
            else
            {
                var cols = Ui.In(K.Box("d-cols"), Root);
                var left = Ui.In(K.Scroll("d-col"), cols).contentContainer;
                var right = Ui.In(K.Scroll("d-col", "ml-12"), cols).contentContainer;
                AddCard(left, typed);
                requests = Ui.In(K.Box(), left);
                list = Ui.In(K.Box(), right);
            }
        }

        void AddCard(VisualElement into, string typed)
        {
            Ui.In(K.Section(I18n.T("friends.addTitle"), first: true), into);
            var card = Ui.In(K.Card("mb-8"), into);

            nameInput = K.Input(null, false, 24, null)
                .Placeholder(I18n.T("friends.addPlaceholder"))
                .OnSubmit(SendRequest);
            // Puts back the text carried over from the previous Build.
            nameInput.Value = typed;
            Ui.In(SocialActions.NameForm(nameInput, I18n.T("friends.addButton"), SendRequest, K.Tone.Primary), card);
            Ui.In(K.Text(I18n.T("ui.social.friendsAddHint"), "c-2", "wrap", "mt-12"), card);

            var block = Ui.In(K.Row("mt-12"), card);
            Ui.In(K.Text(I18n.T("ui.friends.blockHint"), "c-muted", "t-12", "wrap", "grow"), block);
            // Blocks whoever is typed in the box, not a listed friend, behind its own confirm key.
            Ui.In(Ui.Cls<Button>(actions.Confirm("friend.blockTyped", I18n.T("friends.block"), BlockTyped, K.Size.S), "ml-8", "no-shrink"), block);
        }

        void SendRequest()
        {
            string name = SocialActions.Require(nameInput);
            // A null from Require stops here, and no request is sent.
            if (name == null) return;
            actions.SendFriendRequest(name);
            // Names FriendActionResult as the server reply to wait for before clearing the field.
            actions.ClearOnSuccess(nameInput, ServerMessage.PayloadOneofCase.FriendActionResult);
        }

        void BlockTyped()
        {
            string name = SocialActions.Require(nameInput);
            if (name == null) return;
            actions.BlockPlayer(name);
            actions.ClearOnSuccess(nameInput, ServerMessage.PayloadOneofCase.FriendActionResult);
        }

        public override void Refresh()
        {
            // A rebuild happens only on a locale change. Otherwise the existing containers are
            // reused.
            if (builtLocale != I18n.Locale) Build();

            head.Clear();
            Header(I18n.T("ui.page.friends"), head);
            requests.Clear();
            list.Clear();
            // The sheet is torn down on every redraw. It is rebuilt at the end if sheetFriend is
            // still set.
            sheet?.RemoveFromHierarchy();
            sheet = null;

            var state = Session.Friends;

            if (Narrow)
            {
                tabsHolder.Clear();
                // The strip is rebuilt on every Refresh. Picking a tab stores it and redraws.
                var strip = Ui.In(new KTabs(id => { tab = id; Refresh(); }, true), tabsHolder);
                int onlineCount = 0;
                if (state != null) foreach (var f in state.Friends) if (f.Online) onlineCount++;
                // The badge shows online over total, so 2 of 5 friends online reads "2 / 5". With
                // no state or no friends there is no badge.
                strip.Add("friends", I18n.T("friends.friendsTitle"),
                          state != null && state.Friends.Count > 0
                              ? onlineCount + " / " + state.Friends.Count : null)
                     .Add("requests", I18n.T("ui.mp.friends.requests"),
                          state != null && state.IncomingRequests.Count > 0
                              ? state.IncomingRequests.Count.ToString() : null)
                     .Add("add", I18n.T("ui.mp.friends.add"), null);
                // notify: false, so restoring the selection does not fire the tab callback and
                // start Refresh over again.
                strip.Select(tab, notify: false);

                Ui.Show(pageFriends, tab == "friends");
                Ui.Show(pageRequests, tab == "requests");
                Ui.Show(pageAdd, tab == "add");
            }

            // Friend data has not arrived yet. The tabs are already drawn, and only a loading note
            // goes into list.
            if (state == null)
            {
                Ui.In(K.Section(I18n.T("friends.friendsTitle"), first: true), list);
                Ui.In(K.Empty(I18n.T("ui.social.loading")), list);
                return;
            }

            if (state.IncomingRequests.Count > 0)
            {
                Ui.In(K.Section(I18n.T("friends.incomingTitle"), Narrow), requests);
                foreach (var request in state.IncomingRequests)
                {
                    // Copied into a local so each button's lambda keeps its own name.
                    string name = request.DisplayName;
                    var row = SocialActions.PersonRow(requests, name, I18n.T("ui.friends.wantsFriend"));
                    row.AddToClassList("d-row--on");     // the envelope stamp: inviters wait for a reply
                    Ui.In(Ui.Cls<Button>(K.Button(I18n.T("friends.accept"), () => actions.AcceptFriendRequest(name), K.Tone.Primary, K.Size.S), "mr-8"), row);
                    Ui.In(K.Button(I18n.T("friends.decline"), () => actions.DeclineFriendRequest(name), K.Tone.Ghost, K.Size.S), row);
                }
            }

            if (state.OutgoingRequests.Count > 0)
            {
                Ui.In(K.Section(I18n.T("friends.outgoingTitle"), Narrow && state.IncomingRequests.Count == 0), requests);
                foreach (var request in state.OutgoingRequests)
                {
                    string name = request.DisplayName;
                    var row = SocialActions.PersonRow(requests, name, I18n.T("friends.pending"));
                    Ui.In(K.Button(I18n.T("friends.cancel"), () => actions.CancelFriendRequest(name), K.Tone.Ghost, K.Size.S), row);
                }
            }

            // The "no requests" note appears only when both incoming and outgoing are empty.
            if (state.IncomingRequests.Count == 0 && state.OutgoingRequests.Count == 0)
            {
                Ui.In(K.Section(I18n.T("friends.incomingTitle"), Narrow), requests);
                Ui.In(K.Empty(I18n.T("ui.social.noRequests")), requests);
            }

            // Blocked players are listed in the requests area too, under their own section.
            if (state.Blocked.Count > 0)
            {
                Ui.In(K.Section(I18n.T("friends.blockedTitle")), requests);
                foreach (var entry in state.Blocked)
                {
                    string name = entry.DisplayName;
                    var row = SocialActions.PersonRow(requests, name, null);
                    Ui.In(K.Button(I18n.T("friends.unblock"), () => actions.UnblockPlayer(name), K.Tone.Secondary, K.Size.S), row);
                }
                Ui.In(K.Text(I18n.T("ui.friends.blockedNote"), "c-muted", "t-12", "wrap", "mt-4"), requests);
            }

            // A copy is sorted so the session's list keeps its order. Online friends come first,
            // then names in ordinal order. Offline Bo, online Cy and online Al sort to Al, Cy, Bo,
            // and ordinal order puts "Zed" before "amy".
            var sorted = new List<FriendInfo>(state.Friends);
            sorted.Sort((a, b) => a.Online != b.Online
                ? (a.Online ? -1 : 1)
                : string.CompareOrdinal(a.DisplayName, b.DisplayName));

            int onlineFriends = 0;
            foreach (var f in sorted) if (f.Online) onlineFriends++;
            Ui.In(K.Section(
                sorted.Count == 0 ? I18n.T("friends.friendsTitle") : I18n.T("ui.social.friendsCount", ("online", onlineFriends), ("total", sorted.Count)),
                first: true), list);

            // With no friends, the loop, the limit line and sheet reopening are all skipped.
            if (sorted.Count == 0)
            {
                // Tell them what the page is for and send them one tab along to do it.
                Ui.In(K.Empty(I18n.T(Narrow ? "ui.mp.friends.empty" : "ui.social.friendsEmpty")), list);
                // Only phones get this shortcut, which switches to the add tab.
                if (Narrow)
                    Ui.In(K.Button(I18n.T("friends.addTitle"), () => { tab = "add"; Refresh(); },
                                   K.Tone.Secondary, K.Size.M, "plus"), list).style.alignSelf = Align.FlexStart;
                return;
            }

            // Decides whether the group action reads as an invite or as starting a group.
            bool inGroup = Session.Group != null && Session.Group.InGroup;

            // Every friend has more actions than fit a phone's width, so a row that opens
            // gets a card of its own with whole tap targets instead of more buttons down the edge.
            bool anyOpen = false;
            foreach (var f in sorted)
            {
                string name = f.DisplayName;
                // Touch devices get a plain tap row, and the inline manage controls below are
                // skipped.
                if (PageTouch.Touch)
                {
                    var row = SocialActions.TapRow(list, name,
                        f.Online ? I18n.T("friends.online") : SocialActions.LastActive(f.LastActiveUnixMs),
                        f.Online, () => { sheetFriend = name; Refresh(); });
                    SocialActions.Chevron(row);
                    continue;
                }

                // Rows are matched to expanded by display name, so at most one row is open at a
                // time.
                bool open = expanded == name;
                // Shows whether the expanded name still belongs to a listed friend.
                anyOpen |= open;
                var card = Ui.In(K.Box("d-row", "s-item"), list);
                if (open) card.AddToClassList("d-row--on");
                var mainRow = Ui.In(K.Row(), card);
                Ui.In(SocialActions.Dot(f.Online), mainRow);
                LevelEmblem.InRow(mainRow, f.Level, Nameplate.Of(PlayerRelation.Friend));
                var textCol = Ui.In(K.Col("grow"), mainRow);
                Ui.In(SocialActions.Plain(name, "t-14", "t-medium", "nowrap"), textCol);
                Ui.In(K.Text(f.Online ? I18n.T("friends.online") : SocialActions.LastActive(f.LastActiveUnixMs), "t-12", "c-muted", "nowrap"), textCol);
                // Whisper and group invite are offered only for online friends.
                if (f.Online)
                {
                    Ui.In(SocialActions.RowAction("message-square", I18n.T("ui.chat.whisper"),
                                    () => SocialActions.Whisper(App, name)), mainRow);
                    Ui.In(SocialActions.RowAction("users", I18n.T(inGroup ? "group.inviteButton" : "ui.friends.startGroup"),
                                    () => actions.InviteToGroup(name)), mainRow);
                }
                // Clicking the open row collapses it. Clicking another row expands that one and
                // collapses the previous one.
                Ui.In(Ui.Cls<Button>(K.IconButton(open ? "chevron-up" : "chevron-down", () => { expanded = open ? null : name; Refresh(); }, I18n.T("ui.social.manage")), "ml-8"), mainRow);
                if (open)
                {
                    var tools = Ui.In(K.Box("wrap-row", "mt-8"), card);
                    Ui.In(Ui.Cls<Button>(K.Button(I18n.T("trade.proposeButton"), () => App.Trade.Request(name), K.Tone.Secondary, K.Size.S), "mr-8", "mb-4"), tools);
                    // The confirm key includes the name, so each friend's Remove asks for its own
                    // confirmation.
                    Ui.In(Ui.Cls<Button>(actions.Confirm("friend.remove." + name, I18n.T("friends.remove"), () => actions.RemoveFriend(name), K.Size.S), "mr-8", "mb-4"), tools);
                    Ui.In(Ui.Cls<Button>(actions.Confirm("friend.block." + name, I18n.T("friends.block"), () => actions.BlockPlayer(name), K.Size.S), "mb-4"), tools);
                }
            }
            // Clears expanded when that friend is gone, for example after Remove or Block, or on
            // touch, where anyOpen never turns true.
            if (!anyOpen) expanded = null;

            // When the catalogue is missing or FriendsMax is 0, no limit line is shown.
            int max = Session.Catalogue?.FriendsMax ?? 0;
            if (max > 0)
            {
                Ui.In(K.Text(I18n.T("ui.friends.limit", ("count", sorted.Count), ("max", max)), "c-muted", "t-12", "mt-4"), list);
            }

            // Reopens the sheet over the freshly rebuilt list, because Refresh removed the old
            // one.
            if (sheetFriend != null)
                FriendSheet(sorted, inGroup);
        }

        void FriendSheet(List<FriendInfo> friends, bool inGroup)
        {
            FriendInfo friend = null;
            // A plain scan by name. If names repeat, the last match wins.
            foreach (var f in friends) if (f.DisplayName == sheetFriend) friend = f;
            // If the friend left the list while the sheet was open, for example after Remove, the
            // sheet is dropped quietly.
            if (friend == null) { sheetFriend = null; return; }
            string name = friend.DisplayName;

            // Closing clears sheetFriend and redraws. Storing the result lets the next Refresh
            // remove this sheet.
            sheet = PageTouch.Sheet(Root, name, () => { sheetFriend = null; Refresh(); },
                                    out var body, out var buttons, wide: false);
            // Online says so like the Online block does; last seen lives here rather than in a
            // column that is no longer on screen.
            var state = Ui.In(K.Row(), body);
            Ui.In(SocialActions.Dot(friend.Online), state);
            Ui.In(K.Text(friend.Online ? I18n.T("friends.online") : SocialActions.LastActive(friend.LastActiveUnixMs), "c-2", "wrap", "grow"), state);

            if (friend.Online)
            {
                PageTouch.Action(buttons, I18n.T("ui.chat.whisper"), () => SocialActions.Whisper(App, name), K.Tone.Secondary, "message-square");
                PageTouch.Action(buttons, I18n.T(inGroup ? "group.inviteButton" : "ui.friends.startGroup"),
                                 () => actions.InviteToGroup(name), K.Tone.Secondary, "users");
            }
            // Trade closes the sheet after the request, while Whisper and Invite leave it open.
            PageTouch.Action(buttons, I18n.T("trade.proposeButton"),
                             () => { App.Trade.Request(name); sheetFriend = null; Refresh(); }, K.Tone.Secondary);
            // Same confirm keys as the inline row, so Remove and Block share their confirm state
            // across both layouts.
            Ui.In(actions.Confirm("friend.remove." + name, I18n.T("friends.remove"), () => actions.RemoveFriend(name), K.Size.M), buttons);
            Ui.In(actions.Confirm("friend.block." + name, I18n.T("friends.block"), () => actions.BlockPlayer(name), K.Size.M), buttons);
        }
    }
}
