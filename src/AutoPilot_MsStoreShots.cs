/*
 * Runs unattended proof sequences for the pilot and records a picture and a pass or fail line at
 * each stage. MsStoreShots drives one fixed course through console commands, session actions and
 * timed waits, then calls Shot and Check, or adds to checks directly, after each stage. For the
 * course it sets storeRefill and starts KeepFull beside it, and bossHoldFire shortens KeepFull's
 * interval during the boss stage. Before some shots it sets WorldView.ProofZoom and ProofFocus and
 * puts them back afterwards. ClearEnemiesNear and Station are helpers for the course, while
 * ArenaUnavailableShots and MailShots are separate sequences that prove the arena refusal and the
 * mail flow.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// The proof pilot for runs that no human is watching: it flies a long course on its own, and
    /// every proving point leaves a picture behind it.
    /// Proving points (each leaves its picture): M1 fight, M2 boss, M3 market, M4 hangar & biggest
    /// ship, M5 galaxy map, M6 group, M7 mining, M8 drones beside the ship.
    /// </summary>
    public partial class AutoPilot : MonoBehaviour
    {
        /// <summary>Set during the boss fight; the hull and shield refill then runs more often.</summary>
        private bool bossHoldFire;

        /// <summary>
        /// The long course: market, hangar, drones, group, mining, fight, boss and galaxy map,
        /// each with its shot.
        /// </summary>
        private IEnumerator MsStoreShots()
        {
            // The pilot name comes from -pilot, with a fixed default. The buddy name is empty when
            // -buddy-name is missing, and every later buddy step tests Length > 0, so an empty
            // name skips the group stage and both buddy teleports.
            string pilot = SelbevanApp.Arg("-pilot") ?? "Nova";
            string buddy = SelbevanApp.Arg("-buddy-name") ?? "";
            // plainPilot stays set for the whole course and is cleared only at the end of the
            // station branch.
            plainPilot = true;
            StartCoroutine(PutCardsAway()); // no stale toast over a proof shot
            // These commands switch off two flags on the named pilot and reset its maximum hull
            // and shield before any proof runs.
            Console("gm", new[] { pilot, "off" });
            Console("staff-badge", new[] { pilot, "off" });
            Console("max-hull", new[] { pilot, "reset" });
            Console("max-shield", new[] { pilot, "reset" });
            // The proof keeps the pilot at full hull and shield.
            storeRefill = pilot;
            StartCoroutine(KeepFull());
            yield return new WaitForSeconds(1.5f);

            // The course starts at a fixed point in sector.01. The lookup that follows searches
            // session.Landmarks, and a failed lookup is reported as a missing sector-1 station.
            yield return Teleport(pilot, "sector.01", 900, 650);
            Landmark station = Station();
            if (station == null)
            {
                checks.Add("FAIL no station in sector 1");
            }
            else
            {
                // The coordinates are truncated by the int cast, so a station at 1234.7 is
                // targeted at 1234.
                Console("teleport", new[] { pilot, "sector.01", ((int)station.X).ToString(), ((int)station.Y).ToString() });
                // The course waits until the player is docked, for at most 12 seconds.
                yield return WaitFor(() => session.Player.AtStation, 12f);
                // Any cargo is sold before the market page opens. CargoUnits of zero skips the
                // sell order.
                if (GameSession.CargoUnits(session.Player) > 0)
                {
                    session.Shop(new ShopAction { Kind = ShopActionKind.Sell });
                }
                yield return new WaitForSeconds(3f);
                // The Market
                app.Shell.Open("station.market");
                yield return new WaitForSeconds(1.6f);
                yield return Shot("M3-station-markt");
                app.Shell.Close();

                // ---- M4 — the proof pilot flies the biggest ship ----
                ShipTypeInfo big = null;
                // The ship with the most drone slots wins, and a higher price breaks a tie. For
                // example, A (3 slots, 500), B (3 slots, 800) and C (2 slots, 2000) pick B.
                // Because the comparisons are strict, the first of two identical entries is kept.
                foreach (ShipTypeInfo st in session.Catalogue.Ships)
                {
                    if (big == null || st.DroneSlots > big.DroneSlots
                        || (st.DroneSlots == big.DroneSlots && st.Price > big.Price))
                    {
                        big = st;
                    }
                }
                // The ship change runs only when the biggest type exists and is not already
                // active.
                if (big != null && session.Player.ActiveShipId != big.Id)
                {
                    // After the gift, the pilot goes to sector.02 and back to sector.01. The
                    // station is then looked up again and docked at, and the course waits up to 8
                    // seconds for the new ship to appear among the owned ships.
                    Console("give-ship", new[] { pilot, big.Id });
                    yield return Teleport(pilot, "sector.02", 3000, 3000);
                    yield return Teleport(pilot, "sector.01", 900, 650);
                    station = Station();
                    Console("teleport", new[] { pilot, "sector.01", ((int)station.X).ToString(), ((int)station.Y).ToString() });
                    yield return WaitFor(() => session.Player.AtStation, 12f);
                    yield return WaitFor(() => session.Player.OwnedShipIds.Contains(big.Id), 8f);
                    // Up to three switch orders are sent, each followed by a wait of up to 5
                    // seconds. The loop stops as soon as the active ship matches.
                    for (int attempt = 0; attempt < 3 && session.Player.ActiveShipId != big.Id; ++attempt)
                    {
                        session.Shop(new ShopAction { Kind = ShopActionKind.SwitchShip, ShipTypeId = big.Id });
                        yield return WaitFor(() => session.Player.ActiveShipId == big.Id, 5f);
                    }
                }
                // The detail text reads "expected / active", with "none" when the catalogue has no
                // ships.
                Check("M4: the pilot flies the biggest ship", big != null
                    && session.Player.ActiveShipId == big.Id,
                    (big != null ? big.Id : "none") + " / " + session.Player.ActiveShipId);

                // A full fit: the highest level of each kind not bought with premium currency
                var best = new Dictionary<string, ModuleInfo>();
                // Premium modules are skipped. A module's kind is its id up to the last
                // underscore, so "laser_3" becomes "laser" and "shield_mk_2" becomes "shield_mk".
                // An id without an underscore is its own kind. Only a strictly higher Level
                // replaces the module already held for that kind.
                foreach (ModuleInfo module in session.Catalogue.Modules)
                {
                    if (module.Currency == Currency.Premium) continue;
                    string kind = module.Id.Contains("_") ? module.Id.Substring(0, module.Id.LastIndexOf('_')) : module.Id;
                    if (!best.TryGetValue(kind, out ModuleInfo held) || module.Level > held.Level) best[kind] = module;
                }
                foreach (ModuleInfo module in best.Values)
                {
                    // Six of each chosen module are given, then six fit orders go out 0.25 seconds
                    // apart. Each kind therefore takes about 1.8 seconds.
                    Console("give-module", new[] { pilot, module.Id, "6" });
                    yield return new WaitForSeconds(0.3f);
                    // Several fitting orders
                    for (int attempt = 0; attempt < 6; ++attempt)
                    {
                        session.Shop(new ShopAction { Kind = ShopActionKind.FitModule, ModuleId = module.Id });
                        yield return new WaitForSeconds(0.25f);
                    }
                }

                // ---- drones flown by the ship ----
                int slots = big != null ? big.DroneSlots : 0;
                bool drones = slots > 0 && DroneWire.Ready(session);
                if (drones)
                {
                    // Several kinds
                    string[] kinds = { "drone.gunship", "drone.aegis", "drone.scout" };
                    foreach (string kind in kinds)
                    {
                        // Each kind is given as many drones as there are slots, so each one can
                        // fill the bay by itself.
                        Console("give-drone", new[] { pilot, kind, slots.ToString() });
                    }
                    yield return new WaitForSeconds(1.5f);
                    // The slots are split as gunships max(1, slots-2), then one aegis if any slot
                    // is left, then scouts for the rest. Five slots give 3, 1 and 1; two slots
                    // give 1, 1 and 0; one slot gives 1 gunship only. For any slots of 1 or more,
                    // the counts add up to the slot count.
                    int set = slots;
                    int gun = Math.Max(1, slots - 2);
                    Console("set-drone-count", new[] { pilot, "drone.gunship", gun.ToString() });
                    set -= gun;
                    if (set > 0)
                    {
                        Console("set-drone-count", new[] { pilot, "drone.aegis", "1" });
                        set -= 1;
                    }
                    if (set > 0)
                    {
                        Console("set-drone-count", new[] { pilot, "drone.scout", set.ToString() });
                    }
                    yield return new WaitForSeconds(1.5f);
                }
                // The informational line sets the number of fitted modules against the kinds that
                // were attempted.
                checks.Add("INFO fitted " + session.Player.FittedModules.Count
                    + " module kinds: " + string.Join(",", best.Keys));
                // Hull and shield are pumped straight away so the hangar shot shows full bars
                // without waiting for KeepFull's next pass.
                Console("hull", new[] { pilot, "9999999" });
                Console("shield", new[] { pilot, "9999999" });
                app.Shell.Open("ship.hangar");
                yield return new WaitForSeconds(1.8f);
                yield return Shot("M4-hangar");
                app.Shell.Close();
                // The most compact formation the bay offers
                string formation = "";
                if (drones)
                {
                    DroneWire bayWire = DroneWire.For(session);
                    // A formation's reach is the largest distance of any of its places from the
                    // ship. The smallest reach wins: places (1,0) and (0,1.5) reach 1.5, so
                    // another formation peaking at 1.2 beats it. Formations without places are
                    // skipped, and the strict less-than keeps the first of two equal reaches.
                    float squarest = float.MaxValue;
                    foreach (string offered in bayWire.Bay.Formations)
                    {
                        if (!bayWire.Bay.FormationPlaces.TryGetValue(offered, out var places) || places.Count == 0) continue;
                        float reach = 0;
                        foreach (Vector2 place in places)
                        {
                            reach = Mathf.Max(reach, place.magnitude);
                        }
                        checks.Add($"INFO formation {offered}: reach {reach:0.00} ship radii");
                        if (reach < squarest)
                        {
                            squarest = reach;
                            formation = offered;
                        }
                    }
                    if (formation.Length > 0)
                    {
                        bayWire.SetFormation(formation);
                        yield return WaitFor(() => session.Player.DroneFormationId == formation, 5f);
                    }
                }
                // ---- M8 — Drohnen im Flug, sichtbar ----
                if (drones)
                {
                    // Next to the station
                    Console("teleport", new[] { pilot, "sector.01",
                        ((int)(station.X + station.Radius * 1.4)).ToString(),
                        ((int)(station.Y + station.Radius * 0.4)).ToString() });
                    // The ship stands at 1.4 station radii along x and 0.4 along y from the
                    // station centre. A station at (1000,800) with radius 200 gives (1280,880).
                    yield return new WaitForSeconds(2f);
                    // No enemies in the picture
                    yield return ClearEnemiesNear(1600f);
                    // Fly off and stop, so the drones follow
                    session.MoveTo(session.Self.X + 500, session.Self.Y - 150);
                    // The ship first moves 500 along x and -150 along y. Then MoveTo its own
                    // position halts it, so the drones settle into formation around a still ship.
                    yield return new WaitForSeconds(3.5f);
                    session.MoveTo(session.Self.X, session.Self.Y);
                    yield return new WaitForSeconds(3.0f);
                    // Only drone entities in the current frame that are owned by the own ship are
                    // counted. The check needs min(2, slots), so a single-slot ship passes with
                    // one drone.
                    int own = 0;
                    foreach (EntityState entity in session.Frame)
                    {
                        if (entity.Kind == EntityKind.Drone && entity.OwnerEntity == session.SelfId) own++;
                    }
                    Check("M8: the drones fly beside the ship",
                        own >= Math.Min(2, slots),
                        own + " of " + slots + ", formation " + formation + " — " + ConsoleSaid("set-drone-count"));
                    // Enemies are cleared once more right before the shot, and the zoom goes back
                    // to 1 straight after it.
                    const float zoomedOut = 0.8f;
                    WorldView.ProofZoom = zoomedOut;
                    yield return ClearEnemiesNear(1600f);
                    yield return new WaitForSeconds(1f);
                    yield return Shot("M8-drohnen-formation");
                    WorldView.ProofZoom = 1f;
                }
                else
                {
                    // The failure line carries the slot count, which tells no slots apart from a
                    // server that is not ready.
                    checks.Add("FAIL M8: no drone slots or no drone rework on this server (" + slots + ")");
                }

                // ---- M6 — the buddy named by `-buddy-name` joins the group ----
                if (buddy.Length > 0)
                {
                    // A pilot that is still in a group has to leave first
                    if (session.Group != null && session.Group.InGroup)
                    {
                        // A pilot who is already in a group sends a leave first, so the invite
                        // that follows starts a fresh group.
                        session.Send(new ClientMessage { GroupAction = new GroupAction { Kind = GroupActionKind.Leave } });
                        yield return new WaitForSeconds(1.5f);
                    }
                    // Alongside the pilot
                    Console("teleport", new[] { buddy, "sector.01",
                        ((int)session.Self.X - 170).ToString(),
                        ((int)session.Self.Y + 110).ToString() });
                    // The buddy was placed 170 units back along x and 110 along y from the pilot.
                    yield return new WaitForSeconds(2f);
                    session.Send(new ClientMessage { GroupAction = new GroupAction { Kind = GroupActionKind.Invite, TargetName = buddy } });
                    // The group counts as formed once it is in place with at least two members.
                    // The wait is capped at 10 seconds.
                    yield return WaitFor(() => session.Group != null && session.Group.InGroup && session.Group.Members.Count >= 2, 10f);
                    Check("M6: the buddy is in the group",
                        session.Group != null && session.Group.InGroup && session.Group.Members.Count >= 2, "");
                    // Nearby threats out of frame
                    yield return ClearEnemiesNear(1600f);
                    yield return new WaitForSeconds(1.5f);
                    // Pulled back to both ships
                    const float zoomedOut = 1.1f;
                    WorldView.ProofZoom = zoomedOut;
                    yield return ClearEnemiesNear(1600f);
                    // The focus is half the buddy's offset: (-170,+110) halved is (-85,+55), the
                    // midpoint between the two ships.
                    WorldView.ProofFocus = new Vector2((float)session.Self.X - 85f, (float)session.Self.Y + 55f);
                    yield return new WaitForSeconds(1f);
                    yield return Shot("M6-gruppe");
                    // Zoom and focus are reset so that later views are not framed by this shot.
                    WorldView.ProofZoom = 1f;
                    WorldView.ProofFocus = null;
                }

                // ---- M7 — mining ----
                Landmark field = null;
                // Sectors are tried in order, and the pilot is teleported only when not already in
                // that sector. The first crystal deposit found ends the search. A null ResourceId
                // is read as an empty string, so it never matches.
                var tried = new[] { "sector.01", "sector.02", "sector.03" };
                for (int attempt = 0; attempt < tried.Length; ++attempt)
                {
                    string sector = tried[attempt];
                    if (session.Welcome.SectorId != sector) yield return Teleport(pilot, sector, 900, 650);
                    field = NearestLandmark(lm => lm.Kind == LandmarkKind.Deposit
                                               && (lm.ResourceId ?? "").Contains("crystal"));
                    if (field != null) break;
                }
                // When no crystal deposit exists, any deposit in sector.01 is used instead.
                if (field == null)
                {
                    yield return Teleport(pilot, "sector.01", 900, 650);
                    field = NearestLandmark(lm => lm.Kind == LandmarkKind.Deposit);
                }
                if (field != null)
                {
                    // The ship lands inside the field, 0.35 radii along x and 0.2 along y from its
                    // centre, in whatever sector the search ended in.
                    Console("teleport", new[] { pilot, session.Welcome.SectorId,
                        ((int)(field.X + field.Radius * 0.35)).ToString(), ((int)(field.Y + field.Radius * 0.2)).ToString() });
                    yield return new WaitForSeconds(4f);
                    // Pulled back a bit before the mining shot
                    const float zoomedOut = 0.85f;
                    WorldView.ProofZoom = zoomedOut;
                    // The cargo count before mining is the baseline for the M7 check.
                    long before = GameSession.CargoUnits(session.Player);
                    // The mining loop runs for 25 seconds, and the shot is allowed only once the
                    // first 5 have passed (Time.time > until - 20).
                    float until = Time.time + 25f;
                    bool shot = false;
                    while (Time.time < until)
                    {
                        // Nearest lump, driven onto and harvested
                        EntityState lump = default;
                        // nearest stays at MaxValue when the frame holds no resources, and then no
                        // move or collect is issued.
                        float nearest = float.MaxValue;
                        foreach (EntityState entity in session.Frame)
                        {
                            if (entity.Kind == EntityKind.Resource && Distance(entity) < nearest)
                            {
                                nearest = Distance(entity);
                                lump = entity;
                            }
                        }
                        if (nearest < float.MaxValue)
                        {
                            session.MoveTo(lump.X, lump.Y);
                            session.Collect(lump.Id, lump.X, lump.Y);
                        }
                        // Lumps within 700 units are counted so the shot waits for a busy field.
                        int lumps = 0;
                        foreach (EntityState entity in session.Frame)
                        {
                            if (entity.Kind == EntityKind.Resource && Distance(entity) < 700f) lumps++;
                        }
                        // Shot once the ship is at a lump among several others
                        if (!shot && nearest < 160f && lumps >= 4 && Time.time > until - 20f)
                        {
                            yield return new WaitForSeconds(0.6f);
                            yield return Shot("M7-abbau");
                            shot = true;
                        }
                        yield return new WaitForSeconds(0.5f);
                    }
                    // A fallback shot keeps the M7 picture even when the conditions were never
                    // met.
                    if (!shot) yield return Shot("M7-abbau");
                    WorldView.ProofZoom = 1f;
                    // The check passes only if cargo grew over the baseline.
                    Check("M7: mined in " + field.ResourceId,
                        GameSession.CargoUnits(session.Player) > before,
                        before + " → " + GameSession.CargoUnits(session.Player));
                }

                // ---- M1 — the fight against raiders spawned in sector 2 ----
                yield return Teleport(pilot, "sector.02", 2600, 2400);
                yield return new WaitForSeconds(1.5f);
                // Five raiders are spawned, with the pilot's name passed as the third argument.
                Console("spawn-npcs", new[] { "5", "npc.raider", pilot });
                yield return new WaitForSeconds(2f);
                float fightUntil = Time.time + 30f;
                // hitsDealt is read as a baseline, so only hits from this fight count.
                int startHits = hitsDealt;
                bool fought = false;
                while (Time.time < fightUntil)
                {
                    // near counts live NPCs within 700 units of the ship.
                    int near = 0;
                    foreach (EntityState entity in session.Frame)
                    {
                        if (entity.Kind == EntityKind.Npc && entity.Hull > 0 && Distance(entity) < 700f) near++;
                    }
                    if (TryNearest(e => e.Kind == EntityKind.Npc && e.Hull > 0, out EntityState foe))
                    {
                        // The ship closes in only beyond 260 units. The old target is cleared
                        // before a new attack, and only when the nearest foe changed.
                        if (Distance(foe) > 260f) session.MoveTo(foe.X, foe.Y);
                        if (session.TargetId != foe.Id) { session.ClearTarget(); session.Attack(foe.Id); }
                    }
                    // Three or more enemies nearby and three or more hits trigger the shot, and
                    // break ends the fight loop early. fought is true only on this path, and the
                    // M1 check depends on it.
                    if (!fought && near >= 3 && hitsDealt - startHits >= 3)
                    {
                        const float zoomedOut = 0.85f;
                        WorldView.ProofZoom = zoomedOut;
                        yield return new WaitForSeconds(0.4f);
                        yield return Shot("M1-kampf");
                        WorldView.ProofZoom = 1f;
                        fought = true;
                        break;
                    }
                    yield return new WaitForSeconds(0.4f);
                }
                // A fallback shot is taken when the fight never met the conditions, and the check
                // then fails.
                if (!fought) yield return Shot("M1-kampf");
                Check("M1: a fight with three or more enemies", fought, "hits " + (hitsDealt - startHits));
                session.ClearTarget();

                // ---- M2 — boss fight; phases are pushed on until a telegraph shows ----
                BossStore bosses = BossStore.For(session);
                // A boss is spawned only when none is seen, followed by a wait of up to 8 seconds
                // for it to appear.
                if (!Boss(out _))
                {
                    Console("spawn-boss", new[] { "sector.02" });
                    yield return WaitFor(() => Boss(out _), 8f);
                }
                if (Boss(out EntityState bossA))
                {
                    // The pilot is placed 320 units along x from the boss. A named buddy is placed
                    // 300 units back along x and 140 along y from it.
                    Console("teleport", new[] { pilot, "sector.02", ((int)bossA.X + 320).ToString(), ((int)bossA.Y).ToString() });
                    if (buddy.Length > 0)
                    {
                        Console("teleport", new[] { buddy, "sector.02", ((int)bossA.X - 300).ToString(), ((int)bossA.Y + 140).ToString() });
                    }
                    yield return new WaitForSeconds(2.5f);
                    session.Attack(bossA.Id);
                    // bossHoldFire shortens the KeepFull interval to 0.7 seconds. StayOnBoss runs
                    // beside the course with the same BossStore until the flag is cleared again.
                    bossHoldFire = true;
                    StartCoroutine(StayOnBoss(bosses));
                    yield return WaitFor(() => bosses.Fighting, 10f);
                    // The boss loop is capped at 70 seconds, and a new phase is pushed every 15
                    // seconds. nextPhase starts at 1, so with PhaseCount 3 the loop sends phase 2
                    // at 15 seconds and phase 3 at 30 seconds, then stops pushing.
                    float until = Time.time + 70f;
                    float nextPhaseAt = Time.time + 15f;
                    // The picture wants a telegraph half way through
                    int nextPhase = 1;
                    bool shot = false;
                    while (Time.time < until && bosses.Fighting && !shot)
                    {
                        // A telegraph that is between 30 and 75 percent done sets shot, and the
                        // loop ends. The loop checks every frame (yield return null) and measures
                        // progress against unscaled time.
                        foreach (BossStore.Telegraph tg in bosses.Telegraphs)
                        {
                            float at = tg.Progress(Time.unscaledTime);
                            if (at > 0.3f && at < 0.75f) shot = true;
                        }
                        if (shot) break;
                        if (Time.time >= nextPhaseAt && bosses.Status != null && nextPhase < bosses.Status.PhaseCount)
                        {
                            nextPhase++;
                            nextPhaseAt = Time.time + 15f;
                            Console("boss-phase", new[] { "sector.02", nextPhase.ToString() });
                        }
                        yield return null;
                    }
                    // The boss is read again because it has moved. The view then zooms to 0.7 and
                    // centres on the midpoint between boss and pilot for one frame before the
                    // shot.
                    if (Boss(out bossA) && session.HasSelf)
                    {
                        WorldView.ProofZoom = 0.7f;
                        WorldView.ProofFocus = new Vector2((float)(bossA.X + session.Self.X) / 2f,
                            (float)(bossA.Y + session.Self.Y) / 2f);
                        yield return null;
                    }
                    yield return Shot("M2-boss-ansage");
                    WorldView.ProofZoom = 1f;
                    WorldView.ProofFocus = null;
                    // The M2 check depends only on whether a telegraph was caught, and the last
                    // pushed phase goes into the detail.
                    Check("M2: the boss announced an attack in the picture", shot, "phase " + nextPhase);
                    bossHoldFire = false;
                    session.ClearTarget();
                }
                else
                {
                    checks.Add("FAIL M2: no boss in sector 2");
                }
                // The pilot returns to the start point of sector.01 for the galaxy map shot.
                yield return Teleport(pilot, "sector.01", 900, 650);
                yield return new WaitForSeconds(3f);

                // ---- M5 — the galaxy map ----
                app.Shell.Open("map.galaxy");
                yield return new WaitForSeconds(1.8f);
                yield return Shot("M5-galaxie");
                app.Shell.Close();
                // Emptying storeRefill ends KeepFull after its current wait.
                storeRefill = "";
                plainPilot = false;
            }
        }

        /// <summary>Keeps the pilot named by <see cref="storeRefill"/> at full hull and shield.</summary>
        private IEnumerator KeepFull()
        {
            // The field is read again on each pass, so clearing it stops the loop. bossHoldFire
            // picks a 0.7 or 1.5 second interval each time.
            while (storeRefill.Length > 0)
            {
                Console("hull", new[] { storeRefill, "9999999" });
                Console("shield", new[] { storeRefill, "9999999" });
                yield return new WaitForSeconds(bossHoldFire ? 0.7f : 1.5f);
            }
        }

        /// <summary>Keeps the game muted unless <c>-audible</c> is given.</summary>
        private IEnumerator Silent()
        {
            // The volume is forced to 0 every frame for as long as -audible is absent. If the
            // argument is present from the start, the method does nothing.
            while (!SelbevanApp.HasArg("-audible"))
            {
                AudioListener.volume = 0f;
                yield return null;
            }
        }

        /// <summary>
        /// Only waits 7 seconds, so a caller can yield it as a fixed pause.
        /// </summary>
        private IEnumerator Quiet()
        {
            yield return new WaitForSeconds(7f);
        }

        /// <summary>Shoots every near enemy away, then teleports back to the starting spot —
        /// the proving shots that follow show the pilot, not the fight.</summary>
        private IEnumerator ClearEnemiesNear(float range)
        {
            // Without an own ship there is nothing to clear and no spot to return to.
            if (!session.HasSelf) yield break;
            // The start position is kept so the ship can be teleported back after the chase.
            double fx = session.Self.X, fy = session.Self.Y;
            // The chase is capped at 20 seconds. Each pass takes the nearest live NPC within
            // range, and the loop ends once none is left.
            float until = Time.time + 20f;
            int shot = 0;
            while (Time.time < until && TryNearest(e => e.Kind == EntityKind.Npc && e.Hull > 0 && Distance(e) < range, out EntityState foe))
            {
                if (Distance(foe) > 300f) session.MoveTo(foe.X, foe.Y);
                // shot counts target switches, not kills.
                if (session.TargetId != foe.Id) { session.ClearTarget(); session.Attack(foe.Id); shot++; }
                yield return new WaitForSeconds(0.4f);
            }
            session.ClearTarget();
            // When nothing was targeted, the ship has not moved, so no teleport back is needed.
            if (shot == 0) yield break;
            checks.Add($"INFO shot {shot} enemies away for a calm picture");
            // The pilot name is read again from -pilot, and the truncated start coordinates are
            // used in the current sector.
            Console("teleport", new[] { SelbevanApp.Arg("-pilot") ?? "Nova", session.Welcome.SectorId,
                ((int)fx).ToString(), ((int)fy).ToString() });
            yield return new WaitForSeconds(2.5f);
        }

        /// <summary>
        /// Returns the first station landmark in session.Landmarks order, or null when there is
        /// none.
        /// </summary>
        private Landmark Station()
        {
            foreach (Landmark lm in session.Landmarks)
            {
                if (lm.Kind == LandmarkKind.Station) return lm;
            }
            return null;
        }

        /// <summary>
        /// Shoots the arena page, JOINs the first mode twice, expects an IDLE answer with reason
        /// unavailable each time, shoots the refusal and closes.
        /// </summary>
        private IEnumerator ArenaUnavailableShots()
        {
            // The arena store, its Changed event and its State are shared by both rounds.
            ArenaStore arena = app.Arena;
            plainPilot = true;
            app.Shell.Open("compete.arena");
            yield return new WaitForSeconds(1.0f);
            Check("U01: the arena is offered",
                arena.Available && session.Catalogue.ArenaModes.Count > 0, "");
            yield return Shot("U01-arena");
            // Both rounds join the first mode in the catalogue.
            string mode = session.Catalogue.ArenaModes[0].Id;
            for (int round = 1; round <= 2; ++round)
            {
                bool refused = false;
                // The handler marks the round refused when an answer has the reason "unavailable"
                // and the stage is Idle. It is attached before Join so an immediate answer is not
                // missed, and detached after the waits so the next round starts with only its own
                // handler.
                Action seen = () =>
                {
                    if (arena.State != null && arena.State.Reason == "unavailable"
                        && arena.Stage == ArenaStage.Idle) refused = true;
                };
                arena.Changed += seen;
                arena.Join(mode);
                yield return WaitFor(() => refused, 6f);
                yield return new WaitForSeconds(0.6f);
                arena.Changed -= seen;
                // The check id is "U0" plus round+1, so round 1 gives U02 and round 2 gives U03.
                // The notice must equal the localized text for the unavailable reason.
                Check("U0" + (round + 1) + ": JOIN answers IDLE with unavailable, the notice says so, nothing queued (try " + round + ")",
                    refused && arena.Stage == ArenaStage.Idle && arena.Notice == I18n.T("arenaReason.unavailable"),
                    (arena.State != null ? arena.Stage.ToString() : "no answer") + " — " + arena.Notice);
                // The arena page has to stay shown in the navigation and remain the current page
                // after the refusal.
                Check("U0" + (round + 1) + ": the arena stays in the navigation",
                    app.Shell.Tree.Find("compete.arena").Shown() && app.Shell.CurrentId == "arena", "");
                yield return Shot("U0" + (round + 1) + "-nicht-verfuegbar");
                yield return new WaitForSeconds(1.5f);
            }
            app.Shell.Close();
        }

        /// <summary>
        /// In-game mail: a system mail with a gift is read underway and docked, the gift is
        /// collected, a mail to the buddy is written and sent, and a read mail is deleted.
        /// </summary>
        private IEnumerator MailShots()
        {
            string pilot = SelbevanApp.Arg("-pilot") ?? "Nova";
            string buddy = SelbevanApp.Arg("-buddy-name") ?? "";
            MailStore store = MailStore.For(session);
            plainPilot = true;
            yield return Teleport(pilot, "sector.01", 900, 650);
            // The loop keeps the first station it meets, and dock stays null when the sector has
            // none.
            Landmark dock = null;
            foreach (Landmark lm in session.Landmarks)
            {
                if (lm.Kind == LandmarkKind.Station && dock == null) dock = lm;
            }
            // The mail id gets the current UTC time as a suffix so each run sends a distinct mail.
            // The gift carries 150 money and 3 premium.
            Console("mail-send", new[] { pilot, "proof_" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"),
                "welcome_gift", "-money", "150", "-premium", "3" });
            // The course waits up to 8 seconds for the mail to be counted as unread, then opens
            // the inbox.
            yield return WaitFor(() => store.Unread > 0, 8f);
            app.Shell.Open("social.mail");
            yield return WaitFor(() => store.Mails.Count > 0, 6f);
            yield return new WaitForSeconds(0.8f);
            Check("M01: the inbox lists the operator's mail, unread counted",
                store.Available && store.Mails.Exists(m => m.Kind == MailKind.System) && store.Unread > 0,
                store.Mails.Count + " mails, " + store.Unread + " unread — " + ConsoleSaid("mail-send"));
            // The badge on the mail tab must equal the store's unread count.
            Check("M01: the post tab carries the unread count",
                app.Badges.CountOf(app.Shell.Tree.Find("social.mail")) == store.Unread, "");
            yield return Shot("M01-postfach");

            // The first system mail with attachments is the gift. Without one, steps M02 to M04
            // are skipped and logged as SKIP.
            MailSummary gift = store.Mails.Find(m => m.Kind == MailKind.System && m.Attachments.Count > 0);
            if (gift != null)
            {
                store.Read(gift.Id);
                // Reading is asynchronous, so the course waits until the opened mail has arrived.
                yield return WaitFor(() => store.Open?.Mail != null, 6f);
                yield return new WaitForSeconds(0.6f);
                Check("M02: opening it marks it read, the template text shows",
                    store.Open?.Mail != null && store.Open.Mail.Read && MailStore.Body(store.Open).Length > 0, "");
                yield return Shot("M02-systempost-unterwegs");
                if (dock != null)
                {
                    // The ship docks only if a station was found, and the docked shot is taken
                    // either way.
                    Console("teleport", new[] { pilot, session.Welcome.SectorId,
                        ((int)dock.X).ToString(), ((int)dock.Y).ToString() });
                    yield return WaitFor(() => session.Player.AtStation, 12f);
                }
                yield return new WaitForSeconds(1f);
                yield return Shot("M03-systempost-angedockt");
                // The money baseline lets the check require at least the 150 sent with the gift.
                long money = session.Player.Money;
                store.Collect(gift.Id);
                // Collection counts as done once the store is idle and the open mail has no
                // attachments left.
                yield return WaitFor(() => !store.Busy && store.Open?.Mail != null
                    && store.Open.Mail.Attachments.Count == 0, 8f);
                yield return new WaitForSeconds(0.8f);
                Check("M04: collecting takes the gift (money credited, nothing left on the mail)",
                    session.Player.Money >= money + 150 && store.Open?.Mail != null
                    && store.Open.Mail.Attachments.Count == 0,
                    (session.Player.Money - money) + " money, notice " + store.Notice);
                yield return Shot("M04-abgeholt");
                // Closing the opened mail returns the page to the inbox.
                store.Close();
            }
            else
            {
                checks.Add("SKIP M02–M04: no operator mail with a gift arrived");
            }

            if (buddy.Length > 0)
            {
                // The page is taken from the navigation tree. A missing node or a page of another
                // type yields null, and the writing steps are skipped.
                MailPage page = app.Shell.Tree.Find("social.mail")?.Page as MailPage;
                if (page != null)
                {
                    app.Shell.Open("social.mail");
                    page.DevWrite(buddy, "Proof " + DateTime.UtcNow.ToString("HH:mm"), "Gruß vom Autopiloten.", 40L);
                    yield return new WaitForSeconds(0.8f);
                    yield return Shot("M05-schreiben");
                    // SentStamp changing is the sign that the send succeeded. The wait also ends
                    // early on an error notice, and the check then fails.
                    long before = store.SentStamp;
                    page.DevSend();
                    yield return WaitFor(() => store.SentStamp != before
                        || (store.NoticeIsError && store.Notice.Length > 0), 8f);
                    yield return new WaitForSeconds(0.6f);
                    Check("M05: the mail to the buddy is sent, the postage named", store.SentStamp != before, store.Notice);
                    yield return Shot("M06-verschickt");
                }
            }

            // The last read mail in the list is deleted. The check needs it gone and the list
            // exactly one shorter.
            MailSummary read = store.Mails.FindLast(m => m.Read);
            if (read != null)
            {
                int had = store.Mails.Count;
                long id = read.Id;
                store.Delete(id);
                yield return WaitFor(() => !store.Mails.Exists(m => m.Id == id), 8f);
                Check("M07: a deleted mail leaves the inbox",
                    !store.Mails.Exists(m => m.Id == id) && store.Mails.Count == had - 1, store.Notice);
                yield return new WaitForSeconds(0.6f);
                yield return Shot("M07-geloescht");
            }
            // Closing the shell ends the mail sequence on a closed page.
            app.Shell.Close();
        }
    }
}
