/*
 * Coroutines that drive the game through scripted runs. Two of them, PlateShots and BossSplit,
 * stage nameplate and boss-fight scenes through console commands and take screenshots. The rest
 * are helpers for flying, docking, trading, taking portals and hunting NPCs. The helpers share
 * session state and write short progress notes into stepNote. Alive is called inside the flying
 * loops so a death pauses them, and Hunt calls DockAndTrade and FlyNear in turn. BossSplit starts
 * StayOnBoss alongside itself, and the two coordinate through the bossHoldFire field.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// Takes the game over for a scripted run, for one pilot or two: console commands, flying,
    /// fighting, docking and portals, with screenshots along the way.
    ///
    /// Each run reports along the way, and a death or a boss happens where the game decides
    /// it: the checks are judged afterwards, not by this code.
    /// </summary>
    public partial class AutoPilot : MonoBehaviour
    {
        /// <summary>
        /// Walks through a fixed series of screenshots, ending back in sector.01 with gm off and
        /// max hull reset. When buddy is empty, the stranger, group, clan, edge-of-view and PvP
        /// scenes are skipped, and only the own-ship, crowd, target and boss shots remain.
        /// </summary>
        IEnumerator PlateShots()
        {
            // The pilot falls back to "Nova" when the -pilot argument is missing. The buddy falls
            // back to an empty string, and every two-pilot step tests buddy.Length, so a missing
            // -buddy-name turns those steps off.
            string pilot = SelbevanApp.Arg("-pilot") ?? "Nova";
            string buddy = SelbevanApp.Arg("-buddy-name") ?? "";

            yield return new WaitForSeconds(3f);
            Console("gm", new[] { pilot, "off" });
            yield return Teleport(pilot, "sector.01", 3200, 5200);
            Console("max-hull", new[] { pilot, "reset" });
            yield return new WaitForSeconds(1f);
            yield return Shot("N01-eigen-sichere-zone");

            float sight = session.Welcome.ViewRadius > 0 ? (float)session.Welcome.ViewRadius : 600f;
            if (buddy.Length > 0)
            {
                // A stranger in reach, then a group member, a clan member, and one on the edge
                // of the view field.
                if (session.Group != null && session.Group.InGroup)
                {
                    // Leaves any current group first, so the buddy appears as an unrelated pilot
                    // in the N02 shot.
                    session.Send(new ClientMessage
                    {
                        GroupAction = new GroupAction { Kind = GroupActionKind.Leave },
                    });
                    yield return new WaitForSeconds(1.5f);
                }
                // Coordinates are cut to integers before being turned into console arguments. The
                // buddy lands 150 and 60 units from the own ship.
                Console("teleport", new[] { buddy, "sector.01",
                    ((int)session.Self.X + 150).ToString(), ((int)session.Self.Y + 60).ToString() });
                yield return new WaitForSeconds(3.5f);
                yield return Shot("N02-fremder-pilot");

                session.Send(new ClientMessage { GroupAction = new GroupAction
                {
                    Kind = GroupActionKind.Invite, TargetName = buddy } });
                // The shot after this wait is taken whether or not the group reached two members
                // within the 10-second limit.
                yield return WaitFor(() => session.Group != null && session.Group.InGroup
                                           && session.Group.Members.Count >= 2, 10f);
                yield return new WaitForSeconds(1f);
                yield return Shot("N03-gruppenmitglied");

                if (session.Clan == null || !session.Clan.InClan)
                {
                    session.Send(new ClientMessage { ClanAction = new ClanAction {
                        Kind = ClanActionKind.Create, Name = "Autopilot Crew", Tag = "APC" } });
                    yield return WaitFor(() => session.Clan != null && session.Clan.InClan, 8f);
                }
                if (session.Clan != null && session.Clan.InClan)
                {
                    // Uses the first crest shape and colour in the catalogue, or an empty string
                    // when the catalogue lists none.
                    session.Send(new ClientMessage { ClanAction = new ClanAction {
                        Kind = ClanActionKind.SetCrest,
                        CrestShape = session.Catalogue.ClanCrestShapes.Count > 0
                            ? session.Catalogue.ClanCrestShapes[0] : "",
                        CrestColor = session.Catalogue.ClanCrestColors.Count > 0
                            ? session.Catalogue.ClanCrestColors[0] : "" } });
                    Console("clan-add-member", new[] { buddy, session.Clan.ClanTag });
                    yield return new WaitForSeconds(3f);
                    yield return Shot("N04-clanmitglied");
                }
                // The group is left before the edge-of-view shot, while the buddy stays in the
                // clan.
                session.Send(new ClientMessage { GroupAction = new GroupAction
                {
                    Kind = GroupActionKind.Leave } });
                Console("teleport", new[] { buddy, "sector.01",
                    ((int)(session.Self.X + sight * 0.62f)).ToString(),
                    ((int)(session.Self.Y - sight * 0.18f)).ToString() });
                yield return new WaitForSeconds(3.5f);
                yield return Shot("N05-pilot-am-sichtrand");
            }

            // GM mode is switched on for the N06 shot and stays on for the rest of the run until
            // the end, apart from the staff-badge shot.
            Console("gm", new[] { pilot, "on" });
            yield return new WaitForSeconds(1.5f);
            yield return Shot("N06-eigen-gm");

            // The badge is switched on before GM is switched off, so the N10 shot shows the badge
            // without the GM state; both are then put back.
            Console("staff-badge", new[] { pilot, "on" });
            Console("gm", new[] { pilot, "off" });
            yield return new WaitForSeconds(2f);
            yield return Shot("N10-eigen-staff-marke");
            Console("staff-badge", new[] { pilot, "off" });
            Console("gm", new[] { pilot, "on" });

            // PvP: on a PvP sector the server declares the other pilot hostile. The hostility
            // is confirmed from the wire, not assumed from the zone.
            yield return Teleport(pilot, "sector.02", 2600, 2200);
            if (buddy.Length > 0)
            {
                // The two pilots get different prestige values before they meet on the PvP sector.
                Console("prestige", new[] { buddy, "800" });
                Console("prestige", new[] { pilot, "2500" });
                // A member of the own clan is friendly on a PvP sector.
                if (session.Clan != null && session.Clan.InClan)
                    Console("clan-remove-member", new[] { buddy, session.Clan.ClanTag });
                Console("teleport", new[] { buddy, "sector.02",
                    ((int)session.Self.X + 160).ToString(), ((int)session.Self.Y + 70).ToString() });
                // Hull up so that a failed attack shows as damage and not as a finished fight.
                Console("max-hull", new[] { buddy, "500000" });
                yield return new WaitForSeconds(4f);
                yield return Shot("N11-pvp-angreifbarer-pilot");

                // Set when any known identity is hostile, not only the buddy's.
                bool hostile = false;
                foreach (PlayerIdentity id in session.Identities.Values)
                    if (id.Relation == PlayerRelation.Hostile) hostile = true;

                // Every rank symbol over the own ship.
                foreach (string symbol in new[] { "iron", "gold", "ruby", "diamond" })
                {
                    Nameplate.ProofRank = symbol;
                    yield return new WaitForSeconds(0.4f);
                    yield return Shot("N12-rang-" + symbol);
                }
                Nameplate.ProofRank = null;

                // Passes only when a hostile identity was seen and the session reports PvP
                // enabled; the detail text carries the console's last answer to prestige.
                Check("N11: in a PvP sector the server calls the other pilot hostile",
                    hostile && session.PvpEnabled,
                    "pvp " + session.PvpEnabled + " — " + ConsoleSaid("prestige"));
                // Sends the buddy back to sector.01 and drops both prestige values to 1 after the
                // PvP scene.
                Console("teleport", new[] { buddy, "sector.01", "3300", "5200" });
                Console("prestige", new[] { buddy, "1" });
                Console("prestige", new[] { pilot, "1" });
            }

            // Crowd, elite, boss in one view.
            Console("spawn-npcs", new[] { "12", "npc.raider", pilot });
            Console("spawn-elite", new[] { "sector.02", pilot });
            yield return new WaitForSeconds(3f);
            yield return Shot("N07-gegner-gedraenge");

            // Target the first living enemy for the shot.
            foreach (EntityState e in session.Frame)
                if (e.Kind == EntityKind.Npc && e.Hull > 0) { session.Attack(e.Id); break; }
            // The attack set just above goes to the first living NPC in frame order, not the
            // nearest; with no NPC in the frame, no target is set.
            yield return new WaitForSeconds(1.5f);
            yield return Shot("N08-gegner-ziel");
            // Drops the target after the shot so it does not carry into the boss scene.
            session.ClearTarget();

            // A boss is spawned only when none is in the frame. The second Boss call refreshes the
            // out value, and if the spawn did not show within 8 seconds the N09 shot is skipped.
            if (!Boss(out EntityState boss))
            {
                Console("spawn-boss", new[] { "sector.02" });
                yield return WaitFor(() => Boss(out _), 8f);
            }
            if (Boss(out boss))
            {
                // Places the pilot 260 and 120 units from the boss's position.
                Console("teleport", new[] { pilot, "sector.02",
                    ((int)boss.X + 260).ToString(), ((int)boss.Y + 120).ToString() });
                yield return new WaitForSeconds(3f);
                yield return Shot("N09-boss");
            }

            // Disbands the clan before returning the pilot to the same end spot that BossSplit
            // uses.
            if (session.Clan != null && session.Clan.InClan)
                Console("clan-disband", new[] { session.Clan.ClanTag });
            yield return Teleport(pilot, "sector.01", 6500, 3900);
            Console("max-hull", new[] { pilot, "reset" });
            Console("gm", new[] { pilot, "off" });
            yield return new WaitForSeconds(1f);
        }

        /// <summary>
        /// Drives a boss through its split. It finds or spawns the boss, places both pilots beside
        /// it, and lets StayOnBoss hold it at low damage until a status arrives. It then forces
        /// phase three until a twin appears, fights until one half is held, then kills the rest and
        /// checks the report. Each stage ends in a screenshot and a Check.
        /// </summary>
        IEnumerator BossSplit()
        {
            string pilot = SelbevanApp.Arg("-pilot") ?? "Nova";
            string buddy = SelbevanApp.Arg("-buddy-name") ?? "";
            // This store's Fighting, Status and LastResult are read by both this coroutine and
            // StayOnBoss.
            BossStore bosses = BossStore.For(session);

            yield return new WaitForSeconds(3f);
            Console("gm", new[] { pilot, "off" });
            yield return Teleport(pilot, "sector.04", 9000, 4000);
            if (!Boss(out EntityState boss0))
            {
                Console("spawn-boss", new[] { "sector.04" });
                yield return WaitFor(() => Boss(out _), 8f);
            }
            bool found = Boss(out boss0);
            Check("split: the boss is in the frame", found, ConsoleSaid("spawn-boss"));
            if (!found) yield break;

            // The pilot and the buddy on either side of the boss.
            Console("teleport", new[] { pilot, "sector.04",
                ((int)boss0.X + 320).ToString(), ((int)boss0.Y).ToString() });
            // The buddy goes 320 units to the other side of the boss and gets raised hull before
            // the wait.
            if (buddy.Length > 0)
            {
                Console("teleport", new[] { buddy, "sector.04",
                    ((int)boss0.X - 320).ToString(), ((int)boss0.Y).ToString() });
                Console("max-hull", new[] { buddy, "500000" });
                Console("hull", new[] { buddy, "500000" });
            }
            yield return new WaitForSeconds(3f);
            // Again after the arrival above, for a longer fight.
            Console("max-hull", new[] { pilot, "500000" });
            Console("hull", new[] { pilot, "500000" });
            Console("max-speed", new[] { pilot, "1400" });
            if (buddy.Length > 0)
            {
                Console("max-hull", new[] { buddy, "500000" });
                Console("hull", new[] { buddy, "500000" });
            }

            // With bossHoldFire set, StayOnBoss attacks only while Mathf.Repeat(Time.time, 12f) is
            // below 1.1: about 1.1 seconds in every 12. For example, at Time.time 25.0 the value
            // is 1.0 and it attacks; at 26.0 it is 2.0 and it does not.
            bossHoldFire = true;
            // Runs in parallel with this coroutine until the store's LastResult changes or the
            // session leaves Playing.
            StartCoroutine(StayOnBoss(bosses));

            yield return WaitFor(() => bosses.Fighting, 25f);

            yield return new WaitForSeconds(1.5f);
            yield return Shot("S01-leiste");
            // With two pilots, waits a further 8 seconds before checking the status.
            if (buddy.Length > 0) yield return new WaitForSeconds(8f);
            Check("split: the life bar comes from BossStatus", bosses.Fighting,
                bosses.Fighting ? bosses.BossName + " phase " + bosses.Status.Phase + "/"
                                 + bosses.Status.PhaseCount : "no status");
            // Sends boss-phase at most three times, and only while there is no status or
            // TwinEntityId is still 0. With the 7-second waits, that is at most about 21 seconds.
            for (int attempt = 0; attempt < 3
                 && (!bosses.Fighting || bosses.Status.TwinEntityId == 0); attempt++)
            {
                // Jump the boss to phase three, where it splits.
                Console("boss-phase", new[] { "sector.04", "3" });
                yield return WaitFor(() => bosses.Fighting && bosses.Status.TwinEntityId != 0, 7f);
            }

            // Both halves in the status first, and only then the screenshot.
            yield return new WaitForSeconds(1.2f);
            yield return Shot("S02-geteilt");
            Check("split: the second half has its own bar",
                bosses.Fighting && bosses.Status.TwinEntityId != 0,
                bosses.Fighting ? "twin " + bosses.Status.TwinHull + "/" + bosses.Status.TwinMaxHull
                                   + " — " + ConsoleSaid("boss-phase")
                                 : "no status");

            // Full fire is released for StayOnBoss, and GM mode is on while fighting. The loop
            // ends after 25 seconds, when the fight ends, when either half is held, or when Boss
            // no longer finds a boss.
            bossHoldFire = false;
            Console("gm", new[] { pilot, "on" });
            float heldBy = Time.time + 25f;
            while (Time.time < heldBy && bosses.Fighting
                && !bosses.Status.BossHeld && !bosses.Status.TwinHeld && Boss(out boss0))
            {
                // Closes in only when farther than 330 units. The target is cleared and set again
                // on each 0.8-second pass.
                if (Distance(boss0) > 330f) session.MoveTo(boss0.X, boss0.Y);
                session.ClearTarget();
                session.Attack(boss0.Id);
                yield return new WaitForSeconds(0.8f);
            }
            Console("gm", new[] { pilot, "off" });
            yield return new WaitForSeconds(0.8f);
            yield return Shot("S03-gehalten");
            Check("split: a half that fell first is shown as held",
                bosses.Fighting && (bosses.Status.BossHeld || bosses.Status.TwinHeld),
                bosses.Fighting ? "boss held " + bosses.Status.BossHeld
                                   + ", twin held " + bosses.Status.TwinHeld
                                 : "fight over: " + (bosses.LastResult != null));

            Console("gm", new[] { pilot, "on" });
            float killBy = Time.time + 40f;
            // Runs for at most 40 seconds, until a result arrives or the fight ends.
            while (Time.time < killBy && bosses.LastResult == null && bosses.Fighting)
            {
                // When the boss half is held, the twin is the one left to attack; otherwise the
                // boss entity is. Only an entity currently in the frame is attacked.
                ulong rest = bosses.Status.BossHeld ? bosses.Status.TwinEntityId
                                                    : bosses.Status.BossEntityId;
                foreach (EntityState e in session.Frame)
                    if (e.Id == rest)
                    {
                        if (Distance(e) > 330f) session.MoveTo(e.X, e.Y);
                        session.ClearTarget();
                        session.Attack(e.Id);
                    }
                yield return new WaitForSeconds(0.8f);
            }
            // Gives the result up to 6 more seconds after the kill loop.
            yield return WaitFor(() => bosses.LastResult != null, 6f);
            yield return new WaitForSeconds(1f);
            yield return Shot("S04-bericht");
            // Requires the boss report to be open as well as a stored result; the detail text
            // gives the number of entries.
            Check("split: both halves fell and the report opened", app.BossReport.IsOpen
                  && bosses.LastResult != null,
                bosses.LastResult != null ? bosses.LastResult.Entries.Count + " pilots on the report"
                                          : "no result");
            // With two pilots the report has to list both.
            if (buddy.Length > 0)
                Check("split: the report lists both pilots", bosses.LastResult != null
                      && bosses.LastResult.Entries.Count >= 2,
                    bosses.LastResult != null ? bosses.LastResult.Entries.Count + " entries"
                                              : "no result");

            // Closes the report and restores the pilot's position, hull, speed and GM state.
            app.BossReport.Close();
            yield return Teleport(pilot, "sector.01", 6500, 3900);
            Console("max-hull", new[] { pilot, "reset" });
            Console("max-speed", new[] { pilot, "reset" });
            Console("gm", new[] { pilot, "off" });
            yield return new WaitForSeconds(1f);
        }

        /// The nearest landmark that fits, or null when none does or the own ship is not known.
        Landmark NearestLandmark(Predicate<Landmark> fits)
        {
            // Compares squared distances, so no square root is needed. The HasSelf test sits
            // inside the loop, so without an own ship nothing is picked and null is returned. On
            // equal distance the earlier landmark is kept.
            Landmark nearest = null;
            double best = double.MaxValue;
            foreach (Landmark lm in session.Landmarks)
            {
                if (!fits(lm) || !session.HasSelf) continue;
                double dx = lm.X - session.Self.X, dy = lm.Y - session.Self.Y;
                double dist = dx * dx + dy * dy;
                if (dist < best) { best = dist; nearest = lm; }
            }
            return nearest;
        }

        /// Waits out a death: counts it, notes it and waits for the respawn.
        IEnumerator Alive()
        {
            // Returns at once when alive. Otherwise it counts one death, notes it, waits up to 25
            // seconds for the respawn and then 1.5 seconds more.
            if (session.SelfAlive) yield break;
            playDeaths++;
            stepNote += "died; ";
            yield return WaitFor(() => session.SelfAlive, 25f);
            yield return new WaitForSeconds(1.5f);
        }

        /// <summary>
        /// Reissues MoveTo every 0.6 seconds until the ship is within range, the until time passes,
        /// or stop returns true. The range test is squared: a range of 60 means a squared distance
        /// under 3600. Without an own ship it retries every half second.
        /// </summary>
        IEnumerator FlyNear(double x, double y, float range, float until, Func<bool> stop = null)
        {
            while (Time.time < until && (stop == null || !stop()))
            {
                yield return Alive();
                if (!session.HasSelf) { yield return new WaitForSeconds(0.5f); continue; }

                double dx = x - session.Self.X, dy = y - session.Self.Y;
                if (dx * dx + dy * dy < range * range) yield break;
                session.MoveTo(x, y);
                yield return new WaitForSeconds(0.6f);
            }
        }

        /// <summary>
        /// Docks at the nearest (or the named) station, sells the cargo, repairs hull and shield,
        /// buys and boards a better ship when there is money for it, and fits the best affordable
        /// laser and shield module.
        /// </summary>
        IEnumerator DockAndTrade(float until, string stationId = "", bool sell = true)
        {
            // An empty stationId accepts any station. Otherwise the id must match exactly or end
            // with the given text, so a short suffix is enough.
            Landmark station = NearestLandmark(lm => lm.Kind == LandmarkKind.Station
                && (stationId.Length == 0 || lm.Id == stationId || lm.Id.EndsWith(stationId)));
            if (station == null)
            {
                stepNote += "no station " + stationId + " in " + session.Welcome.SectorId + "; ";
                yield break;
            }

            session.ClearTarget();
            // Keeps steering at the station every 0.6 seconds until the player is docked or the
            // until time passes. A death is waited out inside the loop.
            while (Time.time < until && !session.Player.AtStation)
            {
                yield return Alive();
                session.MoveTo(station.X, station.Y);
                yield return new WaitForSeconds(0.6f);
            }
            if (!session.Player.AtStation)
            {
                stepNote += "did not reach the station; ";
                yield break;
            }
            stepNote += "docked at " + station.Id + "; ";

            // Cargo is sold only when selling is asked for and there is cargo; repairs follow
            // every time.
            if (sell && GameSession.CargoUnits(session.Player) > 0)
            {
                session.Shop(new ShopAction { Kind = ShopActionKind.Sell });
                yield return new WaitForSeconds(0.8f);
            }
            session.Shop(new ShopAction { Kind = ShopActionKind.RepairHull });
            yield return new WaitForSeconds(0.4f);
            session.Shop(new ShopAction { Kind = ShopActionKind.RepairShield });
            yield return new WaitForSeconds(0.4f);

            // When the active ship is not in the catalogue, current stays null, and any affordable
            // ship counts as better.
            ShipTypeInfo current = null;
            foreach (ShipTypeInfo ship in session.Catalogue.Ships)
                if (ship.Id == session.Player.ActiveShipId) current = ship;

            // Picks the most expensive ship that fits the level, is not premium, costs at most 70
            // percent of the money, is not owned, and costs more than the current one. With 10000
            // money the limit is 7000; with current at 3000 and candidates at 5000, 6500 and 8000,
            // the choice is 6500.
            ShipTypeInfo better = null;
            foreach (ShipTypeInfo ship in session.Catalogue.Ships)
            {
                if (ship.MinLevel > session.Player.Level || ship.Currency == Currency.Premium) continue;
                if (ship.Price > session.Player.Money * 0.7 || session.Player.OwnedShipIds.Contains(ship.Id)) continue;
                if (current != null && ship.Price <= current.Price) continue;
                if (better == null || ship.Price > better.Price) better = ship;
            }
            if (better != null)
            {
                session.Shop(new ShopAction { Kind = ShopActionKind.BuyShip, ShipTypeId = better.Id });
                yield return new WaitForSeconds(0.8f);
                session.Shop(new ShopAction { Kind = ShopActionKind.SwitchShip, ShipTypeId = better.Id });
                yield return new WaitForSeconds(1.2f);
                // The note is written only if the switch really took effect.
                if (session.Player.ActiveShipId == better.Id)
                    stepNote += "bought and boarded " + better.Id + "; ";
            }

            // Handles lasers, then shields. For each, it picks the highest-level module whose id
            // starts with module.laser_ or module.shield_, fits the level, is not premium, and
            // costs at most 60 percent of the money as it stands after any ship purchase.
            foreach (string kind in new[] { "laser", "shield" })
            {
                ModuleInfo best = null;
                foreach (ModuleInfo module in session.Catalogue.Modules)
                {
                    if (!module.Id.StartsWith("module." + kind + "_")) continue;
                    if (module.MinLevel > session.Player.Level || module.Currency == Currency.Premium) continue;
                    if (module.Price > session.Player.Money * 0.6) continue;
                    if (best == null || module.Level > best.Level) best = module;
                }
                if (best == null) continue;

                long owned = 0;
                foreach (OwnedModule o in session.Player.OwnedModules)
                    if (o.ModuleId == best.Id) owned = o.Count;
                long fitted = 0;
                foreach (FittedModule f in session.Player.FittedModules)
                    if (f.ModuleId == best.Id) fitted = f.Count;
                // A module that is already fitted is left alone. One that is not owned is bought
                // first, then fitted.
                if (fitted > 0) continue;

                if (owned == 0)
                {
                    session.Shop(new ShopAction { Kind = ShopActionKind.BuyModule, ModuleId = best.Id });
                    yield return new WaitForSeconds(0.6f);
                }
                session.Shop(new ShopAction { Kind = ShopActionKind.FitModule, ModuleId = best.Id });
                yield return new WaitForSeconds(0.6f);
            }
        }

        /// <summary>
        /// Flies through portals until the pilot is in the given sector; sector.01 and sector.03
        /// go by way of sector.02 when they have no direct portal.
        /// </summary>
        IEnumerator TakePortal(string sector, float until)
        {
            // Returns at once when already in the target sector. A direct portal is preferred.
            // From sector.01 or sector.03 without one, the portal to sector.02 is used instead.
            // When the pilot lands somewhere other than the target, the method calls itself from
            // the new sector with the same until time.
            if (session.Welcome.SectorId == sector) yield break;

            Landmark portal = NearestLandmark(lm => lm.Kind == LandmarkKind.Portal
                                                    && lm.DestinationSectorId == sector);
            if (portal == null)
            {
                string via = session.Welcome.SectorId == "sector.01" || session.Welcome.SectorId == "sector.03"
                    ? "sector.02" : "";
                portal = via.Length > 0
                    ? NearestLandmark(lm => lm.Kind == LandmarkKind.Portal && lm.DestinationSectorId == via)
                    : null;
                if (portal == null)
                {
                    stepNote += "no portal towards " + sector + " in " + session.Welcome.SectorId + "; ";
                    yield break;
                }
            }

            // The loop flies to within 60 units, giving each approach at most 8 seconds. It then
            // asks to enter and waits 1.5 seconds, repeating until the sector changes or time runs
            // out.
            string from = session.Welcome.SectorId;
            session.ClearTarget();
            while (Time.time < until && session.Welcome.SectorId == from)
            {
                yield return Alive();
                yield return FlyNear(portal.X, portal.Y, 60f, Mathf.Min(until, Time.time + 8f));
                session.EnterPortal(portal.Id);
                yield return new WaitForSeconds(1.5f);
            }
            yield return new WaitForSeconds(2.5f);

            // If the sector never changed, the note gives the reason from the last portal attempt,
            // or "no answer" when there was none.
            if (session.Welcome.SectorId == from)
            {
                EventStore events = EventStore.For(session);
                stepNote += "portal " + portal.Id + " did not take the pilot ("
                            + (events.LastPortalAttempt != null ? events.LastPortalAttempt.Reason : "no answer")
                            + "); ";
            }
            else if (session.Welcome.SectorId != sector)
                yield return TakePortal(sector, until);
        }

        /// <summary>
        /// Fights in one sector: flies to the danger zone or spawn area of the NPC type, attacks
        /// the nearest matching NPC of the frame, repeats, and retreats to a station to repair
        /// when the hull runs low.
        /// </summary>
        IEnumerator Hunt(string npcId, Func<bool> done, float until, bool withDrone = false)
        {
            // An empty npcId accepts any danger zone. Without a zone, the first NPC area whose
            // type matches is used instead.
            Landmark? zone = NearestLandmark(lm => lm.Kind == LandmarkKind.DangerZone
                                                   && (npcId.Length == 0 || lm.ResourceId == npcId));
            // A sector without a zone for the type: the area where it spawns instead.
            NpcArea? area = null;
            if (zone == null && npcId.Length > 0)
                foreach (NpcArea a in session.Welcome.NpcAreas)
                {
                    NPCInfo? ship = session.NpcTypeByIndex(a.NpcType);
                    if (ship != null && ship.Id == npcId && area == null) area = a;
                }
            // The goal is the area's centre. A circle uses its X and Y as they are; a rectangle
            // adds half its size, so X 1000 with Width 400 gives 1200. NaN marks that there is no
            // goal, and the flights to the goal and the circling are then skipped.
            float gx = zone != null ? (float)zone.X
                : area != null ? (float)(area.Shape == NpcAreaShape.Circle ? area.X : area.X + area.Width / 2d)
                : float.NaN;
            float gy = zone != null ? (float)zone.Y
                : area != null ? (float)(area.Shape == NpcAreaShape.Circle ? area.Y : area.Y + area.Height / 2d)
                : float.NaN;
            if (float.IsNaN(gx))
                stepNote += "no zone or area for " + npcId + " known in " + session.Welcome.SectorId
                            + ", looked around; ";
            else
                yield return FlyNear(gx, gy, 500f, until, done);

            float lastSeen = Time.time;
            while (Time.time < until && !done())
            {
                yield return Alive();
                if (!session.HasSelf) { yield return new WaitForSeconds(0.5f); continue; }

                // The ship counts as hurt below 40 percent of MaxHull, so below 2000 for a MaxHull
                // of 5000. A MaxHull of 0 never counts as hurt.
                bool hurt = session.Self.MaxHull > 0 && session.Self.Hull < session.Self.MaxHull * 0.4f;
                if (hurt)
                {
                    Landmark? station = NearestLandmark(lm => lm.Kind == LandmarkKind.Station);
                    if (station != null)
                    {
                        stepNote += "retreated to repair; ";
                        // The retreat sells cargo and repairs, for at most 90 seconds, then flies
                        // back to the goal before looking for targets again.
                        yield return DockAndTrade(Mathf.Min(until, Time.time + 90f), "", true);
                        if (!float.IsNaN(gx))
                            yield return FlyNear(gx, gy, 500f, until, done);
                        continue;
                    }
                    // No station and hurt: fight on.
                }

                // The nearest living NPC of the type, ranked ones left out.
                EntityState target = default(EntityState);
                // Only living, unranked NPCs are considered, and only those of the given type
                // unless npcId is empty. The nearest one by Distance wins.
                float nearest = float.MaxValue;
                foreach (EntityState e in session.Frame)
                {
                    if (e.Kind != EntityKind.Npc || e.Hull <= 0 || e.NpcRank != 0) continue;
                    NPCInfo? type = session.NpcTypeByIndex(e.NpcType);
                    if (npcId.Length > 0 && (type == null || type.Id != npcId)) continue;
                    float distance = Distance(e);
                    if (distance < nearest) { nearest = distance; target = e; }
                }

                // The ship moves only when the target is farther than 280 units, and the attack is
                // sent only when the target changed. The drone order is sent on every pass.
                if (nearest < float.MaxValue)
                {
                    lastSeen = Time.time;
                    if (nearest > 280f) session.MoveTo(target.X, target.Y);
                    if (session.TargetId != target.Id) session.Attack(target.Id);
                    if (withDrone) session.Send(new ClientMessage { DroneCommand = new DroneCommand
                        { Mode = DroneMode.Attack, TargetEntityId = target.Id } });
                }
                else if (!float.IsNaN(gx))
                {
                    // Nothing in sight: circle the zone until something spawns.
                    float ring = Time.time * 0.25f;
                    // Circles the goal at a radius of 450, turning 0.25 radians a second, so one
                    // lap takes about 25 seconds.
                    session.MoveTo(gx + Mathf.Cos(ring) * 450f,
                                   gy + Mathf.Sin(ring) * 450f);
                    // Notes a missing sighting once a minute; resetting lastSeen lets the note
                    // repeat every 60 seconds.
                    if (Time.time - lastSeen > 60f)
                    {
                        stepNote += "no " + npcId + " seen for a minute; ";
                        lastSeen = Time.time;
                    }
                }
                yield return new WaitForSeconds(0.6f);
            }
            // Drops the target when the hunt ends, whether it finished or ran out of time.
            session.ClearTarget();
        }

        /// <summary>
        /// Keeps the pilot within 330 units of the boss and attacks it every second, or in short
        /// bursts while bossHoldFire is set. It stops once LastResult differs from the reference
        /// held at start, so a finished fight ends it, or when the session leaves Playing.
        /// </summary>
        IEnumerator StayOnBoss(BossStore bosses)
        {
            BossResult round = bosses.LastResult;
            while (ReferenceEquals(bosses.LastResult, round) && session.Phase == SessionPhase.Playing)
            {
                if (Boss(out EntityState e))
                {
                    if (Distance(e) > 330f) session.MoveTo(e.X, e.Y);
                    session.ClearTarget();
                    if (!bossHoldFire || Mathf.Repeat(Time.time, 12f) < 1.1f) session.Attack(e.Id);
                }
                yield return new WaitForSeconds(1f);
            }
        }
    }
}
