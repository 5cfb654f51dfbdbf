using System.Linq;
using Priviria.V1;
using UnityEngine;

namespace Selbevan.Client
{
    public partial class AutoPilot : MonoBehaviour
    {
        private sealed partial class nm : System.Collections.Generic.IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable
        {
            /// <summary>
            /// Each case runs one step of the drone test, sets cit to what the caller should wait
            /// on, and sets cis to the step to resume at; returning false ends the run. Steps are
            /// resumed by number, so the helper methods below jump straight to a later case by
            /// setting cis themselves.
            /// </summary>
            bool System.Collections.IEnumerator.MoveNext()
            {
                // cis is set to -1 at the top of every case, so if a step throws before choosing
                // its next state, the next MoveNext hits the default branch and the run stops
                // instead of repeating the step.
                int state = cis;
                AutoPilot owner = ciu;
                switch (state)
                {
                    default:
                        return false;
                    case 0:
                        cis = -1;
                        civ = new AutoPilot.lk();
                        civ.bwj = ciu;
                        // Without a "-pilot" argument, the run drives the pilot named Nova; every
                        // console command below is aimed at this name.
                        cix = SelbevanApp.Arg("-pilot") ?? "Nova";
                        owner.plainPilot = true;
                        civ.droneHits = 0;
                        // This handler is added here and removed only in the last step, so it
                        // counts drone hits for the whole run; W26 at the end depends on that
                        // count.
                        owner.session.CombatEvents += civ.bwk;
                        owner.Console("max-hull", new string[] { cix, "reset" });
                        cit = owner.Teleport(cix, "sector.01", 900, 650);
                        cis = 1;
                        return true;
                    case 1:
                        cis = -1;
                        // Waits up to 20 seconds on the condition in bwl; after the timeout the
                        // run goes on anyway, and W00 reports whether the catalogue is ready.
                        cit = owner.WaitFor(civ.bwl, 20f);
                        cis = 2;
                        return true;
                    case 2:
                        cis = -1;
                        owner.Check("W00: the server's catalogue has the rework", DroneWire.Ready(owner.session), "");
                        // Gives two of each drone type into storage; the fitted counts are set
                        // separately in the next step.
                        foreach (string droneId in new string[] { "drone.gunship", "drone.aegis", "drone.scout" })
                        {
                            owner.Console("give-drone", new string[] { cix, droneId, "2" });
                        }
                        cit = new WaitForSeconds(1.5f);
                        cis = 3;
                        return true;
                    case 3:
                    {
                        cis = -1;
                        // If no catalogue ship matches bwm, the slot count is taken as 0.
                        ShipTypeInfo ship = owner.session.Catalogue.Ships.FirstOrDefault(civ.bwm);
                        ciy = ship != null ? ship.DroneSlots : 0;
                        // Clamps the gunship count to between 1 and 2 while leaving a slot free
                        // for the Aegis where possible. With 3 slots this is min(2, max(1, 2)) =
                        // 2, with 2 slots it is 1, and with 0 or 1 slots it is still 1.
                        owner.Console("set-drone-count", new string[] { cix, "drone.gunship", System.Math.Min(2, System.Math.Max(1, ciy - 1)).ToString() });
                        // The Aegis is fitted only when the ship has at least two slots, so on a
                        // one-slot ship the bay holds gunships alone.
                        if (ciy >= 2)
                        {
                            owner.Console("set-drone-count", new string[] { cix, "drone.aegis", "1" });
                        }
                        cit = new WaitForSeconds(3f);
                        cis = 4;
                        return true;
                    }
                    case 4:
                        cis = -1;
                        civ.wire = DroneWire.For(owner.session);
                        owner.checks.Add("INFO ship " + owner.session.Player.ActiveShipId + " slots " + ciy + ", fitted " + civ.wire.Bay.FittedTotal + ": " + owner.ConsoleSaid("set-drone-count"));
                        // The slot count on the wire has to match the catalogue value read above,
                        // not just be nonzero.
                        owner.Check("W01: the bay reads the fitted drones from the wire", civ.wire.Bay.FittedTotal >= 1 && civ.wire.Bay.Slots == ciy, civ.wire.Bay.FittedTotal + " fitted of " + civ.wire.Bay.Slots);
                        owner.app.Shell.Open("ship.drones");
                        cit = new WaitForSeconds(1.5f);
                        cis = 5;
                        return true;
                    case 5:
                        cis = -1;
                        cit = owner.Shot("W01-bucht");
                        cis = 6;
                        return true;
                    case 6:
                        cis = -1;
                        // A very large hull keeps the ship alive while it chases raiders; the hull
                        // limit is reset once the chase ends.
                        owner.Console("max-hull", new string[] { cix, "500000" });
                        owner.Console("hull", new string[] { cix, "500000" });
                        owner.Console("spawn-npcs", new string[] { "2", "npc.raider", cix });
                        // The chase lasts at most 10 seconds; ChaseRaiders stops earlier once the
                        // first drone hit comes in.
                        ciz = Time.time + 10f;
                        return ChaseRaiders();
                    case 7:
                        cis = -1;
                        return ChaseRaiders();
                    case 8:
                        cis = -1;
                        owner.session.ClearTarget();
                        owner.Console("max-hull", new string[] { cix, "reset" });
                        owner.Check("W02: formations offered for the fitted count, with places", civ.wire.Bay.Formations.Count >= 2 && civ.wire.Bay.FormationPlaces.Count >= 2, string.Join(",", civ.wire.Bay.Formations));
                        // If no formation matches bwn, pick stays empty; the formation steps are
                        // skipped and the panel is closed straight away.
                        civ.pick = civ.wire.Bay.Formations.Find(civ.bwn) ?? "";
                        if (civ.pick.Length <= 0)
                        {
                            return CloseFormationPanel();
                        }
                        civ.wire.SetFormation(civ.pick);
                        cit = owner.WaitFor(civ.bwo, 5f);
                        cis = 9;
                        return true;
                    case 9:
                        cis = -1;
                        // The detail line shows both the chosen formation and the one being flown,
                        // plus any refusal, so a failure shows which side fell behind.
                        owner.Check("W03: the chosen formation comes back in the player state", owner.session.Player.DroneFormationId == civ.pick, "chosen " + civ.pick + ", state " + owner.session.Player.DroneFormationId + " / flown " + owner.session.Player.DroneFormationActiveId + (civ.wire.Refusal.Length > 0 ? ", refused " + civ.wire.Refusal : ""));
                        cit = new WaitForSeconds(1f);
                        cis = 10;
                        return true;
                    case 10:
                        cis = -1;
                        cit = owner.Shot("W03-formation-gewaehlt");
                        cis = 11;
                        return true;
                    case 11:
                        cis = -1;
                        return CloseFormationPanel();
                    case 12:
                        cis = -1;
                        civ.wire.Command(DroneOrder.Guard, "drone.gunship");
                        cit = owner.WaitFor(civ.bwp, 5f);
                        cis = 13;
                        return true;
                    case 13:
                    {
                        cis = -1;
                        DroneTypeOrder order = owner.session.Player.DroneTypeOrders.FirstOrDefault(o => o.DroneId == "drone.gunship");
                        owner.Check("W04: a type order (GUARD for the hornets) arrives as drone_type_orders", order != null && order.Mode == DroneMode.Guard, order == null ? "none; refused " + civ.wire.Refusal : order.Mode.ToString());
                        cit = new WaitForSeconds(1f);
                        cis = 14;
                        return true;
                    }
                    case 14:
                        cis = -1;
                        cit = owner.Shot("W04-leiste-typbefehl");
                        cis = 15;
                        return true;
                    case 15:
                        cis = -1;
                        // DevWheel opens the command wheel only so it can be captured in the
                        // screenshot; it is closed again in the next step.
                        owner.app.Hud.DevWheel(1);
                        cit = new WaitForSeconds(0.6f);
                        cis = 16;
                        return true;
                    case 16:
                        cis = -1;
                        cit = owner.Shot("W05-befehlsrad");
                        cis = 17;
                        return true;
                    case 17:
                    {
                        cis = -1;
                        owner.app.Hud.CloseWheel();
                        int typed = 0;
                        int own = 0;
                        foreach (EntityState entity in owner.session.Frame)
                        {
                            if (entity.Kind == EntityKind.Drone && entity.OwnerEntity == owner.session.SelfId)
                            {
                                own++;
                                // DroneType is a one-based index, so 0 means the drone came
                                // through without a type. W06 passes only if every own drone has a
                                // type, and fails when there are no own drones.
                                if (entity.DroneType > 0u)
                                {
                                    typed++;
                                }
                            }
                        }
                        owner.Check("W06: own drones in space carry their type (drone_type)", own > 0 && typed == own, typed + " of " + own);
                        // Zooms in for the drone screenshot, then sets the zoom back to 1 before
                        // any other step runs.
                        WorldView.ProofZoom = 1.8f;
                        cit = new WaitForSeconds(1f);
                        cis = 18;
                        return true;
                    }
                    case 18:
                        cis = -1;
                        cit = owner.Shot("W06-drohnen-im-raum");
                        cis = 19;
                        return true;
                    case 19:
                        cis = -1;
                        WorldView.ProofZoom = 1f;
                        owner.Console("give-drone", new string[] { cix, "drone.mender", "1" });
                        // With the Aegis removed, the shield read in the next step has no Aegis
                        // bonus in it.
                        owner.Console("set-drone-count", new string[] { cix, "drone.aegis", "0" });
                        cit = new WaitForSeconds(2.5f);
                        cis = 20;
                        return true;
                    case 20:
                        cis = -1;
                        // Measures the max shield without the Aegis before it is fitted again, so
                        // W08 can compare the two values.
                        civ.withoutAegis = civ.bwq();
                        owner.Console("set-drone-count", new string[] { cix, "drone.aegis", "1" });
                        cit = owner.WaitFor(civ.bwr, 6f);
                        cis = 21;
                        return true;
                    case 21:
                        cis = -1;
                        owner.Check("W08: a living Aegis raises the max shield in the entity stream (dr4)", civ.bwq() > civ.withoutAegis, civ.withoutAegis + " → " + civ.bwq() + " — " + owner.ConsoleSaid("set-drone-count"));
                        // Repair per second is read before the mender is fitted. The gunship is
                        // taken out first to free a slot, and the mender is fitted only in the
                        // step after that.
                        civ.repairBefore = owner.session.Player.RepairPerSecond;
                        owner.Console("set-drone-count", new string[] { cix, "drone.gunship", "0" });
                        cit = new WaitForSeconds(1f);
                        cis = 22;
                        return true;
                    case 22:
                        cis = -1;
                        owner.Console("set-drone-count", new string[] { cix, "drone.mender", "1" });
                        cit = owner.WaitFor(civ.bws, 6f);
                        cis = 23;
                        return true;
                    case 23:
                        cis = -1;
                        owner.Check("W09: a living Flicker raises repair per second in the player state (dr4)", owner.session.Player.RepairPerSecond > civ.repairBefore, civ.repairBefore + " → " + owner.session.Player.RepairPerSecond + " — " + owner.ConsoleSaid("set-drone-count"));
                        owner.Console("set-drone-count", new string[] { cix, "drone.mender", "0" });
                        owner.Console("set-drone-count", new string[] { cix, "drone.gunship", "1" });
                        cit = new WaitForSeconds(1f);
                        cis = 24;
                        return true;
                    case 24:
                        cis = -1;
                        foreach (string droneId in new string[] { "drone.spotter", "drone.disruptor", "drone.decoy" })
                        {
                            owner.Console("give-drone", new string[] { cix, droneId, "1" });
                        }
                        // Clears every earlier drone type so the three action drones get slots,
                        // since the fitted total is limited by the ship's slots.
                        foreach (string droneId in new string[] { "drone.gunship", "drone.aegis", "drone.mender", "drone.scout" })
                        {
                            owner.Console("set-drone-count", new string[] { cix, droneId, "0" });
                        }
                        cit = new WaitForSeconds(1f);
                        cis = 25;
                        return true;
                    case 25:
                        cis = -1;
                        owner.Console("set-drone-count", new string[] { cix, "drone.spotter", "1" });
                        owner.Console("set-drone-count", new string[] { cix, "drone.disruptor", "1" });
                        owner.Console("set-drone-count", new string[] { cix, "drone.decoy", "1" });
                        // Fills up the energy, which the action drones use.
                        owner.Console("energy", new string[] { cix, "9999" });
                        cit = new WaitForSeconds(3f);
                        cis = 26;
                        return true;
                    case 26:
                        cis = -1;
                        owner.Check("W10: the three action drones are fitted", civ.wire.Bay.Entry("drone.spotter") != null && civ.wire.Bay.Entry("drone.disruptor") != null && civ.wire.Bay.Entry("drone.decoy") != null, string.Join(",", civ.wire.Bay.Entries.Select(e => e.DroneId)) + " — " + owner.ConsoleSaid("set-drone-count"));
                        // answer holds the last refusal code. An empty string means the action was
                        // used, so it is cleared before the first action.
                        civ.answer = "";
                        cit = owner.Teleport(cix, "sector.02", 2600, 2400);
                        cis = 27;
                        return true;
                    case 27:
                        cis = -1;
                        owner.Console("max-hull", new string[] { cix, "500000" });
                        owner.Console("hull", new string[] { cix, "500000" });
                        owner.Console("energy", new string[] { cix, "9999" });
                        owner.Console("spawn-npcs", new string[] { "3", "npc.raider", cix });
                        cit = owner.WaitFor(civ.bwu, 12f);
                        cis = 28;
                        return true;
                    case 28:
                        cis = -1;
                        cit = new WaitForSeconds(2.5f);
                        cis = 29;
                        return true;
                    case 29:
                    {
                        cis = -1;
                        EntityState raider;
                        // If no live raider is found yet, the run goes on with no target, and the
                        // mark attempts below choose their own target.
                        if (owner.TryNearest(e => e.Kind == EntityKind.Npc && e.Hull > 0, out raider))
                        {
                            owner.session.SetTarget(raider.Id);
                        }
                        cit = new WaitForSeconds(0.6f);
                        cis = 30;
                        return true;
                    }
                    case 30:
                        cis = -1;
                        // Counts mark attempts; NextMarkAttempt reports after three tries.
                        cjd = 0;
                        return NextMarkAttempt();
                    case 31:
                        cis = -1;
                        cjd++;
                        return NextMarkAttempt();
                    case 32:
                        cis = -1;
                        owner.checks.Add("INFO mark target " + owner.session.TargetId + " at " + (int)cje + " from the hawk");
                        cit = civ.bwt("drone.spotter");
                        cis = 33;
                        return true;
                    case 33:
                        cis = -1;
                        // Only an invalid-target refusal leads to another try with a new target.
                        // Any other answer, including success, is reported at once.
                        if (civ.answer != "drone_action_target_invalid")
                        {
                            return ReportMark();
                        }
                        cjd++;
                        return NextMarkAttempt();
                    case 34:
                        cis = -1;
                        WorldView.ProofZoom = 1.4f;
                        cit = owner.Shot("W11-markiert");
                        cis = 35;
                        return true;
                    case 35:
                        cis = -1;
                        WorldView.ProofZoom = 1f;
                        cit = civ.bwt("drone.spotter");
                        cis = 36;
                        return true;
                    case 36:
                        cis = -1;
                        // The mark is used again right after success, so the server has to refuse
                        // it because of the cooldown.
                        owner.Check("W12: a second mark right away is refused with the cooldown", civ.answer == "drone_action_cooldown", civ.answer);
                        // A refusal must map to its own text and not the generic unknown-error
                        // text.
                        owner.Check("W12: the refusal has its own words", civ.answer.Length > 0 && DroneArt.RefusalText(civ.answer) != I18n.T("apiError.UNKNOWN_ERROR"), DroneArt.RefusalText(civ.answer));
                        cit = civ.bwt("drone.disruptor");
                        cis = 37;
                        return true;
                    case 37:
                        cis = -1;
                        owner.Check("W13: the pulse answers (used, or no effect without an enemy in its radius)", civ.answer == "" || civ.answer == "drone_action_no_effect", civ.answer);
                        cit = new WaitForSeconds(0.2f);
                        cis = 38;
                        return true;
                    case 38:
                        cis = -1;
                        // The screenshot is taken only when the pulse was actually used.
                        if (civ.answer != "")
                        {
                            return DeployDecoy();
                        }
                        cit = owner.Shot("W13-impuls");
                        cis = 39;
                        return true;
                    case 39:
                        cis = -1;
                        return DeployDecoy();
                    case 40:
                        cis = -1;
                        owner.Check("W14: the lure draws the raiders that attack the ship (used, or no effect if none fights right now)", civ.answer == "" || civ.answer == "drone_action_no_effect", civ.answer);
                        // As with the pulse, the lure screenshot is skipped when the action did
                        // nothing.
                        if (civ.answer != "")
                        {
                            return CheckMarkCooldown();
                        }
                        cit = new WaitForSeconds(0.3f);
                        cis = 41;
                        return true;
                    case 41:
                        cis = -1;
                        cit = owner.Shot("W14-koeder");
                        cis = 42;
                        return true;
                    case 42:
                        cis = -1;
                        return CheckMarkCooldown();
                    case 43:
                        cis = -1;
                        owner.Check("W15b: the mark is heard (cue.ability.drone_mark, with its sound file)", owner.app.Audio != null && owner.app.Audio.Counts.ContainsKey("cue.ability.drone_mark") && owner.app.Audio.WithSound.Contains("cue.ability.drone_mark"), owner.app.Audio == null ? "no audio" : string.Join(",", owner.app.Audio.Counts.Keys).Replace("cue.", ""));
                        cit = owner.Shot("W15-leiste-abklingzeit");
                        cis = 44;
                        return true;
                    case 44:
                        cis = -1;
                        owner.session.ClearTarget();
                        owner.Console("max-hull", new string[] { cix, "reset" });
                        cit = owner.Teleport(cix, "sector.01", 900, 650);
                        cis = 45;
                        return true;
                    case 45:
                        cis = -1;
                        foreach (string droneId in new string[] { "drone.spotter", "drone.disruptor", "drone.decoy" })
                        {
                            owner.Console("set-drone-count", new string[] { cix, droneId, "0" });
                        }
                        owner.Console("set-drone-count", new string[] { cix, "drone.gunship", "2" });
                        owner.Console("set-drone-count", new string[] { cix, "drone.aegis", "1" });
                        cit = new WaitForSeconds(1.5f);
                        cis = 46;
                        return true;
                    case 46:
                        cis = -1;
                        // Destroys gunships through the console so W16 to W22 have a rebuild to
                        // look at.
                        owner.Console("drone-down", new string[] { cix, "drone.gunship", "300" });
                        cit = owner.WaitFor(civ.bwx, 6f);
                        cis = 47;
                        return true;
                    case 47:
                    {
                        cis = -1;
                        DroneBayEntryView gunships = civ.wire.Bay.Entry("drone.gunship");
                        int rebuildCount;
                        // This rebuild quote is kept in cja so W18 can compare it with the
                        // overhaul price later.
                        cja = owner.session.DroneRebuildPrice(out rebuildCount);
                        owner.Check("W16: a downed hornet is destroyed and the rebuild is quoted", gunships != null && gunships.Alive < gunships.Fitted && cja > 0L && rebuildCount >= 1, (gunships != null ? gunships.Alive + "/" + gunships.Fitted : "no entry") + ", quote " + cja + " for " + rebuildCount + " — " + owner.ConsoleSaid("drone-down"));
                        DroneStatsView stats;
                        owner.Check("W20: the bay comes from PlayerState.drone_bay and the stats from DroneBayStats", owner.session.Player.DroneBay != null && owner.session.Player.DroneBay.Entries.Count > 0 && civ.wire.Bay.Stats.TryGetValue("drone.gunship", out stats) && stats.Dps > 0f, (owner.session.Player.DroneBay?.Entries.Count ?? 0) + " entries, stats " + civ.wire.Bay.Stats.Count);
                        // The first respawn timer is saved as the baseline for W21. It is -1 when
                        // there is no timer, which makes W21 fail.
                        cjb = gunships != null && gunships.RespawnRemainingMs.Count > 0 ? gunships.RespawnRemainingMs[0] : -1L;
                        cit = new WaitForSeconds(2f);
                        cis = 48;
                        return true;
                    }
                    case 48:
                    {
                        cis = -1;
                        DroneBayEntryView gunships = civ.wire.Bay.Entry("drone.gunship");
                        long remaining = gunships != null && gunships.RespawnRemainingMs.Count > 0 ? gunships.RespawnRemainingMs[0] : -1L;
                        // After two seconds the remaining time has to be positive and strictly
                        // lower, which shows that the pushes update it.
                        owner.Check("W21: the remaining time counts down between pushes", cjb > 0L && remaining > 0L && remaining < cjb, cjb + " → " + remaining + " ms");
                        // Each destroyed drone has exactly one respawn timer, so the number alive
                        // plus the number of timers must equal the number fitted.
                        owner.Check("W22: alive + remaining times = fitted", gunships != null && gunships.Alive + gunships.RespawnRemainingMs.Count == gunships.Fitted, gunships == null ? "no entry" : gunships.Alive + " + " + gunships.RespawnRemainingMs.Count + " = " + gunships.Fitted);
                        owner.app.Shell.Open("ship.drones");
                        cit = new WaitForSeconds(1.5f);
                        cis = 49;
                        return true;
                    }
                    case 49:
                        cis = -1;
                        cit = owner.Shot("W21-bucht-zerstoert-restzeit");
                        cis = 50;
                        return true;
                    case 50:
                        cis = -1;
                        owner.app.Shell.Close();
                        // Goes out to another sector and back to check that the destroyed state
                        // lasts across sector changes.
                        cit = owner.Teleport(cix, "sector.02", 2600, 2400);
                        cis = 51;
                        return true;
                    case 51:
                        cis = -1;
                        cit = owner.Teleport(cix, "sector.01", 900, 650);
                        cis = 52;
                        return true;
                    case 52:
                        cis = -1;
                        cit = new WaitForSeconds(2f);
                        cis = 53;
                        return true;
                    case 53:
                    {
                        cis = -1;
                        DroneBayEntryView gunships = civ.wire.Bay.Entry("drone.gunship");
                        owner.Check("W17: after the sector change it is still destroyed", gunships != null && gunships.Alive < gunships.Fitted, gunships != null ? gunships.Alive + "/" + gunships.Fitted : "no entry");
                        Landmark station = owner.Station();
                        // With no station in the sector, the overhaul checks W18 and W19 are
                        // skipped.
                        if (station == null)
                        {
                            return GiveConverter();
                        }
                        owner.Console("teleport", new string[] { cix, "sector.01", ((int)station.X).ToString(), ((int)station.Y).ToString() });
                        cit = owner.WaitFor(civ.bwy, 12f);
                        cis = 54;
                        return true;
                    }
                    case 54:
                        cis = -1;
                        cit = new WaitForSeconds(1f);
                        cis = 55;
                        return true;
                    case 55:
                    {
                        cis = -1;
                        long overhaul = owner.session.OverhaulPrice();
                        int pending;
                        // cja must be positive; otherwise W18 would pass even when no rebuild was
                        // pending.
                        owner.Check("W18: the overhaul includes the rebuild", overhaul >= cja && cja > 0L, "overhaul " + overhaul + ", rebuild " + owner.session.DroneRebuildPrice(out pending));
                        owner.app.Shell.Open("station.services");
                        cit = new WaitForSeconds(1.2f);
                        cis = 56;
                        return true;
                    }
                    case 56:
                        cis = -1;
                        cit = owner.Shot("W18-ueberholung-drohnen");
                        cis = 57;
                        return true;
                    case 57:
                        cis = -1;
                        owner.app.Shell.Close();
                        // Gives enough money that the overhaul cannot fail on cost.
                        owner.Console("money", new string[] { cix, "1000000" });
                        cit = new WaitForSeconds(0.5f);
                        cis = 58;
                        return true;
                    case 58:
                        cis = -1;
                        owner.session.Shop(new ShopAction { Kind = ShopActionKind.RepairOverhaul });
                        cit = owner.WaitFor(civ.bwz, 8f);
                        cis = 59;
                        return true;
                    case 59:
                    {
                        cis = -1;
                        DroneBayEntryView gunships = civ.wire.Bay.Entry("drone.gunship");
                        int pending;
                        owner.Check("W19: the overhaul rebuilt the hornet at once", gunships != null && gunships.Alive == gunships.Fitted && owner.session.DroneRebuildPrice(out pending) == 0L, gunships != null ? gunships.Alive + "/" + gunships.Fitted : "no entry");
                        return GiveConverter();
                    }
                    case 60:
                        cis = -1;
                        owner.Console("set-drone-count", new string[] { cix, "drone.prism", "1" });
                        cit = owner.WaitFor(civ.bxa, 6f);
                        cis = 61;
                        return true;
                    case 61:
                    {
                        cis = -1;
                        DroneTypeView prism = civ.wire.Types.FirstOrDefault(t => t.Id == "drone.prism");
                        DroneBayEntryView prismEntry = civ.wire.Bay.Entry("drone.prism");
                        // The converter tests need exactly two profiles and a bay entry; otherwise
                        // the run records a failure and removes the converter.
                        if (prism == null || prism.Profiles.Length != 2 || prismEntry == null)
                        {
                            owner.checks.Add("FAIL W23: no converter with two profiles in the catalogue (" + (prism != null ? prism.Profiles.Length : 0) + ")");
                            return RemoveConverter();
                        }
                        ciw = new AutoPilot.lo();
                        ciw.bxf = civ;
                        // Chooses the profile that is not active now, so the switch is a real
                        // change.
                        ciw.other = prismEntry.ActiveProfile == prism.Profiles[1] ? prism.Profiles[0] : prism.Profiles[1];
                        ciw.switched = "";
                        cjf = ciw.bxg;
                        // Listens to incoming messages to catch a profile-switch refusal in
                        // switched; the handler is removed in step 66.
                        owner.session.MessageReceived += cjf;
                        // Waits a little over a second before the first switch; the profile switch
                        // can be refused with the action cooldown code, as W25 allows.
                        cit = new WaitForSeconds(1.1f);
                        cis = 62;
                        return true;
                    }
                    case 62:
                        cis = -1;
                        ciw.bxf.wire.SwitchProfile("drone.prism", ciw.other);
                        cit = owner.WaitFor(ciw.bxh, 5f);
                        cis = 63;
                        return true;
                    case 63:
                        cis = -1;
                        owner.Check("W23: the converter switches to its other profile (drone_bay.active_profile)", ciw.bxf.wire.Bay.Entry("drone.prism")?.ActiveProfile == ciw.other, "wanted " + ciw.other + ", now " + ciw.bxf.wire.Bay.Entry("drone.prism")?.ActiveProfile + (ciw.switched.Length > 0 ? ", refused " + ciw.switched : ""));
                        owner.Check("W24: the profile's own numbers are on the wire (DroneBayStats.profiles)", ciw.bxf.wire.Bay.Stats.ContainsKey(ciw.other), string.Join(",", ciw.bxf.wire.Bay.Stats.Keys));
                        // switched is set to a placeholder that cannot be a refusal code, so the
                        // wait on bxi can tell when a new answer arrives.
                        ciw.switched = "(none)";
                        cit = new WaitForSeconds(1.1f);
                        cis = 64;
                        return true;
                    case 64:
                        cis = -1;
                        // Asks for the same profile again on purpose, and it has to be refused.
                        ciw.bxf.wire.SwitchProfile("drone.prism", ciw.other);
                        cit = owner.WaitFor(ciw.bxi, 4f);
                        cis = 65;
                        return true;
                    case 65:
                        cis = -1;
                        // Either refusal code is accepted, but the active profile must still be
                        // the one chosen before.
                        owner.Check("W25: the same profile again is refused (cooldown or same profile) and changes nothing", (ciw.switched == "drone_profile_same" || ciw.switched == "drone_action_cooldown") && ciw.bxf.wire.Bay.Entry("drone.prism")?.ActiveProfile == ciw.other, ciw.switched + " → " + DroneArt.RefusalText(ciw.switched));
                        cit = owner.WaitFor(ciw.bxf.bxb, 3f);
                        cis = 66;
                        return true;
                    case 66:
                        cis = -1;
                        owner.Check("W25b: the switch is heard (cue.ability.drone_switch, with its sound file)", owner.app.Audio != null && owner.app.Audio.Counts.ContainsKey("cue.ability.drone_switch") && owner.app.Audio.WithSound.Contains("cue.ability.drone_switch"), owner.app.Audio == null ? "no audio" : string.Join(",", owner.app.Audio.Counts.Keys).Replace("cue.", ""));
                        owner.session.MessageReceived -= cjf;
                        owner.app.Shell.Open("ship.drones");
                        cit = new WaitForSeconds(1.2f);
                        cis = 67;
                        return true;
                    case 67:
                        cis = -1;
                        (owner.app.Shell.Tree.Find("ship.drones")?.Page as DroneBayPage)?.DevSelect("drone.prism", true);
                        cit = new WaitForSeconds(0.8f);
                        cis = 68;
                        return true;
                    case 68:
                        cis = -1;
                        cit = owner.Shot("W23-wandler-profile");
                        cis = 69;
                        return true;
                    case 69:
                        cis = -1;
                        owner.app.Shell.Close();
                        // Clears the profile-test state after the handler has been removed.
                        ciw = null;
                        cjf = null;
                        return RemoveConverter();
                    case 70:
                        cis = -1;
                        cjc = owner.app.Shell.Tree.Find("trade.shop");
                        owner.app.Shell.Open("trade.shop");
                        cit = new WaitForSeconds(0.8f);
                        cis = 71;
                        return true;
                    case 71:
                        cis = -1;
                        // Selects every catalogue category of the "drones" kind; if there are
                        // several, the last one stays selected for the screenshot.
                        foreach (Category category in owner.session.Catalogue.Categories)
                        {
                            if (category.Kind == "drones")
                            {
                                ((ShopPage)cjc.Page).SelectCategory(category.Id);
                            }
                        }
                        cit = new WaitForSeconds(1.2f);
                        cis = 72;
                        return true;
                    case 72:
                        cis = -1;
                        cit = owner.Shot("W07-shop-drohnen");
                        cis = 73;
                        return true;
                    case 73:
                    {
                        cis = -1;
                        owner.app.Shell.Close();
                        // Puts the drones back to following and the default formation so the pilot
                        // is left in a plain state.
                        civ.wire.Command(DroneOrder.Follow, "");
                        owner.Console("drone-formation", new string[] { cix, "default" });
                        owner.session.CombatEvents -= civ.bwk;
                        bool heard = owner.app.Audio != null && (owner.app.Audio.Counts.ContainsKey("cue.impact.drone_beam") || owner.app.Audio.Counts.ContainsKey("cue.impact.drone_rocket"));
                        bool withSound = owner.app.Audio != null && (owner.app.Audio.WithSound.Contains("cue.impact.drone_beam") || owner.app.Audio.WithSound.Contains("cue.impact.drone_rocket"));
                        // W26 is checked only when the run actually had drone hits; otherwise only
                        // an info line is written.
                        if (civ.droneHits > 0)
                        {
                            owner.Check("W26: drone hits (cause_id = drone id) are heard with their own cue and sound file", heard && withSound, civ.droneHits + " drone hits");
                        }
                        else
                        {
                            owner.checks.Add("INFO W26: no drone hit in this run — the drone hit cue is not checked");
                        }
                        return false;
                    }
                }
            }

            /// <summary>
            /// Chases the nearest live raider until the 10-second deadline or the first drone hit,
            /// checking again every 0.4 seconds from step 7.
            /// </summary>
            private bool ChaseRaiders()
            {
                AutoPilot owner = ciu;
                if (Time.time < ciz && civ.droneHits == 0)
                {
                    EntityState raider;
                    if (owner.TryNearest(e => e.Kind == EntityKind.Npc && e.Hull > 0, out raider))
                    {
                        // Closes in only when farther than 300 units, so the ship does not keep
                        // sending move orders while it is already in range.
                        if (owner.Distance(in raider) > 300f)
                        {
                            owner.session.MoveTo(raider.X, raider.Y);
                        }
                        // Calls Attack again only when the target changes, so the current attack
                        // is not restarted on every tick.
                        if (owner.session.TargetId != raider.Id)
                        {
                            owner.session.ClearTarget();
                            owner.session.Attack(raider.Id);
                        }
                    }
                    cit = new WaitForSeconds(0.4f);
                    cis = 7;
                    return true;
                }
                cit = new WaitForSeconds(1f);
                cis = 8;
                return true;
            }

            private bool CloseFormationPanel()
            {
                ciu.app.Shell.Close();
                cit = new WaitForSeconds(1f);
                cis = 12;
                return true;
            }

            /// <summary>
            /// Each attempt looks for a mark target near the spotter. A target inside 600 units is
            /// selected. A farther one is flown toward before trying again, which also counts as an
            /// attempt. With no candidate at all, the mark is tried anyway.
            /// </summary>
            private bool NextMarkAttempt()
            {
                AutoPilot owner = ciu;
                if (cjd >= 3)
                {
                    return ReportMark();
                }
                AutoPilot.ln scope = default(AutoPilot.ln);
                // Distances are measured from the spotter when one is alive, then from the own
                // ship, and from the origin if there is no own ship.
                scope.hawk = owner.session.HasSelf ? new Vector2((float)owner.session.Self.X, (float)owner.session.Self.Y) : Vector2.zero;
                // Drone types on the wire are the catalogue index plus one, so the first catalogue
                // drone is type 1. A missing spotter gives 0, which no typed drone has.
                int spotterType = owner.session.Catalogue.Drones.ToList().FindIndex(d => d.Id == "drone.spotter") + 1;
                foreach (EntityState drone in owner.session.Frame)
                {
                    if (drone.Kind == EntityKind.Drone && drone.OwnerEntity == owner.session.SelfId && drone.DroneType == spotterType && drone.Hull > 0)
                    {
                        scope.hawk = new Vector2((float)drone.X, (float)drone.Y);
                    }
                }
                EntityState nearest = default(EntityState);
                cje = float.MaxValue;
                foreach (EntityState candidate in owner.session.Frame)
                {
                    if (civ.bwv(candidate) && AutoPilot.ahs(candidate, ref scope) < cje)
                    {
                        // cje keeps the best distance between steps, because step 32 logs it.
                        cje = AutoPilot.ahs(candidate, ref scope);
                        nearest = candidate;
                    }
                }
                if (cje < 600f)
                {
                    owner.session.SetTarget(nearest.Id);
                }
                else if (cje < float.MaxValue)
                {
                    owner.session.MoveTo(nearest.X, nearest.Y);
                    cit = new WaitForSeconds(2f);
                    cis = 31;
                    return true;
                }
                cit = new WaitForSeconds(0.2f);
                cis = 32;
                return true;
            }

            private bool ReportMark()
            {
                ciu.Check("W11: mark on the target is used (empty reason)", civ.answer == "", civ.answer.Length == 0 ? "used" : civ.answer + " → " + DroneArt.RefusalText(civ.answer));
                cit = new WaitForSeconds(0.4f);
                cis = 34;
                return true;
            }

            private bool DeployDecoy()
            {
                cit = civ.bwt("drone.decoy");
                cis = 40;
                return true;
            }

            private bool CheckMarkCooldown()
            {
                AutoPilot owner = ciu;
                DroneBayEntryView spotter = civ.wire.Bay.Entry("drone.spotter");
                owner.Check("W15: the bar shows the mark's cooldown", spotter != null && spotter.ActionCooldownMs > 0L, spotter != null ? spotter.ActionCooldownMs + " ms" : "no entry");
                cit = owner.WaitFor(civ.bww, 3f);
                cis = 43;
                return true;
            }

            private bool GiveConverter()
            {
                ciu.Console("give-drone", new string[] { cix, "drone.prism", "1" });
                cit = new WaitForSeconds(1f);
                cis = 60;
                return true;
            }

            private bool RemoveConverter()
            {
                ciu.Console("set-drone-count", new string[] { cix, "drone.prism", "0" });
                cit = new WaitForSeconds(1f);
                cis = 70;
                return true;
            }

            // The step to resume at, what the caller waits on now, and the values kept across
            // steps.
            public int cis;
            public object cit;
            public AutoPilot ciu;
            private AutoPilot.lk civ;
            private AutoPilot.lo ciw;
            private string cix;
            private int ciy, cjd;
            private float ciz, cje;
            private long cja, cjb;
            private NavNode cjc;
            private System.Action<ServerMessage> cjf;

            object System.Collections.Generic.IEnumerator<object>.Current => cit;
            object System.Collections.IEnumerator.Current => cit;
            void System.Collections.IEnumerator.Reset() => throw new System.NotSupportedException();
            void System.IDisposable.Dispose() { }
        }

        /// <summary>The drone test (-dronewire): the steps of nm, W00 to W26.</summary>
        System.Collections.IEnumerator DroneWireShots() => new nm { ciu = this };

        /// <summary>The drone test's shared values and the conditions its steps wait on.</summary>
        private sealed class lk
        {
            public AutoPilot bwj;
            public int droneHits;
            public DroneWire wire;
            public string pick;
            public int withoutAegis;
            public double repairBefore;
            public string answer;

            // A drone's hit names the drone as its cause.
            public void bwk(System.Collections.Generic.IList<CombatEvent> events) { foreach (CombatEvent e in events) if (e.Kind == CombatEventKind.Hit && e.CauseId.StartsWith("drone.")) droneHits++; }
            public bool bwl() => DroneWire.Ready(bwj.session);
            public bool bwm(ShipTypeInfo ship) => ship.Id == bwj.session.Player.ActiveShipId;
            public bool bwn(string formation) => formation != bwj.session.Player.DroneFormationId;
            public bool bwo() => bwj.session.Player.DroneFormationId == pick || wire.Refusal.Length > 0;
            public bool bwp() => bwj.session.Player.DroneTypeOrders.Any(o => o.DroneId == "drone.gunship" && o.Mode == DroneMode.Guard) || wire.Refusal.Length > 0;
            public int bwq() => bwj.session.HasSelf ? bwj.session.Self.MaxShield : 0;
            public bool bwr() => bwq() > withoutAegis;
            public bool bws() => bwj.session.Player.RepairPerSecond > repairBefore;
            public System.Collections.IEnumerator bwt(string droneId) { yield return bwj.AskDrone(wire, droneId); answer = bwj.droneAnswer; }
            public bool bwu() => bwj.LiveNpcs() > 0;
            public bool bwv(EntityState e) => e.Kind == EntityKind.Npc && e.Hull > 0;
            public bool bww() => Heard("cue.ability.drone_mark");
            public bool bwx() { DroneBayEntryView g = wire.Bay.Entry("drone.gunship"); return g != null && g.Alive < g.Fitted; }
            public bool bwy() => bwj.Docked();
            public bool bwz() { DroneBayEntryView g = wire.Bay.Entry("drone.gunship"); return g != null && g.Alive == g.Fitted; }
            public bool bxa() => wire.Bay.Entry("drone.prism") != null;
            public bool bxb() => Heard("cue.ability.drone_switch");
            bool Heard(string cue) => bwj.app.Audio != null && bwj.app.Audio.Counts.ContainsKey(cue);
        }

        /// <summary>The converter steps: the profile wanted and the answer heard to a switch.</summary>
        private sealed class lo
        {
            public lk bxf;
            public string other;
            public string switched { get => bxf.bwj.switchedProfile; set => bxf.bwj.switchedProfile = value; }
            public void bxg(ServerMessage m) => bxf.bwj.OnProfileSwitched(m);
            public bool bxh() => ProfileActive(bxf.wire, other) || switched.Length > 0;
            public bool bxi() => bxf.bwj.ProfileSwitchAnswered();
        }

        /// <summary>Where a mark attempt measures from: the spotter, else the own ship.</summary>
        private struct ln
        {
            public Vector2 hawk;
        }

        private static float ahs(EntityState e, ref ln scope) => Vector2.Distance(new Vector2((float)e.X, (float)e.Y), scope.hawk);
    }
}
