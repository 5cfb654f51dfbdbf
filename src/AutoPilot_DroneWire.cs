/*
 * Runs a scripted end-to-end check of the client's drone features against a live server session,
 * as a hand-built enumerator whose yields (WaitForSeconds or enumerators from the owner's WaitFor,
 * Teleport, Shot and AskDrone) are meant for Unity's coroutine scheduler. Each MoveNext runs one
 * numbered step: it issues console commands or session actions, records W00 to W26 results through
 * owner.Check or owner.checks, takes screenshots, and names the next step; small helper methods
 * pick the next step where a branch or loop is needed. DroneWireScope holds the values that steps
 * hand to each other and the predicates passed to WaitFor, which read live session state on every
 * call. ConverterScope holds the converter profile-switch state, whose answer is kept on the
 * owner. The combat-event handler added in step 0 is removed only in step 73, and the message
 * handler added in step 61 only in step 66.
 */
using System.Linq;
using Priviria.V1;
using UnityEngine;

namespace Selbevan.Client
{
    public partial class AutoPilot : MonoBehaviour
    {
        private sealed partial class DroneWireSteps : System.Collections.Generic.IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable
        {
            /// <summary>
            /// Each case runs one step of the drone test, sets current to what the caller should wait
            /// on, and sets step to the case to resume at; returning false ends the run. Steps are
            /// resumed by number, so the helper methods below jump straight to a later case by
            /// setting step themselves.
            /// </summary>
            bool System.Collections.IEnumerator.MoveNext()
            {
                // step is set to -1 at the top of every case, so if a step throws before choosing
                // its next state, the next MoveNext hits the default branch and the run stops
                // instead of repeating the step.
                int state = step;
                AutoPilot owner = this.owner;
                switch (state)
                {
                    // Also reached for any step with no case, so MoveNext keeps returning false
                    // after step 73 has ended the run.
                    default:
                        return false;
                    case 0:
                        step = -1;
                        // A new scope per run; its methods become WaitFor conditions, so they see
                        // the session as it is when the runner polls them, not as it was here.
                        shared = new AutoPilot.DroneWireScope();
                        shared.owner = this.owner;
                        // Every console command in the run targets this pilot name, taken from the
                        // -pilot argument and defaulting to "Nova" when the argument is absent.
                        pilot = SelbevanApp.Arg("-pilot") ?? "Nova";
                        owner.plainPilot = true;
                        shared.droneHits = 0;
                        // Counting starts before any fight, so ChaseRaiders can stop early at the
                        // first drone hit and step 73 can decide whether W26 is checked at all.
                        owner.session.CombatEvents += shared.CountDroneHits;
                        owner.Console("max-hull", new string[] { pilot, "reset" });
                        // Teleport returns something to yield, so step 1 runs only once the runner
                        // has finished with it.
                        current = owner.Teleport(pilot, "sector.01", 900, 650);
                        step = 1;
                        return true;
                    case 1:
                        step = -1;
                        // Waits up to 20 seconds on the condition in CatalogueReady; after the timeout the
                        // run goes on anyway, and W00 reports whether the catalogue is ready.
                        current = owner.WaitFor(shared.CatalogueReady, 20f);
                        step = 2;
                        return true;
                    case 2:
                        step = -1;
                        // W00 reads DroneWire.Ready again rather than trusting the wait, because
                        // step 1 continues after its timeout whether or not the catalogue arrived.
                        owner.Check("W00: the server's catalogue has the rework", DroneWire.Ready(owner.session), "");
                        // Two of each of these three types are given to the pilot; step 3 then
                        // decides how many gunships and aegis are actually fitted.
                        foreach (string droneId in new string[] { "drone.gunship", "drone.aegis", "drone.scout" })
                        {
                            owner.Console("give-drone", new string[] { pilot, droneId, "2" });
                        }
                        current = new WaitForSeconds(1.5f);
                        step = 3;
                        return true;
                    case 3:
                    {
                        step = -1;
                        // If no catalogue ship matches IsActiveShip, the slot count is taken as 0.
                        ShipTypeInfo ship = owner.session.Catalogue.Ships.FirstOrDefault(shared.IsActiveShip);
                        // The slot count is kept in droneSlots because W01 in step 4 compares it
                        // with the bay's own slot count.
                        droneSlots = ship != null ? ship.DroneSlots : 0;
                        // The gunship count is clamped to 1..2 and kept one below the slot count
                        // where possible: slots 0 gives Max(1,-1)=1; slots 2 gives 1; slots 3
                        // gives 2; slots 5 gives Max(1,4)=4, clamped to 2.
                        owner.Console("set-drone-count", new string[] { pilot, "drone.gunship", System.Math.Min(2, System.Math.Max(1, droneSlots - 1)).ToString() });
                        // With two or more slots one aegis joins, so slots 2 ends at 1 gunship
                        // plus 1 aegis and slots 3 at 2 plus 1.
                        if (droneSlots >= 2)
                        {
                            owner.Console("set-drone-count", new string[] { pilot, "drone.aegis", "1" });
                        }
                        current = new WaitForSeconds(3f);
                        step = 4;
                        return true;
                    }
                    case 4:
                        step = -1;
                        // shared.wire stays null until this step, so no condition that reads wire
                        // may be waited on before step 4; step 1's CatalogueReady uses
                        // DroneWire.Ready instead.
                        shared.wire = DroneWire.For(owner.session);
                        // The INFO line records the active ship, its slot count, the fitted total
                        // and what ConsoleSaid reports for set-drone-count, so a W01 failure can
                        // be read from the log.
                        owner.checks.Add("INFO ship " + owner.session.Player.ActiveShipId + " slots " + droneSlots + ", fitted " + shared.wire.Bay.FittedTotal + ": " + owner.ConsoleSaid("set-drone-count"));
                        // W01 passes only when at least one drone is fitted and the bay's slot
                        // count equals the catalogue slot count read in step 3.
                        owner.Check("W01: the bay reads the fitted drones from the wire", shared.wire.Bay.FittedTotal >= 1 && shared.wire.Bay.Slots == droneSlots, shared.wire.Bay.FittedTotal + " fitted of " + shared.wire.Bay.Slots);
                        // The drone bay panel stays open through the formation steps and is closed
                        // by CloseFormationPanel.
                        owner.app.Shell.Open("ship.drones");
                        current = new WaitForSeconds(1.5f);
                        step = 5;
                        return true;
                    case 5:
                        step = -1;
                        current = owner.Shot("W01-bucht");
                        step = 6;
                        return true;
                    case 6:
                        step = -1;
                        // Hull is raised to 500000 before the raiders spawn so the ship lives
                        // through the chase; step 8 resets it.
                        owner.Console("max-hull", new string[] { pilot, "500000" });
                        owner.Console("hull", new string[] { pilot, "500000" });
                        owner.Console("spawn-npcs", new string[] { "2", "npc.raider", pilot });
                        // The chase window is ten seconds from now; ChaseRaiders ends it earlier
                        // once a drone hit has been counted.
                        chaseUntil = Time.time + 10f;
                        // ChaseRaiders sets current and step itself, so this case returns its
                        // result directly.
                        return ChaseRaiders();
                    case 7:
                        step = -1;
                        return ChaseRaiders();
                    case 8:
                        step = -1;
                        owner.session.ClearTarget();
                        owner.Console("max-hull", new string[] { pilot, "reset" });
                        // W02 needs at least two formations and at least two formation place
                        // entries in the bay.
                        owner.Check("W02: formations offered for the fitted count, with places", shared.wire.Bay.Formations.Count >= 2 && shared.wire.Bay.FormationPlaces.Count >= 2, string.Join(",", shared.wire.Bay.Formations));
                        // If no formation matches IsOtherFormation, pick stays empty; the formation steps are
                        // skipped and the panel is closed straight away.
                        shared.pick = shared.wire.Bay.Formations.Find(shared.IsOtherFormation) ?? "";
                        // An empty pick means the bay offered only the formation already in use.
                        if (shared.pick.Length <= 0)
                        {
                            return CloseFormationPanel();
                        }
                        // The wait that follows ends when the player state shows the pick or the
                        // wire reports a refusal, or after five seconds.
                        shared.wire.SetFormation(shared.pick);
                        current = owner.WaitFor(shared.FormationAnswered, 5f);
                        step = 9;
                        return true;
                    case 9:
                        step = -1;
                        // The detail shows both the chosen and the flown formation ids, plus the
                        // refusal code when the wire has one.
                        owner.Check("W03: the chosen formation comes back in the player state", owner.session.Player.DroneFormationId == shared.pick, "chosen " + shared.pick + ", state " + owner.session.Player.DroneFormationId + " / flown " + owner.session.Player.DroneFormationActiveId + (shared.wire.Refusal.Length > 0 ? ", refused " + shared.wire.Refusal : ""));
                        current = new WaitForSeconds(1f);
                        step = 10;
                        return true;
                    case 10:
                        step = -1;
                        current = owner.Shot("W03-formation-gewaehlt");
                        step = 11;
                        return true;
                    case 11:
                        step = -1;
                        // CloseFormationPanel continues at step 12, the same place the
                        // no-formation branch in step 8 goes to.
                        return CloseFormationPanel();
                    case 12:
                        step = -1;
                        // The guard order is sent for the gunship type only, and the wait below
                        // ends on a matching type order or any refusal.
                        shared.wire.Command(DroneOrder.Guard, "drone.gunship");
                        current = owner.WaitFor(shared.GuardOrderAnswered, 5f);
                        step = 13;
                        return true;
                    case 13:
                    {
                        step = -1;
                        // The first type order for drone.gunship, or null when the player state
                        // has none; W04 then shows the refusal code in its detail.
                        DroneTypeOrder order = owner.session.Player.DroneTypeOrders.FirstOrDefault(o => o.DroneId == "drone.gunship");
                        owner.Check("W04: a type order (GUARD for the hornets) arrives as drone_type_orders", order != null && order.Mode == DroneMode.Guard, order == null ? "none; refused " + shared.wire.Refusal : order.Mode.ToString());
                        current = new WaitForSeconds(1f);
                        step = 14;
                        return true;
                    }
                    case 14:
                        step = -1;
                        current = owner.Shot("W04-leiste-typbefehl");
                        step = 15;
                        return true;
                    case 15:
                        step = -1;
                        // The command wheel is opened for the W05 screenshot two steps later and
                        // closed again at the start of step 17.
                        owner.app.Hud.DevWheel(1);
                        current = new WaitForSeconds(0.6f);
                        step = 16;
                        return true;
                    case 16:
                        step = -1;
                        current = owner.Shot("W05-befehlsrad");
                        step = 17;
                        return true;
                    case 17:
                    {
                        step = -1;
                        owner.app.Hud.CloseWheel();
                        int typed = 0;
                        int own = 0;
                        // Own drones are those of kind Drone whose OwnerEntity is the player's
                        // SelfId; a DroneType of 0 counts as untyped.
                        foreach (EntityState entity in owner.session.Frame)
                        {
                            if (entity.Kind == EntityKind.Drone && entity.OwnerEntity == owner.session.SelfId)
                            {
                                own++;
                                if (entity.DroneType > 0u)
                                {
                                    typed++;
                                }
                            }
                        }
                        // W06 fails with no own drones in the frame and also when any own drone is
                        // untyped: 3 own with 2 typed gives "2 of 3" and fails.
                        owner.Check("W06: own drones in space carry their type (drone_type)", own > 0 && typed == own, typed + " of " + own);
                        // ProofZoom is static on WorldView, so it is set only for the screenshot
                        // and put back to 1 in step 19.
                        WorldView.ProofZoom = 1.8f;
                        current = new WaitForSeconds(1f);
                        step = 18;
                        return true;
                    }
                    case 18:
                        step = -1;
                        current = owner.Shot("W06-drohnen-im-raum");
                        step = 19;
                        return true;
                    case 19:
                        step = -1;
                        WorldView.ProofZoom = 1f;
                        // The mender is only given here; step 22 fits it.
                        owner.Console("give-drone", new string[] { pilot, "drone.mender", "1" });
                        // Removing the aegis first makes step 20's shield reading a baseline
                        // without it after the 2.5-second settle.
                        owner.Console("set-drone-count", new string[] { pilot, "drone.aegis", "0" });
                        current = new WaitForSeconds(2.5f);
                        step = 20;
                        return true;
                    case 20:
                        step = -1;
                        // withoutAegis is the baseline that ShieldRaised and W08 compare against.
                        shared.withoutAegis = shared.MaxShield();
                        owner.Console("set-drone-count", new string[] { pilot, "drone.aegis", "1" });
                        // The wait ends as soon as the max shield is above the baseline, or after
                        // six seconds.
                        current = owner.WaitFor(shared.ShieldRaised, 6f);
                        step = 21;
                        return true;
                    case 21:
                        step = -1;
                        owner.Check("W08: a living Aegis raises the max shield in the entity stream (dr4)", shared.MaxShield() > shared.withoutAegis, shared.withoutAegis + " → " + shared.MaxShield() + " — " + owner.ConsoleSaid("set-drone-count"));
                        // The repair baseline is taken before the gunship count drops to 0 and
                        // before the mender is fitted a second later.
                        shared.repairBefore = owner.session.Player.RepairPerSecond;
                        owner.Console("set-drone-count", new string[] { pilot, "drone.gunship", "0" });
                        current = new WaitForSeconds(1f);
                        step = 22;
                        return true;
                    case 22:
                        step = -1;
                        owner.Console("set-drone-count", new string[] { pilot, "drone.mender", "1" });
                        // RepairRaised compares the live repair rate with repairBefore on every
                        // poll.
                        current = owner.WaitFor(shared.RepairRaised, 6f);
                        step = 23;
                        return true;
                    case 23:
                        step = -1;
                        owner.Check("W09: a living Flicker raises repair per second in the player state (dr4)", owner.session.Player.RepairPerSecond > shared.repairBefore, shared.repairBefore + " → " + owner.session.Player.RepairPerSecond + " — " + owner.ConsoleSaid("set-drone-count"));
                        // Mender off and one gunship back, so the bay is close to its earlier fit
                        // before the action drones are given.
                        owner.Console("set-drone-count", new string[] { pilot, "drone.mender", "0" });
                        owner.Console("set-drone-count", new string[] { pilot, "drone.gunship", "1" });
                        current = new WaitForSeconds(1f);
                        step = 24;
                        return true;
                    case 24:
                        step = -1;
                        // The three action drones are given one each here and fitted only in step
                        // 25, after the four earlier types have been set to 0.
                        foreach (string droneId in new string[] { "drone.spotter", "drone.disruptor", "drone.decoy" })
                        {
                            owner.Console("give-drone", new string[] { pilot, droneId, "1" });
                        }
                        foreach (string droneId in new string[] { "drone.gunship", "drone.aegis", "drone.mender", "drone.scout" })
                        {
                            owner.Console("set-drone-count", new string[] { pilot, droneId, "0" });
                        }
                        current = new WaitForSeconds(1f);
                        step = 25;
                        return true;
                    case 25:
                        step = -1;
                        owner.Console("set-drone-count", new string[] { pilot, "drone.spotter", "1" });
                        owner.Console("set-drone-count", new string[] { pilot, "drone.disruptor", "1" });
                        owner.Console("set-drone-count", new string[] { pilot, "drone.decoy", "1" });
                        // Energy is topped up before the action steps, and again in step 27.
                        owner.Console("energy", new string[] { pilot, "9999" });
                        current = new WaitForSeconds(3f);
                        step = 26;
                        return true;
                    case 26:
                        step = -1;
                        // W10 needs a bay entry for each of the three action types; the detail
                        // lists every entry's drone id.
                        owner.Check("W10: the three action drones are fitted", shared.wire.Bay.Entry("drone.spotter") != null && shared.wire.Bay.Entry("drone.disruptor") != null && shared.wire.Bay.Entry("drone.decoy") != null, string.Join(",", shared.wire.Bay.Entries.Select(e => e.DroneId)) + " — " + owner.ConsoleSaid("set-drone-count"));
                        // answer is cleared so the action steps start from no answer;
                        // UseDroneAction overwrites it after each request.
                        shared.answer = "";
                        current = owner.Teleport(pilot, "sector.02", 2600, 2400);
                        step = 27;
                        return true;
                    case 27:
                        step = -1;
                        owner.Console("max-hull", new string[] { pilot, "500000" });
                        owner.Console("hull", new string[] { pilot, "500000" });
                        owner.Console("energy", new string[] { pilot, "9999" });
                        // Three raiders are asked for, and the wait ends once LiveNpcs reports at
                        // least one, or after twelve seconds.
                        owner.Console("spawn-npcs", new string[] { "3", "npc.raider", pilot });
                        current = owner.WaitFor(shared.RaidersPresent, 12f);
                        step = 28;
                        return true;
                    case 28:
                        step = -1;
                        current = new WaitForSeconds(2.5f);
                        step = 29;
                        return true;
                    case 29:
                    {
                        step = -1;
                        EntityState raider;
                        // The nearest NPC with hull left is targeted; with none found the step
                        // goes on without a target.
                        if (owner.TryNearest(e => e.Kind == EntityKind.Npc && e.Hull > 0, out raider))
                        {
                            owner.session.SetTarget(raider.Id);
                        }
                        current = new WaitForSeconds(0.6f);
                        step = 30;
                        return true;
                    }
                    case 30:
                        step = -1;
                        // markAttempts counts the spotter tries; NextMarkAttempt stops at three
                        // and reports W11.
                        markAttempts = 0;
                        return NextMarkAttempt();
                    case 31:
                        step = -1;
                        markAttempts++;
                        return NextMarkAttempt();
                    case 32:
                        step = -1;
                        // nearestDistance was set by the last NextMarkAttempt and is logged cut to
                        // an int.
                        owner.checks.Add("INFO mark target " + owner.session.TargetId + " at " + (int)nearestDistance + " from the hawk");
                        // UseDroneAction yields the owner's AskDrone request and copies
                        // owner.droneAnswer into shared.answer once resumed; an empty answer means
                        // the action was used.
                        current = shared.UseDroneAction("drone.spotter");
                        step = 33;
                        return true;
                    case 33:
                        step = -1;
                        // Only a target-invalid answer retries; any other answer, including empty,
                        // goes straight to the W11 report.
                        if (shared.answer != "drone_action_target_invalid")
                        {
                            return ReportMark();
                        }
                        // With every answer target-invalid the counter runs 0, 1, 2, 3 and the
                        // fourth call to NextMarkAttempt reports, so at most three spotter uses
                        // are made.
                        markAttempts++;
                        return NextMarkAttempt();
                    case 34:
                        step = -1;
                        // A 1.4 zoom for the W11 screenshot, put back to 1 in step 35.
                        WorldView.ProofZoom = 1.4f;
                        current = owner.Shot("W11-markiert");
                        step = 35;
                        return true;
                    case 35:
                        step = -1;
                        WorldView.ProofZoom = 1f;
                        // The second mark is sent right after the first so the server should
                        // answer with its cooldown code.
                        current = shared.UseDroneAction("drone.spotter");
                        step = 36;
                        return true;
                    case 36:
                        step = -1;
                        // W12 expects exactly drone_action_cooldown as the answer.
                        owner.Check("W12: a second mark right away is refused with the cooldown", shared.answer == "drone_action_cooldown", shared.answer);
                        // The refusal passes only when its text differs from the generic
                        // unknown-error text, which means the code has its own translation.
                        owner.Check("W12: the refusal has its own words", shared.answer.Length > 0 && DroneArt.RefusalText(shared.answer) != I18n.T("apiError.UNKNOWN_ERROR"), DroneArt.RefusalText(shared.answer));
                        current = shared.UseDroneAction("drone.disruptor");
                        step = 37;
                        return true;
                    case 37:
                        step = -1;
                        // W13 accepts either an empty answer or drone_action_no_effect.
                        owner.Check("W13: the pulse answers (used, or no effect without an enemy in its radius)", shared.answer == "" || shared.answer == "drone_action_no_effect", shared.answer);
                        current = new WaitForSeconds(0.2f);
                        step = 38;
                        return true;
                    case 38:
                        step = -1;
                        // The W13 screenshot is taken only when the pulse was used; any other
                        // answer goes straight to the decoy.
                        if (shared.answer != "")
                        {
                            return DeployDecoy();
                        }
                        current = owner.Shot("W13-impuls");
                        step = 39;
                        return true;
                    case 39:
                        step = -1;
                        return DeployDecoy();
                    case 40:
                        step = -1;
                        // W14 accepts an empty answer or drone_action_no_effect, like W13.
                        owner.Check("W14: the lure draws the raiders that attack the ship (used, or no effect if none fights right now)", shared.answer == "" || shared.answer == "drone_action_no_effect", shared.answer);
                        // As with the pulse, the W14 screenshot is taken only for an empty answer;
                        // otherwise the cooldown check follows at once.
                        if (shared.answer != "")
                        {
                            return CheckMarkCooldown();
                        }
                        current = new WaitForSeconds(0.3f);
                        step = 41;
                        return true;
                    case 41:
                        step = -1;
                        current = owner.Shot("W14-koeder");
                        step = 42;
                        return true;
                    case 42:
                        step = -1;
                        return CheckMarkCooldown();
                    case 43:
                        step = -1;
                        // W15b needs the mark cue both counted and in WithSound; the wait in
                        // CheckMarkCooldown only asked for the count.
                        owner.Check("W15b: the mark is heard (cue.ability.drone_mark, with its sound file)", owner.app.Audio != null && owner.app.Audio.Counts.ContainsKey("cue.ability.drone_mark") && owner.app.Audio.WithSound.Contains("cue.ability.drone_mark"), owner.app.Audio == null ? "no audio" : string.Join(",", owner.app.Audio.Counts.Keys).Replace("cue.", ""));
                        current = owner.Shot("W15-leiste-abklingzeit");
                        step = 44;
                        return true;
                    case 44:
                        step = -1;
                        // The target and hull are reset before leaving sector.02 for the rebuild
                        // steps in sector.01.
                        owner.session.ClearTarget();
                        owner.Console("max-hull", new string[] { pilot, "reset" });
                        current = owner.Teleport(pilot, "sector.01", 900, 650);
                        step = 45;
                        return true;
                    case 45:
                        step = -1;
                        // The three action drones are unfitted and two gunships plus one aegis are
                        // fitted again, so the gunship entry has two to lose.
                        foreach (string droneId in new string[] { "drone.spotter", "drone.disruptor", "drone.decoy" })
                        {
                            owner.Console("set-drone-count", new string[] { pilot, droneId, "0" });
                        }
                        owner.Console("set-drone-count", new string[] { pilot, "drone.gunship", "2" });
                        owner.Console("set-drone-count", new string[] { pilot, "drone.aegis", "1" });
                        current = new WaitForSeconds(1.5f);
                        step = 46;
                        return true;
                    case 46:
                        step = -1;
                        // The wait below ends once the gunship entry shows fewer alive than
                        // fitted, or after six seconds.
                        owner.Console("drone-down", new string[] { pilot, "drone.gunship", "300" });
                        current = owner.WaitFor(shared.GunshipDown, 6f);
                        step = 47;
                        return true;
                    case 47:
                    {
                        step = -1;
                        DroneBayEntryView gunships = shared.wire.Bay.Entry("drone.gunship");
                        int rebuildCount;
                        // This rebuild quote is kept in rebuildQuote so W18 can compare it with the
                        // overhaul price later.
                        rebuildQuote = owner.session.DroneRebuildPrice(out rebuildCount);
                        // W16 needs a gunship entry with fewer alive than fitted, a positive quote
                        // and a rebuild count of at least one.
                        owner.Check("W16: a downed hornet is destroyed and the rebuild is quoted", gunships != null && gunships.Alive < gunships.Fitted && rebuildQuote > 0L && rebuildCount >= 1, (gunships != null ? gunships.Alive + "/" + gunships.Fitted : "no entry") + ", quote " + rebuildQuote + " for " + rebuildCount + " — " + owner.ConsoleSaid("drone-down"));
                        DroneStatsView stats;
                        // W20 needs a non-empty DroneBay in the player state and gunship stats
                        // with a positive Dps.
                        owner.Check("W20: the bay comes from PlayerState.drone_bay and the stats from DroneBayStats", owner.session.Player.DroneBay != null && owner.session.Player.DroneBay.Entries.Count > 0 && shared.wire.Bay.Stats.TryGetValue("drone.gunship", out stats) && stats.Dps > 0f, (owner.session.Player.DroneBay?.Entries.Count ?? 0) + " entries, stats " + shared.wire.Bay.Stats.Count);
                        // firstRespawnMs is the first remaining respawn time, or -1 when there is
                        // no entry or no timer; step 48 compares it two seconds later.
                        firstRespawnMs = gunships != null && gunships.RespawnRemainingMs.Count > 0 ? gunships.RespawnRemainingMs[0] : -1L;
                        current = new WaitForSeconds(2f);
                        step = 48;
                        return true;
                    }
                    case 48:
                    {
                        step = -1;
                        DroneBayEntryView gunships = shared.wire.Bay.Entry("drone.gunship");
                        long remaining = gunships != null && gunships.RespawnRemainingMs.Count > 0 ? gunships.RespawnRemainingMs[0] : -1L;
                        // W21 passes only if both readings are positive and the second is lower,
                        // for example 30000 then 28000; a -1 in either reading fails it.
                        owner.Check("W21: the remaining time counts down between pushes", firstRespawnMs > 0L && remaining > 0L && remaining < firstRespawnMs, firstRespawnMs + " → " + remaining + " ms");
                        // W22 keeps the bay invariant alive + pending timers = fitted; one alive
                        // and one timer with two fitted gives 1 + 1 = 2.
                        owner.Check("W22: alive + remaining times = fitted", gunships != null && gunships.Alive + gunships.RespawnRemainingMs.Count == gunships.Fitted, gunships == null ? "no entry" : gunships.Alive + " + " + gunships.RespawnRemainingMs.Count + " = " + gunships.Fitted);
                        owner.app.Shell.Open("ship.drones");
                        current = new WaitForSeconds(1.5f);
                        step = 49;
                        return true;
                    }
                    case 49:
                        step = -1;
                        current = owner.Shot("W21-bucht-zerstoert-restzeit");
                        step = 50;
                        return true;
                    case 50:
                        step = -1;
                        owner.app.Shell.Close();
                        // Going to sector.02 and straight back makes the sector change that W17
                        // checks.
                        current = owner.Teleport(pilot, "sector.02", 2600, 2400);
                        step = 51;
                        return true;
                    case 51:
                        step = -1;
                        current = owner.Teleport(pilot, "sector.01", 900, 650);
                        step = 52;
                        return true;
                    case 52:
                        step = -1;
                        current = new WaitForSeconds(2f);
                        step = 53;
                        return true;
                    case 53:
                    {
                        step = -1;
                        DroneBayEntryView gunships = shared.wire.Bay.Entry("drone.gunship");
                        // W17 reads the gunship entry again after the round trip and needs it
                        // still below its fitted count.
                        owner.Check("W17: after the sector change it is still destroyed", gunships != null && gunships.Alive < gunships.Fitted, gunships != null ? gunships.Alive + "/" + gunships.Fitted : "no entry");
                        // Without a station the docking, overhaul and rebuild checks W18 and W19
                        // are skipped and the run goes on to the converter.
                        Landmark station = owner.Station();
                        if (station == null)
                        {
                            return GiveConverter();
                        }
                        // Station coordinates are cut to ints for the console; the wait ends on
                        // IsDocked or after twelve seconds.
                        owner.Console("teleport", new string[] { pilot, "sector.01", ((int)station.X).ToString(), ((int)station.Y).ToString() });
                        current = owner.WaitFor(shared.IsDocked, 12f);
                        step = 54;
                        return true;
                    }
                    case 54:
                        step = -1;
                        current = new WaitForSeconds(1f);
                        step = 55;
                        return true;
                    case 55:
                    {
                        step = -1;
                        // overhaul is compared with the quote kept from step 47, while the detail
                        // shows a rebuild price read fresh now.
                        long overhaul = owner.session.OverhaulPrice();
                        int pending;
                        // rebuildQuote must be positive; otherwise W18 would pass even when no rebuild was
                        // pending.
                        owner.Check("W18: the overhaul includes the rebuild", overhaul >= rebuildQuote && rebuildQuote > 0L, "overhaul " + overhaul + ", rebuild " + owner.session.DroneRebuildPrice(out pending));
                        // The services page is opened for the W18 screenshot and closed again in
                        // step 57.
                        owner.app.Shell.Open("station.services");
                        current = new WaitForSeconds(1.2f);
                        step = 56;
                        return true;
                    }
                    case 56:
                        step = -1;
                        current = owner.Shot("W18-ueberholung-drohnen");
                        step = 57;
                        return true;
                    case 57:
                        step = -1;
                        owner.app.Shell.Close();
                        // Money is granted before the overhaul purchase in step 58.
                        owner.Console("money", new string[] { pilot, "1000000" });
                        current = new WaitForSeconds(0.5f);
                        step = 58;
                        return true;
                    case 58:
                        step = -1;
                        // The wait ends when the gunship entry shows all fitted alive, or after
                        // eight seconds.
                        owner.session.Shop(new ShopAction { Kind = ShopActionKind.RepairOverhaul });
                        current = owner.WaitFor(shared.GunshipsRebuilt, 8f);
                        step = 59;
                        return true;
                    case 59:
                    {
                        step = -1;
                        DroneBayEntryView gunships = shared.wire.Bay.Entry("drone.gunship");
                        int pending;
                        // W19 needs every gunship alive and a rebuild price of 0 after the
                        // overhaul.
                        owner.Check("W19: the overhaul rebuilt the hornet at once", gunships != null && gunships.Alive == gunships.Fitted && owner.session.DroneRebuildPrice(out pending) == 0L, gunships != null ? gunships.Alive + "/" + gunships.Fitted : "no entry");
                        // The converter steps follow here as well as from step 53's no-station
                        // branch.
                        return GiveConverter();
                    }
                    case 60:
                        step = -1;
                        // The wait ends once the bay has a drone.prism entry, or after six
                        // seconds.
                        owner.Console("set-drone-count", new string[] { pilot, "drone.prism", "1" });
                        current = owner.WaitFor(shared.ConverterFitted, 6f);
                        step = 61;
                        return true;
                    case 61:
                    {
                        step = -1;
                        DroneTypeView prism = shared.wire.Types.FirstOrDefault(t => t.Id == "drone.prism");
                        DroneBayEntryView prismEntry = shared.wire.Bay.Entry("drone.prism");
                        // The converter steps need exactly two profiles and a bay entry; otherwise
                        // a FAIL line is written directly and W23 to W25b are skipped, with no
                        // message handler added.
                        if (prism == null || prism.Profiles.Length != 2 || prismEntry == null)
                        {
                            owner.checks.Add("FAIL W23: no converter with two profiles in the catalogue (" + (prism != null ? prism.Profiles.Length : 0) + ")");
                            return RemoveConverter();
                        }
                        converter = new AutoPilot.ConverterScope();
                        converter.shared = shared;
                        // other is the profile not active: profiles [p, q] with q active gives p,
                        // and any other active value gives q.
                        converter.other = prismEntry.ActiveProfile == prism.Profiles[1] ? prism.Profiles[0] : prism.Profiles[1];
                        // An empty switched means no refusal has been heard yet; the value lives
                        // on the owner through the property.
                        converter.switched = "";
                        // The delegate is kept so step 66 removes the same subscription it added
                        // here.
                        profileHandler = converter.OnProfileSwitched;
                        owner.session.MessageReceived += profileHandler;
                        current = new WaitForSeconds(1.1f);
                        step = 62;
                        return true;
                    }
                    case 62:
                        step = -1;
                        // The wait ends once the wanted profile is active or a refusal code is
                        // set, or after five seconds.
                        converter.shared.wire.SwitchProfile("drone.prism", converter.other);
                        current = owner.WaitFor(converter.ProfileSwitchedOrRefused, 5f);
                        step = 63;
                        return true;
                    case 63:
                        step = -1;
                        // W23 compares the bay's active profile with the wanted one; the detail
                        // adds the refusal code if one arrived.
                        owner.Check("W23: the converter switches to its other profile (drone_bay.active_profile)", converter.shared.wire.Bay.Entry("drone.prism")?.ActiveProfile == converter.other, "wanted " + converter.other + ", now " + converter.shared.wire.Bay.Entry("drone.prism")?.ActiveProfile + (converter.switched.Length > 0 ? ", refused " + converter.switched : ""));
                        // W24 needs a stats key named after the new profile.
                        owner.Check("W24: the profile's own numbers are on the wire (DroneBayStats.profiles)", converter.shared.wire.Bay.Stats.ContainsKey(converter.other), string.Join(",", converter.shared.wire.Bay.Stats.Keys));
                        // switched is set to a placeholder that cannot be a refusal code, so the
                        // wait on ProfileSwitchAnswered can tell when a new answer arrives.
                        converter.switched = "(none)";
                        current = new WaitForSeconds(1.1f);
                        step = 64;
                        return true;
                    case 64:
                        step = -1;
                        // The same profile is asked for a second time, so the server should refuse
                        // it.
                        converter.shared.wire.SwitchProfile("drone.prism", converter.other);
                        current = owner.WaitFor(converter.ProfileSwitchAnswered, 4f);
                        step = 65;
                        return true;
                    case 65:
                        step = -1;
                        // W25 accepts either refusal code, and also needs the active profile still
                        // to be the one from step 62.
                        owner.Check("W25: the same profile again is refused (cooldown or same profile) and changes nothing", (converter.switched == "drone_profile_same" || converter.switched == "drone_action_cooldown") && converter.shared.wire.Bay.Entry("drone.prism")?.ActiveProfile == converter.other, converter.switched + " → " + DroneArt.RefusalText(converter.switched));
                        // The wait ends once the switch cue has been counted, or after three
                        // seconds; W25b below also asks for its sound file.
                        current = owner.WaitFor(converter.shared.SwitchHeard, 3f);
                        step = 66;
                        return true;
                    case 66:
                        step = -1;
                        owner.Check("W25b: the switch is heard (cue.ability.drone_switch, with its sound file)", owner.app.Audio != null && owner.app.Audio.Counts.ContainsKey("cue.ability.drone_switch") && owner.app.Audio.WithSound.Contains("cue.ability.drone_switch"), owner.app.Audio == null ? "no audio" : string.Join(",", owner.app.Audio.Counts.Keys).Replace("cue.", ""));
                        // The message handler is removed here, before the screenshot steps.
                        owner.session.MessageReceived -= profileHandler;
                        owner.app.Shell.Open("ship.drones");
                        current = new WaitForSeconds(1.2f);
                        step = 67;
                        return true;
                    case 67:
                        step = -1;
                        (owner.app.Shell.Tree.Find("ship.drones")?.Page as DroneBayPage)?.DevSelect("drone.prism", true);
                        current = new WaitForSeconds(0.8f);
                        step = 68;
                        return true;
                    case 68:
                        step = -1;
                        current = owner.Shot("W23-wandler-profile");
                        step = 69;
                        return true;
                    case 69:
                        step = -1;
                        owner.app.Shell.Close();
                        // The converter references are dropped once the converter steps are done.
                        converter = null;
                        profileHandler = null;
                        return RemoveConverter();
                    case 70:
                        step = -1;
                        // The shop node is kept because step 71 selects a category on its page.
                        shopNode = owner.app.Shell.Tree.Find("trade.shop");
                        owner.app.Shell.Open("trade.shop");
                        current = new WaitForSeconds(0.8f);
                        step = 71;
                        return true;
                    case 71:
                        step = -1;
                        // Each category whose Kind is "drones" is selected in turn, so with
                        // several the last one stays selected for the W07 screenshot.
                        foreach (Category category in owner.session.Catalogue.Categories)
                        {
                            if (category.Kind == "drones")
                            {
                                ((ShopPage)shopNode.Page).SelectCategory(category.Id);
                            }
                        }
                        current = new WaitForSeconds(1.2f);
                        step = 72;
                        return true;
                    case 72:
                        step = -1;
                        current = owner.Shot("W07-shop-drohnen");
                        step = 73;
                        return true;
                    case 73:
                    {
                        step = -1;
                        owner.app.Shell.Close();
                        // Orders go back to follow for all types (empty id) and the formation to
                        // default before the run ends.
                        shared.wire.Command(DroneOrder.Follow, "");
                        owner.Console("drone-formation", new string[] { pilot, "default" });
                        // This removes the handler added in step 0; drone hits after this are not
                        // counted.
                        owner.session.CombatEvents -= shared.CountDroneHits;
                        // heard is true if either impact cue was counted; withSound asks the same
                        // of WithSound.
                        bool heard = owner.app.Audio != null && (owner.app.Audio.Counts.ContainsKey("cue.impact.drone_beam") || owner.app.Audio.Counts.ContainsKey("cue.impact.drone_rocket"));
                        bool withSound = owner.app.Audio != null && (owner.app.Audio.WithSound.Contains("cue.impact.drone_beam") || owner.app.Audio.WithSound.Contains("cue.impact.drone_rocket"));
                        // W26 is checked only when at least one drone hit was counted; otherwise
                        // an INFO line notes that it was not checked.
                        if (shared.droneHits > 0)
                        {
                            owner.Check("W26: drone hits (cause_id = drone id) are heard with their own cue and sound file", heard && withSound, shared.droneHits + " drone hits");
                        }
                        else
                        {
                            owner.checks.Add("INFO W26: no drone hit in this run — the drone hit cue is not checked");
                        }
                        // Returning false ends the run with step still -1, so later calls reach
                        // the default branch.
                        return false;
                    }
                }
            }

            /// <summary>
            /// Loops through step 7 every 0.4 seconds while the chase window is open and no drone
            /// hit has been counted; once either ends, it resumes at step 8 after one second.
            /// </summary>
            private bool ChaseRaiders()
            {
                AutoPilot owner = this.owner;
                // A run with no live raider only waits and tries again until the window closes.
                if (Time.time < chaseUntil && shared.droneHits == 0)
                {
                    EntityState raider;
                    if (owner.TryNearest(e => e.Kind == EntityKind.Npc && e.Hull > 0, out raider))
                    {
                        // The ship moves toward the raider only while it is farther than 300
                        // units.
                        if (owner.Distance(in raider) > 300f)
                        {
                            owner.session.MoveTo(raider.X, raider.Y);
                        }
                        if (owner.session.TargetId != raider.Id)
                        {
                            // The old target is cleared before attacking when the nearest raider
                            // is not already the target.
                            owner.session.ClearTarget();
                            owner.session.Attack(raider.Id);
                        }
                    }
                    current = new WaitForSeconds(0.4f);
                    step = 7;
                    return true;
                }
                current = new WaitForSeconds(1f);
                step = 8;
                return true;
            }

            /// <summary>
            /// Shared by step 8 when no other formation exists and by step 11 after the W03
            /// screenshot; both continue at step 12.
            /// </summary>
            private bool CloseFormationPanel()
            {
                owner.app.Shell.Close();
                current = new WaitForSeconds(1f);
                step = 12;
                return true;
            }

            /// <summary>
            /// Picks the mark target, measuring from the own live spotter drone if one is in the
            /// frame, else from the own ship, else from the origin.
            /// </summary>
            private bool NextMarkAttempt()
            {
                AutoPilot owner = this.owner;
                // After three attempts it reports with whatever shared.answer holds at that point.
                if (markAttempts >= 3)
                {
                    return ReportMark();
                }
                AutoPilot.MarkOrigin scope = default(AutoPilot.MarkOrigin);
                scope.hawk = owner.session.HasSelf ? new Vector2((float)owner.session.Self.X, (float)owner.session.Self.Y) : Vector2.zero;
                // Drone types are matched by their 1-based catalogue index; without a spotter in
                // the catalogue FindIndex gives -1 and spotterType becomes 0.
                int spotterType = owner.session.Catalogue.Drones.ToList().FindIndex(d => d.Id == "drone.spotter") + 1;
                // When several live spotters match, the last one in the frame becomes the origin.
                foreach (EntityState drone in owner.session.Frame)
                {
                    if (drone.Kind == EntityKind.Drone && drone.OwnerEntity == owner.session.SelfId && drone.DroneType == spotterType && drone.Hull > 0)
                    {
                        scope.hawk = new Vector2((float)drone.X, (float)drone.Y);
                    }
                }
                EntityState nearest = default(EntityState);
                nearestDistance = float.MaxValue;
                foreach (EntityState candidate in owner.session.Frame)
                {
                    if (shared.IsLiveNpc(candidate) && AutoPilot.DistanceToOrigin(candidate, ref scope) < nearestDistance)
                    {
                        // nearestDistance keeps the best distance between steps, because step 32 logs it.
                        nearestDistance = AutoPilot.DistanceToOrigin(candidate, ref scope);
                        nearest = candidate;
                    }
                }
                // Within 600 units the nearest is targeted and step 32 follows: at 450 it targets,
                // at 900 it moves toward the NPC and retries through step 31 after two seconds.
                if (nearestDistance < 600f)
                {
                    owner.session.SetTarget(nearest.Id);
                }
                else if (nearestDistance < float.MaxValue)
                {
                    owner.session.MoveTo(nearest.X, nearest.Y);
                    current = new WaitForSeconds(2f);
                    step = 31;
                    return true;
                }
                current = new WaitForSeconds(0.2f);
                step = 32;
                return true;
            }

            /// <summary>
            /// Shared by step 33 and by NextMarkAttempt after three tries; W11 passes only for an
            /// empty answer and then continues at step 34.
            /// </summary>
            private bool ReportMark()
            {
                owner.Check("W11: mark on the target is used (empty reason)", shared.answer == "", shared.answer.Length == 0 ? "used" : shared.answer + " → " + DroneArt.RefusalText(shared.answer));
                current = new WaitForSeconds(0.4f);
                step = 34;
                return true;
            }

            /// <summary>
            /// Shared by steps 38 and 39; the decoy answer is judged in step 40.
            /// </summary>
            private bool DeployDecoy()
            {
                current = shared.UseDroneAction("drone.decoy");
                step = 40;
                return true;
            }

            /// <summary>
            /// Shared by steps 40 and 42: W15 needs a spotter entry with a positive action
            /// cooldown, then it waits up to three seconds for the mark cue before step 43.
            /// </summary>
            private bool CheckMarkCooldown()
            {
                AutoPilot owner = this.owner;
                DroneBayEntryView spotter = shared.wire.Bay.Entry("drone.spotter");
                owner.Check("W15: the bar shows the mark's cooldown", spotter != null && spotter.ActionCooldownMs > 0L, spotter != null ? spotter.ActionCooldownMs + " ms" : "no entry");
                current = owner.WaitFor(shared.MarkHeard, 3f);
                step = 43;
                return true;
            }

            /// <summary>
            /// Reached from step 53 without a station and from step 59 after W19; both continue at
            /// step 60.
            /// </summary>
            private bool GiveConverter()
            {
                owner.Console("give-drone", new string[] { pilot, "drone.prism", "1" });
                current = new WaitForSeconds(1f);
                step = 60;
                return true;
            }

            /// <summary>
            /// Reached from step 61 when the converter is missing and from step 69; both unfit the
            /// prism and go on to the shop at step 70.
            /// </summary>
            private bool RemoveConverter()
            {
                owner.Console("set-drone-count", new string[] { pilot, "drone.prism", "0" });
                current = new WaitForSeconds(1f);
                step = 70;
                return true;
            }

            // The step to resume at, what the caller waits on now, and the values kept across
            // steps.
            public int step;
            /// <summary>
            /// current is what the runner waits on before the next MoveNext.
            /// </summary>
            public object current;
            public AutoPilot owner;
            /// <summary>
            /// Created in step 0 and kept for the whole run.
            /// </summary>
            private AutoPilot.DroneWireScope shared;
            /// <summary>
            /// Set only between step 61 and step 69, and only when the converter has two profiles.
            /// </summary>
            private AutoPilot.ConverterScope converter;
            private string pilot;
            private int droneSlots, markAttempts;
            private float chaseUntil, nearestDistance;
            private long rebuildQuote, firstRespawnMs;
            private NavNode shopNode;
            /// <summary>
            /// The handler added to MessageReceived in step 61, kept so step 66 can remove it.
            /// </summary>
            private System.Action<ServerMessage> profileHandler;

            object System.Collections.Generic.IEnumerator<object>.Current => current;
            object System.Collections.IEnumerator.Current => current;
            /// <summary>
            /// Step 0 cannot be reached again on this instance, so a new run needs a new instance
            /// from DroneWireShots.
            /// </summary>
            void System.Collections.IEnumerator.Reset() => throw new System.NotSupportedException();
            /// <summary>
            /// Dispose does nothing, so handlers still added are not removed here.
            /// </summary>
            void System.IDisposable.Dispose() { }
        }

        /// <summary>The drone test (-dronewire): the steps in DroneWireSteps, W00 to W26.</summary>
        System.Collections.IEnumerator DroneWireShots() => new DroneWireSteps { owner = this };

        /// <summary>The drone test's shared values and the conditions its steps wait on.</summary>
        private sealed class DroneWireScope
        {
            public AutoPilot owner;
            /// <summary>
            /// Counted by CountDroneHits, read by ChaseRaiders and by W26 in step 73.
            /// </summary>
            public int droneHits;
            /// <summary>
            /// Null until step 4 sets it from DroneWire.For.
            /// </summary>
            public DroneWire wire;
            /// <summary>
            /// The formation chosen in step 8, or empty when none was offered.
            /// </summary>
            public string pick;
            /// <summary>
            /// Max shield with no aegis, read in step 20.
            /// </summary>
            public int withoutAegis;
            /// <summary>
            /// Repair per second before the mender, read in step 21.
            /// </summary>
            public double repairBefore;
            /// <summary>
            /// The last drone action answer; empty means used.
            /// </summary>
            public string answer;

            // A drone's hit names the drone as its cause.
            public void CountDroneHits(System.Collections.Generic.IList<CombatEvent> events) { foreach (CombatEvent e in events) if (e.Kind == CombatEventKind.Hit && e.CauseId.StartsWith("drone.")) droneHits++; }
            /// <summary>
            /// Static check on the session, usable before wire exists.
            /// </summary>
            public bool CatalogueReady() => DroneWire.Ready(owner.session);
            public bool IsActiveShip(ShipTypeInfo ship) => ship.Id == owner.session.Player.ActiveShipId;
            /// <summary>
            /// Find returns the first formation different from the current one.
            /// </summary>
            public bool IsOtherFormation(string formation) => formation != owner.session.Player.DroneFormationId;
            /// <summary>
            /// True once the player state shows the pick or the wire holds any refusal text.
            /// </summary>
            public bool FormationAnswered() => owner.session.Player.DroneFormationId == pick || wire.Refusal.Length > 0;
            /// <summary>
            /// True once the player state has a guard order for drone.gunship or the wire holds any
            /// refusal.
            /// </summary>
            public bool GuardOrderAnswered() => owner.session.Player.DroneTypeOrders.Any(o => o.DroneId == "drone.gunship" && o.Mode == DroneMode.Guard) || wire.Refusal.Length > 0;
            /// <summary>
            /// Reads 0 when the session has no self entity.
            /// </summary>
            public int MaxShield() => owner.session.HasSelf ? owner.session.Self.MaxShield : 0;
            public bool ShieldRaised() => MaxShield() > withoutAegis;
            public bool RepairRaised() => owner.session.Player.RepairPerSecond > repairBefore;
            /// <summary>
            /// Yields what AskDrone returns and reads owner.droneAnswer only after the runner
            /// resumes it, so answer reflects that request.
            /// </summary>
            public System.Collections.IEnumerator UseDroneAction(string droneId) { yield return owner.AskDrone(wire, droneId); answer = owner.droneAnswer; }
            public bool RaidersPresent() => owner.LiveNpcs() > 0;
            public bool IsLiveNpc(EntityState e) => e.Kind == EntityKind.Npc && e.Hull > 0;
            public bool MarkHeard() => Heard("cue.ability.drone_mark");
            /// <summary>
            /// False while there is no gunship entry; true once fewer are alive than fitted.
            /// </summary>
            public bool GunshipDown() { DroneBayEntryView g = wire.Bay.Entry("drone.gunship"); return g != null && g.Alive < g.Fitted; }
            public bool IsDocked() => owner.Docked();
            /// <summary>
            /// False while there is no gunship entry; true once all fitted gunships are alive.
            /// </summary>
            public bool GunshipsRebuilt() { DroneBayEntryView g = wire.Bay.Entry("drone.gunship"); return g != null && g.Alive == g.Fitted; }
            public bool ConverterFitted() => wire.Bay.Entry("drone.prism") != null;
            public bool SwitchHeard() => Heard("cue.ability.drone_switch");
            /// <summary>
            /// Counts alone are enough here; the W15b and W25b checks also require the cue in
            /// WithSound.
            /// </summary>
            bool Heard(string cue) => owner.app.Audio != null && owner.app.Audio.Counts.ContainsKey(cue);
        }

        /// <summary>The converter steps: the profile wanted and the answer heard to a switch.</summary>
        private sealed class ConverterScope
        {
            /// <summary>
            /// The shared scope, through which the owner and wire are reached.
            /// </summary>
            public DroneWireScope shared;
            /// <summary>
            /// The profile to switch to, chosen in step 61.
            /// </summary>
            public string other;
            /// <summary>
            /// Holds no value of its own; it reads and writes the owner's switchedProfile field.
            /// </summary>
            public string switched { get => shared.owner.switchedProfile; set => shared.owner.switchedProfile = value; }
            /// <summary>
            /// Forwards each server message to the owner's OnProfileSwitched.
            /// </summary>
            public void OnProfileSwitched(ServerMessage m) => shared.owner.OnProfileSwitched(m);
            /// <summary>
            /// True once ProfileActive reports the wanted profile on the wire, or any answer code
            /// is set.
            /// </summary>
            public bool ProfileSwitchedOrRefused() => ProfileActive(shared.wire, other) || switched.Length > 0;
            /// <summary>
            /// Forwards to the owner's ProfileSwitchAnswered.
            /// </summary>
            public bool ProfileSwitchAnswered() => shared.owner.ProfileSwitchAnswered();
        }

        /// <summary>Where a mark attempt measures from: the spotter, else the own ship.</summary>
        private struct MarkOrigin
        {
            /// <summary>
            /// The point distances are measured from, set in NextMarkAttempt.
            /// </summary>
            public Vector2 hawk;
        }

        /// <summary>
        /// Straight-line distance in floats from the entity's position to scope.hawk.
        /// </summary>
        private static float DistanceToOrigin(EntityState e, ref MarkOrigin scope) => Vector2.Distance(new Vector2((float)e.X, (float)e.Y), scope.hawk);
    }
}
