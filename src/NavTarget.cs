using System;
using System.Collections.Generic;
using UnityEngine;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// The thing the player is currently navigating toward: a quest point or a pinned waypoint.
    /// A quest point is <b>derived</b> from tracked quests + the cached sector
    /// overview + entity state, so routes, portals, deposits never go stale or need per-event
    /// wiring.
    /// Pure resolution lives in <see cref="NavRules"/>.
    /// </summary>
    public class NavTarget
    {
        /// <summary>
        /// Seconds between overview re-requests while routing data is still missing.
        /// </summary>
        const float OverviewRetrySeconds = 10f;
        /// <summary>
        /// Arrival radius in world units. It is compared squared, so 3600 against dx²+dy².
        /// </summary>
        const float ArrivedUnits = 60f;

        readonly GameSession session;
        readonly MapStore sectors;
        /// <summary>
        /// Reused across Resolve calls to avoid allocating a new list each pass. It is cleared at
        /// the start of every call.
        /// </summary>
        readonly List<NavRules.Npc> npcs = new List<NavRules.Npc>();

        /// <summary>The tracked quest's current target, recomputed as state changes.</summary>
        public NavRules.Place Quest { get; private set; }

        /// <summary>The quest that <see cref="Quest"/> was resolved from, or null.</summary>
        public QuestInfo TrackedQuest { get; private set; }

        /// <summary>True while <see cref="Quest"/> came from an admin override, not a quest.</summary>
        public bool Overridden { get; private set; }

        /// <summary>The player's manual waypoint, or null. A deliberate pick, never derived.</summary>
        public Waypoint Picked { get; private set; }

        public event Action Changed;

        // Every input to Resolve as of the last pass — recomputed quest points are compared by
        // value and only raise the event when they moved, so redraws don't run every frame.
        string signature = "";
        /// <summary>
        /// A negative value forces the next Update to resolve, skipping the 0.25 s throttle.
        /// </summary>
        float resolvedAt = -1f;
        /// <summary>
        /// Starts far in the past so the first missing-overview check can ask at once.
        /// </summary>
        float overviewAskedAt = -100f;

        public NavTarget(GameSession session, MapStore sectors)
        {
            this.session = session;
            this.sectors = sectors;
            // A pinned waypoint is about one sector; the server can take the ship off-route.
            session.WelcomeReceived += () =>
            {
                if (Picked != null && session.Welcome != null
                    && Picked.SectorId != session.Welcome.SectorId)
                    ClearWaypoint();
                // A welcome can change sector and landmarks, so the next Update must recompute.
                resolvedAt = -1f;
            };
            session.PlayerStateChanged += () => resolvedAt = -1f;
            sectors.Changed += () => resolvedAt = -1f;
        }

        /// <summary>Sector ids one jump from <paramref name="sectorId"/>, from the cached overview.</summary>
        IEnumerable<string> Neighbours(string sectorId)
        {
            var s = sectors.Sector(sectorId);
            // With an unknown sector or no portals the sector has no neighbours, so routes through
            // it end there.
            if (s?.portals == null) yield break;
            foreach (var p in s.portals)
                if (p != null && !string.IsNullOrEmpty(p.destination_sector_id))
                    yield return p.destination_sector_id;
        }

        /// <summary>Hop-by-hop route from this sector to <paramref name="sectorId"/> (empty if unknown).</summary>
        public List<string> RouteTo(string sectorId) =>
            session.Welcome == null
                ? new List<string>()
                : NavRules.Route(session.Welcome.SectorId, sectorId, Neighbours);

        /// <summary>Where a quest points right now, from the current sector and entity state.</summary>
        public NavRules.Place Resolve(QuestInfo quest)
        {
            if (quest == null || session.Welcome == null) return new NavRules.Place();
            // Without a ship, distances are measured from the origin.
            double x = session.HasSelf ? session.Self.X : 0, y = session.HasSelf ? session.Self.Y : 0;
            npcs.Clear();
            // NPCs are collected only for kill quests, since no other condition reads them.
            if (quest.ConditionKind == QuestConditionKind.DestroyNpcs)
                foreach (var e in session.Frame)
                    if (e.Kind == EntityKind.Npc && e.Hull > 0)
                    {
                        var type = session.NpcTypeByIndex(e.NpcType);
                        if (type != null) npcs.Add(new NavRules.Npc { TypeId = type.Id, X = e.X, Y = e.Y });
                    }
            return NavRules.ForQuest(quest, session.Welcome.SectorId, session.Landmarks,
                x, y, npcs, Neighbours);
        }

        // --- waypoints -------------------------------------------------------------

        public void SetWaypoint(double x, double y, string name)
        {
            // A waypoint needs a current sector to be tied to.
            if (session.Welcome == null) return;
            // Picking the active point again turns the marker off, like a map toggle.
            if (IsWaypoint(x, y)) { ClearWaypoint(); return; }
            Picked = new Waypoint { X = x, Y = y, Name = name ?? "", SectorId = session.Welcome.SectorId };
            Changed?.Invoke();
        }

        public void ClearWaypoint()
        {
            if (Picked == null) return;
            Picked = null;
            Changed?.Invoke();
        }

        public bool IsWaypoint(double x, double y) =>
            Picked != null
            && Math.Abs(Picked.X - x) < 0.5 && Math.Abs(Picked.Y - y) < 0.5;

        // --- recompute -------------------------------------------------------------

        public void Update()
        {
            var player = session.Player;
            bool inWorld = player != null && session.HasSelf && session.Welcome != null;

            // Arriving at a waypoint clears it.
            if (Picked != null && inWorld && session.SelfAlive)
            {
                double dx = Picked.X - session.Self.X, dy = Picked.Y - session.Self.Y;
                // ClearWaypoint raises Changed itself, so arrival is reported even during a
                // throttled pass.
                if (dx * dx + dy * dy < ArrivedUnits * ArrivedUnits) ClearWaypoint();
            }

            float now = Time.unscaledTime;
            // Resolves at most four times a second unless something resets resolvedAt.
            if (resolvedAt >= 0f && now - resolvedAt < 0.25f) return;
            resolvedAt = now;

            var resolved = new NavRules.Place();
            QuestInfo tracked = null;
            bool overridden = false;
            if (inWorld)
            {
                foreach (var a in player.ActiveQuests)
                    if (a.Tracked) { tracked = session.Quest(a.QuestId); break; }

                // An admin override replaces any quest target. It is a bare point with no landmark
                // or route.
                if (player.WaypointOverride != null)
                {
                    overridden = true;
                    resolved = new NavRules.Place
                    { Found = true, X = player.WaypointOverride.X, Y = player.WaypointOverride.Y };
                }
                else if (tracked != null)
                {
                    resolved = Resolve(tracked);
                    // Routing comes from the sector overview; until it
                    // arrives, ask for it again periodically rather than pointing stale.
                    if (!resolved.Found && sectors.Sectors.Count == 0
                        && sectors.Overview != MapStore.OverviewState.Loading
                        && now - overviewAskedAt > OverviewRetrySeconds)
                    {
                        overviewAskedAt = now;
                        sectors.RefreshOverview(false);
                    }
                }
            }

            // Quantised position: the constant motion drift must not look like a change,
            // or every dependent redraw would run on every pass.
            string sig = (tracked?.Id ?? "") + "|" + overridden + "|" + resolved.Found + "|"
                         + (resolved.Landmark?.Id ?? "") + "|"
                         + (resolved.IsPoint ? Math.Round(resolved.X / 20) + "," + Math.Round(resolved.Y / 20) : "")
                         + "|" + resolved.FinalSector;
            string previous = signature;
            signature = sig;
            // The properties are updated on every pass, even without an event, so readers always
            // see the latest position.
            Quest = resolved;
            TrackedQuest = tracked;
            Overridden = overridden;
            if (sig != previous) Changed?.Invoke();
        }

        public class Waypoint
        {
            public double X;
            public double Y;
            public string Name = "";
            public string SectorId = "";
        }
    }
}
