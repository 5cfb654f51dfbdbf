/*
 * Works out where navigation should point, as pure static functions with no shared state. Route
 * does a breadth-first search over a caller-supplied neighbour function. ForQuest picks the
 * nearest fitting landmark, NPC or portal for a quest. When the goal sector has no direct portal,
 * ForQuest asks Route for the first hop and points at that hop's portal. SelfCheck runs both
 * against a small fixed map and returns the names of the checks that failed.
 */
using System;
using System.Collections.Generic;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// Pure navigation resolution: hop-by-hop routes between sectors and the place a quest
    /// points at, given the current sector, its landmarks and the visible NPCs.
    /// </summary>
    public static class NavRules
    {
        /// <summary>
        /// default(Place) means nothing was found: Found is false and Landmark is null, so IsPoint
        /// is also true.
        /// </summary>
        public struct Place
        {
            public bool Found;
            public double X;
            public double Y;
            /// <summary>
            /// Null when the place is a bare position, such as an NPC or a point built by a caller.
            /// </summary>
            public Landmark Landmark;
            /// <summary>
            /// Set only by the portal lookup to the sector finally sought, which can lie beyond the
            /// portal's own destination.
            /// </summary>
            public string FinalSector;

            /// <summary>True when the place is a bare point rather than a landmark.</summary>
            public bool IsPoint => Landmark == null;
        }

        /// <summary>
        /// Only a type and a position; ForQuest compares TypeId with the quest's target.
        /// </summary>
        public struct Npc
        {
            public string TypeId;
            public double X;
            public double Y;
        }

        /// <summary>Breadth-first route from <paramref name="from"/> to <paramref name="to"/>, both included; empty if none.</summary>
        public static List<string> Route(string from, string to, Func<string, IEnumerable<string>> neighbours)
        {
            var route = new List<string>();
            // Missing input gives the same empty list as an unreachable sector.
            if (string.IsNullOrEmpty(from) || string.IsNullOrEmpty(to) || neighbours == null) return route;
            if (from == to)
            {
                route.Add(from);
                return route;
            }

            var cameFrom = new Dictionary<string, string> { [from] = "" };
            var queue = new Queue<string>();
            queue.Enqueue(from);
            while (queue.Count > 0)
            {
                string current = queue.Dequeue();
                var next = neighbours(current);
                // A null neighbour list (an unknown sector) is a dead end, not an error.
                if (next == null) continue;
                foreach (var sector in next)
                {
                    // The first discovery keeps its predecessor, so the route found has the fewest
                    // hops; repeats and cycles are skipped.
                    if (string.IsNullOrEmpty(sector) || cameFrom.ContainsKey(sector)) continue;
                    cameFrom[sector] = current;
                    // The target is checked when discovered rather than when dequeued, so the
                    // search stops one level early.
                    if (sector == to)
                    {
                        // Walks predecessors back to the start's "" marker, inserting at the
                        // front. For s1→s4, s4←s3←s2←s1 gives s1,s2,s3,s4.
                        for (string step = to; step.Length > 0; step = cameFrom[step])
                            route.Insert(0, step);
                        return route;
                    }
                    queue.Enqueue(sector);
                }
            }
            return route;
        }

        /// <summary>Where <paramref name="quest"/> points from sector <paramref name="here"/>.</summary>
        public static Place ForQuest(QuestInfo quest, string here, IReadOnlyList<Landmark> landmarks,
            double selfX, double selfY, IReadOnlyList<Npc> npcs, Func<string, IEnumerable<string>> neighbours)
        {
            if (quest == null || string.IsNullOrEmpty(here) || landmarks == null) return default(Place);
            // A null target becomes "", so the Length checks and Split below can run.
            string goal = quest.ConditionTarget ?? "";

            // The closest landmark that fits, or nothing.
            Place Nearest(Predicate<Landmark> fits)
            {
                Landmark best = null;
                double bestDistance = double.MaxValue;
                foreach (var lm in landmarks)
                {
                    if (!fits(lm)) continue;
                    double dx = lm.X - selfX, dy = lm.Y - selfY;
                    // Squared distance is enough for comparing, so no square root is taken.
                    double distance = dx * dx + dy * dy;
                    // Strict less-than keeps the earlier landmark when two are equally close.
                    if (distance < bestDistance)
                    {
                        best = lm;
                        bestDistance = distance;
                    }
                }
                return best == null
                    ? default(Place)
                    : new Place { Found = true, X = best.X, Y = best.Y, Landmark = best };
            }

            // The portal leading toward another sector: straight there, or the first hop of the route.
            Place ToSector(string sector)
            {
                // Nothing to travel to when the sector is empty or is the current one.
                if (string.IsNullOrEmpty(sector) || sector == here) return default(Place);
                // A portal straight into the sector wins over any routed path.
                var direct = Nearest(lm => lm.Kind == LandmarkKind.Portal && lm.DestinationSectorId == sector);
                if (direct.Found)
                {
                    direct.FinalSector = sector;
                    return direct;
                }
                var route = Route(here, sector, neighbours);
                // route[0] is always here, so fewer than two entries means no path.
                if (route.Count < 2) return default(Place);
                // With here s1 and sector s3 on the chain s1-s2-s3, the route is s1,s2,s3, so the
                // hop is s2 and the portal into s2 is chosen.
                string hop = route[1];
                var viaHop = Nearest(lm => lm.Kind == LandmarkKind.Portal && lm.DestinationSectorId == hop);
                viaHop.FinalSector = sector;
                return viaHop;
            }

            // A quest's own landmark kind comes before its condition.
            if (quest.WaypointLandmarkKind != LandmarkKind.Unspecified)
            {
                // Deposits are narrowed to the quest's resource only when the target names one.
                bool byResource = quest.WaypointLandmarkKind == LandmarkKind.Deposit && goal.Length > 0;
                var own = Nearest(lm => lm.Kind == quest.WaypointLandmarkKind
                                        && (!byResource || lm.ResourceId == goal));
                // When no landmark of the quest's own kind is present, the condition below
                // decides.
                if (own.Found) return own;
            }

            switch (quest.ConditionKind)
            {
                case QuestConditionKind.DestroyNpcs:
                {
                    // Danger zones are matched by comparing their ResourceId with the NPC type id.
                    var zone = Nearest(lm => lm.Kind == LandmarkKind.DangerZone && lm.ResourceId == goal);
                    // A null NPC list returns the not-found zone rather than searching.
                    if (zone.Found || npcs == null) return zone;
                    var nearest = default(Place);
                    double best = double.MaxValue;
                    foreach (var npc in npcs)
                    {
                        // Only NPCs of the target type count. In SelfCheck the closer viper is
                        // skipped, so the drone at 1500,1000 wins.
                        if (npc.TypeId != goal) continue;
                        double dx = npc.X - selfX, dy = npc.Y - selfY;
                        double distance = dx * dx + dy * dy;
                        if (distance < best)
                        {
                            best = distance;
                            nearest = new Place { Found = true, X = npc.X, Y = npc.Y };
                        }
                    }
                    return nearest;
                }
                case QuestConditionKind.DeliverResource:
                    // From 1000,1000, ore_near is 40,000 away squared and ore_far 32,000,000, so
                    // ore_near is chosen.
                    return Nearest(lm => lm.Kind == LandmarkKind.Deposit && lm.ResourceId == goal);
                case QuestConditionKind.ReachSector:
                    return ToSector(goal);
                case QuestConditionKind.DeliverToStation:
                {
                    // Target reads sector/station/resource.
                    string[] parts = goal.Split('/');
                    // The target must split into exactly three non-empty parts; otherwise nothing
                    // is found.
                    if (parts.Length != 3 || parts[0].Length == 0 || parts[1].Length == 0 || parts[2].Length == 0)
                        return default(Place);
                    string station = parts[1];
                    // In the station's sector, a station matches by exact id or by an id ending in
                    // "." or "/" plus the name, so "s1/station" matches "station".
                    if (parts[0] == here)
                        return Nearest(lm => lm.Kind == LandmarkKind.Station
                                             && (lm.Id == station || lm.Id.EndsWith("." + station)
                                                 || lm.Id.EndsWith("/" + station)));
                    // In any other sector, the result is the portal toward the station's sector.
                    return ToSector(parts[0]);
                }
                // Unspecified or unhandled condition kinds yield nothing.
                default:
                    return default(Place);
            }
        }

        /// <summary>Runs the resolution rules against a small fixed map; returns the checks that failed.</summary>
        public static List<string> SelfCheck()
        {
            var problems = new List<string>();
            // A simple chain s1-s2-s3-s4 with two-way links.
            var graph = new Dictionary<string, string[]>
            {
                ["s1"] = new[] { "s2" },
                ["s2"] = new[] { "s1", "s3" },
                ["s3"] = new[] { "s2", "s4" },
                ["s4"] = new[] { "s3" },
            };
            // The only portal leads from s1 to s2, so every other sector must be reached through
            // routing.
            var landmarks = new List<Landmark>
            {
                new Landmark { Id = "portal_nw", Kind = LandmarkKind.Portal, X = 100, Y = 100, DestinationSectorId = "s2" },
                new Landmark { Id = "s1/station", Kind = LandmarkKind.Station, X = 900, Y = 900 },
                new Landmark { Id = "ore_far", Kind = LandmarkKind.Deposit, X = 5000, Y = 5000, ResourceId = "res.ore" },
                new Landmark { Id = "ore_near", Kind = LandmarkKind.Deposit, X = 1000, Y = 1200, ResourceId = "res.ore" },
            };
            var npcs = new List<Npc>
            {
                new Npc { TypeId = "npc.drone", X = 1500, Y = 1000 },
                new Npc { TypeId = "npc.viper", X = 1010, Y = 1000 },
            };

            // Returns null for sectors outside the map, such as s9, which Route treats as a dead
            // end.
            IEnumerable<string> Links(string sector) =>
                graph.TryGetValue(sector, out var next) ? next : null;
            // Every quest is asked from sector s1 at position 1000,1000.
            Place Ask(QuestInfo quest) => ForQuest(quest, "s1", landmarks, 1000, 1000, npcs, Links);
            void Expect(string what, bool ok)
            {
                if (!ok) problems.Add(what);
            }

            var route = Route("s1", "s4", Links);
            Expect("route s1→s4 is s1,s2,s3,s4", string.Join(",", route) == "s1,s2,s3,s4");
            Expect("no route to an unknown sector", Route("s1", "s9", Links).Count == 0);

            var reach = Ask(new QuestInfo { ConditionKind = QuestConditionKind.ReachSector, ConditionTarget = "s3" });
            Expect("ReachSector over two portals points at the first hop's portal",
                reach.Found && reach.Landmark?.Id == "portal_nw" && reach.FinalSector == "s3");

            // No danger zone is listed, so the result must come from the NPC search.
            var destroy = Ask(new QuestInfo { ConditionKind = QuestConditionKind.DestroyNpcs, ConditionTarget = "npc.drone" });
            Expect("DestroyNpcs without a named zone points at the nearest NPC of the type",
                destroy.Found && destroy.IsPoint && Math.Abs(destroy.X - 1500) < 0.5);

            var deliver = Ask(new QuestInfo { ConditionKind = QuestConditionKind.DeliverResource, ConditionTarget = "res.ore" });
            Expect("DeliverResource points at the nearest deposit of the resource",
                deliver.Found && deliver.Landmark?.Id == "ore_near");

            // s4 has no direct portal, so the route s1,s2,s3,s4 gives the hop s2 and portal_nw.
            var away = Ask(new QuestInfo { ConditionKind = QuestConditionKind.DeliverToStation, ConditionTarget = "s4/station/res.ore" });
            Expect("DeliverToStation in another sector points at the portal on the way",
                away.Found && away.Landmark?.Id == "portal_nw" && away.FinalSector == "s4");

            var local = Ask(new QuestInfo { ConditionKind = QuestConditionKind.DeliverToStation, ConditionTarget = "s1/station/res.ore" });
            Expect("DeliverToStation in this sector points at the station",
                local.Found && local.Landmark?.Id == "s1/station");

            // The Station waypoint kind takes precedence over the DestroyNpcs condition.
            var own = Ask(new QuestInfo
            {
                ConditionKind = QuestConditionKind.DestroyNpcs,
                ConditionTarget = "npc.drone",
                WaypointLandmarkKind = LandmarkKind.Station
            });
            Expect("a quest's own landmark kind comes before its condition",
                own.Found && own.Landmark?.Id == "s1/station");

            Expect("a kind without a place gives nothing",
                !Ask(new QuestInfo { ConditionKind = QuestConditionKind.Unspecified }).Found);

            // An empty list means every check passed.
            return problems;
        }
    }
}
