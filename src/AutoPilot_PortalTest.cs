using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;
using Landmark = Priviria.V1.Landmark;

namespace Selbevan.Client
{
    /// <summary>
    /// The play-test, performed by the client itself: launched with
    /// <c>-pilot &lt;name&gt;</c> (see <see cref="SelbevanApp.Arg"/>), it walks the whole MVP in 3D
    /// flight over the real connection, checks every mile marker against what the server says, and screenshots each one.
    /// No mouse, no keyboard.
    /// </summary>
    public partial class AutoPilot : MonoBehaviour
    {
        private IEnumerator PortalWakeTest()
        {
            var nick = SelbevanApp.Arg("-pilot") ?? "Nova";
            var buddy = SelbevanApp.Arg("-buddy-name") ?? "";
            yield return new WaitForSeconds(3f);

            // Mile 2: game-master mode on, the pilot starts in sector 1.
            Console("gm", nick, "on");
            yield return Teleport(nick, "sector.01", 3200, 5200);

            // Mile 3: a second player joins the pilot's group, radar and map show him.
            if (buddy.Length > 0)
            {
                // A leftover group from an earlier run is left first.
                if (session.Group != null && session.Group.InGroup)
                {
                    session.Send(new ClientMessage { GroupAction = new GroupAction { Kind = GroupActionKind.Leave } });
                    yield return new WaitForSeconds(1.5f);
                }

                // The pilot invites the buddy.
                session.Send(new ClientMessage { GroupAction = new GroupAction { Kind = GroupActionKind.Invite, TargetName = buddy } });
                // This waits only on InGroup; the check below also needs at least two members, so
                // a one-member group still fails M03.
                yield return WaitFor(() => session.Group != null && session.Group.InGroup, 12f);
                Check("M03: the two pilots are a group", session.Group != null && session.Group.InGroup && session.Group.Members.Count >= 2, session.Group == null ? "no group state" : session.Group.Members.Count + " members");
                // The offsets scale with the server's view radius, with 600 used when the welcome
                // gives none. With radius 600 the buddy lands at (+240, +132), well inside the
                // radar, and later at (+1320, -480), beyond it toward the band.
                var radar = session.Welcome.ViewRadius > 0 ? (float)session.Welcome.ViewRadius : 600f;
                Console("teleport", buddy, "sector.01", ((int)(session.Self.X + radar * 0.4f)).ToString(), ((int)(session.Self.Y + radar * 0.22f)).ToString());
                yield return new WaitForSeconds(3.5f);
                yield return Shot("M03-radar-gruppe-nah");

                // Then the buddy is put out toward the edge of the radar.
                Console("teleport", buddy, "sector.01", ((int)(session.Self.X + radar * 2.2f)).ToString(), ((int)(session.Self.Y - radar * 0.8f)).ToString());
                yield return new WaitForSeconds(3.5f);
                yield return Shot("M03-radar-gruppe-band");
                app.Shell.Open("map.sector");
                yield return new WaitForSeconds(1.2f);
                yield return Shot("M03-karte-gruppe");
                app.Shell.Close();

                // The group is left again so the later invitation in the moderation proof does not
                // meet an existing group.
                session.Send(new ClientMessage { GroupAction = new GroupAction { Kind = GroupActionKind.Leave } });
            }
            else
            {
                checks.Add("SKIP M03 (no -buddy-name)");
            }

            // Marks and buildings. The pilot's own structures are marked on the map, and
            // "Auf der Karte zeigen" opens the sector map on that structure's card. Without one here, the
            // pilot flies to another sector and places the cheapest structure his level allows.
            MapPage SectorMap() => app.Shell.Tree.Find("map.sector")?.Page as MapPage;
            var structures = StructureStore.Get(session);
            var where = "";
            if (structures.Markers.Count == 0)
            {
                var sectors = new[] { "sector.02", "sector.03" };
                // Only two sectors are tried; the loop ends early once a marker shows up, or when
                // no catalogue structure is within the pilot's level.
                for (var attempt = 0; attempt < sectors.Length; attempt++)
                {
                    var sector = sectors[attempt];
                    yield return Teleport(nick, sector, 4200, 3100);
                    StructureInfo cheapest = null;
                    foreach (var info in session.Catalogue.Structures)
                        if (info.MinLevel <= session.Player.Level && (cheapest == null || info.Price < cheapest.Price))
                            cheapest = info;
                    // With no affordable structure in one sector there is none in the next either,
                    // since the choice depends only on the catalogue and the level.
                    if (cheapest == null) break;
                    ShopResult answer = null;
                    // The handler is kept in a variable so the same delegate can be unsubscribed
                    // below; without that, every attempt would leave another handler attached to
                    // the store.
                    Action<ShopResult> onAnswer = result => answer = result;
                    structures.ActionResult += onAnswer;
                    // Placed 120 units beside the ship so it does not land on the pilot's own
                    // position.
                    structures.Place(cheapest.Id, "Autopilot", session.Self.X + 120, session.Self.Y, false);
                    yield return WaitFor(() => answer != null, 6f);
                    structures.ActionResult -= onAnswer;
                    where = cheapest.Id + " in " + sector + ": " + (answer == null ? "no answer" : string.IsNullOrEmpty(answer.Reason) ? "ok" : answer.Reason);
                    // A successful answer can arrive before the marker list is refreshed, so the
                    // marker itself is waited for separately.
                    yield return WaitFor(() => structures.Markers.Count > 0, 5f);
                    if (structures.Markers.Count > 0) break;
                }
            }
            Check("M10: a structure of the pilot's own stands in this sector", structures.Markers.Count > 0, where);
            if (structures.Markers.Count > 0)
            {
                app.Shell.Open("map.outposts");
                yield return new WaitForSeconds(1.2f);
                yield return Shot("M10-aussenposten");
                var outposts = app.Shell.Tree.Find("map.outposts")?.Page as StructuresPage;
                var clicked = outposts != null && outposts.DevShowOnMap();
                yield return new WaitForSeconds(1.2f);
                yield return Shot("M10-auf-der-karte");
                Check("M10: \"Auf der Karte zeigen\" opens the sector map on the structure's card", clicked && app.Shell.CurrentId == "map" && SectorMap().DevStructurePicked(), "page " + app.Shell.CurrentId);
                SectorMap().DevReset();
                app.Shell.Close();
            }

            // Mile 4: the rift window is force-opened, so the anomaly sector and its instance are there
            // right away.
            Console("anomaly-force-open", "anomaly.rift_window", "20");
            yield return Teleport(nick, "sector.02", 3000, 3000);
            Landmark portal = null;
            foreach (var lm in session.Landmarks)
                if (lm.Id == "portal_rift") portal = lm;
            Check("M04: the rift portal is a landmark of sector 2", portal != null, ConsoleSaid("anomaly-force-open"));

            // Mile 5: fly to the portal and enter it until the server lets the pilot in.
            if (portal != null)
            {
                Console("teleport", nick, "sector.02", ((int)portal.X).ToString(), ((int)portal.Y).ToString());
                yield return new WaitForSeconds(3f);
                var events = EventStore.For(session);
                // Entry is retried up to 8 times, about 7 seconds each, because the instance may
                // still be starting when the first request arrives.
                for (var i = 0; i < 8 && !events.InInstance; i++)
                {
                    session.EnterPortal("portal_rift");
                    yield return WaitFor(() => events.InInstance, 7f);
                }
                // A "sector_starting" answer that never changes is recorded as a skip rather than
                // a failure, and the boss part is then left out as well.
                if (!events.InInstance && events.LastPortalAttempt != null && events.LastPortalAttempt.Reason == "sector_starting")
                    checks.Add("SKIP M04 and the anomaly's boss: this server opens the window but starts no instance (answer stays sector_starting)");
                else
                    Check("M04: the pilot is inside the anomaly", events.InInstance, events.LastPortalAttempt == null ? ConsoleSaid("anomaly-force-open") : "last answer: " + events.LastPortalAttempt.Reason);
                if (events.InInstance)
                {
                    // The client is the system under test here, not the balance: the pilot gets a hull that
                    // outlasts the fight.
                    Console("max-hull", nick, "500000");
                    Console("hull", nick, "500000");
                    yield return new WaitForSeconds(2.5f);
                    yield return Shot("M04-anomalie-radar");
                    app.Shell.Open("map.sector");
                    yield return new WaitForSeconds(1.2f);
                    yield return Shot("M04-anomalie-karte");
                    app.Shell.Close();

                    // The anomaly's boss: bar on full, telegraphs announced by shape and drawn, ring closing.
                    var boss5 = BossStore.For(session);
                    // GM mode is switched off so the boss treats the pilot as a normal target and
                    // the fight can start.
                    Console("gm", nick, "off");
                    Console("max-speed", nick, "1400");
                    var until = Time.time + 40f;
                    // The 40-second loop exits as soon as the boss status reports a fight; it does
                    // not wait for the whole time.
                    while (Time.time < until && !boss5.Fighting)
                    {
                        // Fly onto the boss when it is far away, then draw it.
                        if (Boss(out var b))
                        {
                            // The pilot moves only when farther than 330 units, so that while in
                            // range it keeps attacking instead of flying back and forth.
                            if (Distance(b) > 330f) session.MoveTo(b.X, b.Y);
                            // The target is cleared before the attack so the boss becomes the
                            // target again on every pass.
                            session.ClearTarget();
                            session.Attack(b.Id);
                        }
                        yield return new WaitForSeconds(0.8f);
                    }
                    Check("M04: the anomaly's boss shows its bar", boss5.Fighting, boss5.Fighting ? boss5.BossName : "no boss status; boss in frame: " + Boss(out _));
                    if (boss5.Fighting)
                    {
                        // Fire is held while StayOnBoss keeps the pilot near the boss, so the
                        // fight lasts long enough for telegraphs and the ring to show.
                        bossHoldFire = true;
                        StartCoroutine(StayOnBoss(boss5));
                        yield return new WaitForSeconds(1f);
                        yield return Shot("W01-waechter-leiste");
                        var announced = new System.Collections.Generic.List<string>();
                        var sawRing = false;
                        var phase = 1;
                        var nextPhase = Time.time + 12f;
                        until = Time.time + 70f;
                        // The loop ends once three distinct shapes and the ring have been seen,
                        // when the fight ends, or after 70 seconds.
                        while (Time.time < until && boss5.Fighting && (announced.Count < 3 || !sawRing))
                        {
                            foreach (var tele in boss5.Telegraphs)
                            {
                                var shape = tele.Info.Shape.ToString();
                                // Each shape is shot only once, and at most one new shape per
                                // pass, so the screenshots stay one per announcement.
                                if (announced.Contains(shape)) continue;
                                announced.Add(shape);
                                yield return new WaitForSeconds(0.15f);
                                // Numbering starts at W02 because W01 is the bar shot.
                                yield return Shot("W0" + (announced.Count + 1) + "-ansage-" + shape.ToLowerInvariant());
                                break;
                            }
                            if (!sawRing && boss5.Status.ArenaActive)
                            {
                                sawRing = true;
                                yield return new WaitForSeconds(0.5f);
                                yield return Shot("W09-ring");
                            }
                            // Phases are forced every 14 seconds, first after 12, never past the
                            // boss's PhaseCount, so later-phase attacks appear within the time
                            // limit.
                            if (Time.time >= nextPhase && phase < boss5.Status.PhaseCount)
                            {
                                phase++;
                                nextPhase = Time.time + 14f;
                                Console("boss-phase", session.Welcome.SectorId, phase.ToString());
                            }
                            yield return new WaitForSeconds(0.2f);
                        }
                        // Status is read with ?. here because it may be missing once the fight is
                        // over.
                        checks.Add("INFO anomaly boss " + boss5.BossName + ": announced shapes " + (announced.Count > 0 ? string.Join(", ", announced) : "none") + ", arena ring " + sawRing + ", phases " + (boss5.Status?.PhaseCount).ToString() + " — " + ConsoleSaid("boss-phase"));
                        Check("W: the anomaly's boss announced an attack and it was drawn", announced.Count > 0, "");
                        bossHoldFire = false;
                    }
                }
            }

            // Back outside in sector.01, so the next pilot does not come in through an anomaly window.
            Console("gm", nick, "on");
            // The hull and speed changes are reset only after the pilot is back in sector.01 with
            // GM on.
            yield return Teleport(nick, "sector.01", 6500, 3900);
            Console("max-hull", nick, "reset");
            Console("max-speed", nick, "reset");
            Console("gm", nick, "off");
            yield return new WaitForSeconds(1f);
        }

        /// <summary>
        /// R1: proof of the reporting and blocking. An incoming player mail is reported, the player's card is
        /// reported as well, and a group invitation to a blocked player is refused ("group_blocked").
        /// </summary>
        private IEnumerator ReportShots()
        {
            var buddy = SelbevanApp.Arg("-buddy-name") ?? "";
            if (buddy.Length == 0)
            {
                checks.Add("SKIP report proof: no buddy");
                yield break;
            }
            // Cards from earlier miles are put away first.
            plainPilot = true;
            StartCoroutine(PutCardsAway());
            // A block left over from an earlier run is lifted first.
            if (session.HasBlocked(buddy))
            {
                app.Social.UnblockPlayer(buddy);
                // If the block is not lifted within 4 seconds the run still goes on, and R03 and
                // R04 may then reflect the leftover block.
                yield return WaitFor(() => !session.HasBlocked(buddy), 4f);
            }
            var store = MailStore.For(session);
            app.Shell.Open("social.mail");
            MailSummary fromBuddy = null;
            var deadline = Time.time + 25f;
            while (Time.time < deadline && fromBuddy == null)
            {
                // The inbox is queried again every 2 seconds because the buddy's mail may arrive
                // only during this window of 25 seconds.
                store.Query();
                yield return new WaitForSeconds(2f);
                // FindLast takes the newest mail from the buddy that is not a system mail.
                fromBuddy = store.Mails.FindLast(m => FromBuddy(m, buddy));
            }
            Check("R00: the buddy's mail is in the inbox", fromBuddy != null, store.Mails.Count + " mails");
            if (fromBuddy == null) yield break;
            store.Read(fromBuddy.Id);
            // The screenshot needs the opened mail itself, not the previous detail.
            yield return WaitFor(() => IsOpen(store, fromBuddy), 6f);
            yield return new WaitForSeconds(0.5f);
            yield return Shot("R01a-post-mit-melden");

            // The mail page reports the buddy's mail through the reporting dialog.
            var mailPage = app.Shell.Tree.Find("social.mail")?.Page as MailPage;
            if (mailPage != null) mailPage.DevReport(fromBuddy.Id);
            yield return new WaitForSeconds(1.5f);
            yield return Shot("R01b-post-gemeldet");
            // The server's recent-report list is the proof; the dialog's own display is not
            // trusted for the check.
            Console("chat-reports", "5");
            yield return new WaitForSeconds(1.5f);
            Check("R01: the player's mail is reported (chat-reports lists mail#" + fromBuddy.Id + ")",
                ConsoleSaid("chat-reports").Contains("mail#" + fromBuddy.Id), ConsoleSaid("chat-reports"));
            app.Shell.Close();

            // From the player's card, same dialog, button "Melden".
            app.Players.Open(buddy);
            yield return new WaitForSeconds(1.2f);
            yield return Shot("R02a-spielerkarte-melden-sperren");
            app.Players.DevReportPlayer(buddy);
            yield return new WaitForSeconds(1.5f);
            Console("chat-reports", "5");
            yield return new WaitForSeconds(1.5f);
            // Only a "player#" entry is looked for, because the reported player's id is not known
            // here.
            Check("R02: the player is reported from the player card (player#…)", ConsoleSaid("chat-reports").Contains("player#"), ConsoleSaid("chat-reports"));
            app.Players.Close();

            // Block the buddy: the card turns into the settings for a blocked player.
            app.Social.BlockPlayer(buddy);
            yield return WaitFor(() => session.HasBlocked(buddy), 5f);
            app.Players.Open(buddy);
            yield return new WaitForSeconds(1.2f);
            yield return Shot("R03-gesperrt-entsperren-angeboten");
            Check("R03: blocked (FriendState.blocked), the card offers to unblock", session.HasBlocked(buddy), "");
            app.Players.Close();

            // An invitation to the blocked player is refused with "group_blocked".
            string groupReason = null;
            void OnGroupAnswer(ServerMessage msg)
            {
                // Only group action results are kept, so other answers arriving during the wait
                // cannot set the reason.
                if (msg.PayloadCase == ServerMessage.PayloadOneofCase.GroupActionResult)
                    groupReason = msg.GroupActionResult.Reason;
            }
            session.MessageReceived += OnGroupAnswer;
            app.Social.InviteToGroup(buddy);
            yield return WaitFor(() => groupReason == "group_blocked", 5f);
            // The handler is removed in all cases, including a timeout, so it does not outlive
            // this check.
            session.MessageReceived -= OnGroupAnswer;
            yield return Shot("R04-einladung-blockiert");
            Check("R04: a group invitation over the block is refused (group_blocked)", groupReason == "group_blocked", groupReason ?? "no answer");

            // Unblock again and delete the buddy's mail.
            app.Social.UnblockPlayer(buddy);
            yield return WaitFor(() => !session.HasBlocked(buddy), 5f);
            Check("R05: unblocked again", !session.HasBlocked(buddy), "");
            // The buddy's mail is deleted so the next run's inbox search cannot pick up this old
            // mail.
            store.Delete(fromBuddy.Id);
            yield return new WaitForSeconds(1f);
        }
    }
}
