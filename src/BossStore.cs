/*
 * Keeps the client's view of the boss fight from server messages: the latest status with the local
 * time it arrived, the pending telegraphs and the last result. One store is cached statically. For
 * returns it while the session matches and builds a new one when a different session asks. The
 * derived properties extrapolate countdowns and the arena radius from statusAt with unscaled time,
 * so they keep moving between status messages. Update has to run regularly to drop telegraphs that
 * have fired and to forget a downed boss's status once its respawn is well past.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// The boss events, decoded: the current status, the live warnings and the
    /// last result.
    /// </summary>
    public class BossStore
    {
        private static BossStore instance;
        private readonly GameSession session;
        /// <summary>
        /// Time.unscaledTime when the last BossStatus arrived. It is the baseline every countdown
        /// subtracts from.
        /// </summary>
        private float statusAt;

        public static BossStore For(GameSession session)
        {
            if (instance == null || instance.session != session) instance = new BossStore(session);
            return instance;
        }

        public BossStatus Status { get; private set; }
        public BossResult LastResult { get; private set; }
        public event Action<BossEvent> Happened;
        public event Action<BossResult> Finished;

        /// <summary>Overlapping warnings.</summary>
        public readonly List<Telegraph> Telegraphs = new List<Telegraph>();

        /// <summary>
        /// StartAt and FireAt are local unscaled times, converted from server ticks in Announce.
        /// </summary>
        public class Telegraph
        {
            public BossTelegraph Info;
            public float StartAt;
            public float FireAt;

            /// <summary>
            /// Example: StartAt 10, FireAt 14, now 11 gives 0.25. A zero or negative window reports
            /// 1.
            /// </summary>
            public float Progress(float now) =>
                FireAt > StartAt ? Mathf.Clamp01((now - StartAt) / (FireAt - StartAt)) : 1f;
        }

        private BossStore(GameSession session)
        {
            this.session = session;
            session.MessageReceived += OnMessage;
            session.WelcomeReceived += Clear;
            // Only the LoggedOut phase clears the store; other phase changes keep it.
            session.PhaseChanged += () => { if (session.Phase == SessionPhase.LoggedOut) Clear(); };
        }

        /// <summary>
        /// LastResult survives, so Reopen still works after a clear.
        /// </summary>
        private void Clear()
        {
            Status = null;
            Telegraphs.Clear();
        }

        /// <summary>
        /// A live status counts as fighting only if it was refreshed within the last 7 seconds.
        /// </summary>
        public bool Fighting => Status != null && Status.Alive && Time.unscaledTime - statusAt < 7f;

        /// <summary>Seconds until a downed boss is back, counted down between refreshes.</summary>
        public double ReturnSeconds =>
            Status == null || Status.Alive || Status.RespawnInSeconds <= 0 ? 0
                : Math.Max(0, Status.RespawnInSeconds - (Time.unscaledTime - statusAt));

        /// <summary>Seconds until the arena closes in, counted down between refreshes. Zero once it has.</summary>
        public double EnrageSeconds =>
            !Fighting || Status.Enraged || Status.EnrageInSeconds <= 0 ? 0
                : Math.Max(0, Status.EnrageInSeconds - (Time.unscaledTime - statusAt));

        /// <summary>
        /// The arena's safe radius right now, shrinking between refreshes. Zero
        /// when there is no arena.
        /// </summary>
        public float ArenaRadius =>
            !Fighting || !Status.ArenaActive ? 0
                : Mathf.Max(0, (float)(Status.ArenaRadius -
                    Status.ArenaShrinkPerSecond * (Time.unscaledTime - statusAt)));

        /// <summary>The boss's name, in the player's language.</summary>
        public string BossName =>
            Status == null ? "" : I18n.Def("npcs", Status.NameKey);

        /// <summary>The boss's catalogue id, for the portrait.</summary>
        public string BossId
        {
            get
            {
                // Returns the first NPC whose NameKey matches the status, or empty.
                if (Status == null || session.Catalogue == null) return "";
                foreach (var npc in session.Catalogue.Npcs)
                    if (npc.NameKey == Status.NameKey) return npc.Id;
                return "";
            }
        }

        private void OnMessage(ServerMessage msg)
        {
            switch (msg.PayloadCase)
            {
                case ServerMessage.PayloadOneofCase.BossStatus:
                    // A dead boss with no pending respawn is stored as null.
                    Status = msg.BossStatus.Alive || msg.BossStatus.RespawnInSeconds > 0
                        ? msg.BossStatus : null;
                    statusAt = Time.unscaledTime;
                    // Without a live boss, no warning can still fire, so the list is emptied.
                    if (Status == null || !Status.Alive) Telegraphs.Clear();
                    break;
                case ServerMessage.PayloadOneofCase.BossTelegraph:
                    Announce(msg.BossTelegraph);
                    break;
                case ServerMessage.PayloadOneofCase.BossEvent:
                    Happened?.Invoke(msg.BossEvent);
                    break;
                case ServerMessage.PayloadOneofCase.BossResult:
                    // LastResult is set before Finished fires, so handlers that call Reopen see
                    // this result.
                    LastResult = msg.BossResult;
                    Telegraphs.Clear();
                    Finished?.Invoke(msg.BossResult);
                    break;
            }
        }

        private void Announce(BossTelegraph info)
        {
            // Falls back to 30 ticks per second when no welcome or rate is known.
            double tickRate = session.Welcome != null && session.Welcome.TickRateHz > 0
                ? session.Welcome.TickRateHz : 30;
            ulong now = session.Buffer.LatestTick;
            // The fired-already check is skipped while LatestTick is still 0.
            if (now > 0 && info.FireTick <= now) return;   // already fired

            // Example at 30 Hz: StartTick 100, FireTick 160 and tick 130 now give a 2-second
            // window with 1 second left.
            double window = info.FireTick > info.StartTick ? (info.FireTick - info.StartTick) / tickRate : 0;
            double fireIn = now > 0 ? (info.FireTick - now) / tickRate : window;
            if (fireIn <= 0) return;

            float seenAt = Time.unscaledTime;
            // A telegraph with the same id replaces the earlier one.
            for (int i = Telegraphs.Count - 1; i >= 0; i--)
                if (Telegraphs[i].Info.Id == info.Id) Telegraphs.RemoveAt(i);
            // StartAt is backdated by the elapsed part of the window. In the example, arriving at
            // 50 gives FireAt 51, StartAt 49, and progress starts at 0.5. When fireIn exceeds the
            // window, StartAt equals the arrival time.
            Telegraphs.Add(new Telegraph
            {
                Info = info,
                FireAt = seenAt + (float)fireIn,
                StartAt = seenAt + (float)(fireIn - Math.Max(window, fireIn)),
            });
        }

        public void Update()
        {
            float now = Time.unscaledTime;
            for (int i = Telegraphs.Count - 1; i >= 0; i--)
                if (now >= Telegraphs[i].FireAt) Telegraphs.RemoveAt(i);
            // A downed status is kept until 5 seconds after its respawn countdown, measured from
            // the last status.
            if (Status != null && !Status.Alive && now - statusAt > Status.RespawnInSeconds + 5)
                Status = null;
        }
    }
}
