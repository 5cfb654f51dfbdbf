/*
 * Screenshot and check routines for the test rig. Each coroutine moves the pilot with admin
 * console commands, opens shell pages or HUD parts, waits fixed times for the view to settle, then
 * takes a named shot and adds pass/fail or INFO lines to checks. Console sends an AdminCommand and
 * queues its name, and a handler attached once pairs each AdminCommandResult with the oldest
 * queued name, so replies are expected in send order. ConsoleSaid finds the newest reply for
 * failure details. Teleport holds the retry-and-wait steps the routines share, PutCardsAway runs
 * alongside while plainPilot is true, and Press and PressAt fake a left click on a UI Toolkit
 * panel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// Test rig, driven by command-line arguments.
    /// </summary>
    public partial class AutoPilot : MonoBehaviour
    {
        /// <summary>
        /// Counters kept by the partial class; ArtShots declares a local shot, which hides this
        /// field inside that method.
        /// </summary>
        int destroyed, shot;

        /// <summary>
        /// Returns the newest recorded reply for a command, searching from the end so a repeated
        /// command such as teleport reports its latest answer. The "command: " prefix keeps "hull"
        /// from matching a "max-hull: …" entry. If nothing matches, it returns a placeholder rather
        /// than null, so it can go straight into a check's detail text.
        /// </summary>
        string ConsoleSaid(string command)
        {
            for (int i = consoleReplies.Count - 1; i >= 0; i--)
            {
                if (consoleReplies[i].StartsWith(command + ": "))
                {
                    return consoleReplies[i];
                }
            }
            return command + ": (no answer)";
        }

        /// <summary>
        /// Sends an admin command with its arguments and records its name, so the matching result
        /// can later be labelled in consoleReplies.
        /// </summary>
        void Console(string command, params string[] args)
        {
            // The handler is attached only once; attaching it on every call would record each
            // result several times and dequeue several names for one reply.
            if (!consoleHooked)
            {
                consoleHooked = true;
                session.MessageReceived += msg =>
                {
                    if (msg.PayloadCase != ServerMessage.PayloadOneofCase.AdminCommandResult)
                    {
                        return;
                    }
                    // A result that arrives with no name queued is labelled "?" instead of
                    // throwing on an empty queue.
                    string asked = consoleAsked.Count > 0 ? consoleAsked.Dequeue() : "?";
                    // Newlines are flattened so each reply stays on one line of the check output;
                    // a null message becomes empty.
                    string reply = (msg.AdminCommandResult.Ok ? "ok " : "REFUSED ") + (msg.AdminCommandResult.Message ?? "").Replace("\n", " ");
                    // Replies are cut to 110 characters to keep check lines short.
                    consoleReplies.Add(asked + ": " + (reply.Length > 110 ? reply.Substring(0, 110) : reply));
                };
            }
            // The name is queued before sending, so it is already waiting when the result comes
            // back.
            consoleAsked.Enqueue(command);
            AdminCommand admin = new AdminCommand { Command = command };
            admin.Args.AddRange(args);
            session.Send(new ClientMessage { AdminCommand = admin });
        }

        /// <summary>
        /// Finds the first NPC in the current frame with rank 2 and hull above zero. When there is
        /// none, it returns false with a default entity.
        /// </summary>
        bool Boss(out EntityState boss)
        {
            foreach (EntityState entity in session.Frame)
            {
                if (entity.Kind == EntityKind.Npc && entity.NpcRank == 2u && entity.Hull > 0)
                {
                    boss = entity;
                    return true;
                }
            }
            boss = default(EntityState);
            return false;
        }

        /// <summary>
        /// Dismisses the handbook card every 0.3 seconds for as long as plainPilot stays true, so
        /// cards don't cover the shots.
        /// </summary>
        IEnumerator PutCardsAway()
        {
            while (plainPilot)
            {
                if (app.Hud.DevHandbookCard)
                {
                    app.Hud.DevHandbookDismiss();
                }
                yield return new WaitForSeconds(0.3f);
            }
        }

        /// <summary>
        /// Moves the pilot with up to three teleport attempts and waits for the new sector's
        /// welcome. Unless plainPilot is set, it then raises hull, and it waits for a respawn if
        /// the pilot arrived dead.
        /// </summary>
        IEnumerator Teleport(string pilot, string sector, int x, int y)
        {
            for (int attempt = 0; attempt < 3; attempt++)
            {
                Console("teleport", pilot, sector, x.ToString(), y.ToString());
                // When the pilot is already in the target sector, as with a move inside the same
                // sector, the welcome does not change, so this check ends the loop after one send.
                if (session.Welcome.SectorId == sector)
                {
                    break;
                }
                // Waits up to 8 seconds for a welcome from the target sector with the pilot's own
                // entity present before trying again.
                yield return WaitFor(() => session.Welcome != null && session.Welcome.SectorId == sector && session.HasSelf, 8f);
                if (session.Welcome.SectorId == sector)
                {
                    break;
                }
            }
            if (!plainPilot)
            {
                // Max hull is raised before hull, so that the hull value of 500000 fits within the
                // limit.
                Console("max-hull", pilot, "500000");
                Console("hull", pilot, "500000");
            }
            // A fixed pause lets the scene and frame fill in after the move.
            yield return new WaitForSeconds(2.5f);
            if (session.Welcome.SectorId != sector)
            {
                // A failed move is recorded with the latest teleport reply as its reason; the
                // routine still continues.
                checks.Add("FAIL teleport to " + sector + " — " + ConsoleSaid("teleport"));
            }
            else if (session.HasSelf && session.Self.Hull <= 0)
            {
                // If the pilot arrived with no hull left, this waits up to 12 seconds for hull to
                // be positive again.
                yield return WaitFor(() => session.HasSelf && session.Self.Hull > 0, 12f);
            }
        }

        /// <summary>
        /// Captures the radar, sector map, legend, selection cards, markers, target HUD, galaxy
        /// view, sector 4 combat, tap menu and events page, and checks each feature as it goes. It
        /// then ends any events it started and returns the pilot to sector.01 with max hull reset.
        /// </summary>
        IEnumerator MapShots()
        {
            string pilot = SelbevanApp.Arg("-pilot") ?? "Nova";
            yield return new WaitForSeconds(3f);
            // GM mode is switched off so the pilot appears as in normal play; the large hull keeps
            // them alive instead.
            Console("gm", pilot, "off");
            Console("max-hull", pilot, "500000");
            Console("hull", pilot, "500000");
            yield return Teleport(pilot, "sector.01", 3200, 5200);
            yield return Shot("M01-radar-flug-s1");
            Check("M01: the tracked quest has a place the radar can show", app.Nav.Quest.Found, app.Nav.TrackedQuest != null ? app.Nav.TrackedQuest.Id : "no quest tracked");
            app.Shell.Open("map.sector");
            yield return new WaitForSeconds(1.2f);
            yield return Shot("M05-karte-sektor-s1");
            yield return Shot("M11-legende");
            // DevPick reports whether a station could be selected, and that result decides the
            // check.
            Check("M07: station card", SectorMap().DevPick(LandmarkKind.Station), "");
            yield return new WaitForSeconds(0.5f);
            yield return Shot("M07-auswahl-station");
            // The selection is cleared before the next page so the following shots don't show the
            // station card.
            SectorMap().DevReset();
            app.Shell.Open("map.markers");
            yield return new WaitForSeconds(0.8f);
            yield return Shot("M09-markierungen");
            app.Shell.Close();
            yield return new WaitForSeconds(0.4f);
            yield return Shot("M12-ziel-hud");
            app.Shell.Open("map.sector");
            yield return new WaitForSeconds(0.8f);
            yield return Shot("M12-ziel-karte");
            app.Shell.Open("map.galaxy");
            yield return new WaitForSeconds(1.5f);
            yield return Shot("M16-galaxie");
            Check("M16: the server placed the sectors", SectorMap().DevGalaxyPlaced(), "");
            SectorMap().DevGalaxyPick("sector.04");
            yield return new WaitForSeconds(0.6f);
            yield return Shot("M17-galaxie-auswahl");
            app.Shell.Close();
            yield return Teleport(pilot, "sector.02", 6000, 4000);
            app.Shell.Open("map.sector");
            yield return new WaitForSeconds(1.2f);
            bool anomaly = SectorMap().DevPickAnomaly();
            yield return new WaitForSeconds(0.5f);
            yield return Shot("M08-auswahl-anomalieportal");
            Check("M08: an anomaly's entrance gets its card with the window's state", anomaly, "");
            SectorMap().DevReset();
            app.Shell.Close();
            yield return Teleport(pilot, "sector.04", 1200, 2200);
            // Hull is filled again after arrival, because the pilot now waits 4 seconds among
            // enemies before the alive check.
            Console("hull", pilot, "500000");
            yield return new WaitForSeconds(4f);
            Check("M02: the pilot is alive among the enemies", session.HasSelf && session.Self.Hull > 0, "");
            yield return Shot("M02-radar-kampf-s4");
            // Counts living NPCs in the frame for the INFO line that follows.
            int enemies = 0;
            foreach (EntityState entity in session.Frame)
            {
                if (entity.Kind == EntityKind.Npc && entity.Hull > 0)
                {
                    enemies++;
                }
            }
            checks.Add("INFO M02: " + enemies + " enemies in the frame, view radius " + session.Welcome.ViewRadius.ToString("0") + ", " + session.Welcome.NpcAreas.Count + " enemy areas");
            app.Shell.Open("map.sector");
            yield return new WaitForSeconds(1.2f);
            yield return Shot("M06-karte-sektor-s4");
            yield return Shot("M13-telefon-ecke");
            yield return Shot("M18-gegnerflaechen-s4");
            Check("M18: sector 4 sends its enemy areas", session.Welcome.NpcAreas.Count > 0, session.Welcome.NpcAreas.Count + " areas");
            // Raises the sheet to its half step for one shot, then lowers it again before the tap
            // test.
            SectorMap().DevSheet(1);
            yield return new WaitForSeconds(0.5f);
            yield return Shot("M14-blatt-halb");
            SectorMap().DevSheet(0);
            // Taps free space 900 and 400 world units off the pilot's position so the tap menu
            // opens away from the ship.
            Check("M15: tap menu", SectorMap().DevTapFree(session.Self.X + 900d, session.Self.Y + 400d), "");
            yield return new WaitForSeconds(0.4f);
            yield return Shot("M15-tippmenue");
            SectorMap().DevReset();
            app.Shell.Close();
            // Starts the named event in sector.04 with the arguments as given, then waits up to 75
            // seconds for the event store to list it.
            Console("event-start", "sector.04", "event.rim_raid", "10");
            yield return WaitFor(() => EventStore.For(session).Events.Count > 0, 75f);
            app.Shell.Open("missions.events");
            yield return new WaitForSeconds(1.5f);
            yield return Shot("E01-ereignisse");
            Check("E01: the events page lists the sector's running event", EventStore.For(session).Events.Count > 0, ConsoleSaid("event-start"));
            // A copy of the list is enumerated, so changes the store makes to its own list cannot
            // disturb this loop.
            foreach (WorldEventState worldEvent in new List<WorldEventState>(EventStore.For(session).Events))
            {
                Console("event-end", worldEvent.InstanceKey);
            }
            app.Shell.Close();
            yield return Teleport(pilot, "sector.01", 6500, 3900);
            // Max hull goes back to its normal value after the pilot returns to sector.01.
            Console("max-hull", pilot, "reset");
            yield return new WaitForSeconds(2f);
        }

        /// <summary>
        /// Lays out the art named in -types in rows beside the pilot and takes one shot per row. An
        /// entry "name:size" uses that world sprite at the given size. A plain entry is looked up
        /// in the catalogue as "npc.&lt;type&gt;" and drawn with the sprite "npc-&lt;type&gt;",
        /// with underscores turned into hyphens.
        /// </summary>
        IEnumerator ArtShots()
        {
            string pilot = SelbevanApp.Arg("-pilot") ?? "Nova";
            string[] types = (SelbevanApp.Arg("-types") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            yield return new WaitForSeconds(3f);
            // GM mode is on while the art is shown, and it is turned off again at the end.
            Console("gm", pilot, "on");
            yield return Teleport(pilot, "sector.01", 3200, 5200);
            List<GameObject> placed = new List<GameObject>();
            int index = 0;
            int shot = 0;
            while (index < types.Length)
            {
                // Sprites from the previous row are destroyed before a new row is built, so each
                // shot shows one row.
                foreach (GameObject old in placed)
                {
                    Destroy(old);
                }
                placed.Clear();
                // A row spans world X offsets from -330 to 330 around the pilot, with a 24-unit
                // gap between items.
                float offset = -330f;
                string label = "";
                while (index < types.Length)
                {
                    string type = types[index];
                    NPCInfo info = null;
                    Sprite sprite;
                    float size;
                    int colon = type.IndexOf(':');
                    if (colon > 0)
                    {
                        sprite = Shapes.World(type.Substring(0, colon));
                        // If the size after the colon does not parse, TryParse leaves size at 0.
                        float.TryParse(type.Substring(colon + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out size);
                        Check("A: sprite " + type + " exists", sprite != null, "");
                    }
                    else
                    {
                        // Every catalogue entry is scanned, so if the id appears twice, the last
                        // match wins.
                        foreach (NPCInfo npc in session.Catalogue.Npcs)
                        {
                            if (npc.Id == "npc." + type)
                            {
                                info = npc;
                            }
                        }
                        sprite = Shapes.World("npc-" + type.Replace('_', '-'));
                        Check("A: " + type + " is in the catalogue and has art of its own", info != null && sprite != null, "");
                        // Uses the catalogue's visual size when positive, otherwise 60.
                        size = info != null && info.VisualSize > 0d ? (float)info.VisualSize : 60f;
                    }
                    // An item that would pass 330 starts the next row. The label check lets the
                    // first item of a row through even when it is wider than the whole row, so the
                    // outer loop always moves forward. Example with three items of size 200:
                    // offsets -330, then -106, then 118; the third ends at 318, which fits, and a
                    // fourth would start at 342 and break.
                    if (label.Length > 0 && offset + size > 330f)
                    {
                        break;
                    }
                    if (sprite != null)
                    {
                        SpriteRenderer renderer = Shapes.NewSprite("parade-" + type, null, sprite, 40, false);
                        Shapes.Fit(renderer, size);
                        // The item is centred at offset plus half its size in X and shifted 60
                        // plus half its size in Y, so all items line up along one edge.
                        renderer.transform.position = WorldView.ToUnity(session.Self.X + offset + size / 2f, session.Self.Y - 60d - size / 2f);
                        placed.Add(renderer.gameObject);
                    }
                    // The type is added to the shot label even when its sprite is missing, so the
                    // file name lists every requested entry; colons become hyphens.
                    label = label + (label.Length > 0 ? "+" : "") + type.Replace(':', '-');
                    offset += size + 24f;
                    index++;
                }
                yield return new WaitForSeconds(0.6f);
                shot++;
                yield return Shot("A" + shot + "-" + label);
            }
            foreach (GameObject old in placed)
            {
                Destroy(old);
            }
            Console("max-hull", pilot, "reset");
            Console("gm", pilot, "off");
            yield return new WaitForSeconds(1f);
        }

        // Walks through every kind of gate of all four sectors, at game zoom and close up.
        IEnumerator GateShots()
        {
            // The existing comment applies; the steps below explain the choices.
            string pilot = SelbevanApp.Arg("-pilot") ?? "Nova";
            plainPilot = true;
            StartCoroutine(PutCardsAway());
            // The set spans all sectors, so each gate kind is captured once in the whole run, at
            // the first sector where it appears.
            HashSet<string> seen = new HashSet<string>();
            foreach (string sector in new[] { "sector.01", "sector.02", "sector.03", "sector.04" })
            {
                yield return Teleport(pilot, sector, 900, 650);
                List<Landmark> gates = new List<Landmark>();
                foreach (Landmark landmark in session.Landmarks)
                {
                    if (landmark.Kind == LandmarkKind.Portal)
                    {
                        string destination = landmark.DestinationSectorId ?? "";
                        // Portals leading to "@anomaly:" destinations that contain "fracture"
                        // count as fracture, other anomaly destinations as rift, and all other
                        // portals as sprungtor.
                        string gateKind = destination.StartsWith("@anomaly:") ? destination.Contains("fracture") ? "fracture" : "rift" : "sprungtor";
                        if (seen.Add(gateKind))
                        {
                            gates.Add(landmark);
                        }
                    }
                }
                foreach (Landmark gate in gates)
                {
                    string destination = gate.DestinationSectorId ?? "";
                    string kind = destination.StartsWith("@anomaly:") ? destination.Contains("fracture") ? "fracture" : "rift" : "sprungtor";
                    // The pilot is placed 150 and 95 units off the gate so the ship does not sit
                    // on top of it.
                    Console("teleport", pilot, sector, ((int)(gate.X + 150d)).ToString(), ((int)(gate.Y + 95d)).ToString());
                    yield return new WaitForSeconds(3.5f);
                    yield return Shot("G-" + kind + "-spielzoom");
                    // Zooms the camera to 1.7 on the gate for the close shot; zoom and focus are
                    // reset right after, so the next gate's first shot is at normal zoom.
                    WorldView.ProofZoom = 1.7f;
                    WorldView.ProofFocus = new Vector2((float)gate.X, (float)gate.Y);
                    yield return new WaitForSeconds(0.8f);
                    yield return Shot("G-" + kind + "-nah");
                    WorldView.ProofZoom = 1f;
                    WorldView.ProofFocus = null;
                }
            }
            yield return Teleport(pilot, "sector.01", 6500, 3900);
        }

        /// <summary>
        /// For each of the four sectors, takes the first station, the first anomaly portal and the
        /// first deposit, and shoots each from nearby. Docking and a tour of the shell menus happen
        /// only in sector.01.
        /// </summary>
        IEnumerator StationShots()
        {
            string pilot = SelbevanApp.Arg("-pilot") ?? "Nova";
            plainPilot = true;
            StartCoroutine(PutCardsAway());
            foreach (string sector in new[] { "sector.01", "sector.02", "sector.03", "sector.04" })
            {
                yield return Teleport(pilot, sector, 900, 650);
                Landmark station = null;
                Landmark gate = null;
                Landmark deposit = null;
                foreach (Landmark landmark in session.Landmarks)
                {
                    if (landmark.Kind == LandmarkKind.Station && station == null)
                    {
                        station = landmark;
                    }
                    if (landmark.Kind == LandmarkKind.Portal)
                    {
                        if ((landmark.DestinationSectorId ?? "").StartsWith("@anomaly:") && gate == null)
                        {
                            gate = landmark;
                        }
                    }
                    if (landmark.Kind == LandmarkKind.Deposit && deposit == null)
                    {
                        deposit = landmark;
                    }
                }
                // The tag is the last two characters of the sector id, for example "03" from
                // "sector.03", and prefixes every shot name.
                string tag = sector.Substring(sector.Length - 2);
                if (station != null)
                {
                    // The pilot is placed outside the station by 1.15 times its radius in X and
                    // 0.55 times in Y; with radius 400 that is +460 and +220.
                    Console("teleport", pilot, sector, ((int)(station.X + station.Radius * 1.15)).ToString(), ((int)(station.Y + station.Radius * 0.55)).ToString());
                    yield return new WaitForSeconds(2.2f);
                    checks.Add("INFO " + sector + " station " + station.Id + ": radius " + station.Radius + ", protection " + station.ProtectionRadius);
                    yield return Shot("T" + tag + "-station-" + station.Id.Replace('/', '-').Replace('.', '-'));
                    if (sector == "sector.01")
                    {
                        // Teleporting to the station's centre docks the pilot; the routine waits
                        // up to 10 seconds for AtStation.
                        Console("teleport", pilot, sector, ((int)station.X).ToString(), ((int)station.Y).ToString());
                        yield return WaitFor(() => session.Player.AtStation, 10f);
                        yield return new WaitForSeconds(1f);
                        yield return Shot("T" + tag + "-angedockt");
                        app.Shell.Open("map.sector");
                        yield return new WaitForSeconds(1.6f);
                        yield return Shot("T" + tag + "-karte");
                        foreach (string node in new[] { "overview", "compete.season", "trade.shop", "trade.premium", "station.services", "pilot.profile" })
                        {
                            app.Shell.Open(node);
                            yield return new WaitForSeconds(1.3f);
                            // Dots in the node id become hyphens in the shot name.
                            yield return Shot("T" + tag + "-menue-" + node.Replace('.', '-'));
                        }
                        app.Shell.Close();
                    }
                }
                if (gate != null)
                {
                    Console("teleport", pilot, sector, ((int)gate.X + 120).ToString(), ((int)gate.Y + 60).ToString());
                    yield return new WaitForSeconds(2.2f);
                    yield return Shot("T" + tag + "-anomalie-tor");
                }
                if (deposit != null)
                {
                    // Deposits are only shot in sector.01 and sector.03.
                    if (sector == "sector.01" || sector == "sector.03")
                    {
                        Console("teleport", pilot, sector, ((int)deposit.X).ToString(), ((int)deposit.Y).ToString());
                        yield return new WaitForSeconds(2.5f);
                        // The "res." prefix is removed from the resource id for the file name.
                        yield return Shot("T" + tag + "-vorkommen-" + (deposit.ResourceId ?? "").Replace("res.", ""));
                    }
                }
            }
        }

        /// <summary>
        /// Clicks at the centre of the element's world bounds on its own panel.
        /// </summary>
        static void Press(VisualElement element)
        {
            PressAt(element.panel, element.worldBound.center);
        }

        /// <summary>
        /// Sends a left mouse-button down and then up at a panel position through the visual tree's
        /// root. The pooled events are disposed by the using blocks, which hands them back to the
        /// pool.
        /// </summary>
        static void PressAt(IPanel panel, Vector2 at)
        {
            UnityEngine.Event down = new UnityEngine.Event
            {
                type = UnityEngine.EventType.MouseDown,
                mousePosition = at,
                button = 0,
                clickCount = 1
            };
            using (PointerDownEvent pressed = PointerDownEvent.GetPooled(down))
            {
                panel.visualTree.SendEvent(pressed);
            }
            UnityEngine.Event up = new UnityEngine.Event
            {
                type = UnityEngine.EventType.MouseUp,
                mousePosition = at,
                button = 0,
                clickCount = 1
            };
            using (PointerUpEvent released = PointerUpEvent.GetPooled(up))
            {
                panel.visualTree.SendEvent(released);
            }
        }

        /// <summary>
        /// Resets the pilot's profile, checks that it starts private, saves it as public with a few
        /// chosen stats and one achievement, and verifies the reply. It then walks the codex lists
        /// and, when -buddy-name is given, checks how a private, a public and an unknown pilot's
        /// profiles read.
        /// </summary>
        IEnumerator ProfileShots()
        {
            string pilot = SelbevanApp.Arg("-pilot") ?? "Nova";
            string buddy = SelbevanApp.Arg("-buddy-name") ?? "";
            ProfileStore store = app.Profiles;
            plainPilot = true;
            Console("profile-reset", pilot);
            yield return new WaitForSeconds(1.2f);
            app.Shell.Open("pilot.profile");
            yield return WaitFor(() => store.Own != null, 8f);
            yield return new WaitForSeconds(0.8f);
            ProfileView own = store.Own;
            Check("F01: the own profile arrives with privacy, counters and the showcase's limits",
                own != null && own.IsSelf && own.MaxShowcaseStats > 0,
                own == null
                    ? "no profile"
                    : "privacy " + own.Privacy + ", " + own.AllStats.Count + " counters, limits " + own.MaxShowcaseAchievements + "/" + own.MaxShowcaseStats + ", codex " + own.CodexPercent + " % — " + ConsoleSaid("profile-reset"));
            // Without an own profile the remaining steps would have nothing to read, so the
            // routine stops here.
            if (own == null)
            {
                yield break;
            }
            Check("F01: a profile nobody chose anything for is private", own.Privacy == ProfilePrivacy.Private, own.Privacy.ToString());
            yield return Shot("F01-profil-privat");
            // Picks up to two selectable stats first, then adds "kills:" stats until there are
            // three at most.
            List<string> stats = new List<string>();
            foreach (StatEntry stat in own.AllStats)
            {
                if (own.SelectableStatKeys.Contains(stat.Key) && stats.Count < 2)
                {
                    stats.Add(stat.Key);
                }
            }
            foreach (StatEntry stat in own.AllStats)
            {
                if (stat.Key.StartsWith("kills:") && stats.Count < 3)
                {
                    stats.Add(stat.Key);
                }
            }
            List<string> shown = new List<string>();
            // Shows at most one achievement, the first with a completed stage.
            foreach (AchievementProgressInfo progress in session.Player.AchievementProgress)
            {
                if (progress.StagesCompleted > 0 && shown.Count < 1)
                {
                    shown.Add(progress.AchievementId);
                }
            }
            store.Save(ProfilePrivacy.Public, shown, stats);
            // Waits up to 8 seconds for a fresh own profile that reads public, which confirms the
            // save reached the server.
            yield return WaitFor(() => store.Own != null && store.Own.Privacy == ProfilePrivacy.Public, 8f);
            yield return new WaitForSeconds(0.8f);
            own = store.Own;
            Check("F02: the settings are saved and the fresh profile follows: public, with what was chosen",
                own.Privacy == ProfilePrivacy.Public && own.Stats.Count == stats.Count && own.Showcase.Count == shown.Count && store.SettingsReason.Length == 0,
                "privacy " + own.Privacy + ", stats " + own.Stats.Count + "/" + stats.Count + ", showcase " + own.Showcase.Count + "/" + shown.Count + ", reason '" + store.SettingsReason + "'");
            checks.Add("INFO share link: " + store.ShareLink(own.Name));
            yield return Shot("F02-profil-oeffentlich-mit-link");
            app.Shell.Open("pilot.codex");
            yield return WaitFor(() => store.Codex != null, 8f);
            yield return new WaitForSeconds(0.9f);
            CodexState codex = store.Codex;
            int found = 0;
            int total = 0;
            // Adds up found and total entries over all categories; the check needs four lists and
            // at least one entry still unfound.
            if (codex != null)
            {
                foreach (CodexCategoryState category in codex.Categories)
                {
                    found += category.Found;
                    total += category.Total;
                }
            }
            Check("F03: the collection lists every entry of its four lists, found or not",
                codex != null && codex.Categories.Count == 4 && total > found && app.Shell.CurrentId == "codex",
                codex == null
                    ? "no codex"
                    : codex.Percent + " %, " + found + " of " + total + " over " + codex.Categories.Count + " lists");
            yield return Shot("F03-sammlung-gegner");
            // The null-conditional lookup and the cast give null when the node is missing or its
            // page is not a CodexPage, and the list shots are then skipped.
            CodexPage codexPage = app.Shell.Tree.Find("pilot.codex")?.Page as CodexPage;
            if (codexPage != null)
            {
                foreach (string list in new[] { "resources", "designs" })
                {
                    codexPage.DevCategory(list);
                    yield return new WaitForSeconds(0.6f);
                    yield return Shot("F04-sammlung-" + list);
                }
            }
            Check("F05: the handbook's targets pilot.profile and pilot.codex exist", app.Shell.Tree.Find("pilot.profile") != null && app.Shell.Tree.Find("pilot.codex") != null, "");
            app.Shell.Close();
            // The other-pilot checks run only when a buddy name was passed.
            if (buddy.Length > 0)
            {
                // The buddy's privacy is set by console, and the routine waits before opening the
                // profile so the change has time to take effect.
                Console("profile-privacy", buddy, "private");
                yield return new WaitForSeconds(1f);
                app.Players.Open(buddy, null, null);
                yield return WaitFor(() => store.Other != null, 8f);
                yield return new WaitForSeconds(0.6f);
                Check("F06: a pilot who keeps the profile private reads as private, not as unknown",
                    store.Other != null && store.Other.Reason == "profile_private",
                    store.Other != null ? "reason '" + store.Other.Reason + "'" : "no answer");
                yield return Shot("F06-fremdes-profil-privat");
                app.Players.Close();
                Console("profile-privacy", buddy, "public");
                yield return new WaitForSeconds(1.2f);
                app.Players.Open(buddy, null, null);
                yield return WaitFor(() => store.Other != null, 8f);
                yield return new WaitForSeconds(0.6f);
                ProfileView other = store.Other;
                // A public profile of someone else is expected without a reason, without the full
                // stat list and with privacy left unspecified.
                Check("F07: a public pilot's profile shows — without the owner's own lists",
                    other != null && string.IsNullOrEmpty(other.Reason) && !other.IsSelf && other.AllStats.Count == 0 && other.Privacy == ProfilePrivacy.Unspecified,
                    other == null
                        ? "no answer"
                        : "reason '" + other.Reason + "', level " + other.Level + ", stats " + other.Stats.Count + ", all_stats " + other.AllStats.Count + " — " + ConsoleSaid("profile-privacy"));
                yield return Shot("F07-fremdes-profil-oeffentlich");
                app.Players.Close();
                // Unity's integer Random.Range excludes its upper bound, so the suffix falls
                // between 1000 and 9998.
                app.Players.Open("Niemand-" + UnityEngine.Random.Range(1000, 9999), null, null);
                yield return WaitFor(() => store.Other != null, 8f);
                Check("F08: a name nobody carries reads as not found",
                    store.Other != null && store.Other.Reason == "profile_not_found",
                    store.Other != null ? store.Other.Reason : "no answer");
                app.Players.Close();
            }
        }

        /// <summary>
        /// Walks through the drone bay in a preview: slots, a special drone, destroyed and locked
        /// details, and a role-limit refusal. It then fits a loadout and shoots the HUD drone bar
        /// and the order wheel.
        /// </summary>
        IEnumerator DroneShots()
        {
            DronePreview preview = DronePreview.Instance;
            plainPilot = true;
            string pilot = SelbevanApp.Arg("-pilot") ?? "Nova";
            Console("max-hull", pilot, "reset");
            yield return Teleport(pilot, "sector.01", 900, 650);
            yield return WaitFor(() => session.SelfAlive, 20f);
            yield return new WaitForSeconds(1f);
            // Checks that the drone preview is switched on and that the ship.drones node is shown,
            // before any page is opened.
            Check("D00: the hidden switch is on", DronePreview.On && app.Shell.Tree.Find("ship.drones").Shown(), "");
            // The destroyed and frozen states are set before the bay opens, so its first shot
            // already shows them.
            preview.DevState("destroyed");
            preview.DevState("frozen");
            // The page is fetched from the tree before the node is opened and is used for the
            // selections that follow.
            DroneBayPage page = app.Shell.Tree.Find("ship.drones").Page as DroneBayPage;
            app.Shell.Open("ship.drones");
            yield return new WaitForSeconds(1.2f);
            Check("D01: the bay shows its slots", app.Shell.CurrentId == "dronebay" && preview.Bay.Slots == 3, "");
            yield return Shot("D01-bucht");
            page.DevSelect("drone.prism", true);
            yield return new WaitForSeconds(0.8f);
            yield return Shot("D02-sonderdrohne-profile");
            page.DevSelect("drone.scout", true);
            yield return new WaitForSeconds(0.6f);
            yield return Shot("D03-zerstoert-detail");
            page.DevSelect("drone.aegis", false);
            // Selecting aegis and then applying the role-limit state should give the
            // "drone_role_limit" refusal.
            preview.DevState("rolelimit");
            yield return new WaitForSeconds(0.8f);
            Check("D04: a second shield role is refused", preview.Refusal == "drone_role_limit", preview.Refusal);
            yield return Shot("D04-rollenbegrenzung");
            page.DevSelect("drone.spotter", true);
            yield return new WaitForSeconds(0.6f);
            yield return Shot("D05-gesperrt-detail");
            // Warden and scout come off and prism goes on, so the bar has a drone to act with.
            preview.Unfit("drone.warden");
            preview.Unfit("drone.scout");
            preview.Fit("drone.prism");
            app.Shell.Close();
            yield return new WaitForSeconds(1f);
            // An order is set on the bar before the action, and the check then expects the bar to
            // be active in place of the capsule.
            app.Hud.DroneBarOrder(DroneOrder.Guard);
            preview.Action("drone.prism");
            yield return new WaitForSeconds(0.8f);
            Check("D06: the bar stands in for the capsule", app.Hud.DroneBarActive, "");
            yield return Shot("D06-drohnenleiste");
            // Opens the order wheel for its shot, then closes it so the HUD is left as it was.
            app.Hud.DevWheel(1);
            yield return new WaitForSeconds(0.6f);
            yield return Shot("D07-befehlsrad");
            app.Hud.CloseWheel();
            yield return new WaitForSeconds(0.3f);
        }
    }
}
