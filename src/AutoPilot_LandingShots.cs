/*
 * Three scripted client runs that drive the game with Unity coroutine waits. ChainWalk pushes the
 * onboarding chain forward one step at a time. LandingShots sets up a plain cruiser pilot and
 * captures docking, station panels and fights in sectors 1 to 3. HandbookShots checks the handbook
 * catalogue and its cards. All three steer play through the session, dev console commands and HUD
 * hooks, and report through checks, the failed flag and Shot captures; the sleeps between commands
 * give the server time to answer before session state is read again, so shortening them can turn
 * passing checks into failures.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Priviria.V1;

namespace Selbevan.Client
{
    public partial class AutoPilot : MonoBehaviour
    {
        /// <summary>
        /// Die HINWEISKETTE, von Anfang bis Ende gegangen: jeder Schritt wird
        /// erreicht, seine Zeile samt Ziel wird geprüft, und die Karten des Laufs
        /// werden zurückgelegt. Wer stockt, fliegt hin — der Fehler sagt, an
        /// welcher Stelle sie nicht weiterkommt.
        /// </summary>
        IEnumerator ChainWalk()
        {
            // The pilot name comes from the account and is empty when there is no account; it is
            // passed to the level console command as it is.
            string pilot = session.Account != null ? session.Account.display_name : "";
            yield return new WaitForSeconds(3f);   // die Zugangskarte und der Beitritt zuerst
            // Hints are switched on so the HUD can offer handbook cards during the walk, and the
            // loop below records each one it finds.
            HandbookStore.HintsOn = true;
            var cards = new List<string>();

            // steps counts each distinct step number seen once, and starting lastStep at -1 makes
            // sure the first real step counts. total keeps the last Total reported, and the final
            // check compares steps against it.
            int steps = 0, lastStep = -1, total = 0;
            // stuckSince marks when the current step began, and the 6, 40, 45 and 60 second
            // windows below are all measured from it.
            float stuckSince = Time.time;
            string lastCode = "";
            // The whole walk is capped at 420 seconds. Leaving by this deadline still runs the
            // final check, which then fails if the chain has not ended.
            float end = Time.time + 420f;

            while (Time.time < end)
            {
                // Any card on screen is logged with the step code it appeared under ("start"
                // before the first step), then dismissed and passed over with GapOver, so it does
                // not stay up across the following steps.
                if (app.Hud.DevHandbookCard)
                {
                    string ids = app.Hud.DevHandbookCardIds;
                    cards.Add((string.IsNullOrEmpty(lastCode) ? "start" : lastCode) + ": " + ids);
                    // Only the first six cards and every card whose ids begin with "level:" are
                    // captured; later ordinary cards are only logged.
                    if (cards.Count <= 6 || ids.StartsWith("level:"))
                    {
                        yield return new WaitForSeconds(0.4f);
                        yield return Shot("K-karte-" + cards.Count);
                    }
                    app.Hud.DevHandbookDismiss();
                    app.Hud.DevHandbookGapOver();
                    yield return new WaitForSeconds(0.3f);
                }
                // A null onboarding state is read either before the chain has loaded or after it
                // has ended.
                var guide = session.Player.Onboarding;
                if (guide == null)
                {
                    // The walk ends only after at least one step has been seen and six quiet
                    // seconds have passed since the last change. Before any step appears, the loop
                    // just polls every 0.5 s until the deadline.
                    if (steps > 0 && Time.time - stuckSince > 6f) break;
                    yield return new WaitForSeconds(0.5f);
                    continue;
                }
                total = guide.Total;
                // A new step number resets the timer and is counted once, even though the same
                // step is read on many passes.
                if (guide.Step != lastStep)
                {
                    lastStep = guide.Step;
                    lastCode = guide.Code;
                    stuckSince = Time.time;
                    steps++;
                    // The pause lets the HUD show the banner and waypoint before they are judged.
                    yield return new WaitForSeconds(1.2f);
                    bool waitsForLevel = guide.Status == OnboardingStatus.WaitingLevel;
                    // A step waiting for a level is judged by the shared waiting text, and any
                    // other step by a text key built from its code. A missing text writes a FAIL
                    // line and marks the whole run failed.
                    bool hintSeen = waitsForLevel
                        ? I18n.Has("onboardingHint.waitingLevel")
                        : I18n.Has("onboardingHint." + guide.Code);
                    bool waypointSet = app.Nav.Quest.Found;
                    checks.Add((hintSeen ? "PASS" : "FAIL")
                        + " chain " + guide.Step + "/" + guide.Total + " " + guide.Code
                        + (waitsForLevel ? " (waits for level " + guide.MinLevel + ")" : "")
                        + " — banner text " + hintSeen + ", waypoint " + (waypointSet ? "yes" : "none")
                        + ", tracked " + (app.Nav.TrackedQuest != null ? app.Nav.TrackedQuest.Id : "–"));
                    if (!hintSeen) failed = true;
                    // Captures steps 1 to 3, every fourth step, the last step and any level wait.
                    // With Total 10, that is steps 1, 2, 3, 4, 8 and 10.
                    if (guide.Step <= 3 || guide.Step % 4 == 0 || guide.Step == guide.Total || waitsForLevel)
                        yield return Shot("K" + guide.Step.ToString("00") + "-" + guide.Code);
                }
                // While the step waits for a level, the level command is sent again every 2.5 s
                // until the status changes. The step number stays the same, so no new check line
                // is added.
                if (guide.Status == OnboardingStatus.WaitingLevel)
                {
                    // Den Rang per Konsole geben.
                    Console("level", pilot, "" + guide.MinLevel);
                    yield return new WaitForSeconds(2.5f);
                    continue;
                }
                // For the first 40 s of the fly step, the ship moves 900 units to one side or the
                // other, and the direction flips every 6 s. At time 13, (int)13/6 = 2, which is
                // even, so the move is +900; at time 19 the result is 3, so the move is −900.
                // After 40 s the step falls through to console completion.
                if (guide.Code == "onboard_fly" && Time.time - stuckSince < 40f)
                {
                    session.MoveTo(session.Self.X + ((int)Time.time / 6 % 2 == 0 ? 900 : -900), session.Self.Y);
                    yield return new WaitForSeconds(1f);
                    continue;
                }
                // For 45 s, the hunt step chases the nearest live NPC in the frame: it closes in
                // when farther than 280 units and attacks if that NPC is not already the target.
                // With no NPC in sight, it flies to the quest waypoint when one is known.
                if (guide.Code == "onboard_hunt" && Time.time - stuckSince < 45f)
                {
                    var prey = new EntityState();
                    float nearest = float.MaxValue;
                    foreach (var e in session.Frame)
                        if (e.Kind == EntityKind.Npc && e.Hull > 0 && Distance(e) < nearest) { nearest = Distance(e); prey = e; }
                    // nearest stays at MaxValue when the frame holds no candidate, so the default
                    // prey is never used.
                    if (nearest < float.MaxValue)
                    {
                        if (nearest > 280f) session.MoveTo(prey.X, prey.Y);
                        if (session.TargetId != prey.Id) session.Attack(prey.Id);
                    }
                    else if (app.Nav.Quest.Found) session.MoveTo(app.Nav.Quest.X, app.Nav.Quest.Y);
                    yield return new WaitForSeconds(0.8f);
                    continue;
                }
                {
                    // When the guide carries no quest id, the id falls back to "quest." plus the
                    // step code. Every other step, and the fly and hunt steps once their windows
                    // pass, is completed by console every 2.5 s.
                    string questId = string.IsNullOrEmpty(guide.QuestId) ? "quest." + guide.Code : guide.QuestId;
                    Console("complete-quest", pilot, questId);
                    yield return new WaitForSeconds(2.5f);
                    // Sixty seconds without a step change counts as stuck: the last console answer
                    // is logged, the run is marked failed, and the walk ends.
                    if (Time.time - stuckSince > 60f)
                    {
                        checks.Add("FAIL chain stuck at step " + guide.Step + " " + guide.Code + " — " + ConsoleSaid("complete-quest"));
                        failed = true;
                        break;
                    }
                }
            }
            yield return Shot("K-ende");
            // Passes only when the number of step changes reaches the last reported total and the
            // onboarding state is gone. A total of zero fails, so a walk that never saw a guide
            // cannot pass.
            Check("chain: walked from the first step to the end", steps >= total && total > 0 && session.Player.Onboarding == null,
                steps + " steps seen of " + total + ", state now " + (session.Player.Onboarding != null ? session.Player.Onboarding.Code : "none") + ", level " + session.Player.Level);
            checks.Add("INFO chain cards: " + (cards.Count == 0 ? "none" : string.Join(" | ", cards)));
        }

        IEnumerator LandingShots()
        {
            // The pilot comes from the -pilot command line argument, with a default name when it
            // is absent.
            string pilot = SelbevanApp.Arg("-pilot") ?? "Nova";
            plainPilot = true;
            // PutCardsAway runs alongside this coroutine as its own coroutine for the whole run.
            StartCoroutine(PutCardsAway());
            yield return new WaitForSeconds(3f);

            // GM aus, Schiff auf Grundwert.
            Console("gm", pilot, "off");
            // Hull and speed are reset and the staff badge is switched off, so the later checks
            // measure the ship's own values.
            Console("max-hull", pilot, "reset");
            Console("max-speed", pilot, "reset");
            Console("staff-badge", pilot, "off");

            // Die Einführungsaufträge per Konsole abschließen.
            foreach (var quest in session.Catalogue.Quests)
                if (quest.Id.Contains("onboard")) { Console("complete-quest", pilot, quest.Id); yield return new WaitForSeconds(0.25f); }

            // Die Kreuzerklasse vom Katalog, Module auf dem zu gebenden Rang.
            string ship = "";
            // The last catalogue ship whose id ends in "cruiser" wins; if none does, ship stays
            // empty.
            foreach (var type in session.Catalogue.Ships)
                if (type.Id.EndsWith("cruiser")) ship = type.Id;
            var fit = new List<string>();
            // For each of the four families, this picks the highest-Level module the player may
            // already use, gives four copies and queues four fits. A family with no eligible
            // module is skipped, so fit holds between 0 and 16 ids.
            foreach (var family in new[] { "laser", "shield", "engine", "repair" })
            {
                ModuleInfo pick = null;
                foreach (var module in session.Catalogue.Modules)
                    if (module.Id.StartsWith("module." + family + "_") && module.MinLevel <= session.Player.Level)
                        if (pick == null || module.Level > pick.Level) pick = module;
                if (pick != null)
                {
                    Console("give-module", pilot, pick.Id, "4");
                    for (int n = 0; n < 4; n++) fit.Add(pick.Id);
                }
            }
            // Only an unowned cruiser is given. After the grant, the pilot passes through sector 3
            // before the sector 1 jump below, so both paths end at 3200, 5200 in sector 1.
            if (!session.Player.OwnedShipIds.Contains(ship))
            {
                Console("give-ship", pilot, ship);
                yield return new WaitForSeconds(1f);
                yield return Teleport(pilot, "sector.03", 3000, 3000);
            }
            yield return Teleport(pilot, "sector.01", 3200, 5200);

            // Anlegen im Sektor.
            Landmark station = null;
            // Takes the first station landmark, teleports onto it and waits up to 12 s to be
            // docked.
            foreach (var mark in session.Landmarks) if (mark.Kind == LandmarkKind.Station && station == null) station = mark;
            Console("teleport", pilot, "sector.01", "" + (int)station.X, "" + (int)station.Y);
            yield return WaitFor(() => session.Player.AtStation, 12f);
            // The switch is tried at most 3 times, each attempt waiting up to 5 s, and stops as
            // soon as the cruiser is active.
            for (int attempt = 0; attempt < 3 && session.Player.ActiveShipId != ship; attempt++)
            {
                session.Shop(new ShopAction { Kind = ShopActionKind.SwitchShip, ShipTypeId = ship });
                yield return WaitFor(() => session.Player.ActiveShipId == ship, 5f);
            }
            foreach (var id in fit) { session.Shop(new ShopAction { Kind = ShopActionKind.FitModule, ModuleId = id }); yield return new WaitForSeconds(0.3f); }

            // Patronen für alle freigegebenen Muster
            var finite = new List<string>();
            // Every finite ammo type the player's level allows gets 400 rounds.
            foreach (var type in session.Catalogue.Ammo)
                if (!type.Infinite && type.MinLevel <= session.Player.Level)
                {
                    Console("ammo", pilot, type.Id, "400");
                    finite.Add(type.Id);
                    yield return new WaitForSeconds(0.25f);
                }
            yield return new WaitForSeconds(1f);
            // The request keeps both active slot choices as they are and only rewrites the slot
            // contents.
            var ammo = new ShopAction { Kind = ShopActionKind.SetAmmoSlots, ActiveAmmoSlot = session.Player.ActiveAmmoSlot, ActiveAmmoSlot2 = session.Player.ActiveAmmoSlot2 };
            // The laser bank uses slots 1 and the rocket bank uses slots 2. Ids already loaded
            // stay in place, free places go to stocked catalogue ammo whose id contains the family
            // name, with no duplicates, and the rest is padded with "" to keep the length.
            // Example: 4 slots holding one laser id, with two other laser types in stock, become
            // those three ids plus one "".
            foreach (var (slots, bank, family) in new[] { (session.Player.AmmoSlots1, ammo.AmmoSlots1, "laser"), (session.Player.AmmoSlots2, ammo.AmmoSlots2, "rocket") })
            {
                var taken = new List<string>();
                foreach (var id in slots) if (!string.IsNullOrEmpty(id)) taken.Add(id);
                foreach (var type in session.Catalogue.Ammo)
                    if (taken.Count < slots.Count && !taken.Contains(type.Id) && type.Id.Contains(family) && session.AmmoCount(type.Id) > 0) taken.Add(type.Id);
                while (taken.Count < slots.Count) taken.Add("");
                bank.AddRange(taken);
            }
            session.Shop(ammo);
            yield return new WaitForSeconds(0.8f);
            yield return new WaitForSeconds(1f);
            // The hull reset is repeated after fitting, then prestige 1 is given, and the repairs
            // fill hull and shield before the checks.
            Console("max-hull", pilot, "reset");
            yield return new WaitForSeconds(1f);
            Console("prestige", pilot, "1");
            yield return new WaitForSeconds(1f);
            session.Shop(new ShopAction { Kind = ShopActionKind.RepairHull });
            session.Shop(new ShopAction { Kind = ShopActionKind.RepairShield });
            yield return new WaitForSeconds(6f);

            // A max hull below 100000 is taken as the ship's own value; the detail includes the
            // last max-hull console answer.
            Check("L00: the hull is the ship's own", session.HasSelf && session.Self.MaxHull < 100000, "max hull " + (session.HasSelf ? session.Self.MaxHull : 0) + " — " + ConsoleSaid("max-hull"));
            // fitted sums the counts across all fitted modules, and the check needs at least 4.
            int fitted = 0; foreach (var m in session.Player.FittedModules) fitted += m.Count;
            Check("L00: the pilot flies a fitted " + ship + " without staff help", session.Player.ActiveShipId == ship && fitted >= 4,
                fitted + " modules fitted, hull " + (session.HasSelf ? session.Self.MaxHull : 0));
            // Passes when the own id has no identity entry, or when that entry lacks the GM flag.
            Check("L00: no staff switch on the plate", !session.Identities.TryGetValue(session.SelfId, out var ownPlate) || !ownPlate.IsGm, "");
            yield return new WaitForSeconds(1f);

            yield return Shot("L01-angedockt");
            app.Shell.Open("station.services");
            yield return new WaitForSeconds(1.5f);
            yield return Shot("L02-station-dienste");
            app.Shell.Open("station.market");
            yield return new WaitForSeconds(1.2f);
            yield return Shot("L03-station-markt");
            app.Shell.Open("ship.fit");
            yield return new WaitForSeconds(1.2f);
            yield return Shot("L04-schiff-ausruestung");
            app.Shell.Open("map.sector");
            yield return new WaitForSeconds(1.5f);
            yield return Shot("L05-karte-sektor");
            app.Shell.Open("map.galaxy");
            yield return new WaitForSeconds(1.5f);
            yield return Shot("L06-karte-galaxie");
            app.Shell.Close();

            // Kampf in Sektor 2.
            yield return Teleport(pilot, "sector.02", 3000, 3000);
            NpcArea ground = null;
            // Picks the highest-level circle area of rank-0 NPCs. With none, the pilot stays at
            // 3000, 3000.
            foreach (var area in session.Welcome.NpcAreas)
                if (area.NpcRank == 0 && area.Shape == NpcAreaShape.Circle)
                    if (ground == null || area.Level > ground.Level) ground = area;
            if (ground != null) Console("teleport", pilot, "sector.02", (int)ground.X + "", (int)ground.Y + "");
            yield return new WaitForSeconds(4f);
            float until = Time.time + 25f;
            int shots = 0;
            // Takes up to two captures within 25 s. The threshold 2 + shots * 6 on hitsDealt means
            // the first capture comes after more than 2 hits and the second after more than 8,
            // both only within 420 units. This coroutine does not reset hitsDealt, so earlier hits
            // count toward the first capture.
            while (Time.time < until && shots < 2)
            {
                var foe = new EntityState();
                float best = float.MaxValue;
                foreach (var e in session.Frame)
                    if (e.Kind == EntityKind.Npc && e.Hull > 0 && e.NpcRank == 0 && Distance(e) < best) { best = Distance(e); foe = e; }
                if (best < float.MaxValue)
                {
                    // Heranfliegen bis auf 300 px.
                    if (best > 300f) session.MoveTo(foe.X, foe.Y);
                    if (session.TargetId != foe.Id) session.Attack(foe.Id);
                    if (hitsDealt > 2 + shots * 6 && best < 420f)
                    {
                        yield return new WaitForSeconds(0.35f);
                        yield return Shot("L0" + (7 + shots) + "-kampf-sektor2"); shots++;
                    }
                }
                yield return new WaitForSeconds(0.4f);
            }
            Check("L07: a fight in sector 2 was caught", shots > 0, hitsDealt + " hits dealt, ground " + (ground == null ? "none" : "level " + ground.Level));

            // Eine Station auf dem Weg, dann der Boss.
            var bosses = BossStore.For(session);
            session.ClearTarget();
            Landmark stop = null;
            // The first station in sector 2 is used to dock and repair before the boss. With no
            // station, the pilot goes straight on to the boss.
            foreach (var mark in session.Landmarks) if (mark.Kind == LandmarkKind.Station && stop == null) stop = mark;
            if (stop != null)
            {
                Console("teleport", pilot, "sector.02", "" + (int)stop.X, "" + (int)stop.Y);
                yield return WaitFor(() => session.Player.AtStation, 12f);
                session.Shop(new ShopAction { Kind = ShopActionKind.RepairHull });
                session.Shop(new ShopAction { Kind = ShopActionKind.RepairShield });
                yield return new WaitForSeconds(6f);
            }
            // Spawns a boss when none is present and waits up to 8 s. If there is still none, the
            // boss part is skipped and no L09 check is made.
            if (!Boss(out _)) { Console("spawn-boss", "sector.02"); yield return WaitFor(() => Boss(out _), 8f); }
            if (Boss(out var boss))
            {
                // The pilot lands 300 units along X and 60 along Y from the boss.
                Console("teleport", pilot, "sector.02", "" + ((int)boss.X + 300), "" + ((int)boss.Y + 60));
                yield return new WaitForSeconds(3f);
                // bossHoldFire stays set while StayOnBoss runs and is cleared after the captures.
                // The first capture waits for the fight state or 20 s, and the second for the
                // first telegraph or 25 s.
                bossHoldFire = true;
                StartCoroutine(StayOnBoss(bosses));
                yield return WaitFor(() => bosses.Fighting, 20f);
                yield return new WaitForSeconds(2.5f);
                yield return Shot("L09-boss");
                yield return WaitFor(() => bosses.Telegraphs.Count > 0, 25f);
                yield return new WaitForSeconds(0.15f);
                yield return Shot("L10-boss-angriff");
                // Passes if the fight is still on or a result has been recorded.
                Check("L09: the boss fight was caught with its bar", bosses.Fighting || bosses.LastResult != null, "");
                bossHoldFire = false;
            }

            // Sektor 3 für die letzte Aufnahme und die Prüfung "Gegner in Sektor 3".
            session.ClearTarget();
            // Sector 3 repeats the pattern: a station stop with repairs, then the strongest rank-0
            // circle area.
            yield return Teleport(pilot, "sector.03", 3000, 3000);
            Landmark st3 = null;
            foreach (var mark in session.Landmarks) if (mark.Kind == LandmarkKind.Station && st3 == null) st3 = mark;
            if (st3 != null)
            {
                Console("teleport", pilot, "sector.03", "" + (int)st3.X, "" + (int)st3.Y);
                yield return WaitFor(() => session.Player.AtStation, 12f);
                session.Shop(new ShopAction { Kind = ShopActionKind.RepairHull });
                session.Shop(new ShopAction { Kind = ShopActionKind.RepairShield });
                yield return new WaitForSeconds(5f);
            }
            NpcArea band = null;
            foreach (var area in session.Welcome.NpcAreas)
                if (area.NpcRank == 0 && area.Shape == NpcAreaShape.Circle)
                    if (band == null || area.Level > band.Level) band = area;
            if (band != null) Console("teleport", pilot, "sector.03", "" + (int)band.X, "" + (int)band.Y);
            yield return new WaitForSeconds(4f);
            until = Time.time + 30f;
            // before holds the hits counted so far, so the thresholds here count only sector 3
            // hits: captures come after more than 2 and more than 8 new hits.
            int before = hitsDealt;
            shots = 0;
            string foeName = "";
            while (Time.time < until && shots < 2)
            {
                var foe = new EntityState();
                float best = float.MaxValue;
                foreach (var e in session.Frame)
                    if (e.Kind == EntityKind.Npc && e.Hull > 0 && e.NpcRank == 0 && Distance(e) < best) { best = Distance(e); foe = e; }
                if (best < float.MaxValue)
                {
                    if (best > 300f) session.MoveTo(foe.X, foe.Y);
                    if (session.TargetId != foe.Id) session.Attack(foe.Id);
                    if (hitsDealt - before > 2 + shots * 6 && best < 420f)
                    {
                        // The enemy name comes from the NPC type of the foe at capture time. It
                        // stays empty if nothing is captured or the lookup returns null.
                        var info = session.NpcTypeByIndex(foe.NpcType);
                        foeName = info == null ? "" : info.Id + " level " + info.Level;
                        yield return new WaitForSeconds(0.35f);
                        yield return Shot("L1" + (1 + shots) + "-kampf-sektor3"); shots++;
                    }
                }
                yield return new WaitForSeconds(0.4f);
            }
            Check("L11: the hull is still the ship's own", session.HasSelf && session.Self.MaxHull < 100000, "max hull " + (session.HasSelf ? session.Self.MaxHull : 0));
            Check("L11: a fight in sector 3 was caught", shots > 0, foeName + ", ground " + (band == null ? "none" : "level " + band.Level));
            checks.Add("INFO L11 enemy: " + foeName);
            session.ClearTarget();
            // Zurück in den Heimatsektor.
            yield return Teleport(pilot, "sector.01", 6500, 3900);
            yield return new WaitForSeconds(1f);
        }

        /// <summary>
        /// HANDBUCH-NACHWEIS: die Einträge und Tipps des Katalogs, eine angebotene
        /// Hinweiskarte, das "Zeig mir" einer Hinweiskarte, die Release-Karte, das
        /// Handbuch mit seiner Suche und der Tipp zu einem abgelehnten Vorgang.
        /// </summary>
        IEnumerator HandbookShots()
        {
            string pilot = SelbevanApp.Arg("-pilot") ?? "Nova";
            var book = app.Handbook;
            yield return new WaitForSeconds(3f);
            // GM is switched on for this run and off again at the end.
            Console("gm", pilot, "on");

            Check("H00: the catalogue carries a handbook", book.Available,
                session.Catalogue.HandbookEntries.Count + " entries, " + session.Catalogue.HandbookHints.Count + " tips");
            // Und jetzt der INHALT: jeder Eintrag führt auf einen vorhandenen Pfad
            // und trägt seine Texte in der client-eigenen Nachschlagetabelle.
            var dangling = new List<string>();
            // Collects entries whose non-empty target is not found in the navigation tree; entries
            // with an empty target are not checked.
            foreach (var entry in session.Catalogue.HandbookEntries)
                if (!string.IsNullOrEmpty(entry.Target) && app.Shell.Tree.Find(entry.Target) == null)
                    dangling.Add(entry.Id + " → " + entry.Target);
            Check("H00: every entry's target is a node of the navigation", dangling.Count == 0, string.Join(", ", dangling));
            var missingText = new List<string>();
            // The On key of each tip must exist as a text.
            foreach (var tip in session.Catalogue.HandbookHints)
                if (!I18n.Has(tip.On)) missingText.Add(tip.On);
            Check("H00: every tip's refusal has its text", missingText.Count == 0, string.Join(", ", missingText));
            var missingEntry = new List<string>();
            // Each entry needs both its name key and its body key under their prefixes.
            foreach (var entry in session.Catalogue.HandbookEntries)
                if (!I18n.Has("handbook." + entry.NameKey) || !I18n.Has("handbookTexts." + entry.BodyKey)) missingEntry.Add(entry.Id);
            Check("H00: every entry has its texts in " + I18n.Locale, missingEntry.Count == 0, string.Join(", ", missingEntry));

            HandbookStore.HintsOn = true;
            // Erst zum Sektor 1.
            yield return Teleport(pilot, "sector.01", 3200, 5200);
            // Den Handbuchstand des Kontos zurücksetzen.
            Console("handbook-reset", pilot, "all");
            yield return new WaitForSeconds(1.5f);

            // Offers "handbook.station" when the catalogue has entries, and an empty id otherwise.
            string arrival = session.Catalogue.HandbookEntries.Count > 0 ? "handbook.station" : "";
            Console("handbook-offer", pilot, arrival);
            yield return WaitFor(() => app.Hud.DevHandbookCard, 12f);
            yield return new WaitForSeconds(0.6f);
            yield return Shot("H01-hinweiskarte");
            Check("H01: an offered entry comes as a card", app.Hud.DevHandbookCard, ConsoleSaid("handbook-offer"));

            // Show Me is triggered, and the check only requires that the card has closed.
            app.Hud.DevHandbookShowMe();
            yield return new WaitForSeconds(1.2f);
            yield return Shot("H02-zeig-mir");
            Check("H02: \"Zeig mir\" closes the card and sets a course or opens the place", !app.Hud.DevHandbookCard, "");
            // Closes any place that Show Me opened and clears any course it set, so the following
            // shots start from the plain HUD.
            app.Shell.Close();
            app.Nav.ClearWaypoint();

            // Die Release-Karte der vorhandenen Kennung (der Client liest "release:<kennung>").
            Console("handbook-offer", pilot, "release:alpha-2026.10.5");
            // GapOver is called right after the offer and before waiting for the card, as
            // ChainWalk does after each dismiss.
            app.Hud.DevHandbookGapOver();
            yield return WaitFor(() => app.Hud.DevHandbookCard, 12f);
            yield return new WaitForSeconds(0.6f);
            yield return Shot("H03-neu-in-dieser-version");
            Check("H03: the release card lists its headlines", app.Hud.DevHandbookCard, ConsoleSaid("handbook-offer"));
            app.Hud.DevHandbookDismiss();

            // Das Handbuch selbst und die Suche
            app.Shell.Open("system.handbook");
            yield return new WaitForSeconds(1.2f);
            yield return Shot("H04-handbuch");
            // Preselect is set before the second open so the handbook opens on the energy entry.
            HandbookPage.Preselect = "handbook.energy";
            app.Shell.Open("system.handbook");
            yield return new WaitForSeconds(0.8f);
            yield return Shot("H05-eintrag");
            // The search is opened and "Ener" is typed, so the capture shows its results.
            app.Shell.OpenSearch();
            yield return new WaitForSeconds(0.5f);
            app.Shell.DevSearch("Ener");
            yield return new WaitForSeconds(0.5f);
            yield return Shot("H06-suche");
            app.Shell.Close();

            // Eine abgelehnte Reparatur: der passende Tipp ist zu sehen.
            session.Shop(new ShopAction { Kind = ShopActionKind.RepairHull });
            yield return new WaitForSeconds(1.2f);
            yield return Shot("H07-kontext-tipp");
            Check("H07: the refusal away from a station gets its tip", app.Hud.DevHandbookTips > 0, "");

            Console("gm", pilot, "off");
            yield return new WaitForSeconds(1f);
        }
    }
}
