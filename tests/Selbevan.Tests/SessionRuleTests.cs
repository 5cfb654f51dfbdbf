/*
 * Runs a GameSession against a scripted local WebSocket server and checks how it reacts to close
 * codes, how its reconnect wait grows and resets, and how it offers, keeps or drops a cached
 * catalogue. SessionClient pumps engine frames on the test thread until a condition holds.
 * SocketScript numbers each socket it accepts, records the catalogue version the socket offered
 * and plays back what the test's script returns for that number. A second class checks DeltaView's
 * snapshot rules with no engine or socket.
 */
using System.Net;
using System.Net.WebSockets;
using Google.Protobuf;
using Priviria.V1;
using Selbevan.Client;
using UnityEngine;
using Xunit;

namespace Selbevan.Tests;

// The rules the start rests on: how GameSession reads a socket close, its reconnect backoff, the
// catalogue cache offer, and how DeltaView applies full and partial deltas.
[Collection("engine")]
public class SessionRuleTests
{
    static SessionRuleTests()
    {
        // The engine stand-in keeps its data folder (PlayerPrefs, the catalogue cache) under this.
        Environment.SetEnvironmentVariable("SELBEVAN_DATA", Repo.TempDir());
    }

    /// <summary>
    /// Each row gives the close code and reason sent right after accepting, the phase the session
    /// must settle in and, for terminal rows, whether it allows a retry; 4004 ends in Terminated or
    /// LoggedOut depending only on the reason text.
    /// </summary>
    [Theory]
    [InlineData(4003, "kicked", SessionPhase.Terminated, true)]
    [InlineData(4004, "account_disabled", SessionPhase.Terminated, false)]
    [InlineData(4004, "account_deleted", SessionPhase.LoggedOut, false)]
    [InlineData(4012, "demo_expired", SessionPhase.Terminated, false)]
    [InlineData(4016, "session_revoked", SessionPhase.LoggedOut, false)]
    [InlineData(4008, "sector_full", SessionPhase.Reconnecting, false)]
    [InlineData(1011, "", SessionPhase.Reconnecting, false)]
    public void CloseCodeEndsOrReconnects(int code, string reason, SessionPhase expected, bool canRetry)
    {
        using var server = new SocketScript((n, offered) => (new ServerMessage[0], code, reason));
        using var client = new SessionClient(server.Url);
        // The three extra frames make the asserted phase the one the session stays in after the
        // close, not a passing one.
        client.RunUntil(() => client.Session.Phase != SessionPhase.Connecting);
        client.RunFrames(3);

        Assert.Equal(expected, client.Session.Phase);
        Assert.Equal(code, client.Session.LastCloseCode);
        if (expected == SessionPhase.Terminated) Assert.Equal(canRetry, client.Session.TerminalCanRetry);
        // One offer means one socket: even the reconnecting rows must not dial again within those
        // frames, and the backoff test below shows that the first wait is one second.
        Assert.Single(server.Offered);
    }

    [Fact]
    public void ReconnectBackoffDoublesToTenAndAWelcomeResetsIt()
    {
        var welcome = new ServerMessage { Welcome = Welcome() };
        // Connections 0 to 5 close with 1011 before any welcome; connection 6 sends a welcome
        // first, then closes the same way.
        using var server = new SocketScript((n, offered) => (n == 6 ? new[] { welcome } : new ServerMessage[0], 1011, ""));
        using var client = new SessionClient(server.Url);

        // Each round records the countdown's starting seconds, skips it with RetryNow, and waits
        // for it to clear so that the next round reads the next failure's wait.
        var waits = new List<int>();
        for (int i = 0; i < 7; i++)
        {
            client.RunUntil(() => client.Session.Phase == SessionPhase.Reconnecting && client.Session.ReconnectInSeconds > 0);
            waits.Add(client.Session.ReconnectInSeconds);
            client.Session.RetryNow();
            client.RunUntil(() => client.Session.ReconnectInSeconds == 0);
        }
        // Traced: failures one to four give 1, 2, 4 and 8; doubling to 16 is capped at 10 for the
        // fifth and sixth; the seventh came after a welcome, so it starts over at 1.
        Assert.Equal(new[] { 1, 2, 4, 8, 10, 10, 1 }, waits);
    }

    [Fact]
    public void CachedCatalogueIsOfferedAndUsedWhenTheServerSaysUnchanged()
    {
        // The cache holds v1 before the session starts, so the first socket offers v1 and
        // CatalogueUnchanged v1 lets the cached ships be used without a catalogue message.
        CatalogueCache.Write(Catalogue("v1", "scout"));
        using var server = new SocketScript((n, offered) => (new[]
        {
            new ServerMessage { Welcome = Welcome() },
            new ServerMessage { CatalogueUnchanged = new CatalogueUnchanged { Version = "v1" } },
        }, 0, null));
        using var client = new SessionClient(server.Url);
        client.RunUntil(() => client.Session.Phase == SessionPhase.Playing);

        Assert.Equal(new[] { "v1" }, server.Offered);
        Assert.Equal("v1", client.Session.Catalogue.Version);
        Assert.Equal("scout", client.Session.Catalogue.Ships[0].Id);
    }

    [Fact]
    public void UnknownVersionDropsTheCacheAndTheNewCatalogueReplacesIt()
    {
        CatalogueCache.Write(Catalogue("v1", "scout"));
        // Connection 0 answers the offered v1 with an unchanged v2, which does not match;
        // connection 1 sends the full v2 catalogue.
        using var server = new SocketScript((n, offered) => (new[]
        {
            new ServerMessage { Welcome = Welcome() },
            n == 0 ? new ServerMessage { CatalogueUnchanged = new CatalogueUnchanged { Version = "v2" } }
                   : new ServerMessage { Catalogue = Catalogue("v2", "frigate") },
        }, 0, null));
        using var client = new SessionClient(server.Url);
        client.RunUntil(() => client.Session.Phase == SessionPhase.Playing);

        // The retry offers nothing, so the server sends the whole catalogue.
        Assert.Equal(new[] { "v1", "" }, server.Offered);
        Assert.Equal("frigate", client.Session.Catalogue.Ships[0].Id);
        Assert.Equal("v2", CatalogueCache.Read().Version);
        Assert.Equal("frigate", CatalogueCache.Read().Ships[0].Id);
    }

    [Fact]
    public void SecondUnknownVersionEndsTheSession()
    {
        CatalogueCache.Write(Catalogue("v1", "scout"));
        // Both connections claim an unchanged v2, so even the retry that offered nothing gets no
        // catalogue.
        using var server = new SocketScript((n, offered) => (new[]
        {
            new ServerMessage { Welcome = Welcome() },
            new ServerMessage { CatalogueUnchanged = new CatalogueUnchanged { Version = "v2" } },
        }, 0, null));
        using var client = new SessionClient(server.Url);
        client.RunUntil(() => client.Session.Phase == SessionPhase.Terminated);

        Assert.Equal(new[] { "v1", "" }, server.Offered);
        Assert.Equal("ui.net.definitionsUnavailable", client.Session.TerminalBody);
        Assert.Null(CatalogueCache.Read());
    }

    static Welcome Welcome() => new Welcome { SectorId = "s1", EntityId = 1, TickRateHz = 20, SnapshotRateHz = 10, RenderDelayIntervals = 2 };

    /// <summary>
    /// One ship per catalogue, so Ships[0].Id tells which catalogue the session ended up with.
    /// </summary>
    static Catalogue Catalogue(string version, string ship)
    {
        var catalogue = new Catalogue { Version = version };
        catalogue.Ships.Add(new ShipTypeInfo { Id = ship });
        return catalogue;
    }
}

public class DeltaViewRuleTests
{
    /// <summary>
    /// Sets every field a test reads; the partial deltas below carry only X, which shows that unset
    /// fields keep their held values.
    /// </summary>
    static EntityDelta Entity(ulong id, double x, double y, int hull) => new EntityDelta { EntityId = id, X = x, Y = y, Hull = hull };

    [Fact]
    public void FullReplacesPartialMergesCarriedFieldsAndLeftRemoves()
    {
        var view = new DeltaView();
        var full = new DeltaSnapshot { Tick = 10, Full = true };
        full.Entities.Add(Entity(1, 1, 2, 50));
        full.Entities.Add(Entity(2, 3, 4, 60));
        Assert.True(view.Apply(full, out var wasFull));
        Assert.True(wasFull);

        // Built on tick 10, which the full snapshot left held: it moves entity 1's X to 5, adds
        // entity 3 and lists entity 2 as left.
        var partial = new DeltaSnapshot { Tick = 11, BaseTick = 10 };
        partial.Entities.Add(new EntityDelta { EntityId = 1, X = 5 });
        partial.Entities.Add(Entity(3, 7, 8, 70));
        partial.Left.Add(2);
        Assert.True(view.Apply(partial, out wasFull));
        Assert.False(wasFull);

        Assert.True(view.TryGet(1, out var one));
        Assert.Equal((5d, 2d, 50), (one.X, one.Y, one.Hull));
        Assert.False(view.TryGet(2, out _));
        Assert.True(view.TryGet(3, out var three));
        Assert.Equal(70, three.Hull);

        var next = new DeltaSnapshot { Tick = 20, Full = true };
        next.Entities.Add(Entity(4, 0, 0, 10));
        Assert.True(view.Apply(next, out _));
        Assert.Equal(new ulong[] { 4 }, view.SnapshotInto(new Dictionary<ulong, EntityState>()).Keys);
    }

    [Fact]
    public void PartialNotOnTheHeldTickIsRefusedWithNothingChanged()
    {
        var view = new DeltaView();
        var early = new DeltaSnapshot { Tick = 5, BaseTick = 0 };
        early.Entities.Add(Entity(9, 1, 1, 1));
        Assert.False(view.Apply(early, out _));
        Assert.False(view.TryGet(9, out _));

        var full = new DeltaSnapshot { Tick = 10, Full = true };
        full.Entities.Add(Entity(1, 1, 2, 50));
        view.Apply(full, out _);

        var stale = new DeltaSnapshot { Tick = 12, BaseTick = 9 };
        stale.Entities.Add(new EntityDelta { EntityId = 1, X = 99 });
        stale.Left.Add(1);
        // Its base 9 is not the held 10, so neither its X nor its removal of entity 1 takes
        // effect.
        Assert.False(view.Apply(stale, out _));
        Assert.True(view.TryGet(1, out var one));
        Assert.Equal(1d, one.X);

        // The refused delta did not move the held tick: one on tick 10 still applies.
        var onBase = new DeltaSnapshot { Tick = 11, BaseTick = 10 };
        onBase.Entities.Add(new EntityDelta { EntityId = 1, X = 3 });
        Assert.True(view.Apply(onBase, out _));
        Assert.True(view.TryGet(1, out one));
        Assert.Equal(3d, one.X);
    }
}

// A GameSession on the engine stand-in, driven frame by frame on the test's thread.
sealed class SessionClient : IDisposable
{
    public readonly GameSession Session;
    readonly GameObject host;

    public SessionClient(string url)
    {
        // Continuations of the session's awaits go to the thread pool, then to Awaiters' queue.
        SynchronizationContext.SetSynchronizationContext(null);
        host = new GameObject("session");
        host.AddComponent<Awaiters>();
        Session = host.AddComponent<GameSession>();
        Session.Configure(new ApiClient(url));
        Session.Begin(new AccountInfo { id = 1, username = "pilot" });
    }

    public void RunFrames(int count)
    {
        // A sleep after each frame lets socket work on other threads progress, so three frames
        // take at least 45 ms.
        for (int i = 0; i < count; i++) { EngineHost.RunFrame(); Thread.Sleep(15); }
    }

    /// <summary>
    /// Polls between frames and, after the given seconds (15 by default), throws with the current
    /// phase so that a stuck session shows where it stopped.
    /// </summary>
    public void RunUntil(Func<bool> done, int seconds = 15)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("session phase " + Session.Phase);
            RunFrames(1);
        }
    }

    public void Dispose()
    {
        Session.Leave();
        UnityEngine.Object.DestroyImmediate(host);
    }
}

// A game server that answers the ticket request and, per socket, sends what the script gives for
// that connection (numbered from 0, with the catalogue version offered) and closes with its code
// (0 keeps the socket open).
sealed class SocketScript : LocalServer
{
    /// <summary>
    /// Offered versions in connection order; its Count is the next connection number.
    /// </summary>
    readonly List<string> offered = new List<string>();
    readonly Func<int, string, (ServerMessage[] send, int close, string reason)> script;

    public SocketScript(Func<int, string, (ServerMessage[], int, string)> script) => this.script = script;

    public string[] Offered { get { lock (offered) return offered.ToArray(); } }

    protected override async Task Answer(HttpListenerContext context)
    {
        try
        {
            if (context.Request.IsWebSocketRequest)
            {
                // A missing query parameter is recorded as an empty string, which is how a session
                // offering no catalogue shows up in Offered.
                string version = context.Request.QueryString["catalogue_version"] ?? "";
                int n;
                // Numbering and recording happen in one locked step, so two sockets arriving
                // together cannot take the same n.
                lock (offered) { n = offered.Count; offered.Add(version); }
                using var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
                var (send, close, reason) = script(n, version);
                foreach (var message in send)
                    await socket.SendAsync(message.ToByteArray(), WebSocketMessageType.Binary, true, CancellationToken.None);
                // CloseOutputAsync only sends the close frame; the socket is then CloseSent, and
                // the loop below keeps reading until the client's close arrives.
                if (close != 0) await socket.CloseOutputAsync((WebSocketCloseStatus)close, reason, CancellationToken.None);
                var buffer = new byte[16 * 1024];
                while (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseSent)
                {
                    var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                }
                return;
            }
            // On plain HTTP requests, the ticket path is answered by Ticket, any other path gets
            // 404, and the response is closed either way.
            if (context.Request.Url.AbsolutePath == "/api/ws-ticket") await Ticket(context.Response);
            else context.Response.StatusCode = 404;
            context.Response.Close();
        }
        catch (Exception) { }
    }
}
