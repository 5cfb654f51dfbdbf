/*
 * Runs one WebSocket game connection that carries protobuf messages in both directions. The
 * constructor starts Run, which connects under a timeout, marks the status Open, then starts the
 * send and ping loops beside the receive loop it awaits. Send serialises a message into the outbox
 * and signals SendLoop, which writes the frames one at a time. Received frames are parsed into the
 * inbox, which the caller drains with TryDequeue. The shared cancel token ends every loop, whether
 * the close comes from Close or from the peer.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Priviria.V1;
using UnityEngine;

namespace Selbevan.Client
{
    public enum ConnectionStatus
    {
        Connecting = 0,
        Open = 1,
        Closed = 2,
    }

    /// <summary>
    /// The game socket: one protobuf message per binary frame. Receiving runs off the main thread
    /// and queues what arrives for TryDequeue; sends are queued and go out in order once the
    /// socket is open. A ping every few seconds keeps the line alive and measures the round trip.
    /// </summary>
    public sealed class GameConnection
    {
        private const int PingIntervalMs = 2000;
        /// <summary>
        /// Linked to cancel, so Close during the connect also aborts it; a connect running past 15
        /// s fails and the line ends with code 1006.
        /// </summary>
        private const int ConnectTimeoutMs = 15000;
        // Close code when the line broke without a close frame.
        private const int AbnormalClosure = 1006;

        private readonly ClientWebSocket socket = new ClientWebSocket();
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private readonly ConcurrentQueue<ServerMessage> inbox = new ConcurrentQueue<ServerMessage>();
        private readonly ConcurrentQueue<byte[]> outbox = new ConcurrentQueue<byte[]>();
        /// <summary>
        /// Counts queued frames: each Send releases once and SendLoop takes one per frame, so
        /// frames leave in Send order through a single writer.
        /// </summary>
        private readonly SemaphoreSlim outboxSignal = new SemaphoreSlim(0);

        /// <summary>
        /// Volatile because the async loops write it on pool threads while the caller reads it.
        /// </summary>
        private volatile ConnectionStatus status = ConnectionStatus.Connecting;
        public ConnectionStatus Status => status;
        public int CloseCode { get; private set; }
        public string CloseReason { get; private set; } = "";

        public GameConnection(string url)
        {
            _ = Run(url);
        }

        public void Send(ClientMessage message)
        {
            // Messages sent while Connecting wait in the outbox until SendLoop starts; after
            // Closed they are dropped.
            if (status == ConnectionStatus.Closed || message == null) return;
            // Serialised now, so later changes to the message do not alter what goes out.
            outbox.Enqueue(message.ToByteArray());
            outboxSignal.Release();
        }

        public bool TryDequeue(out ServerMessage message)
        {
            return inbox.TryDequeue(out message);
        }

        /// <summary>Closes from this side; nothing more is sent or queued.</summary>
        public void Close()
        {
            if (status == ConnectionStatus.Closed) return;
            // Set before the status, so a reader that sees Closed also sees this code.
            CloseCode = (int)WebSocketCloseStatus.NormalClosure;
            status = ConnectionStatus.Closed;
            _ = CloseSocket();
        }

        private async Task CloseSocket()
        {
            try
            {
                // A close frame can be sent only in these states; the 2 s limit stops a silent
                // peer from holding up the shutdown.
                if (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived)
                {
                    using (var timeout = new CancellationTokenSource(2000))
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", timeout.Token);
                }
            }
            catch (Exception) { }
            // Ends the receive, send and ping loops, as well as a connect still in progress.
            cancel.Cancel();
            socket.Dispose();
        }

        private async Task Run(string url)
        {
            int code = AbnormalClosure;
            string reason = "";
            try
            {
                using (var connecting = CancellationTokenSource.CreateLinkedTokenSource(cancel.Token))
                {
                    connecting.CancelAfter(ConnectTimeoutMs);
                    await socket.ConnectAsync(new Uri(url), connecting.Token);
                }
                // A Close called during the connect wins, and the line never turns Open.
                if (status == ConnectionStatus.Closed) return;
                status = ConnectionStatus.Open;
                _ = SendLoop();
                _ = PingLoop();
                (code, reason) = await ReceiveLoop();
            }
            catch (Exception e)
            {
                if (status != ConnectionStatus.Closed && !(e is OperationCanceledException))
                    Debug.Log("[net] socket ended: " + e.Message);
            }
            // A close already made from this side keeps its own code.
            if (status == ConnectionStatus.Closed) return;
            CloseCode = code;
            CloseReason = reason ?? "";
            // Set last, after every received message is queued, so the reader drains them first.
            status = ConnectionStatus.Closed;
            cancel.Cancel();
        }

        private async Task<(int, string)> ReceiveLoop()
        {
            // Frames larger than 16 KiB arrive over several receives and are gathered in frame; a
            // 40 KiB frame takes three, of 16, 16 and 8 KiB.
            var chunk = new byte[16 * 1024];
            var frame = new MemoryStream();
            while (true)
            {
                var result = await socket.ReceiveAsync(new ArraySegment<byte>(chunk), cancel.Token);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // When the peer gives no status, the close is reported as 1006.
                    var code = socket.CloseStatus.HasValue ? (int)socket.CloseStatus.Value : AbnormalClosure;
                    var reason = socket.CloseStatusDescription;
                    // Answers the peer's close; a failure here does not change the reported code.
                    try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); }
                    catch (Exception) { }
                    return (code, reason);
                }
                frame.Write(chunk, 0, result.Count);
                if (!result.EndOfMessage) continue;
                // Text frames are read to their end and then dropped.
                if (result.MessageType == WebSocketMessageType.Binary)
                {
                    // GetBuffer avoids a copy, and the length cuts off its spare capacity.
                    try { inbox.Enqueue(ServerMessage.Parser.ParseFrom(frame.GetBuffer(), 0, (int)frame.Length)); }
                    catch (InvalidProtocolBufferException e) { Debug.LogWarning("[net] unreadable frame dropped: " + e.Message); }
                }
                // Keeps the buffer's capacity for the next frame.
                frame.SetLength(0);
            }
        }

        private async Task SendLoop()
        {
            try
            {
                while (true)
                {
                    await outboxSignal.WaitAsync(cancel.Token);
                    if (!outbox.TryDequeue(out var bytes)) continue;
                    await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Binary, true, cancel.Token);
                }
            }
            catch (Exception) { }
        }

        private async Task PingLoop()
        {
            try
            {
                // Stops once the status leaves Open; the delay also ends on cancel.
                while (status == ConnectionStatus.Open)
                {
                    Send(new ClientMessage { Ping = new Ping { ClientTimeUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() } });
                    await Task.Delay(PingIntervalMs, cancel.Token);
                }
            }
            catch (OperationCanceledException) { }
        }
    }
}
