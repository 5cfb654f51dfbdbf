// Stand-in for the game's server: the game socket, one protobuf message per binary frame.
using System.Net.WebSockets;
using System.Threading.Channels;
using Google.Protobuf;
using Priviria.V1;

namespace Selbevan.Server;

public sealed partial class GameSocket
{
    // A client that has acknowledged nothing for this many ticks gets a full snapshot again.
    private const int AckSlackTicks = 20;

    private static readonly List<GameSocket> live = new();

    private readonly WebSocket socket;
    private readonly DeviceSession session;
    private readonly Pilot pilot;
    private readonly CancellationTokenSource stop = new();
    private readonly Channel<(ServerMessage message, int closeCode, string reason)> outbox =
        Channel.CreateUnbounded<(ServerMessage, int, string)>(new UnboundedChannelOptions { SingleReader = true });

    // What this client holds: the entities of the last delta, its tick, and the last tick it acknowledged.
    private readonly Dictionary<ulong, EntityDelta> sent = new();
    private readonly Dictionary<ulong, int> identitiesSent = new();
    private ulong sentTick;
    private ulong fullTick;
    private ulong ackedTick;
    private bool needFull = true;
    private int stateSent;
    private bool closing;

    private GameSocket(WebSocket socket, DeviceSession session, Pilot pilot)
    {
        this.socket = socket;
        this.session = session;
        this.pilot = pilot;
    }

    public static async Task Accept(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = 400;
            return;
        }
        if (Down(context)) return;
        string ticket = context.Request.Query["ticket"];
        string offered = context.Request.Query["catalogue_version"];
        var socket = await context.WebSockets.AcceptWebSocketAsync();
        var session = string.IsNullOrEmpty(ticket) ? null : Accounts.TakeTicket(ticket);
        if (session == null)
        {
            await Refuse(socket, string.IsNullOrEmpty(ticket) ? 4002 : 4005,
                string.IsNullOrEmpty(ticket) ? "missing_ticket" : "login_failed");
            return;
        }
        if (DemoOver(session.Account))
        {
            await Refuse(socket, 4012, "demo_expired");
            return;
        }

        GameSocket game;
        lock (World.Gate)
        {
            game = new GameSocket(socket, session, World.Join(session.Account));
            live.Add(game);
            game.Greet(offered);
        }
        try { await game.Run(); }
        finally
        {
            lock (World.Gate)
            {
                live.Remove(game);
                game.CancelLogout();
                World.Leave(game.pilot);
                game.LeaveSocial();
                game.LeaveArena();
            }
        }
    }

    /// <summary>Closes the sockets that match, with a close code the client reads; call under World.Gate.</summary>
    public static void Kick(Func<DeviceSession, bool> which, int code, string reason)
    {
        foreach (var game in live)
            if (which(game.session)) game.Close(code, reason);
    }

    private static async Task Refuse(WebSocket socket, int code, string reason)
    {
        try { await socket.CloseAsync((WebSocketCloseStatus)code, reason, CancellationToken.None); }
        catch (Exception) { }
    }

    private static bool DemoOver(Account account) => account.IsDemo && account.DemoEndsAt <= DateTimeOffset.UtcNow;

    private void Send(ServerMessage message) => outbox.Writer.TryWrite((message, 0, null));

    private void Close(int code, string reason)
    {
        if (closing) return;
        closing = true;
        outbox.Writer.TryWrite((null, code, reason));
    }

    /// <summary>Welcome, the catalogue (or its confirmation), the player's state and the identities in view.</summary>
    private void Greet(string offeredCatalogue)
    {
        Send(new ServerMessage { Welcome = SectorWelcome() });
        if (!string.IsNullOrEmpty(offeredCatalogue) && offeredCatalogue == Sample.Catalogue.Version)
            Send(new ServerMessage { CatalogueUnchanged = new CatalogueUnchanged { Version = Sample.Catalogue.Version } });
        else
            Send(new ServerMessage { Catalogue = Sample.Catalogue });
        SendState();
        var batch = new IdentityBatch();
        foreach (var other in World.Online)
        {
            batch.Identities.Add(other.Identity());
            identitiesSent[other.EntityId] = other.IdentityVersion;
        }
        Send(new ServerMessage { Identities = batch });
        OfferHandbook();
        GreetSocial();
        GreetPilot();
        GreetMap();
        GreetEvents();
    }

    private void SendState()
    {
        stateSent = pilot.StateVersion;
        pilot.State.NameChoicePending = session.Account.NameChoicePending;
        QuoteRename(pilot.State, session.Account);
        QuoteStation(pilot.State);
        ShipState(pilot.State);
        FlightState(pilot.State);
        Send(new ServerMessage { PlayerState = pilot.State.Clone() });
    }

    private async Task Run()
    {
        var sender = SendLoop();
        var ticker = TickLoop();
        try { await ReceiveLoop(); }
        catch (Exception) { }
        stop.Cancel();
        outbox.Writer.TryComplete();
        await Task.WhenAll(sender, ticker);
    }

    private async Task ReceiveLoop()
    {
        var chunk = new byte[16 * 1024];
        var frame = new MemoryStream();
        while (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseSent)
        {
            var result = await socket.ReceiveAsync(new ArraySegment<byte>(chunk), stop.Token);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                if (socket.State == WebSocketState.CloseReceived)
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                return;
            }
            frame.Write(chunk, 0, result.Count);
            if (!result.EndOfMessage) continue;
            if (result.MessageType == WebSocketMessageType.Binary)
            {
                ClientMessage message = null;
                try { message = ClientMessage.Parser.ParseFrom(frame.GetBuffer(), 0, (int)frame.Length); }
                catch (InvalidProtocolBufferException) { }
                if (message != null)
                    lock (World.Gate) Handle(message);
            }
            frame.SetLength(0);
        }
    }

    private void Handle(ClientMessage message)
    {
        switch (message.PayloadCase)
        {
            case ClientMessage.PayloadOneofCase.Ping:
                Send(new ServerMessage
                {
                    Pong = new Pong
                    {
                        ClientTimeUnixMs = message.Ping.ClientTimeUnixMs,
                        ServerTimeUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    },
                });
                break;
            case ClientMessage.PayloadOneofCase.AckSnapshot:
                if (message.AckSnapshot.Tick <= sentTick) ackedTick = Math.Max(ackedTick, message.AckSnapshot.Tick);
                break;
            case ClientMessage.PayloadOneofCase.MoveIntent:
                pilot.MoveTo(message.MoveIntent.TargetX, message.MoveIntent.TargetY);
                break;
            case ClientMessage.PayloadOneofCase.HeadingIntent:
                var intent = message.HeadingIntent;
                pilot.Steer(intent.HasHeading ? intent.Heading : null, intent.Thrust);
                break;
            case ClientMessage.PayloadOneofCase.SelectAmmoSlot:
                SelectAmmo(message.SelectAmmoSlot);
                break;
            case ClientMessage.PayloadOneofCase.ShopAction when message.ShopAction.Kind == ShopActionKind.RenamePilot:
                Send(new ServerMessage { ShopResult = RenamePilot(message.ShopAction) });
                break;
            case ClientMessage.PayloadOneofCase.ShopAction when message.ShopAction.Kind == ShopActionKind.SetAmmoSlots:
                Send(new ServerMessage { ShopResult = SetAmmoSlots(message.ShopAction) });
                break;
            case ClientMessage.PayloadOneofCase.ShopAction when ShopKind(message.ShopAction.Kind):
                Send(new ServerMessage { ShopResult = Shop(message.ShopAction) });
                break;
            case ClientMessage.PayloadOneofCase.DroneCommand:
                DroneOrder(message.DroneCommand);
                break;
            case ClientMessage.PayloadOneofCase.DroneAction:
                DroneUse(message.DroneAction);
                break;
            case ClientMessage.PayloadOneofCase.ActivateAbilityIntent:
                Ability();
                break;
            case ClientMessage.PayloadOneofCase.BoostIntent:
                Boost(message.BoostIntent);
                break;
            case ClientMessage.PayloadOneofCase.CollectIntent:
                Collect(message.CollectIntent);
                break;
            case ClientMessage.PayloadOneofCase.EnterPortal when IsRiftPortal(message.EnterPortal.PortalId):
                RiftPortal(message.EnterPortal);
                break;
            case ClientMessage.PayloadOneofCase.EnterPortal:
                Portal(message.EnterPortal);
                break;
            case ClientMessage.PayloadOneofCase.RequestLogout:
                RequestLogout();
                break;
            case ClientMessage.PayloadOneofCase.CancelLogout:
                CancelLogout();
                break;
            case ClientMessage.PayloadOneofCase.HandbookAck:
                Handbook.Ack(session.Account, message.HandbookAck);
                break;
            case ClientMessage.PayloadOneofCase.RequestProfile:
                HandlePilot(message);
                break;
            case ClientMessage.PayloadOneofCase.SendChatMessage:
            case ClientMessage.PayloadOneofCase.ReportChatMessage:
            case ClientMessage.PayloadOneofCase.FriendAction:
            case ClientMessage.PayloadOneofCase.GroupAction:
            case ClientMessage.PayloadOneofCase.ClanAction:
            case ClientMessage.PayloadOneofCase.TradeAction:
                HandleSocial(message);
                break;
            case ClientMessage.PayloadOneofCase.ShopAction when IsStationKind(message.ShopAction.Kind):
                StationShop(message.ShopAction);
                break;
            case ClientMessage.PayloadOneofCase.RequestStationMarket:
                StationMarket();
                break;
            case ClientMessage.PayloadOneofCase.RequestContractBoard:
                ContractBoard();
                break;
            case ClientMessage.PayloadOneofCase.AcceptQuest when message.AcceptQuest.QuestId.StartsWith("contract."):
                AcceptContract(message.AcceptQuest.QuestId);
                break;
            case ClientMessage.PayloadOneofCase.AbandonQuest when message.AbandonQuest.QuestId.StartsWith("contract."):
                AbandonContract(message.AbandonQuest.QuestId);
                break;
            case ClientMessage.PayloadOneofCase.TrackQuest when message.TrackQuest.QuestId.StartsWith("contract."):
                TrackContract(message.TrackQuest.QuestId);
                break;
            case ClientMessage.PayloadOneofCase.MailboxQuery:
                MailboxState();
                break;
            case ClientMessage.PayloadOneofCase.MailboxCollect:
                MailboxCollect(message.MailboxCollect);
                break;
            case ClientMessage.PayloadOneofCase.AuctionQuery:
                AuctionQuery(message.AuctionQuery);
                break;
            case ClientMessage.PayloadOneofCase.AuctionAction:
                AuctionAction(message.AuctionAction);
                break;
            case ClientMessage.PayloadOneofCase.MailInboxRequest:
                MailInbox();
                break;
            case ClientMessage.PayloadOneofCase.MailReadRequest:
                MailRead(message.MailReadRequest.MailId);
                break;
            case ClientMessage.PayloadOneofCase.MailSend:
                MailSend(message.MailSend);
                break;
            case ClientMessage.PayloadOneofCase.MailCollectAttachments:
                MailCollect(message.MailCollectAttachments.MailId);
                break;
            case ClientMessage.PayloadOneofCase.MailDelete:
                MailDelete(message.MailDelete.MailId);
                break;
            case ClientMessage.PayloadOneofCase.ClanStorageQuery:
                ClanStorage(message.ClanStorageQuery.IncludeLog, message.ClanStorageQuery.LogPage);
                break;
            case ClientMessage.PayloadOneofCase.ClanStorageAction:
                ClanStorageAction(message.ClanStorageAction);
                break;
            case ClientMessage.PayloadOneofCase.ClanMissionsQuery:
                ClanMissions();
                break;
            case ClientMessage.PayloadOneofCase.UpdateProfileSettings:
            case ClientMessage.PayloadOneofCase.RequestCodex:
            case ClientMessage.PayloadOneofCase.SetActiveTitle:
            case ClientMessage.PayloadOneofCase.AcceptQuest:
            case ClientMessage.PayloadOneofCase.TrackQuest:
            case ClientMessage.PayloadOneofCase.AbandonQuest:
            case ClientMessage.PayloadOneofCase.RequestSeasonStatus:
            case ClientMessage.PayloadOneofCase.RequestSeasonPass:
            case ClientMessage.PayloadOneofCase.ClaimSeasonPassReward:
            case ClientMessage.PayloadOneofCase.ShopAction when PilotKind(message.ShopAction.Kind):
            case ClientMessage.PayloadOneofCase.ArenaQueue:
            case ClientMessage.PayloadOneofCase.RequestLeaderboard:
            case ClientMessage.PayloadOneofCase.RequestFactionStandings:
                HandlePilot(message);
                break;
            case ClientMessage.PayloadOneofCase.SetMapMarker:
            case ClientMessage.PayloadOneofCase.DeleteMapMarker:
            case ClientMessage.PayloadOneofCase.ShareMapMarker:
            case ClientMessage.PayloadOneofCase.LoadStructureAmmo:
            case ClientMessage.PayloadOneofCase.RemoveStructure:
            case ClientMessage.PayloadOneofCase.ShopAction when IsMapKind(message.ShopAction.Kind):
                HandleMap(message);
                break;
            case ClientMessage.PayloadOneofCase.AdminCommand:
                AnswerAdminCommand(message.AdminCommand);
                break;
            case ClientMessage.PayloadOneofCase.AdminComplete:
                AnswerAdminComplete(message.AdminComplete);
                break;
        }
    }

    private async Task TickLoop()
    {
        try
        {
            while (!stop.IsCancellationRequested)
            {
                var tick = await World.NextTick().WaitAsync(stop.Token);
                lock (World.Gate)
                {
                    if (closing) return;
                    if (DemoOver(session.Account))
                    {
                        Close(4012, "demo_expired");
                        return;
                    }
                    if (TickLogout()) return;
                    TickFlight();
                    if (pilot.StateVersion != stateSent) SendState();
                    Send(new ServerMessage { Delta = Delta(tick) });
                    TickEvents(tick);
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Full on the first tick and whenever the client fell behind; otherwise only what changed
    /// since the last delta sent, which the client holds because the socket keeps the order.
    /// </summary>
    private DeltaSnapshot Delta(ulong tick)
    {
        var full = needFull || tick - Math.Max(ackedTick, fullTick) > AckSlackTicks;
        var delta = new DeltaSnapshot
        {
            Tick = tick,
            Full = full,
            BaseTick = full ? 0 : sentTick,
            ServerTimeUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };
        var now = World.Entities();
        var present = new HashSet<ulong>();
        foreach (var entity in now)
        {
            present.Add(entity.EntityId);
            if (full || !sent.TryGetValue(entity.EntityId, out var before)) delta.Entities.Add(entity);
            else
            {
                var change = Changes(before, entity);
                if (change != null) delta.Entities.Add(change);
            }
        }
        if (!full)
            foreach (var id in sent.Keys)
                if (!present.Contains(id)) delta.Left.Add(id);
        sent.Clear();
        foreach (var entity in now) sent[entity.EntityId] = entity;

        foreach (var other in World.Online)
        {
            if (identitiesSent.TryGetValue(other.EntityId, out var version) && version == other.IdentityVersion) continue;
            delta.Identities.Add(other.Identity());
            identitiesSent[other.EntityId] = other.IdentityVersion;
        }
        foreach (var id in delta.Left) identitiesSent.Remove(id);

        if (full)
        {
            fullTick = tick;
            needFull = false;
        }
        sentTick = tick;
        return delta;
    }

    /// <summary>The fields that differ, or null when nothing did.</summary>
    private static EntityDelta Changes(EntityDelta before, EntityDelta now)
    {
        var d = new EntityDelta { EntityId = now.EntityId };
        bool any = false;
        if (now.HasKind && now.Kind != before.Kind) { d.Kind = now.Kind; any = true; }
        if (now.HasX && now.X != before.X) { d.X = now.X; any = true; }
        if (now.HasY && now.Y != before.Y) { d.Y = now.Y; any = true; }
        if (now.HasVx && now.Vx != before.Vx) { d.Vx = now.Vx; any = true; }
        if (now.HasVy && now.Vy != before.Vy) { d.Vy = now.Vy; any = true; }
        if (now.HasRotation && now.Rotation != before.Rotation) { d.Rotation = now.Rotation; any = true; }
        if (now.HasHull && now.Hull != before.Hull) { d.Hull = now.Hull; any = true; }
        if (now.HasMaxHull && now.MaxHull != before.MaxHull) { d.MaxHull = now.MaxHull; any = true; }
        if (now.HasShield && now.Shield != before.Shield) { d.Shield = now.Shield; any = true; }
        if (now.HasMaxShield && now.MaxShield != before.MaxShield) { d.MaxShield = now.MaxShield; any = true; }
        if (now.HasAmount && now.Amount != before.Amount) { d.Amount = now.Amount; any = true; }
        if (now.HasInvulnerable && now.Invulnerable != before.Invulnerable) { d.Invulnerable = now.Invulnerable; any = true; }
        if (now.HasShipType && now.ShipType != before.ShipType) { d.ShipType = now.ShipType; any = true; }
        if (now.HasNpcType && now.NpcType != before.NpcType) { d.NpcType = now.NpcType; any = true; }
        if (now.HasNpcRank && now.NpcRank != before.NpcRank) { d.NpcRank = now.NpcRank; any = true; }
        if (now.HasResourceType && now.ResourceType != before.ResourceType) { d.ResourceType = now.ResourceType; any = true; }
        if (now.HasOwnerEntityId && now.OwnerEntityId != before.OwnerEntityId) { d.OwnerEntityId = now.OwnerEntityId; any = true; }
        if (now.HasDesignIndex && now.DesignIndex != before.DesignIndex) { d.DesignIndex = now.DesignIndex; any = true; }
        if (now.HasDroneType && now.DroneType != before.DroneType) { d.DroneType = now.DroneType; any = true; }
        if (now.HasAmmoType && now.AmmoType != before.AmmoType) { d.AmmoType = now.AmmoType; any = true; }
        return any ? d : null;
    }

    private async Task SendLoop()
    {
        try
        {
            await foreach (var (message, closeCode, reason) in outbox.Reader.ReadAllAsync(stop.Token))
            {
                if (message == null)
                {
                    await socket.CloseOutputAsync((WebSocketCloseStatus)closeCode, reason, CancellationToken.None);
                    // The client answers the close; one that does not is let go.
                    stop.CancelAfter(TimeSpan.FromSeconds(5));
                    return;
                }
                await socket.SendAsync(message.ToByteArray(), WebSocketMessageType.Binary, true, stop.Token);
            }
        }
        catch (Exception) { }
    }
}
