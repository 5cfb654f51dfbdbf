/*
 * Runs a scripted clan walkthrough as a Unity coroutine that issues console commands and client
 * messages, waits on session and store state, takes named shots and records numbered checks C00 to
 * C09. Each step reads state left by earlier ones: the clan tag, the clan page and its store, the
 * progress rules and the docked position are fetched once and reused down to the end. Optional
 * steps depend on cargo and mission data or on the -buddy-name and -disband arguments. Skipped or
 * informational steps go into checks as plain strings instead of pass/fail checks.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Priviria.V1;

namespace Selbevan.Client
{
    public partial class AutoPilot : MonoBehaviour
    {
        // ---------------------------------------------------------- Clan

        IEnumerator ClanShots()
        {
            // ClanShots drives the clan checks in a fixed order, and each later step depends on
            // state set up earlier. It founds or reuses a clan, seeds level and storage, docks,
            // does a storage round trip, then missions, an optional buddy, reward overflow and an
            // optional disband. The pilot name falls back to "Nova" when -pilot is absent.
            var pilot = SelbevanApp.Arg("-pilot") ?? "Nova";
            yield return new WaitForSeconds(3f);

            // Turned on here and turned off only by the matching "gm off" at the end of the
            // coroutine.
            Console("gm", pilot, "on");

            // Ohne Clan gründet der Prüfpilot einen eigenen.
            if (session.Clan == null || !session.Clan.InClan)
            {
                // Only sent when the session has no clan or is not in one; the clan is then
                // expected to appear in session.Clan within the 8 second wait.
                session.Send(new ClientMessage
                {
                    ClanAction = new ClanAction
                    {
                        Kind = ClanActionKind.Create,
                        Name = "Autopilot Crew",
                        Tag = "APC"
                    }
                });
                yield return WaitFor(() => session.Clan != null && session.Clan.InClan, 8f);
            }

            // The same condition as the wait is re-evaluated here, so the recorded result reflects
            // the state after the wait.
            Check("C00: the pilot is in a clan with a standing",
                session.Clan != null && session.Clan.InClan && session.Clan.Standing != null, "");
            // Leaving here ends the coroutine before any later check and before the closing "gm
            // off" command.
            if (session.Clan == null || !session.Clan.InClan)
                yield break;

            // Every later clan console command addresses the clan by this tag.
            var tag = session.Clan.ClanTag;
            // Level and storage are seeded before the missions are queried; C05 later expects a
            // level of at least 2.
            Console("clan-level", tag, "set", "1500");
            Console("clan-storage", tag, "add", "resource", "res.stone", "500");
            Console("clan-storage", tag, "add", "resource", "res.crystal", "120");
            // May be null; the C06 check and the reward overflow step both require it.
            var rules = session.Catalogue.ClanProgressRules;

            var clanPage = app.Shell.Tree.Find("social.clan")?.Page as ClanPage;
            var store = clanPage.DevStore;
            store.QueryMissions(true);
            // Returns after at most 6 seconds, so Missions may still be null and is tested again
            // below.
            yield return WaitFor(() => store.Missions != null, 6f);

            if (store.Missions != null && store.Missions.Missions.Count > 0)
            {
                // The first mission gets progress 7 and a second one, if listed, is completed;
                // with one mission only the progress step runs.
                Console("clan-missions", tag, "progress", store.Missions.Missions[0].MissionId, "7");
                if (store.Missions.Missions.Count > 1)
                    Console("clan-missions", tag, "complete", store.Missions.Missions[1].MissionId);
            }

            // Zur ersten Station des Sektors springen, damit das Lager erreichbar ist.
            Landmark station = null;
            // The station == null test keeps the first station in session.Landmarks; later
            // stations are ignored although the loop still visits them.
            foreach (var landmark in session.Landmarks)
                if (landmark.Kind == LandmarkKind.Station && station == null)
                    station = landmark;
            if (station != null)
            {
                // Coordinates are cast to int, so a station at 120.9 is sent as 120.
                Console("teleport", pilot, session.Welcome.SectorId,
                    ((int)station.X).ToString(), ((int)station.Y).ToString());
                yield return WaitFor(() => session.Player.AtStation, 12f);
            }

            Check("C00: docked", session.Player.AtStation, "");
            app.Shell.Open("social.clan");
            yield return new WaitForSeconds(1f);
            yield return Shot("C01-clan");

            // Fixed delays after the wait give the storage section time to draw before the shot.
            clanPage.DevSection("storage");
            yield return WaitFor(() => store.Storage != null, 6f);
            yield return new WaitForSeconds(0.6f);
            yield return Shot("C02-lager");
            // When no storage arrived, the detail shows what the clan-storage console said;
            // otherwise it reads, for example, "3 stacks of 20".
            Check("C02: the storage answers with stacks",
                store.Storage != null && store.Storage.Stacks.Count > 0,
                store.Storage == null
                    ? ConsoleSaid("clan-storage")
                    : store.Storage.Stacks.Count + " stacks of " + store.Storage.SlotsTotal);

            // Ein Stück Fracht hinein und wieder heraus.
            if (session.Player.AtStation && session.Player.Cargo.Count > 0
                && session.Player.Cargo[0].Count > 0 && store.Storage != null)
            {
                // Only the first cargo entry is used, and the branch above requires it to hold at
                // least one unit.
                var item = session.Player.Cargo[0].ResourceId;
                // Sums the quantity of every stack with this item id, so two stacks of 3 and 4
                // give 7; with no storage it returns 0.
                long Stored()
                {
                    long total = 0;
                    if (store.Storage != null)
                        foreach (var stack in store.Storage.Stacks)
                            if (stack.ItemId == item)
                                total += stack.Quantity;
                    return total;
                }
                var before = Stored();
                store.Deposit(AuctionItemKind.Resource, item, 1);
                // With before at 7, the deposit counts as arrived once the storage holds 8.
                yield return WaitFor(() => Stored() == before + 1, 6f);
                Check("C03: one unit went into the storage", Stored() == before + 1, store.Notice);
                yield return new WaitForSeconds(0.5f);
                yield return Shot("C03-eingelagert");
                yield return WaitFor(() => store.Storage != null, 6f);

                // Captured before the withdrawal so the box size can be compared afterwards; the
                // check accepts an equal count as well as a larger one.
                var mailboxBefore = app.Auctions.Mailbox.Count;
                store.Withdraw(AuctionItemKind.Resource, item, 1);
                yield return WaitFor(() => Stored() == before, 6f);
                yield return new WaitForSeconds(1f);
                Check("C04: one unit came out, into the pick-up box",
                    Stored() == before && app.Auctions.Mailbox.Count >= mailboxBefore,
                    store.Notice + " — box " + mailboxBefore + " -> " + app.Auctions.Mailbox.Count);
                yield return Shot("C04-entnommen");
                // Called only after the C04 check and shot, so the mailbox count compared above is
                // read first.
                app.Auctions.Collect(0);
                yield return new WaitForSeconds(1.5f);
            }
            else
            {
                checks.Add("SKIP C03/C04 storage round trip (not docked or no cargo)");
            }

            clanPage.DevSection("level");
            yield return new WaitForSeconds(0.6f);
            yield return Shot("C05-stufe");
            // The detail joins level, experience and the clan-level console reply, so a failure
            // shows the numbers it was judged on.
            Check("C05: the clan's level follows the experience",
                session.Clan.Standing.Level >= 2,
                "level " + session.Clan.Standing.Level + ", xp " + session.Clan.Standing.Xp
                + " — " + ConsoleSaid("clan-level"));

            clanPage.DevSection("missions");
            yield return new WaitForSeconds(1.2f);
            yield return Shot("C06-auftraege");
            Check("C06: this week's missions are listed",
                store.Missions != null && store.Missions.Missions.Count > 0 && rules != null,
                store.Missions == null ? "no state" : store.Missions.Missions.Count + " missions");

            // Ein zweiter Pilot kommt nur mit -buddy-name dazu.
            var buddy = SelbevanApp.Arg("-buddy-name") ?? "";
            // An absent argument becomes an empty string, which skips this whole block.
            if (buddy.Length > 0)
            {
                Console("clan-add-member", buddy, tag);
                // Waits for a roster of at least two, the founder plus the added buddy.
                yield return WaitFor(() => session.Clan.Members.Count >= 2, 8f);
                checks.Add("INFO C07: founder's roster after clan-add-member: "
                    + session.Clan.Members.Count + " — " + ConsoleSaid("clan-add-member"));
                // The storage role is switched to founder, member and then default, with 9 seconds
                // after each of the first two switches.
                Console("clan-storage-role", tag, "founder");
                yield return new WaitForSeconds(9f);
                Console("clan-storage-role", tag, "member");
                yield return new WaitForSeconds(9f);
                Console("clan-storage-role", tag, "default");
                clanPage.DevSection("clan");
                yield return new WaitForSeconds(1f);
                yield return Shot("C07-zwei-mitglieder");
            }

            // Das Lager wird bis an den Rand gefüllt, dann kommt die
            // Belohnung des ersten Auftrags und findet keinen Platz.
            if (store.Missions != null && store.Missions.Missions.Count > 0 && rules != null)
            {
                // Without a break the last rule with a matching id wins if the id occurs more than
                // once.
                ClanMissionInfo mission = null;
                foreach (var info in rules.Missions)
                    if (info.Id == store.Missions.Missions[0].MissionId)
                        mission = info;
                // Reward resource ids are kept out of the fill below so a reward cannot merge into
                // a stack that already exists.
                var rewardIds = new HashSet<string>();
                if (mission != null)
                    foreach (var reward in mission.Rewards)
                        rewardIds.Add(reward.ResourceId);

                Console("clan-storage", tag, "clear");
                yield return new WaitForSeconds(0.6f);

                // added counts one slot per add command; for 10 slots and 7 eligible resources,
                // three ammo types fill the rest.
                var slots = session.Clan.Standing.StorageSlots;
                var added = 0;
                foreach (var resource in session.Catalogue.Resources)
                {
                    if (added >= slots)
                        break;
                    // Resources whose sell price is zero or less are skipped along with reward
                    // resources.
                    if (rewardIds.Contains(resource.Id) || resource.SellPricePerUnit <= 0)
                        continue;
                    Console("clan-storage", tag, "add", "resource", resource.Id, "5");
                    added++;
                    yield return new WaitForSeconds(0.25f);
                }
                foreach (var ammo in session.Catalogue.Ammo)
                {
                    if (added >= slots)
                        break;
                    // Infinite ammo is skipped and uses no slot.
                    if (ammo.Infinite)
                        continue;
                    Console("clan-storage", tag, "add", "ammo", ammo.Id, "5");
                    added++;
                    yield return new WaitForSeconds(0.25f);
                }

                if (mission != null)
                {
                    // The mission is reset before completion so that completing it pays its
                    // rewards into the now full storage.
                    Console("clan-missions", tag, "reset", mission.Id);
                    yield return new WaitForSeconds(0.6f);
                    Console("clan-missions", tag, "complete", mission.Id);
                    yield return new WaitForSeconds(1.5f);
                }

                clanPage.DevSection("storage");
                // After a fixed 2 second wait the journal is scanned; one reward_overflow entry is
                // enough to pass C08.
                store.QueryStorage(0, true);
                yield return new WaitForSeconds(2f);
                var overflow = false;
                if (store.Log != null)
                    foreach (var entry in store.Log.Entries)
                        if (entry.Action == "reward_overflow")
                            overflow = true;
                yield return Shot("C08-belohnung-passt-nicht");
                // The detail gives used and total places when storage is known, then the count of
                // added entries and the clan-missions reply.
                Check("C08: a reward that found no place stands in the journal as lost",
                    overflow,
                    (store.Storage == null
                        ? ""
                        : store.Storage.Stacks.Count + " of " + store.Storage.SlotsTotal + " places, ")
                    + added + " added — " + ConsoleSaid("clan-missions"));
            }

            // Auflösen nur mit -disband.
            if (SelbevanApp.HasArg("-disband"))
            {
                // Exactly two resource stacks are left in storage, matching the released >= 2
                // check after disbanding.
                Console("clan-storage", tag, "clear");
                yield return new WaitForSeconds(0.5f);
                Console("clan-storage", tag, "add", "resource", "res.stone", "40");
                Console("clan-storage", tag, "add", "resource", "res.crystal", "15");
                yield return new WaitForSeconds(0.8f);

                // The shell is closed before the disband so the clan page is not open while the
                // clan goes away.
                app.Shell.Close();
                Console("clan-disband", tag);
                yield return WaitFor(() => !session.Clan.InClan, 8f);
                app.Auctions.QueryMailbox();
                yield return new WaitForSeconds(1.5f);

                var released = 0;
                // Only mailbox entries with reason clan_storage_released are counted.
                foreach (var entry in app.Auctions.Mailbox)
                    if (entry.Reason == "clan_storage_released")
                        released++;
                app.Shell.Open("trade.mailbox");
                yield return new WaitForSeconds(1.2f);
                yield return Shot("C09-aufgeloest-abholfach");
                Check("C09: the dissolved clan's goods lie in the founder's pick-up box",
                    released >= 2,
                    released + " entries — " + ConsoleSaid("clan-disband"));
                // Recorded as information alongside C09 rather than as a pass/fail check.
                checks.Add("INFO C09: after clan-disband the founder's client says in clan = "
                    + session.Clan.InClan);

                app.Shell.Open("social.clan");
                yield return new WaitForSeconds(1f);
                yield return Shot("C09-ohne-clan");
                app.Auctions.Collect(0);
                yield return new WaitForSeconds(1.5f);
            }

            // The clan section is selected only while the session is still in a clan, which is not
            // the case after a disband.
            if (session.Clan != null && session.Clan.InClan)
                clanPage.DevSection("clan");
            app.Shell.Close();
            Console("gm", pilot, "off");
            yield return new WaitForSeconds(1f);
        }
    }
}
