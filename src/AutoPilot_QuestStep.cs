/*
 * Plays one onboarding quest step as a coroutine. The step code picks a routine that flies, hunts,
 * mines, trades, buys and fits gear, spends talents or refines, and most routines yield to other
 * coroutines of this class such as Hunt, Mine, TakePortal and DockAndTrade. Progress is judged
 * only through the done callback, which is checked between actions so a finished step stops early.
 * The until time bounds the longer loops. When a routine ends without done turning true, a reason
 * is appended to the shared stepNote text, and every path ends in a short final wait for done.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Priviria.V1;

namespace Selbevan.Client
{
    public partial class AutoPilot : MonoBehaviour
    {
        private IEnumerator Quest(QuestInfo info, string code, Func<bool> done, float until)
        {
            // The outer ?? also covers a quest whose ConditionTarget is null, so target is never
            // null for the Split and concatenations below; a null info gives an empty target and a
            // count of 1.
            string target = (info == null ? "" : info.ConditionTarget) ?? "";
            long count = info == null ? 1 : info.ConditionCount;
            switch (code)
            {
                case "onboard_fly":
                    while (UnityEngine.Time.time < until)
                    {
                        if (done()) break;
                        yield return Alive();
                        // The X offset flips every five seconds: at time 7, 7 / 5 % 2 is 1, so the
                        // target is 900 units left; at time 12 it is 2 % 2 = 0, so it is 900 units
                        // right. A new target is sent each second.
                        session.MoveTo(session.Self.X + ((int)Time.time / 5 % 2 != 0 ? -900 : 900), session.Self.Y);
                        yield return new WaitForSeconds(1f);
                    }
                    break;
                case "onboard_front": case "onboard_reavers": case "onboard_hunt":
                    // onboard_hunt hunts in the current sector; the other two codes first travel
                    // to sector.03 unless already there.
                    if (code != "onboard_hunt" && session.Welcome.SectorId != "sector.03")
                        yield return TakePortal("sector.03", until);
                    yield return Hunt(target, done, until);
                    break;
                case "onboard_drone_kill":
                    // An empty target is passed with withDrone set.
                    yield return Hunt("", done, until, withDrone: true);
                    break;
                case "onboard_ore": case "onboard_collect":
                    yield return Mine(target, count, done, until);
                    break;
                case "onboard_iridium": case "onboard_gather": case "onboard_ore_sell":
                    yield return Mine(target, count, done, until);
                    // Selling happens only if mining did not already complete the step.
                    if (!done()) yield return DockAndTrade(until, "", sell: true);
                    break;
                case "onboard_crystal":
                    // The target must have three slash-separated parts: "a/b/c" mines c, travels
                    // to sector a, then docks and sells with b.
                    var where = target.Split('/');
                    // Any other part count records a note and leaves the switch, which still
                    // reaches the final wait.
                    if (where.Length != 3) { stepNote += "target not understood: " + target + "; "; break; }
                    yield return Mine(where[2], count, done, until);
                    // Mining happens wherever the ship is; the portal is taken afterwards only
                    // when the current sector differs.
                    if (session.Welcome.SectorId != where[0])
                        yield return TakePortal(where[0], until);
                    if (!done()) yield return DockAndTrade(until, where[1], sell: true);
                    break;
                case "onboard_upgrade":
                    // Docking and selling come first, so the buy and fit requests are sent after
                    // the sale.
                    yield return DockAndTrade(until, "", sell: true);
                    if (done()) break;
                    session.Shop(new ShopAction { Kind = ShopActionKind.BuyModule, ModuleId = target });
                    yield return new WaitForSeconds(0.8f);
                    session.Shop(new ShopAction { Kind = ShopActionKind.FitModule, ModuleId = target });
                    // Waits up to four seconds for done; the note below records the money at that
                    // moment.
                    yield return WaitFor(done, 4f);
                    if (!done()) stepNote += "bought and fitted " + target + " without effect (money " + session.Player.Money + "); ";
                    break;
                case "onboard_daily":
                {
                    // The ids are copied into a new list, so the loop walks a snapshot while it
                    // yields; a null Daily gives an empty list and nothing is accepted.
                    var goals = new List<string>(session.Daily == null ? new string[0] : (IEnumerable<string>)session.Daily.DailyQuestIds);
                    foreach (var questId in goals)
                    {
                        if (done()) break;
                        session.AcceptQuest(questId);
                        yield return new WaitForSeconds(1f);
                    }
                    // The count is read again from session.Daily, so it can differ from the
                    // snapshot that was accepted.
                    if (!done()) stepNote += "accepted " + (session.Daily == null ? 0 : session.Daily.DailyQuestIds.Count) + " daily goals without effect; ";
                    break;
                }
                case "onboard_portal": case "onboard_frontier":
                    yield return TakePortal(target, until);
                    break;
                case "onboard_talent":
                    foreach (var talent in session.Catalogue.Talents)
                    {
                        if (done()) break;
                        // Only talents of tier 1 or lower that the current level allows get a
                        // point request, one each, in catalogue order.
                        if (talent.Tier > 1 || talent.MinLevel > session.Player.Level) continue;
                        session.Shop(new ShopAction { Kind = ShopActionKind.SpendTalent, TalentId = talent.Id });
                        yield return new WaitForSeconds(0.8f);
                    }
                    if (!done()) stepNote += "no talent took a point (free points " + session.Player.TalentPointsFree + "); ";
                    break;
                case "onboard_ability":
                    yield return DockAndTrade(until, "", sell: true);
                    AbilityInfo ability = null;
                    // Keeps the cheapest non-premium ability the level allows; the strict
                    // less-than means the first one wins a price tie.
                    foreach (var a in session.Catalogue.Abilities)
                        if (a.MinLevel <= session.Player.Level && a.Currency != Currency.Premium
                            && (ability == null || a.Price < ability.Price)) ability = a;
                    // With nothing affordable by these rules, the purchase is skipped.
                    if (ability == null) { stepNote += "no ability for level " + session.Player.Level + "; "; break; }
                    session.Shop(new ShopAction { Kind = ShopActionKind.BuyAbility, AbilityId = ability.Id });
                    yield return new WaitForSeconds(0.8f);
                    session.Shop(new ShopAction { Kind = ShopActionKind.EquipAbility, AbilityId = ability.Id });
                    yield return WaitFor(done, 4f);
                    if (!done()) stepNote += ability.Id + " for " + ability.Price + " bought/equipped without effect (money " + session.Player.Money + "); ";
                    break;
                case "onboard_drone":
                    yield return DockAndTrade(until, "", sell: true);
                    DroneInfo drone = null;
                    // Same selection rule as for abilities: cheapest non-premium drone within the
                    // level, first one winning ties.
                    foreach (var d in session.Catalogue.Drones)
                        if (d.MinLevel <= session.Player.Level && d.Currency != Currency.Premium
                            && (drone == null || d.Price < drone.Price)) drone = d;
                    if (drone == null) { stepNote += "no drone for level " + session.Player.Level + "; "; break; }
                    session.Shop(new ShopAction { Kind = ShopActionKind.BuyDrone, DroneId = drone.Id });
                    yield return new WaitForSeconds(0.8f);
                    session.Shop(new ShopAction { Kind = ShopActionKind.FitDrone, DroneId = drone.Id });
                    yield return WaitFor(done, 4f);
                    if (!done()) stepNote += drone.Id + " for " + drone.Price + " bought/fitted without effect (money " + session.Player.Money + "); ";
                    break;
                case "onboard_ingot":
                    RecipeInfo recipe = null;
                    // If ids repeat, the last matching recipe is kept.
                    foreach (var r in session.Catalogue.Recipes)
                        if (r.Id == target) recipe = r;
                    if (recipe == null) { stepNote += "recipe " + target + " not in the catalogue; "; break; }
                    foreach (var input in recipe.Inputs)
                    {
                        long have = 0;
                        // Uses the last matching cargo entry, and 0 when the resource is absent.
                        // Mine is then asked for the full input count, not the shortfall: holding
                        // 3 of 5 still mines with a count of 5.
                        foreach (var held in session.Player.Cargo)
                            if (held.ResourceId == input.ResourceId) have = held.Count;
                        if (have < input.Count)
                            yield return Mine(input.ResourceId, input.Count, done, until);
                    }
                    // sell is false here so the mined inputs stay in cargo for the recipe.
                    yield return DockAndTrade(until, "", sell: false);
                    // A duration of zero or less refines at once; a positive one starts a job.
                    session.Shop(new ShopAction { Kind = recipe.DurationSeconds <= 0
                        ? ShopActionKind.Refine : ShopActionKind.StartRefine, RecipeId = recipe.Id });
                    yield return new WaitForSeconds(1.5f);
                    if (recipe.DurationSeconds > 0)
                    {
                        foreach (var job in session.Player.RefineJobs)
                            Console("craft-finish", session.Account.display_name, job.Id.ToString());
                        stepNote += "job time (" + recipe.DurationSeconds + " s) skipped by console; ";
                        yield return new WaitForSeconds(1.5f);
                    }
                    // This collect loop has its own 30-second limit independent of until,
                    // requesting collection of every listed job every two seconds until done.
                    float collect = Time.time + 30f;
                    while (Time.time < collect && !done())
                    {
                        foreach (var job in session.Player.RefineJobs)
                            session.Shop(new ShopAction { Kind = ShopActionKind.CollectRefine,
                                RefineJobId = job.Id });
                        yield return new WaitForSeconds(2f);
                    }
                    // The note includes the console's reply to craft-finish.
                    if (!done()) stepNote += "refining " + recipe.Id + " did not finish the step — "
                        + ConsoleSaid("craft-finish") + "; ";
                    break;
                default:
                    stepNote += "no way to play this step is written; ";
                    break;
            }
            // Every path, including the ones that break early with a note, waits up to three more
            // seconds for done.
            yield return WaitFor(done, 3f);
        }
    }
}
