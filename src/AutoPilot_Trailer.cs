/*
 * Scripted coroutines that fly a pilot through the game by issuing console commands and moving the
 * session, logging each outcome to `checks` and `stepNote`. `FlyShip` grants a hull, docks at the
 * first station to switch into it, takes four screenshots and switches back. `Mine` finds a
 * deposit of one resource, crossing to the next sector if needed. It then collects loose pieces
 * until a cargo target, a callback or a deadline stops it. `MsTrailer` hides the HUD and labels
 * and records each selected take t1–t6 through `RunClip`. Side coroutines run alongside, steered
 * by local flags they read through lambdas, and the HUD, labels and fields are restored at the
 * end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// Demo verifier: flies the pilot through scripted scenes, GMing between the steps with the
    /// console, and records every check and screenshot for the script-execution test.
    /// </summary>
    public partial class AutoPilot : MonoBehaviour
    {
        // Flight demo: the pilot is given the requested hull, flies it through a few scenes
        // and is put back into the ship she started in.
        IEnumerator FlyShip()
        {
            // Without the arguments the pilot is "Nova" and the hull is "ship.cruiser".
            string pilot = SelbevanApp.Arg("-pilot") ?? "Nova";
            string ship = SelbevanApp.Arg("-flyship") ?? "ship.cruiser";
            yield return new WaitForSeconds(3);
            Console("gm", new[] { pilot, "on" });
            // Read after GM is switched on but before any hull is granted.
            string startShip = session.Player.ActiveShipId;
            // `-flyship` may name the hull with or without the "ship." prefix: resolve it against
            // the catalogue's own ids before granting it.
            foreach (var styp in session.Catalogue.Ships)
                if (styp.Id == ship || "ship." + styp.Id == ship || styp.Id == "ship." + ship) ship = styp.Id;
            // After the catalogue pass `ship` holds the matching catalogue id, or the raw argument
            // when nothing matched. If several entries match, the last one wins. For example,
            // "cruiser" against a catalogue id "ship.cruiser" becomes "ship.cruiser".
            Console("give-ship", new[] { pilot, ship });
            yield return new WaitForSeconds(1f);
            // Goes to sector.03 when the session began in sector.02, otherwise to sector.02, so
            // the pilot always visits another sector before returning to sector.01.
            yield return Teleport(pilot, session.Welcome.SectorId == "sector.02" ? "sector.03" : "sector.02", 3000, 3000);
            yield return Teleport(pilot, "sector.01", 3200, 5200);
            // Takes the first station in `Landmarks` order; `dock` stays null when the sector has
            // none.
            Landmark dock = null;
            foreach (var l in session.Landmarks)
                if (l.Kind == LandmarkKind.Station && dock == null) dock = l;
            // `shopSaid` is emptied before the switch so its value in the check detail below is
            // not left over from earlier.
            shopSaid = "";
            session.MessageReceived += OnShopResult;
            // Without a station this records a FAIL and ends the coroutine before the check and
            // every screenshot.
            if (dock == null) { checks.Add("FAIL flyship: no station in sector 1"); yield break; }
            yield return SwitchShip(pilot, dock, ship);
            // Passes only when the active ship equals the resolved id. The detail lists owned
            // ships, the docked flag, `shopSaid` and the console reply to give-ship.
            Check($"flyship: the pilot flies {ship}", session.Player.ActiveShipId == ship,
                $"owned: {string.Join(",", session.Player.OwnedShipIds)}, docked: {session.Player.AtStation}, shop said: {shopSaid} — {ConsoleSaid("give-ship")}");
            // The scene tour and the switch back run only when the switch succeeded.
            if (session.Player.ActiveShipId == ship)
            {
                yield return Teleport(pilot, "sector.01", 3200, 5200);
                yield return new WaitForSeconds(1f);
                // Shot names drop the "ship." prefix: "ship.cruiser" gives "F01-cruiser-im-raum".
                yield return Shot($"F01-{ship.Replace("ship.", "")}-im-raum");
                // The target is relative to the current position, so F02 is taken 2.2 s into a
                // flight of about (+900, −500).
                session.MoveTo(session.Self.X + 900, session.Self.Y - 500);
                yield return new WaitForSeconds(2.2f);
                yield return Shot($"F02-{ship.Replace("ship.", "")}-im-flug");
                yield return Teleport(pilot, "sector.02", 2600, 2200);
                // Four npc.raider plus an elite in sector.02, with four seconds to arrive before
                // F03.
                Console("spawn-npcs", new[] { "4", "npc.raider", pilot });
                Console("spawn-elite", new[] { "sector.02", pilot });
                yield return new WaitForSeconds(4f);
                yield return Shot($"F03-{ship.Replace("ship.", "")}-bei-gegnern");
                // The hangar view is opened through the shell for F04 and closed again before
                // moving on.
                app.Shell.Open("ship.hangar");
                yield return new WaitForSeconds(1.2f);
                yield return Shot("F04-hangar");
                app.Shell.Close();
                // back home and into the ship she arrived in
                yield return Teleport(pilot, "sector.01", 3200, 5200);
                // SwitchShip puts her back into the ship captured before give-ship.
                yield return SwitchShip(pilot, dock, startShip);
            }
            // Runs whether or not the switch worked; only the no-station exit skips it.
            Console("max-hull", new[] { pilot, "reset" });
            Console("gm", new[] { pilot, "off" });
            yield return new WaitForSeconds(1f);
        }

        // Mines the named resource until `amount` is held, `done` reports true or `until` passes;
        // with no deposit here she goes on through a portal to the next sector first.
        IEnumerator Mine(string resource, long amount, Func<bool> done, float until)
        {
            // `NearestLandmark` is filtered to deposits whose ResourceId equals `resource`
            // exactly.
            Landmark field = NearestLandmark(l => l.Kind == LandmarkKind.Deposit && l.ResourceId == resource);
            if (field == null)
            {
                // Sectors are tried in a fixed chain: sector.01 → sector.02 → sector.03. Any other
                // sector yields "", so mining gives up there.
                string next = session.Welcome.SectorId == "sector.01" ? "sector.02"
                    : session.Welcome.SectorId == "sector.02" ? "sector.03" : "";
                if (next.Length == 0)
                {
                    // `stepNote` gathers "; "-separated notes for the current step.
                    stepNote += "no deposit of " + resource + " here; ";
                    yield break;
                }
                stepNote += $"no deposit of {resource} in {session.Welcome.SectorId}, went on to {next}; ";
                // `TakePortal` gets the same deadline, so a slow crossing eats into mining time.
                yield return TakePortal(next, until);
                // Searched again because after the portal the landmarks belong to the new sector.
                field = NearestLandmark(l => l.Kind == LandmarkKind.Deposit && l.ResourceId == resource);
                if (field == null)
                {
                    stepNote += $"no deposit of {resource} in {session.Welcome.SectorId} either; ";
                    yield break;
                }
            }
            // Approach distance is the larger of 120 and 60% of the field radius: radius 400 gives
            // 240, and radius 150 gives 90, raised to 120.
            yield return FlyNear(field.X, field.Y, Mathf.Max(120f, (float)field.Radius * 0.6f), until, done);
            // Stops on the deadline, on `done()` or once cargo reaches `amount`. These are checked
            // only here, so one pass can overrun `until`.
            while (Time.time < until && !done() && CargoOf(resource) < amount)
            {
                yield return Alive();
                // collect the nearest loose resource, or circle the deposit until one shows up
                EntityState nearest = default;
                // `best` starting at MaxValue doubles as the "found one" flag tested below.
                float best = float.MaxValue;
                foreach (EntityState e in session.Frame)
                    if (e.Kind == EntityKind.Resource && Distance(in e) < best)
                    {
                        best = Distance(in e);
                        nearest = e;
                    }
                // When no resource entity is in the frame, the branch below orbits the deposit
                // instead.
                if (best < float.MaxValue)
                {
                    // Movement and collection are both issued on the same pass, at the resource's
                    // current position.
                    session.MoveTo(nearest.X, nearest.Y);
                    session.Collect(nearest.Id, nearest.X, nearest.Y);
                }
                else
                {
                    // The angle grows 0.4 rad per second, so one orbit takes about 15.7 s. The
                    // orbit radius is max(150, half the field radius), so 500 gives 250.
                    float angle = Time.time * 0.4f;
                    float radius = Mathf.Max(150f, (float)field.Radius * 0.5f);
                    session.MoveTo(field.X + Mathf.Cos(angle) * radius, field.Y + Mathf.Sin(angle) * radius);
                }
                // defend herself against anything that comes close while mining
                foreach (EntityState e in session.Frame)
                    if (e.Kind == EntityKind.Npc && e.Hull > 0 && Distance(in e) < 260f && session.TargetId == 0)
                        session.Attack(e.Id);
                // One pass every half second. Attacks on close NPCs start only while `TargetId` is
                // 0, so a current target is not replaced.
                yield return new WaitForSeconds(0.5f);
            }
            // Written on every exit path after the approach, including a deadline cut, so the note
            // shows the cargo reached against the goal.
            stepNote += $"mined to {CargoOf(resource)}/{amount} {resource} in {session.Welcome.SectorId}; ";
        }

        // The trailer recording: the station, drones, mining, a fight, the boss and the galaxy
        // map, each take recorded as its own clip.
        IEnumerator MsTrailer()
        {
            string pilota = SelbevanApp.Arg("-pilot") ?? "Nova";
            string buddy = SelbevanApp.Arg("-buddy-name") ?? "";
            string ffmpeg = SelbevanApp.Arg("-ffmpeg") ?? "/opt/homebrew/bin/ffmpeg";
            // Clips go to "trailer" under `shotDir`, or under the current directory when `shotDir`
            // is null.
            string dir = Path.Combine(shotDir ?? ".", "trailer");
            Directory.CreateDirectory(dir);
            // The recorder is added to this object for the whole run and destroyed at the end.
            var recorder = gameObject.AddComponent<TrailerRecorder>();
            plainPilot = true;
            StartCoroutine(PutCardsAway());
            Console("gm", new[] { pilota, "off" });
            Console("staff-badge", new[] { pilota, "off" });
            Console("max-hull", new[] { pilota, "reset" });
            Console("max-shield", new[] { pilota, "reset" });
            // `storeRefill` names the pilot for the run and is emptied again at the end.
            storeRefill = pilota;
            StartCoroutine(KeepFull());
            // The HUD and world labels stay hidden for every take and are restored after t6.
            app.Hud.Root.style.display = DisplayStyle.None;
            WorldView.ProofNoLabels = true;
            // -trailer-only=t3,t5 names the takes to record.
            var only = new HashSet<string>((SelbevanApp.Arg("-trailer-only") ?? "").Split(',',
                StringSplitOptions.RemoveEmptyEntries));
            // An empty or missing list selects all six takes; names other than t1–t6 never match.
            if (only.Count == 0) only.UnionWith(new[] { "t1", "t2", "t3", "t4", "t5", "t6" });
            // The helper coroutines read these through lambdas, so setting one false here is seen
            // on their next read.
            bool mining = false, fighting = false, framing = false;
            int startHits;

            yield return Teleport(pilota, "sector.01", 900, 650);
            // t1 and t5 share the station setup; either one triggers it.
            if (only.Contains("t1") || only.Contains("t5"))
            {
                Landmark beacon = Station();
                // Returns from the whole recording, skipping the restore steps at the end.
                if (beacon == null) { checks.Add("FAIL no station in sector 1"); yield break; }
                Console("teleport", new[] { pilota, "sector.01", ((int)beacon.X).ToString(), ((int)beacon.Y).ToString() });
                // Waits up to 12 s for docking, then clears enemies within 1600 and teleports back
                // onto the station.
                yield return WaitFor(() => session.Player.AtStation, 12);
                yield return ClearEnemiesNear(1600);
                Console("teleport", new[] { pilota, "sector.01", ((int)beacon.X).ToString(), ((int)beacon.Y).ToString() });
                yield return new WaitForSeconds(4);
                WorldView.ProofZoom = 0.55f;
                // Frames right of and below the station: at (1000, 2000) with radius 400 the focus
                // is (1240, 2100).
                WorldView.ProofFocus = new Vector2((float)beacon.X + (float)beacon.Radius * 0.6f,
                    (float)beacon.Y + (float)beacon.Radius * 0.25f);
                yield return new WaitForSeconds(0.5f);
                // With the same station the pilot heads for (1880, 2280) while t1 records.
                session.MoveTo(beacon.X + beacon.Radius * 2.2, beacon.Y + beacon.Radius * 0.7);
                if (only.Contains("t1"))
                    yield return RunClip(recorder, dir, ffmpeg, "t1-station", 7, null);
                // The fixed focus is dropped before the drone take.
                WorldView.ProofFocus = null;
                yield return ClearEnemiesNear(1600);
                session.MoveTo(session.Self.X + 2500, session.Self.Y - 700);
                yield return new WaitForSeconds(2.5f);
                WorldView.ProofZoom = 0.8f;
                if (only.Contains("t5"))
                    yield return RunClip(recorder, dir, ffmpeg, "t5-drohnen", 7, null);
            }
            // Runs for every selection, so all later takes start from sector.02.
            yield return Teleport(pilota, "sector.02", 2600, 2400);

            // mining: a crystal field in the sector she is in
            Landmark field = NearestLandmark(l => l.Kind == LandmarkKind.Deposit && (l.ResourceId ?? "").Contains("crystal"));
            if (field != null && only.Contains("t3"))
            {
                // Places the pilot inside the field at 35%/20% of its radius from the centre.
                Console("teleport", new[] { pilota, session.Welcome.SectorId,
                    ((int)(field.X + field.Radius * 0.35)).ToString(), ((int)(field.Y + field.Radius * 0.2)).ToString() });
                yield return new WaitForSeconds(3.5f);
                mining = true;
                StartCoroutine(MineNearby(() => mining));
                yield return new WaitForSeconds(1f);
                WorldView.ProofZoom = 0.9f;
                yield return RunClip(recorder, dir, ffmpeg, "t3-abbau", 7, null);
                mining = false;
            }
            else if (field == null) checks.Add($"FAIL T3: no crystal field in {session.Welcome.SectorId}");

            // the fight: a wing of raiders
            if (only.Contains("t2"))
            {
                // Together with the next line the pilot waits 4.5 s before the raiders are
                // spawned.
                Console("teleport", new[] { pilota, "sector.02", "2600", "2400" });
                yield return new WaitForSeconds(2.5f);
                yield return new WaitForSeconds(2);
                Console("spawn-npcs", new[] { "6", "npc.raider", pilota });
                yield return new WaitForSeconds(1.5f);
                fighting = true;
                StartCoroutine(FightNearest(() => fighting));
                // Waits until at least 8 hits were dealt since this snapshot, or 12 s, so the clip
                // opens mid-fight.
                startHits = hitsDealt;
                yield return WaitFor(() => hitsDealt - startHits >= 8, 12);
                WorldView.ProofZoom = 0.85f;
                yield return RunClip(recorder, dir, ffmpeg, "t2-kampf", 9, null);
                fighting = false;
                // Runs after `fighting` is cleared so the next take starts without a target.
                session.ClearTarget();
            }

            // the boss: spawn one if none is there, close in and wait for an announced attack
            var bosses = BossStore.For(session);
            // Spawns only when no boss is already in view, then waits up to 8 s for the store to
            // report a status.
            if (only.Contains("t4") && !Boss(out _))
            {
                Console("spawn-boss", new[] { "sector.02" });
                yield return WaitFor(() => bosses.Status != null, 8);
            }
            EntityState boss;
            if (only.Contains("t4") && Boss(out boss))
            {
                checks.Add($"INFO boss at {(int)boss.X},{(int)boss.Y}, pilot at {(int)session.Self.X},{(int)session.Self.Y} in {session.Welcome.SectorId}");
                // The pilot lands 340 right of the boss and the optional buddy 300 left of it, on
                // opposite sides.
                Console("teleport", new[] { pilota, "sector.02", ((int)boss.X + 340).ToString(), ((int)boss.Y + 60).ToString() });
                if (buddy.Length > 0)
                    Console("teleport", new[] { buddy, "sector.02", ((int)boss.X - 300).ToString(), ((int)boss.Y + 140).ToString() });
                yield return new WaitForSeconds(2.5f);
                session.Attack(boss.Id);
                // Held while waiting for the announcement and released just before the clip.
                bossHoldFire = true;
                StartCoroutine(StayOnBoss(bosses));
                yield return WaitFor(() => bosses.Fighting, 10);
                checks.Add($"INFO boss fight {bosses.Fighting}, pilot now at {(int)session.Self.X},{(int)session.Self.Y}, boss in frame {Boss(out _)}");
                framing = true;
                WorldView.ProofZoom = 0.62f;
                StartCoroutine(FrameBoss(() => framing));
                float giveUp = Time.time + 60;
                float nextPhase = Time.time + 15;
                int phase = 1;
                bool announced = false;
                // Ends at 60 s, at the end of the fight, or when a telegraph is under a quarter of
                // its progress. Every 15 s without one, the phase advances. With PhaseCount 3,
                // phase 2 comes at 15 s and phase 3 at 30 s, then no more.
                while (Time.time < giveUp && bosses.Fighting && !announced)
                {
                    foreach (BossStore.Telegraph cue in bosses.Telegraphs)
                        if (cue.Progress(Time.unscaledTime) < 0.25f) announced = true;
                    // no attack announced yet: push the boss on to its next phase
                    if (!announced && Time.time >= nextPhase && bosses.Status != null && phase < bosses.Status.PhaseCount)
                    {
                        phase++;
                        nextPhase = Time.time + 15;
                        Console("boss-phase", new[] { "sector.02", phase.ToString() });
                    }
                    // On announcement the loop ends without yielding, so recording starts in the
                    // same frame.
                    if (!announced) yield return null;
                }
                bossHoldFire = false;
                yield return RunClip(recorder, dir, ffmpeg, "t4-boss", 9, null);
                // Checked after the clip; the detail gives the phase reached.
                Check("T4: the boss clip starts with an announced attack", announced, "phase " + phase);
                framing = false;
                session.ClearTarget();
            }
            else if (only.Contains("t4")) checks.Add("FAIL T4: no boss in sector 2");

            // the galaxy map as the closing take
            yield return Teleport(pilota, "sector.01", 900, 650);
            // The teleport and this wait run for any selection, so the run always ends in
            // sector.01.
            yield return new WaitForSeconds(2);
            WorldView.ProofZoom = 1f;
            if (only.Contains("t6"))
            {
                app.Shell.Open("map.galaxy");
                yield return new WaitForSeconds(1.5f);
                yield return RunClip(recorder, dir, ffmpeg, "t6-galaxie", 5, null);
                app.Shell.Close();
            }
            // Undoes the setup from the start of the run.
            app.Hud.Root.style.display = DisplayStyle.Flex;
            WorldView.ProofNoLabels = false;
            storeRefill = "";
            plainPilot = false;
            UnityEngine.Object.Destroy(recorder);
        }
    }
}
