using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>The player's group (party): invite a pilot, accept or decline invites, and see who is in your group,
    /// how far away they are, and their hull and shield while their ship is in view. Any member can leave; the leader
    /// can also disband the group or remove someone. A group has a member cap (<see cref="Catalogue.GroupMaxMembers"/>);
    /// when it is full the page says so. The group chat opens from here. Where members are, and their hull and shield,
    /// are refreshed live from the current frame.</summary>
    public class GroupPage : DeckPage
    {
        public override string Id => "group";
        public override string Icon => "users";

        private readonly SocialActions actions;

        // ---- structure, built once and refreshed in place (so a text field keeps focus and the live loop is cheap)
        private string builtLocale;
        private KInput nameInput;
        private VisualElement head;
        private VisualElement inviteSection;
        private VisualElement inviteNote;          // the hint while there is room, the "full" notice when there is not
        private VisualElement invites;
        private VisualElement benefits;            // what being in a group gives you
        private VisualElement members;
        // The phone's member sheet, or null closed. A leader acts from it as on a busy desk.
        private string sheetMember;
        private VisualElement sheet;
        private VisualElement bar;
        private readonly List<(string name, bool self, bool online, Label status, VisualElement condition, KBar hull, KBar shield)> rows =
            new List<(string, bool, bool, Label, VisualElement, KBar, KBar)>();

        public GroupPage(GameSession session, SelbevanApp app, SocialActions actions) : base(session, app)
        {
            this.actions = actions;

            // Where members are moves with every snapshot, so the status lines refresh every 400 ms while shown.
            Root.schedule.Execute(Live).Every(400);

            PageTouch.Mark(Root);
        }

        public override void Show()
        {
            sheetMember = null;
            Refresh();
        }

        public override bool Back()
        {
            if (sheetMember == null) return false;
            sheetMember = null;
            Refresh();
            return true;
        }

        private bool Visible => App.Shell != null && App.Shell.IsOpen && App.Shell.CurrentId == Id;

        private void Build()
        {
            // The typed invite name survives a rebuild, so a language change mid-typing keeps what
            // the pilot wrote.
            var name = nameInput?.Value ?? "";
            builtLocale = I18n.Locale;
            Root.Clear();
            // Build clears Root, so the old sheet and bar are gone; dropping the references stops
            // Refresh acting on detached elements.
            sheet = null;
            bar = null;

            head = Root.Box();

            VisualElement mainCol = null, sideCol = null;
            // On the phone invites and members are made here; on the desk they are made later in
            // their columns, so exactly one path assigns each.
            if (Narrow)
            {
                // The phone lists down the page: invites, then members, with the action bar beneath.
                var body = Root.Scroll(flex: true).contentContainer;
                invites = body.Box();
                members = body.Box();
                mainCol = body;
                bar = ActionBar(Root);
            }
            else
            {
                // Inviting and the benefits on the left, the people on the right.
                var cols = Root.Box("d-cols");
                mainCol = cols.Scroll("d-col").contentContainer;
                sideCol = cols.Scroll("d-col", "ml-12").contentContainer;
            }

            inviteSection = mainCol.Box();
            inviteSection.Section(I18n.T("group.inviteTitle"), !Narrow);
            var inviteCard = inviteSection.Card("mb-8");
            nameInput = K.Input(null).Placeholder(I18n.T("group.invitePlaceholder")).OnSubmit(Invite);
            nameInput.Value = name;
            inviteCard.Add(SocialActions.NameForm(nameInput, I18n.T("group.inviteButton"), Invite, K.Tone.Primary));
            inviteNote = inviteCard.Box();

            // What being in a group pays, before the pilot spends a thing on getting one.
            if (!Narrow) invites = mainCol.Box();
            benefits = mainCol.Box();
            benefits.Section(I18n.T("ui.group.benefitsTitle"), false);
            var card = benefits.Card("mb-8");
            foreach (var key in new[] { "ui.group.benefitXp", "ui.group.benefitFire", "ui.group.benefitMap",
                                        "ui.group.benefitMarkers", "ui.group.benefitChat" })
            {
                var line = card.Box("row-top", "mb-8");
                line.Add(K.Icon("check", 14f, Theme.Success).Cls("mr-8", "s-bullet"));
                line.Add(K.Text(I18n.T(key), "c-2", "wrap", "grow"));
            }
            if (!Narrow) members = sideCol.Box();
        }

        private void Invite()
        {
            var name = SocialActions.Require(nameInput);
            if (name == null) return;
            actions.InviteToGroup(name);
            actions.ClearOnSuccess(nameInput, ServerMessage.PayloadOneofCase.GroupActionResult);
        }

        public override void Refresh()
        {
            // A language change rebuilds the whole page; content changes only redo the parts that follow.
            if (builtLocale != I18n.Locale) Build();

            head.Clear();
            Header(I18n.T("ui.page.group"), head);
            inviteNote.Clear();
            invites.Clear();
            members.Clear();
            rows.Clear();
            // The sheet is rebuilt only when sheetMember is still set, so an open sheet follows
            // the latest group state.
            sheet?.RemoveFromHierarchy();
            sheet = null;
            bar?.Clear();
            if (bar != null) Ui.Show(bar, false);

            var group = Session.Group;
            if (group == null)
            {
                Ui.Show(inviteSection, false);
                // A null group means the state has not arrived yet, so inviting is hidden rather
                // than offered against unknown membership.
                members.Add(K.Empty(I18n.T("ui.social.loading")));
                return;
            }

            // Whether the viewer leads the group.
            var viewerIsLeader = false;
            if (group.InGroup)
                foreach (var m in group.Members)
                    if (m.IsLeader && actions.IsSelf(m.DisplayName)) viewerIsLeader = true;

            // A group holds a fixed member count; when you are already in one and it is full, you cannot invite anyone.
            var maxMembers = Session.Catalogue?.GroupMaxMembers ?? 0;
            // With a cap of 5, a group of 5 members is full; being in no group is never full.
            var atCapacity = group.InGroup && maxMembers > 0 && group.Members.Count >= maxMembers;

            // Inviting is shown while the pilot is in no group, or leads one.
            Ui.Show(inviteSection, !group.InGroup || viewerIsLeader);
            if (atCapacity)
                inviteNote.Add(K.Notice(K.NoticeTone.Info, I18n.T("ui.group.full", ("max", maxMembers))).Cls("mt-12"));
            else
                inviteNote.Add(K.Text(I18n.T(group.InGroup ? "ui.social.groupInviteHint" : "ui.social.groupStartHint"),
                    "c-2", "wrap", "mt-12"));

            // An invite lands on top of whatever the screen holds, so the invite list only burns room on the phone
            // while there is one to answer.
            if (!group.InGroup) RefreshInvites(group);
            else if (!viewerIsLeader) invites.Add(K.Notice(K.NoticeTone.Info, I18n.T("ui.social.groupLeaderInvites")).Cls("mb-8"));

            members.Section(group.InGroup && maxMembers > 0
                ? I18n.T("ui.social.membersCount", ("current", group.Members.Count), ("max", maxMembers))
                : I18n.T("group.membersTitle"),
                !Narrow || group.InGroup || group.PendingInvites.Count == 0);

            if (!group.InGroup)
            {
                // Leaving the group closes any open member sheet, so Back does not swallow a press
                // for a sheet that is not drawn.
                sheetMember = null;
                members.Add(K.Empty(I18n.T(Narrow ? "ui.mp.group.empty" : "ui.social.groupEmpty")));
                return;
            }

            foreach (var member in group.Members) Member(member, viewerIsLeader);
            // Run once right away so bars and status lines are filled now instead of up to 400 ms
            // later.
            Live();

            // A lone member is told so; otherwise a note follows the member list.
            members.Add(K.Text(I18n.T(
                group.Members.Count == 1 ? "ui.group.alone" : "ui.group.snapshotNote"),
                "c-muted", "t-12", "wrap", "mt-4"));

            if (sheetMember != null) MemberSheet(group, viewerIsLeader);

            // Only the phone has a bar; the desk places the same actions in a row under the member
            // list.
            if (bar != null)
            {
                // A leader can dissolve the group, as well as leave it, so both sit together. The chat button
                // takes you to the group's own conversation.
                Ui.Show(bar, true);
                bar.Add(actions.Confirm("group.leave", I18n.T("group.leave"), actions.LeaveGroup, K.Size.M));
                if (viewerIsLeader)
                    bar.Add(actions.Confirm("group.disband", I18n.T("group.disband"), actions.DisbandGroup, K.Size.M).Cls("ml-8"));
                bar.Add(K.Button(I18n.T("ui.group.openChat"),
                    () => SocialActions.OpenChannel(App, ChatChannel.Group), K.Tone.Primary, K.Size.M, "message-square").Cls("ml-8"));
                return;
            }
            // A leader can dissolve the group, as well as leave it, so both sit together.
            var actionRow = members.Row("mt-12");
            actionRow.Add(K.Button(I18n.T("ui.group.openChat"),
                () => SocialActions.OpenChannel(App, ChatChannel.Group), K.Tone.Secondary, K.Size.M, "message-square"));
            actionRow.Add(K.Spacer());
            actionRow.Add(actions.Confirm("group.leave", I18n.T("group.leave"), actions.LeaveGroup, K.Size.M).Cls("ml-8"));
            if (viewerIsLeader)
                actionRow.Add(actions.Confirm("group.disband", I18n.T("group.disband"), actions.DisbandGroup, K.Size.M).Cls("ml-8"));
        }

        private void RefreshInvites(GroupState state)
        {
            // Nothing pending on the phone is not worth a heading taking up the head of the screen.
            if (Narrow && state.PendingInvites.Count == 0) return;
            invites.Section(I18n.T("group.invitesTitle"), Narrow);
            if (state.PendingInvites.Count == 0)
            {
                invites.Add(K.Empty(I18n.T("ui.social.groupNoInvites")));
                return;
            }
            foreach (var invite in state.PendingInvites)
            {
                // Copied to a local so each button's closure answers the invite of its own row.
                var inviter = invite.InviterName;
                var row = invites.Box("d-row", "d-row--on");
                row.Add(SocialActions.Plain(I18n.T("group.inviteFrom", ("name", inviter)),
                    "t-14", "t-medium", "grow", "nowrap"));
                row.Add(K.Button(I18n.T("group.accept"), () => actions.AcceptGroupInvite(inviter), K.Tone.Primary, K.Size.S)
                    .Cls("mr-8"));
                row.Add(K.Button(I18n.T("group.decline"), () => actions.DeclineGroupInvite(inviter), K.Tone.Ghost, K.Size.S));
            }
        }

        private void Member(GroupMemberInfo member, bool viewerIsLeader)
        {
            var name = member.DisplayName;
            var isSelf = actions.IsSelf(name);

            var row = members.Box("d-row");
            // The viewer always shows as online, whatever the member record says.
            row.Add(SocialActions.Dot(member.Online || isSelf));
            LevelEmblem.InRow(row, member.Level, isSelf ? Nameplate.Self : Nameplate.Group, 26f);

            var text = row.Col("grow");
            text.Add(SocialActions.Plain(name, "t-14", "t-medium", "nowrap"));
            var status = Ui.In(K.Text("", "t-12", "c-muted", "nowrap"), text);

            if (member.IsLeader)
                row.Add(K.Badge(I18n.T("group.leaderBadge"), K.BadgeTone.Neutral).Cls("mr-8"));
            if (isSelf) row.Add(K.Badge(I18n.T("ui.social.you"), K.BadgeTone.Neutral).Cls("mr-8"));

            // Hull and shield, shown only while the member's ship is in view.
            var condition = row.Col("no-shrink", "mr-8");
            // Fixed width keeps the bars aligned down the column whether or not a member's
            // condition is shown.
            condition.style.width = PageTouch.Tablet ? 130 : 190;
            var hull = Ui.In(new KBar(I18n.T("stationServices.hull"), KBar.Tone.Hull, true, 's'), condition);
            var shield = Ui.In(new KBar(I18n.T("stationServices.shield"), KBar.Tone.Shield, true, 's').Cls("mt-4"), condition);
            // Hidden until Live finds the ship in view, so out-of-view members show no stale bars.
            Ui.Show(condition, false);

            // Kept so the live loop can carry a moving condition into the open page between rebuilds.
            rows.Add((name, isSelf, member.Online, status, condition, hull, shield));

            // Any other member can be whispered from here; self-chat is pointless. The leader also gets a remove
            // control on everyone else.
            if (PageTouch.Touch)
            {
                // One tap on the line opens the member's sheet.
                if (!isSelf)
                {
                    SocialActions.Chevron(row);
                    // Opening the sheet goes through Refresh, which redraws the list and then the
                    // sheet for this name.
                    PageTouch.Tap(row, () => { sheetMember = name; Refresh(); }, false);
                }
                return;
            }

            if (!isSelf) row.Add(K.IconButton("message-square", () => SocialActions.Whisper(App, name), I18n.T("ui.chat.whisper")));
            if (viewerIsLeader && !isSelf && !member.IsLeader)
                row.Add(actions.Confirm("group.kick." + name, I18n.T("group.kick"), () => actions.KickFromGroup(name),
                    K.Size.S).Cls("ml-8"));
        }

        // A member, as a sheet a thumb can reach: who he is, and what a leader can do about him. Self is never
        // here, so whisper is safe to offer and removal stays behind the user's own confirmation.
        private void MemberSheet(GroupState state, bool viewerIsLeader)
        {
            GroupMemberInfo found = null;
            // Looked up by name in the current state; a member who left, or the viewer, closes the
            // sheet instead.
            foreach (var member in state.Members) if (member.DisplayName == sheetMember) found = member;
            if (found == null || actions.IsSelf(sheetMember)) { sheetMember = null; return; }
            var name = found.DisplayName;

            sheet = PageTouch.Sheet(Root, name, () => { sheetMember = null; Refresh(); },
                out var body, out var act, false);
            var who = body.Row();
            who.Add(SocialActions.Dot(found.Online));
            who.Add(K.Text(
                I18n.T(found.Online ? "group.online" : "group.offline")
                + (found.IsLeader ? "  ·  " + I18n.T("group.leaderBadge") : ""),
                "c-2", "wrap", "grow"));

            PageTouch.Action(act, I18n.T("ui.chat.whisper"), () => SocialActions.Whisper(App, name),
                K.Tone.Secondary, "message-square");
            // A leader cannot remove another leader, matching the desk row.
            if (viewerIsLeader && !found.IsLeader)
                act.Add(actions.Confirm("group.kick." + name, I18n.T("group.kick"),
                    () => actions.KickFromGroup(name), K.Size.M));
        }

        // Hull and shield come from the live entity while the member's ship is in the current frame; the status line
        // gives the distance to it, or says the member is out of view or offline.
        private void Live()
        {
            // Skipped while the page is hidden, though the schedule keeps firing every 400 ms.
            if (rows.Count == 0 || !Visible) return;
            foreach (var (name, self, online, status, condition, hull, shield) in rows)
            {
                var shown = false;
                var peer = default(EntityState);
                // Keep the viewer's own row out of the frame search: the frame scan skips the
                // viewer's ship.
                if (self)
                {
                    // The pilot's own bars come from the pilot's own ship.
                    shown = Session.HasSelf && Session.Self.Hull > 0;
                    peer = Session.Self;
                }
                else
                    foreach (var e in Session.Frame)
                    {
                        // Ships with no hull left are treated as not in view.
                        if (e.Kind != EntityKind.Ship || e.Id == Session.SelfId || e.Hull <= 0) continue;
                        // Members are matched to ships by display name through the identity table;
                        // a ship with no known identity is never matched.
                        if (!Session.Identities.TryGetValue(e.Id, out var identity) || identity.Name != name) continue;
                        peer = e;
                        shown = true;
                        break;
                    }

                // A zero max hull would give a bar with no scale, so the bars stay hidden then.
                Ui.Show(condition, shown && peer.MaxHull > 0);
                if (shown)
                {
                    hull.Set(peer.Hull, peer.MaxHull);
                    // Ships without a shield show the hull bar alone.
                    Ui.Show(shield, peer.MaxShield > 0);
                    if (peer.MaxShield > 0) shield.Set(peer.Shield, peer.MaxShield);
                }

                if (self) status.text = I18n.T("group.online");
                else if (shown && Session.HasSelf)
                {
                    // Straight-line distance to the viewer's ship: dx 30, dy 40 gives 50.
                    var dx = peer.X - Session.Self.X; var dy = peer.Y - Session.Self.Y;
                    status.text = I18n.T("ui.group.inSector",
                        ("distance", I18n.T("group.distance",
                            ("distance", I18n.Number((long)Math.Round(Math.Sqrt(dx * dx + dy * dy)))))));
                }
                else
                    status.text = I18n.T(online ? "ui.group.notInView" : "group.offline");
            }
        }
    }
}
