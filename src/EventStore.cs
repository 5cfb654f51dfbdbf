using System;
using System.Collections.Generic;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// The per-session directory of timed world events and the server's clock.
    ///
    /// Events arrive as full states keyed by instance; an inactive state removes the key.
    /// Anything for an instance already ended is ignored, so a late repeat can't bring a
    /// finished event back.
    ///
    /// The offset between this machine's clock and the server's is estimated from every
    /// pong and may move in either direction. The estimate tracks the smallest round trip
    /// seen, slowly forgetting a stale one so a change of route is followed.
    /// </summary>
    public class EventStore
    {
        /// <summary>The store for a session; a different session gets a fresh store.</summary>
        public static EventStore For(GameSession session)
        {
            // Only one store is kept at a time; asking with another session replaces it with a
            // fresh one.
            if (instance == null || instance.session != session)
            {
                instance = new EventStore(session);
            }
            return instance;
        }

        static EventStore instance;

        /// <summary>Raised whenever the store's state changes.</summary>
        public event Action Changed;

        readonly Dictionary<string, WorldEventState> events = new Dictionary<string, WorldEventState>();
        readonly List<WorldEventState> ordered = new List<WorldEventState>();
        readonly Dictionary<string, Landmark> eventLandmarks = new Dictionary<string, Landmark>();
        readonly HashSet<string> ended = new HashSet<string>();
        readonly HashSet<string> announced = new HashSet<string>();
        readonly List<LootLine> loot = new List<LootLine>();

        /// <summary>
        /// Requirements a portal has refused to fly at, learned from its answers. Kept across
        /// reconnects, and keyed by sector so they are never served for a sector they were
        /// not learnt in.
        /// </summary>
        readonly Dictionary<string, int> portalMinLevel = new Dictionary<string, int>();
        readonly Dictionary<string, int> portalGroupSize = new Dictionary<string, int>();

        /// <summary>
        /// The smallest round trip seen. Starts at MaxValue so the first measurement is
        /// accepted, however slow.
        /// </summary>
        long bestRttMs = long.MaxValue;

        /// <summary>
        /// (server_time_unix_ms - client_time_unix_ms): add to this machine's wall clock for
        /// the server's. Re-estimated on every pong; 0 until one lands.
        /// </summary>
        long clockOffsetMs;

        EventStore(GameSession session)
        {
            this.session = session;
            session.MessageReceived += OnMessage;
            session.PhaseChanged += OnPhaseChanged;
        }

        readonly GameSession session;

        /// <summary>
        /// Equals the local clock until the first pong with a server time has landed.
        /// </summary>
        public long ServerNowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + clockOffsetMs;

        /// <summary>Events in start order, for listing. Do not mutate.</summary>
        public IReadOnlyList<WorldEventState> Events => ordered;

        /// <summary>Where each event is at its map position, for markers and labels. Do not mutate.</summary>
        public IReadOnlyCollection<Landmark> EventLandmarks => eventLandmarks.Values;

        /// <summary>
        /// The settlement of the most recent event, whether paid or aborted. Null before the
        /// session's first one.
        /// </summary>
        public EventReward LastReward { get; private set; }

        /// <summary>
        /// True while the ship is in an instance: the Welcome carries the instance's close time.
        /// </summary>
        public bool InInstance => session.Welcome != null && session.Welcome.InstanceClosesAtUnixMs > 0;

        /// <summary>The instance's boss can no longer block the close: the exit has opened early.</summary>
        public bool BossDefeated { get; private set; }

        /// <summary>The last anomaly the ship finished, or null. Cleared on return to the main menu.</summary>
        public AnomalyResult LastResult { get; private set; }

        /// <summary>
        /// The last answer of a portal, whether it opened or said why it would not. Null until
        /// the first one of the session.
        /// </summary>
        public PortalAttempt LastPortalAttempt { get; private set; }

        /// <summary>Raised with the finished anomaly.</summary>
        public event Action<AnomalyResult> AnomalyFinished;

        /// <summary>Raised with the portal's answer, whether or not it opened.</summary>
        public event Action<PortalAttempt> PortalAnswered;

        /// <summary>The definition an event is scheduled under, or null until the catalogue names it.</summary>
        public EventInfo Definition(string eventId)
        {
            // Null until the catalogue has arrived; the lookup is a linear scan by id.
            if (session.Catalogue == null || string.IsNullOrEmpty(eventId))
            {
                return null;
            }
            foreach (var def in session.Catalogue.Events)
            {
                if (def.Id == eventId)
                {
                    return def;
                }
            }
            return null;
        }

        /// <summary>The event's kind, or "" before the catalogue has named it.</summary>
        public string KindOf(WorldEventState state) => Definition(state.EventId)?.Kind ?? "";

        /// <summary>The drops accumulated since the session's Welcome.</summary>
        public IReadOnlyList<LootLine> Loot => loot;

        /// <summary>Raised when an event instance is first seen.</summary>
        public event Action<WorldEventState> EventStarted;

        /// <summary>Raised when one is switched off.</summary>
        public event Action<WorldEventState> EventEnded;

        /// <summary>Raised with what a finished event paid. Money and Xp are zero when it was aborted.</summary>
        public event Action<EventReward> EventRewarded;

        /// <summary>
        /// The portal whose radius the ship is inside, or null when the ship is not near one.
        /// </summary>
        public Landmark PortalInRange()
        {
            if (!session.HasSelf)
            {
                return null;
            }
            // The first portal in landmark order wins where radii overlap, and a ship exactly on
            // the edge counts as inside.
            foreach (var portal in session.Landmarks)
            {
                if (portal.Kind == LandmarkKind.Portal)
                {
                    var dx = session.Self.X - portal.X;
                    var dy = session.Self.Y - portal.Y;
                    if (Math.Sqrt(dx * dx + dy * dy) <= portal.Radius)
                    {
                        return portal;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Whether a landmark is an anomaly portal: a portal on a closing window, or one whose
        /// destination is an anomaly instance.
        /// </summary>
        public static bool IsAnomalyPortal(Landmark lm) =>
            lm != null && lm.Kind == LandmarkKind.Portal
                ? lm.WindowClosesAtUnixMs == 0
                    ? (lm.DestinationSectorId ?? "").StartsWith("@anomaly:")
                    : true
                : false;

        /// <summary>The minimum recommended group size learnt for this portal, or 0 unknown.</summary>
        public int KnownGroupSize(string portalId) =>
            portalGroupSize.TryGetValue(PortalKey(portalId), out var size) ? size : 0;

        /// <summary>The level a portal has refused "min_level" at, or 0 unknown.</summary>
        public int KnownMinLevel(string portalId) =>
            portalMinLevel.TryGetValue(PortalKey(portalId), out var level) ? level : 0;

        /// <summary>Sector and portal together: portal ids repeat from sector to sector.</summary>
        string PortalKey(string portalId) =>
            (session.Welcome != null ? session.Welcome.SectorId : "") + "/" + portalId;

        /// <summary>
        /// A sector id as a label: the id turned into a camelCase key under "sectors", or the
        /// id itself when that key has no name.
        /// </summary>
        public static string SectorLabel(string sectorId)
        {
            // Example: "deep.rim_outer_belt" loses its dots to "deeprim_outer_belt" and becomes
            // the key "deeprimOuterBelt". Empty pieces from doubled underscores add nothing, and
            // the first piece keeps its case.
            if (string.IsNullOrEmpty(sectorId))
            {
                return "";
            }
            var words = sectorId.Replace(".", "").Split('_');
            var key = words[0];
            for (var i = 1; i < words.Length; i++)
            {
                if (words[i].Length > 0)
                {
                    key += char.ToUpperInvariant(words[i][0]) + words[i].Substring(1);
                }
            }
            var label = I18n.Def("sectors", key);
            // A lookup that comes back equal to the key is taken as a key with no name.
            return label != key ? label : sectorId;
        }

        void OnMessage(ServerMessage msg)
        {
            // Payloads not listed here are ignored by the store.
            switch (msg.PayloadCase)
            {
                case ServerMessage.PayloadOneofCase.Welcome:
                    OnWelcome();
                    break;
                case ServerMessage.PayloadOneofCase.WorldEventState:
                    OnWorldEvent(msg.WorldEventState);
                    break;
                case ServerMessage.PayloadOneofCase.Log:
                    foreach (var entry in msg.Log.Entries)
                    {
                        OnLog(entry);
                    }
                    break;
                case ServerMessage.PayloadOneofCase.BossAnnouncement:
                    // A defeat announced outside an instance is not recorded.
                    if (InInstance && msg.BossAnnouncement.Kind == BossAnnouncementKind.Defeated)
                    {
                        BossDefeated = true;
                        Changed?.Invoke();
                    }
                    break;
                case ServerMessage.PayloadOneofCase.EnterPortalResult:
                    OnPortalResult(msg.EnterPortalResult);
                    break;
                case ServerMessage.PayloadOneofCase.FactionWeeklyCloseResult:
                    LastWeeklyClose = msg.FactionWeeklyCloseResult;
                    // Stamped on the estimated server clock, which is plain local time before the
                    // first pong.
                    LastWeeklyCloseAtMs = ServerNowMs;
                    Changed?.Invoke();
                    break;
                case ServerMessage.PayloadOneofCase.SystemMessage:
                    OnSystemMessage(msg.SystemMessage);
                    break;
                case ServerMessage.PayloadOneofCase.Pong:
                    OnPong(msg.Pong);
                    break;
            }
        }

        void OnWelcome()
        {
            // A fresh session: every known event is a repeat to be announced again, and the
            // ids may mean different events now.
            events.Clear();
            ordered.Clear();
            eventLandmarks.Clear();
            ended.Clear();
            announced.Clear();
            loot.Clear();
            // LastReward, LastResult and the clock estimate survive a Welcome; only the main menu
            // clears them.
            BossDefeated = false;
            LastPortalAttempt = null;
            // Portal requirements learnt earlier are deliberately kept.
            Changed?.Invoke();
        }

        public FactionWeeklyCloseResult LastWeeklyClose { get; private set; }
        public long LastWeeklyCloseAtMs { get; private set; }

        void OnWorldEvent(WorldEventState state)
        {
            // Only the current sector's events are held.
            if (session.Welcome != null && state.SectorId != session.Welcome.SectorId)
            {
                return;
            }

            // Before the first Welcome the sector check above lets every sector's events through.
            var key = state.InstanceKey;
            if (!state.Active)
            {
                eventLandmarks.Remove(key);
                // Recorded even for an instance never held, so an active state arriving after its
                // end is still refused.
                ended.Add(key);
                // EventEnded fires only for an instance that was held; Changed fires either way.
                if (events.TryGetValue(key, out var prior))
                {
                    events.Remove(key);
                    Reorder();
                    EventEnded?.Invoke(prior);
                }
                Changed?.Invoke();
                return;
            }

            if (ended.Contains(key))
            {
                return;
            }

            // A repeat for an instance already held updates it in place — no second announcement.
            events[key] = state;
            // A state without a landmark keeps the one already held for the instance.
            if (state.Landmark != null)
            {
                eventLandmarks[key] = state.Landmark;
            }
            Reorder();
            // HashSet.Add is true only the first time, so EventStarted fires once per instance
            // until the next Welcome.
            if (announced.Add(key))
            {
                EventStarted?.Invoke(state);
            }
            Changed?.Invoke();
        }

        void Reorder()
        {
            ordered.Clear();
            ordered.AddRange(events.Values);
            // List.Sort is unstable and dictionary order is unspecified; the ordinal tie-break on
            // the instance key keeps events that start together in one fixed order across
            // re-sorts.
            ordered.Sort((a, b) =>
                a.StartsAtUnixMs == b.StartsAtUnixMs
                    ? string.CompareOrdinal(a.InstanceKey, b.InstanceKey)
                    : a.StartsAtUnixMs.CompareTo(b.StartsAtUnixMs));
        }

        void OnLog(LogEntry e)
        {
            switch (e.Code)
            {
                // Drops with an item, accumulated.
                case "resource_collected":
                case "ammo_collected":
                    AddLoot(e.Code, e.ItemId, e.Amount);
                    break;
                // Currencies, accumulated.
                case "money_collected":
                case "experience_from_resources":
                    AddLoot(e.Code, "", e.Amount);
                    break;
                // The anomaly's close, with a copy of the loot gathered.
                case "anomaly_success":
                case "anomaly_timeout":
                    var welcome = session.Welcome;
                    var result = new AnomalyResult
                    {
                        Success = e.Code == "anomaly_success",
                        DurationSeconds = e.Amount,
                        SeasonPoints = e.Secondary,
                        InstanceName = welcome != null && !string.IsNullOrEmpty(welcome.InstanceNameKey)
                            ? I18n.Def("sectors", welcome.InstanceNameKey)
                            : "",
                    };
                    // Copied line by line because LootLine is mutable and later drops add to the
                    // live entries, which would otherwise change this result. The live loot is not
                    // reset here; it keeps growing until the next Welcome.
                    foreach (var l in loot)
                    {
                        result.Loot.Add(new LootLine
                        {
                            Code = l.Code,
                            ItemId = l.ItemId,
                            Amount = l.Amount,
                        });
                    }
                    LastResult = result;
                    AnomalyFinished?.Invoke(result);
                    break;
                // An event's settlement; an aborted one pays nothing.
                case "world_event_aborted":
                case "world_event_reward":
                    // Amount is the money and Secondary the XP only for a reward; an abort zeroes
                    // both. At is Unity's unscaled time in seconds, unaffected by time scale.
                    LastReward = new EventReward
                    {
                        Aborted = e.Code == "world_event_aborted",
                        Money = e.Code == "world_event_reward" ? e.Amount : 0,
                        Xp = e.Code == "world_event_reward" ? e.Secondary : 0,
                        At = UnityEngine.Time.unscaledTime,
                    };
                    EventRewarded?.Invoke(LastReward);
                    break;
            }
        }

        void AddLoot(string code, string itemId, long amount)
        {
            // Zero or negative amounts never create or change a line.
            if (amount <= 0)
            {
                return;
            }
            // Lines merge on code and item id; currencies always use an empty item id, so each
            // currency keeps a single line.
            foreach (var l in loot)
            {
                if (l.Code == code && l.ItemId == itemId)
                {
                    l.Amount += amount;
                    return;
                }
            }
            loot.Add(new LootLine { Code = code, ItemId = itemId ?? "", Amount = amount });
        }

        void OnPortalResult(EnterPortalResult result)
        {
            // The portal is whichever one the ship is in range of when the answer arrives. With
            // none in range the attempt has an empty id and nothing is learnt.
            var portal = PortalInRange();
            // An empty reason means the portal opened.
            var reason = string.IsNullOrEmpty(result.Reason) ? "ok" : result.Reason;
            var attempt = new PortalAttempt
            {
                PortalId = portal != null ? portal.Id : "",
                Reason = reason,
                Required = result.RequiredLevel,
                At = UnityEngine.Time.unscaledTime,
            };
            // RequiredLevel carries the level for "min_level" and the group size for
            // "anomaly_group_too_small"; a zero leaves any learnt value alone.
            if (portal != null && result.RequiredLevel > 0)
            {
                if (reason == "min_level")
                {
                    portalMinLevel[PortalKey(portal.Id)] = result.RequiredLevel;
                }
                else if (reason == "anomaly_group_too_small")
                {
                    portalGroupSize[PortalKey(portal.Id)] = result.RequiredLevel;
                }
            }
            LastPortalAttempt = attempt;
            PortalAnswered?.Invoke(attempt);
            Changed?.Invoke();
        }

        void OnSystemMessage(SystemMessage m)
        {
            switch (m.Code)
            {
                // A line to the system chat only.
                case SystemMessageCode.WorldEventStarted:
                    session.AddSystemLine(I18n.T("worldEvent.started", ("name", I18n.Def("events", m.NameKey))));
                    break;
                case SystemMessageCode.WorldEventEnded:
                    session.AddSystemLine(I18n.T("worldEvent.ended", ("name", I18n.Def("events", m.NameKey))));
                    break;
                case SystemMessageCode.FactionControlChanged:
                case SystemMessageCode.FactionControlDefended:
                {
                    // A faction this session doesn't know is shown by its raw id.
                    var faction = session.Faction(m.FactionId);
                    var label = faction != null ? I18n.Def("factions", faction.NameKey) : m.FactionId;
                    session.AddSystemLine(I18n.T(
                        m.Code == SystemMessageCode.FactionControlChanged
                            ? "factionWar.weeklyCloseChanged"
                            : "factionWar.weeklyCloseDefended",
                        ("faction", label),
                        ("sector", SectorLabel(m.SectorId))));
                    break;
                }
                case SystemMessageCode.FactionControlNone:
                    session.AddSystemLine(I18n.T(
                        "factionWar.weeklyCloseNone",
                        ("sector", SectorLabel(m.SectorId))));
                    break;
                case SystemMessageCode.SeasonEnded:
                {
                    var line = I18n.T("season.systemEnded", ("name", I18n.Def("seasons", m.NameKey)));
                    session.AddSystemLine(line);
                    // A season end goes out as a notification as well as the chat line.
                    session.Notify(line, false);
                    break;
                }
            }
        }

        void OnPong(Pong pong)
        {
            if (pong.ServerTimeUnixMs <= 0)
            {
                // A pong without a server time carries no clock.
                return;
            }
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Clamped at 0 so a local clock stepping back can't give a negative round trip.
            var rtt = Math.Max(0, now - pong.ClientTimeUnixMs);
            // Age the best round trip so a stale one is slowly forgotten.
            if (bestRttMs != long.MaxValue)
            {
                // Grows by 5%, at least 1 ms, per pong: a best of 100 becomes 105, so a new trip
                // of 103 replaces it. The MaxValue check keeps the first pong from overflowing.
                bestRttMs += Math.Max(1, bestRttMs / 20);
            }
            // A trip slower than the aged best leaves the offset as it was.
            if (rtt > bestRttMs)
            {
                return;
            }
            bestRttMs = rtt;
            // Takes the server's stamp as made halfway through the trip. Example: sent at 10000,
            // back at 10080, server time 50040: rtt 80, offset 50040 - 10040 = 40000.
            clockOffsetMs = pong.ServerTimeUnixMs - (pong.ClientTimeUnixMs + rtt / 2);
        }

        void OnPhaseChanged()
        {
            // The main menu wipes everything, including the portal requirements and clock estimate
            // that a Welcome keeps.
            if (session.Phase == SessionPhase.LoggedOut)
            {
                events.Clear();
                ordered.Clear();
                eventLandmarks.Clear();
                ended.Clear();
                announced.Clear();
                loot.Clear();
                portalMinLevel.Clear();
                portalGroupSize.Clear();
                BossDefeated = false;
                LastReward = null;
                LastResult = null;
                LastPortalAttempt = null;
                LastWeeklyClose = null;
                LastWeeklyCloseAtMs = 0;
                clockOffsetMs = 0;
                bestRttMs = long.MaxValue;
                Changed?.Invoke();
            }
        }

        /// <summary>
        /// One accumulated drop; ItemId is empty for currencies. Mutable so AddLoot can add in
        /// place.
        /// </summary>
        public class LootLine
        {
            public string Code = "";
            public string ItemId = "";
            public long Amount;
        }

        /// <summary>
        /// Loot here is a snapshot taken when the anomaly closed.
        /// </summary>
        public class AnomalyResult
        {
            public bool Success;
            public long DurationSeconds;
            public long SeasonPoints;
            public string InstanceName = "";
            public readonly List<LootLine> Loot = new List<LootLine>();
        }

        public class EventReward
        {
            public bool Aborted;
            public long Money;
            public long Xp;
            public float At;
        }

        /// <summary>One answer from a portal, kept until the next one.</summary>
        public class PortalAttempt
        {
            public string PortalId = "";
            public string Reason = "";
            public int Required;
            public float At;
        }
    }
}
