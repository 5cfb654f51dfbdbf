// Stand-in for the game's server: chat, friends, groups, clans, pilot profiles and trades between pilots.
using Priviria.V1;

namespace Selbevan.Server;

public sealed partial class GameSocket
{
    private const int ChatHistoryLines = 50;

    private sealed class ChatEntry
    {
        public ChatMessage Message;
        public string Scope;
        public long From, To;
    }

    private sealed class FriendBook
    {
        public readonly HashSet<long> Friends = new(), Incoming = new(), Outgoing = new(), Blocked = new();
    }

    private sealed class Group
    {
        public long Id;
        public readonly List<long> Members = new();
        public long Leader => Members[0];
    }

    private sealed class Clan
    {
        public long Id;
        public string Name, Tag, Motd = "", CrestShape = "", CrestColor = "";
        public ClanRole WithdrawRole = ClanRole.Member;
        public readonly Dictionary<long, ClanRole> Roles = new();
    }

    private sealed class Trade
    {
        public long Id;
        public Account Initiator, Partner;
        public TradeStatus Status = TradeStatus.Pending;
        public TradeOffer InitiatorOffer = new(), PartnerOffer = new();
        public bool InitiatorConfirmed, PartnerConfirmed;
    }

    // All guarded by World.Gate, like the rest of the in-memory state.
    private static readonly List<ChatEntry> chatLog = new();
    private static readonly Dictionary<long, FriendBook> friendBooks = new();
    private static readonly List<Group> groups = new();
    private static readonly Dictionary<long, List<long>> groupInvites = new();
    private static readonly List<Clan> clans = new();
    private static readonly Dictionary<long, List<(long clan, long inviter)>> clanInvites = new();
    private static readonly List<Trade> trades = new();
    private static long nextChatId, nextGroupId, nextClanId, nextTradeId;

    public static void AddSocialTo(Catalogue c)
    {
        c.ClanCrestShapes.Add(new[] { "circle", "shield", "star" });
        c.ClanCrestColors.Add(new[] { "red", "blue", "gold" });
    }

    private Account Me => session.Account;

    private static string NameOf(Account account) => account.DisplayName.Length > 0 ? account.DisplayName : account.Username;

    private static Account ByName(string name)
    {
        name = (name ?? "").Trim();
        if (name.Length == 0) return null;
        return Accounts.All.FirstOrDefault(a => string.Equals(NameOf(a), name, StringComparison.OrdinalIgnoreCase));
    }

    private static Account ById(long id) => Accounts.All.FirstOrDefault(a => a.Id == id);

    private static bool IsOnline(Account account) => live.Any(g => g.session.Account == account);

    private static void SendTo(Account account, ServerMessage message)
    {
        foreach (var game in live)
            if (game.session.Account == account) game.Send(message);
    }

    private static int LevelOf(Account account) => World.PilotOf(account)?.State.Level ?? 1;

    private void HandleSocial(ClientMessage message)
    {
        switch (message.PayloadCase)
        {
            case ClientMessage.PayloadOneofCase.SendChatMessage: Chat(message.SendChatMessage); break;
            case ClientMessage.PayloadOneofCase.ReportChatMessage: Report(message.ReportChatMessage); break;
            case ClientMessage.PayloadOneofCase.FriendAction:
                Send(new ServerMessage { FriendActionResult = new FriendActionResult { Reason = Friend(message.FriendAction) } });
                break;
            case ClientMessage.PayloadOneofCase.GroupAction:
                Send(new ServerMessage { GroupActionResult = new GroupActionResult { Reason = GroupAct(message.GroupAction) } });
                break;
            case ClientMessage.PayloadOneofCase.ClanAction:
                Send(new ServerMessage { ClanActionResult = new ClanActionResult { Reason = ClanAct(message.ClanAction) } });
                break;
            case ClientMessage.PayloadOneofCase.TradeAction: TradeAct(message.TradeAction); break;
        }
    }

    /// <summary>On joining: the social states and each channel's recent lines; online friends and group members see the pilot come.</summary>
    private void GreetSocial()
    {
        Send(new ServerMessage { FriendState = FriendStateOf(Me) });
        Send(new ServerMessage { GroupState = GroupStateOf(Me) });
        Send(new ServerMessage { ClanState = ClanStateOf(Me) });
        foreach (var channel in new[] { ChatChannel.Sector, ChatChannel.Faction, ChatChannel.Clan, ChatChannel.Group, ChatChannel.Direct })
        {
            var history = new ChatHistory { Channel = channel };
            var scope = ScopeOf(channel);
            history.Messages.Add(chatLog
                .Where(e => e.Message.Channel == channel && (channel == ChatChannel.Direct ? e.From == Me.Id || e.To == Me.Id : scope != null && e.Scope == scope))
                .TakeLast(ChatHistoryLines).Select(e => e.Message));
            Send(new ServerMessage { ChatHistory = history });
        }
        NotifyPresence();
    }

    /// <summary>On leaving: an open trade ends, and friends and group members see the pilot go.</summary>
    private void LeaveSocial()
    {
        if (IsOnline(Me)) return;
        var trade = TradeOf(Me);
        if (trade != null) EndTrade(trade, "partner_left");
        NotifyPresence();
    }

    private void NotifyPresence()
    {
        foreach (var id in BookOf(Me.Id).Friends) { var a = ById(id); if (a != null) SendTo(a, new ServerMessage { FriendState = FriendStateOf(a) }); }
        var group = GroupOf(Me.Id);
        if (group != null) SendGroup(group);
    }

    // ---- chat ----

    /// <summary>The history key of a channel for this pilot; null where the pilot has no such channel.</summary>
    private string ScopeOf(ChatChannel channel) => channel switch
    {
        ChatChannel.Sector => "sector:" + pilot.Sector,
        ChatChannel.Faction => Me.FactionId.Length > 0 ? "faction:" + Me.FactionId : null,
        ChatChannel.Clan => ClanOf(Me.Id) is { } clan ? "clan:" + clan.Id : null,
        ChatChannel.Group => GroupOf(Me.Id) is { } group ? "group:" + group.Id : null,
        _ => null,
    };

    private void Chat(SendChatMessage request)
    {
        var body = (request.Body ?? "").Trim();
        var max = Sample.Catalogue.ChatMaxMessageLength;
        string reason = "";
        Account to = null;
        var scope = ScopeOf(request.Channel);
        if (body.Length == 0) reason = "chat_empty";
        else if (max > 0 && body.Length > max) reason = "chat_too_long";
        else if (request.Channel == ChatChannel.Direct)
        {
            to = ByName(request.RecipientName);
            if (to == null) reason = "chat_recipient_not_found";
            else if (!IsOnline(to)) reason = "chat_recipient_offline";
        }
        else if (scope == null) reason = request.Channel switch
        {
            ChatChannel.Faction => "chat_no_faction",
            ChatChannel.Clan => "chat_no_clan",
            ChatChannel.Group => "chat_no_group",
            _ => "chat_invalid_channel",
        };
        Send(new ServerMessage { SendChatMessageResult = new SendChatMessageResult { Reason = reason } });
        if (reason.Length > 0) return;

        var line = new ChatMessage
        {
            MessageId = ++nextChatId,
            Channel = request.Channel,
            Sender = pilot.Identity(),
            Body = body,
            SentAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };
        chatLog.Add(new ChatEntry { Message = line, Scope = scope, From = Me.Id, To = to?.Id ?? 0 });
        var message = new ServerMessage { ChatMessage = line };
        foreach (var game in live)
            if (to != null ? game.session.Account == to || game.session.Account == Me : game.ScopeOf(request.Channel) == scope)
                game.Send(message);
    }

    /// <summary>A report goes to the operator's console, where moderation would pick it up.</summary>
    private void Report(ReportChatMessage report)
    {
        var what = report.ClanMotd ? "clan motd of " + (ClanOf(Me.Id)?.Name ?? "")
            : report.MailId != 0 ? "mail " + report.MailId
            : report.PlayerName.Length > 0 ? "player " + report.PlayerName
            : "chat line " + report.MessageId + ": " + chatLog.FirstOrDefault(e => e.Message.MessageId == report.MessageId)?.Message.Body;
        Console.WriteLine("[report] " + NameOf(Me) + " reports " + what);
    }

    // ---- friends ----

    private static FriendBook BookOf(long id)
    {
        if (!friendBooks.TryGetValue(id, out var book)) friendBooks[id] = book = new FriendBook();
        return book;
    }

    private static FriendState FriendStateOf(Account account)
    {
        var book = BookOf(account.Id);
        var state = new FriendState();
        foreach (var other in book.Friends.Select(ById).Where(a => a != null))
            state.Friends.Add(new FriendInfo { DisplayName = NameOf(other), Online = IsOnline(other), Level = LevelOf(other) });
        state.IncomingRequests.Add(Names(book.Incoming));
        state.OutgoingRequests.Add(Names(book.Outgoing));
        state.Blocked.Add(Names(book.Blocked));
        return state;
    }

    private static IEnumerable<FriendNameEntry> Names(IEnumerable<long> ids) =>
        ids.Select(ById).Where(a => a != null).Select(a => new FriendNameEntry { DisplayName = NameOf(a) });

    private string Friend(FriendAction action)
    {
        var target = ByName(action.TargetName);
        if (target == null) return "PLAYER_NOT_FOUND";
        if (target == Me) return "CANNOT_TARGET_SELF";
        FriendBook mine = BookOf(Me.Id), theirs = BookOf(target.Id);
        switch (action.Kind)
        {
            case FriendActionKind.SendRequest:
                if (mine.Friends.Contains(target.Id)) return "ALREADY_FRIENDS";
                if (mine.Outgoing.Contains(target.Id)) return "REQUEST_ALREADY_SENT";
                if (theirs.Blocked.Contains(Me.Id)) return "BLOCKED";
                mine.Outgoing.Add(target.Id);
                theirs.Incoming.Add(Me.Id);
                break;
            case FriendActionKind.AcceptRequest:
                if (!mine.Incoming.Remove(target.Id)) return "REQUEST_NOT_FOUND";
                theirs.Outgoing.Remove(Me.Id);
                mine.Friends.Add(target.Id);
                theirs.Friends.Add(Me.Id);
                break;
            case FriendActionKind.DeclineRequest:
                if (!mine.Incoming.Remove(target.Id)) return "REQUEST_NOT_FOUND";
                theirs.Outgoing.Remove(Me.Id);
                break;
            case FriendActionKind.CancelRequest:
                if (!mine.Outgoing.Remove(target.Id)) return "REQUEST_NOT_FOUND";
                theirs.Incoming.Remove(Me.Id);
                break;
            case FriendActionKind.Remove:
                if (!mine.Friends.Remove(target.Id)) return "NOT_FRIENDS";
                theirs.Friends.Remove(Me.Id);
                break;
            case FriendActionKind.Block:
                if (!mine.Blocked.Add(target.Id)) return "ALREADY_BLOCKED";
                mine.Friends.Remove(target.Id); theirs.Friends.Remove(Me.Id);
                mine.Incoming.Remove(target.Id); theirs.Outgoing.Remove(Me.Id);
                mine.Outgoing.Remove(target.Id); theirs.Incoming.Remove(Me.Id);
                break;
            case FriendActionKind.Unblock:
                if (!mine.Blocked.Remove(target.Id)) return "NOT_BLOCKED";
                break;
            default:
                return "INVALID_ACTION";
        }
        Send(new ServerMessage { FriendState = FriendStateOf(Me) });
        SendTo(target, new ServerMessage { FriendState = FriendStateOf(target) });
        return "";
    }

    // ---- group ----

    private static Group GroupOf(long id) => groups.FirstOrDefault(g => g.Members.Contains(id));

    private static GroupState GroupStateOf(Account account)
    {
        var state = new GroupState();
        var group = GroupOf(account.Id);
        if (group != null)
        {
            state.InGroup = true;
            foreach (var member in group.Members.Select(ById).Where(a => a != null))
            {
                var p = World.PilotOf(member);
                var info = new GroupMemberInfo { DisplayName = NameOf(member), Level = LevelOf(member), Online = IsOnline(member), IsLeader = member.Id == group.Leader };
                if (p != null)
                {
                    info.EntityId = p.EntityId; info.X = p.X; info.Y = p.Y;
                    info.Hull = p.Hull; info.MaxHull = p.MaxHull; info.Shield = p.Shield; info.MaxShield = p.MaxShield;
                }
                state.Members.Add(info);
            }
        }
        if (groupInvites.TryGetValue(account.Id, out var invites))
            foreach (var inviter in invites.Select(ById).Where(a => a != null))
                state.PendingInvites.Add(new GroupInviteInfo { InviterName = NameOf(inviter) });
        return state;
    }

    private static void SendGroup(Group group)
    {
        foreach (var member in group.Members.Select(ById).Where(a => a != null))
            SendTo(member, new ServerMessage { GroupState = GroupStateOf(member) });
    }

    private string GroupAct(GroupAction action)
    {
        var group = GroupOf(Me.Id);
        switch (action.Kind)
        {
            case GroupActionKind.Invite:
            {
                var target = ByName(action.TargetName);
                if (target == null) return "PLAYER_NOT_FOUND";
                if (target == Me) return "CANNOT_TARGET_SELF";
                if (!IsOnline(target)) return "PLAYER_OFFLINE";
                if (group != null && group.Leader != Me.Id) return "NOT_LEADER";
                if (GroupOf(target.Id) != null) return "ALREADY_IN_GROUP";
                var max = Sample.Catalogue.GroupMaxMembers;
                if (group != null && max > 0 && group.Members.Count >= max) return "GROUP_FULL";
                if (!groupInvites.TryGetValue(target.Id, out var invites)) groupInvites[target.Id] = invites = new List<long>();
                if (!invites.Contains(Me.Id)) invites.Add(Me.Id);
                SendTo(target, new ServerMessage { GroupState = GroupStateOf(target) });
                return "";
            }
            case GroupActionKind.AcceptInvite:
            case GroupActionKind.DeclineInvite:
            {
                var inviter = ByName(action.InviterName);
                if (inviter == null || !groupInvites.TryGetValue(Me.Id, out var invites) || !invites.Remove(inviter.Id)) return "INVITE_NOT_FOUND";
                if (action.Kind == GroupActionKind.DeclineInvite)
                {
                    Send(new ServerMessage { GroupState = GroupStateOf(Me) });
                    return "";
                }
                if (group != null) return "ALREADY_IN_GROUP";
                var joined = GroupOf(inviter.Id);
                if (joined == null)
                {
                    joined = new Group { Id = ++nextGroupId };
                    joined.Members.Add(inviter.Id);
                    groups.Add(joined);
                }
                joined.Members.Add(Me.Id);
                invites.Clear();
                SendGroup(joined);
                return "";
            }
            case GroupActionKind.Leave:
                if (group == null) return "NOT_IN_GROUP";
                group.Members.Remove(Me.Id);
                if (group.Members.Count == 0) groups.Remove(group);
                else SendGroup(group);
                Send(new ServerMessage { GroupState = GroupStateOf(Me) });
                return "";
            case GroupActionKind.Kick:
            {
                if (group == null) return "NOT_IN_GROUP";
                if (group.Leader != Me.Id) return "NOT_LEADER";
                var target = ByName(action.TargetName);
                if (target == null || target == Me || !group.Members.Remove(target.Id)) return "NOT_A_MEMBER";
                SendGroup(group);
                SendTo(target, new ServerMessage { GroupState = GroupStateOf(target) });
                return "";
            }
            case GroupActionKind.Disband:
            {
                if (group == null) return "NOT_IN_GROUP";
                if (group.Leader != Me.Id) return "NOT_LEADER";
                groups.Remove(group);
                foreach (var member in group.Members.Select(ById).Where(a => a != null))
                    SendTo(member, new ServerMessage { GroupState = GroupStateOf(member) });
                return "";
            }
        }
        return "INVALID_ACTION";
    }

    // ---- clan ----

    private static Clan ClanOf(long id) => clans.FirstOrDefault(c => c.Roles.ContainsKey(id));

    private static ClanState ClanStateOf(Account account)
    {
        var state = new ClanState();
        var clan = ClanOf(account.Id);
        if (clan != null)
        {
            state.InClan = true;
            state.ClanName = clan.Name;
            state.ClanTag = clan.Tag;
            state.OwnRole = clan.Roles[account.Id];
            state.Motd = clan.Motd;
            state.CrestShape = clan.CrestShape;
            state.CrestColor = clan.CrestColor;
            state.Standing = ClanStandingOf(account);
            foreach (var (id, role) in clan.Roles)
            {
                var member = ById(id);
                if (member == null) continue;
                state.Members.Add(new ClanMemberInfo
                {
                    DisplayName = NameOf(member), Role = role, Level = LevelOf(member),
                    LastActiveUnixMs = IsOnline(member) ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() : 0,
                });
            }
        }
        if (clanInvites.TryGetValue(account.Id, out var invites))
            foreach (var (clanId, inviterId) in invites)
            {
                var invited = clans.FirstOrDefault(c => c.Id == clanId);
                var inviter = ById(inviterId);
                if (invited != null && inviter != null)
                    state.PendingInvites.Add(new ClanInviteInfo { ClanName = invited.Name, ClanTag = invited.Tag, InviterName = NameOf(inviter) });
            }
        return state;
    }

    private static void SendClan(Clan clan)
    {
        foreach (var member in clan.Roles.Keys.Select(ById).Where(a => a != null))
            SendTo(member, new ServerMessage { ClanState = ClanStateOf(member) });
    }

    private string ClanAct(ClanAction action)
    {
        var clan = ClanOf(Me.Id);
        var role = clan != null ? clan.Roles[Me.Id] : ClanRole.Unspecified;
        bool staff = role == ClanRole.Founder || role == ClanRole.Officer;
        switch (action.Kind)
        {
            case ClanActionKind.Create:
            {
                string name = (action.Name ?? "").Trim(), tag = (action.Tag ?? "").Trim();
                if (clan != null) return "ALREADY_IN_CLAN";
                if (name.Length == 0 || tag.Length == 0) return "INVALID_NAME";
                if (clans.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase))) return "NAME_TAKEN";
                if (clans.Any(c => string.Equals(c.Tag, tag, StringComparison.OrdinalIgnoreCase))) return "TAG_TAKEN";
                var cost = Sample.Catalogue.ClanCreationCost;
                if (pilot.State.Money < cost) return "INSUFFICIENT_FUNDS";
                pilot.State.Money -= cost;
                pilot.StateChanged();
                clan = new Clan { Id = ++nextClanId, Name = name, Tag = tag };
                clan.Roles[Me.Id] = ClanRole.Founder;
                clans.Add(clan);
                clanInvites.Remove(Me.Id);
                break;
            }
            case ClanActionKind.Invite:
            {
                if (clan == null) return "NOT_IN_CLAN";
                if (!staff) return "NOT_OFFICER";
                var target = ByName(action.TargetName);
                if (target == null) return "PLAYER_NOT_FOUND";
                if (ClanOf(target.Id) != null) return "ALREADY_IN_CLAN";
                var max = Sample.Catalogue.ClanMaxMembers;
                if (max > 0 && clan.Roles.Count >= max) return "CLAN_FULL";
                if (!clanInvites.TryGetValue(target.Id, out var invites)) clanInvites[target.Id] = invites = new();
                invites.RemoveAll(i => i.clan == clan.Id);
                invites.Add((clan.Id, Me.Id));
                SendTo(target, new ServerMessage { ClanState = ClanStateOf(target) });
                return "";
            }
            case ClanActionKind.AcceptInvite:
            case ClanActionKind.DeclineInvite:
            {
                var invited = clans.FirstOrDefault(c => string.Equals(c.Name, action.Name, StringComparison.OrdinalIgnoreCase));
                if (invited == null || !clanInvites.TryGetValue(Me.Id, out var invites) || invites.RemoveAll(i => i.clan == invited.Id) == 0)
                    return "INVITE_NOT_FOUND";
                if (action.Kind == ClanActionKind.DeclineInvite)
                {
                    Send(new ServerMessage { ClanState = ClanStateOf(Me) });
                    return "";
                }
                if (clan != null) return "ALREADY_IN_CLAN";
                invited.Roles[Me.Id] = ClanRole.Member;
                clanInvites.Remove(Me.Id);
                clan = invited;
                break;
            }
            case ClanActionKind.Leave:
                if (clan == null) return "NOT_IN_CLAN";
                if (role == ClanRole.Founder && clan.Roles.Count > 1) return "FOUNDER_MUST_TRANSFER";
                clan.Roles.Remove(Me.Id);
                if (clan.Roles.Count == 0) clans.Remove(clan);
                Send(new ServerMessage { ClanState = ClanStateOf(Me) });
                break;
            case ClanActionKind.Kick:
            case ClanActionKind.SetRole:
            case ClanActionKind.TransferLeadership:
            {
                if (clan == null) return "NOT_IN_CLAN";
                var target = ByName(action.TargetName);
                if (target == null || target == Me || !clan.Roles.TryGetValue(target.Id, out var theirs)) return "NOT_A_MEMBER";
                if (action.Kind == ClanActionKind.Kick)
                {
                    if (!(role == ClanRole.Founder || role == ClanRole.Officer && theirs == ClanRole.Member)) return "NOT_OFFICER";
                    clan.Roles.Remove(target.Id);
                    SendTo(target, new ServerMessage { ClanState = ClanStateOf(target) });
                }
                else if (role != ClanRole.Founder) return "NOT_FOUNDER";
                else if (action.Kind == ClanActionKind.SetRole)
                {
                    if (action.Role != ClanRole.Officer && action.Role != ClanRole.Member) return "INVALID_ROLE";
                    clan.Roles[target.Id] = action.Role;
                }
                else
                {
                    clan.Roles[target.Id] = ClanRole.Founder;
                    clan.Roles[Me.Id] = ClanRole.Officer;
                }
                break;
            }
            case ClanActionKind.SetCrest:
                if (clan == null) return "NOT_IN_CLAN";
                if (!staff) return "NOT_OFFICER";
                clan.CrestShape = action.CrestShape ?? "";
                clan.CrestColor = action.CrestColor ?? "";
                break;
            case ClanActionKind.SetMotd:
            {
                if (clan == null) return "NOT_IN_CLAN";
                if (!staff) return "NOT_OFFICER";
                var motd = action.Motd ?? "";
                var max = Sample.Catalogue.ClanMotdMaxLength;
                if (max > 0 && motd.Length > max) return "MOTD_TOO_LONG";
                clan.Motd = motd;
                break;
            }
            case ClanActionKind.SetStorageWithdrawRole:
                if (clan == null) return "NOT_IN_CLAN";
                if (!staff) return "NOT_OFFICER";
                clan.WithdrawRole = action.Role;
                foreach (var game in live.Where(g => clan.Roles.ContainsKey(g.pilot.Account.Id))) game.ClanStorage(false, 0);
                break;
            default:
                return "INVALID_ACTION";
        }
        if (clan != null && clans.Contains(clan)) SendClan(clan);
        return "";
    }

    // ---- profile ----

    private ProfileView Profile(string name)
    {
        var account = string.IsNullOrWhiteSpace(name) ? Me : ByName(name);
        if (account == null) return new ProfileView { Reason = "profile_not_found", Name = name ?? "" };
        var state = World.PilotOf(account)?.State;
        var clan = ClanOf(account.Id);
        return new ProfileView
        {
            IsSelf = account == Me,
            Name = NameOf(account),
            Level = state?.Level ?? 1,
            Rank = state?.Rank ?? 0,
            ClanName = clan?.Name ?? "",
            ClanTag = clan?.Tag ?? "",
            ShipTypeId = state?.ActiveShipId ?? "",
            Privacy = ProfilePrivacy.Public,
        };
    }

    // ---- trade ----

    private static Trade TradeOf(Account account) => trades.FirstOrDefault(t => t.Initiator == account || t.Partner == account);

    private static TradeState TradeStateFor(Trade trade, Account viewer) => new()
    {
        SessionId = trade.Id,
        Status = trade.Status,
        YouAreInitiator = viewer == trade.Initiator,
        InitiatorName = NameOf(trade.Initiator),
        PartnerName = NameOf(trade.Partner),
        InitiatorOffer = trade.InitiatorOffer.Clone(),
        PartnerOffer = trade.PartnerOffer.Clone(),
        InitiatorConfirmed = trade.InitiatorConfirmed,
        PartnerConfirmed = trade.PartnerConfirmed,
    };

    private static void SendTrade(Trade trade)
    {
        SendTo(trade.Initiator, new ServerMessage { TradeState = TradeStateFor(trade, trade.Initiator) });
        SendTo(trade.Partner, new ServerMessage { TradeState = TradeStateFor(trade, trade.Partner) });
    }

    private static void EndTrade(Trade trade, string reason)
    {
        trades.Remove(trade);
        var ended = new ServerMessage { TradeEnded = new TradeEnded { SessionId = trade.Id, Reason = reason } };
        SendTo(trade.Initiator, ended);
        SendTo(trade.Partner, ended);
    }

    private void TradeAct(TradeAction action)
    {
        var reason = TradeReason(action);
        Send(new ServerMessage { TradeActionResult = new TradeActionResult { Kind = action.Kind, Reason = reason } });
    }

    private string TradeReason(TradeAction action)
    {
        var trade = TradeOf(Me);
        if (action.Kind == TradeActionKind.Propose)
        {
            var partner = ByName(action.PartnerName);
            if (partner == null || !IsOnline(partner)) return "partner_not_found";
            if (partner == Me) return "trade_self";
            if (trade != null || TradeOf(partner) != null) return "trade_busy";
            trade = new Trade { Id = ++nextTradeId, Initiator = Me, Partner = partner };
            trades.Add(trade);
            SendTrade(trade);
            return "";
        }
        if (trade == null || action.SessionId != 0 && action.SessionId != trade.Id) return "trade_not_found";
        bool initiator = trade.Initiator == Me;
        switch (action.Kind)
        {
            case TradeActionKind.Accept:
                if (initiator || trade.Status != TradeStatus.Pending) return "trade_not_pending";
                trade.Status = TradeStatus.Open;
                SendTrade(trade);
                return "";
            case TradeActionKind.UpdateOffer:
                if (trade.Status != TradeStatus.Open) return "trade_not_open";
                var offer = action.Offer ?? new TradeOffer();
                if (!Holds(pilot.State, offer)) return "trade_not_enough";
                if (initiator) trade.InitiatorOffer = offer.Clone();
                else trade.PartnerOffer = offer.Clone();
                trade.InitiatorConfirmed = trade.PartnerConfirmed = false;
                SendTrade(trade);
                return "";
            case TradeActionKind.Confirm:
                if (trade.Status != TradeStatus.Open) return "trade_not_open";
                if (initiator) trade.InitiatorConfirmed = true;
                else trade.PartnerConfirmed = true;
                if (!(trade.InitiatorConfirmed && trade.PartnerConfirmed))
                {
                    SendTrade(trade);
                    return "";
                }
                Pilot a = World.PilotOf(trade.Initiator), b = World.PilotOf(trade.Partner);
                if (a == null || b == null || !Holds(a.State, trade.InitiatorOffer) || !Holds(b.State, trade.PartnerOffer))
                {
                    EndTrade(trade, "not_enough");
                    return "";
                }
                Move(a, b, trade.InitiatorOffer);
                Move(b, a, trade.PartnerOffer);
                EndTrade(trade, "completed");
                return "";
            case TradeActionKind.Cancel:
                EndTrade(trade, initiator || trade.Status == TradeStatus.Open ? "cancelled" : "declined");
                return "";
        }
        return "trade_invalid_action";
    }

    /// <summary>Whether the state holds everything the offer names: money, cargo, ammo and modules not fitted.</summary>
    private static bool Holds(PlayerState state, TradeOffer offer)
    {
        if (offer.Money < 0 || offer.Money > state.Money) return false;
        bool Has(IEnumerable<TradeOfferItem> items, AuctionItemKind kind) =>
            items.All(item => item.Amount > 0 && item.Amount <= HeldBy(state, kind, item.ItemId));
        return Has(offer.Resources, AuctionItemKind.Resource) && Has(offer.Ammo, AuctionItemKind.Ammo) && Has(offer.Modules, AuctionItemKind.Module);
    }

    private static void Move(Pilot from, Pilot to, TradeOffer offer)
    {
        from.State.Money -= offer.Money;
        to.State.Money += offer.Money;
        foreach (var item in offer.Resources)
        {
            from.State.Cargo.First(h => h.ResourceId == item.ItemId).Count -= item.Amount;
            GiveTo(to.State, AuctionItemKind.Resource, item.ItemId, item.Amount);
        }
        foreach (var item in offer.Ammo)
        {
            from.State.Ammo.First(h => h.ItemId == item.ItemId).Count -= item.Amount;
            GiveTo(to.State, AuctionItemKind.Ammo, item.ItemId, item.Amount);
        }
        foreach (var item in offer.Modules)
        {
            from.State.OwnedModules.First(m => m.ModuleId == item.ItemId).Count -= (int)item.Amount;
            GiveTo(to.State, AuctionItemKind.Module, item.ItemId, item.Amount);
        }
        from.StateChanged();
        to.StateChanged();
    }
}
