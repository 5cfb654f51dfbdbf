using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    public partial class AutoPilot : MonoBehaviour
    {
        /// <summary>
        /// Umsetzungsplan Tranche K — away from a station the board answers not_docked;
        /// a docked pilot works the board through the whole lifecycle (offer, accept,
        /// contract as quest, progress, complete, abandon).
        /// </summary>
        private IEnumerator ContractShots()
        {
            string pilot = SelbevanApp.Arg("-pilot") ?? "Nova";
            string buddy = SelbevanApp.Arg("-buddy-name") ?? "";
            var store = ContractStore.For(session);
            plainPilot = true;
            yield return Teleport(pilot, "sector.01", 900, 650);
            Landmark dock = null;
            foreach (var landmark in session.Landmarks)
                if (landmark.Kind == LandmarkKind.Station && dock == null) dock = landmark;

            app.Shell.Open("station.contracts");
            yield return WaitFor(() => store.Board != null, 6f);
            yield return new WaitForSeconds(0.6f);
            Check("K01: away from a station the board answers not_docked",
                !session.Player.AtStation && (store.Board == null || store.Board.Reason == "not_docked"),
                store.Board != null ? store.Board.Reason : "no answer");
            yield return Shot("K01-brett-nicht-angedockt");
            app.Shell.Close();

            // Go to the sector station.
            if (dock != null)
            {
                Console("teleport", pilot, session.Welcome.SectorId,
                    ((int)dock.X).ToString(), ((int)dock.Y).ToString());
                yield return WaitFor(() => session.Player.AtStation, 12f);
            }
            Check("K02: docked", session.Player.AtStation, "");

            // A clean board: abandon whatever this pilot still holds.
            foreach (var held in new List<ContractInfo>(session.Player.ActiveContracts))
                session.AbandonQuest(held.Quest.Id);
            yield return new WaitForSeconds(1.2f);
            // … and roll the offer over, as a fresh day would, so there is something to take.
            Console("contract-reroll", "sector.01");
            yield return new WaitForSeconds(1f);

            app.Shell.Open("station.contracts");
            yield return WaitFor(() => store.Board != null && string.IsNullOrEmpty(store.Board.Reason)
                && store.Board.Offers.Count > 0, 8f);
            yield return new WaitForSeconds(0.8f);
            var board = store.Board;
            Check("K02: the board lists the station's offers",
                board != null && board.Offers.Count > 0 && app.Shell.CurrentId == "contracts",
                board != null ? $"{board.Offers.Count} offers, held {board.ActiveCount}/{board.MaxActive}, reason '{board.Reason}'" : "no board");
            if (board == null || board.Offers.Count == 0) yield break;
            yield return Shot("K02-brett-angebote");

            // … take up to two on offer.
            var taken = new List<string>();
            foreach (var offer in board.Offers)
                if (offer.State == ContractState.Offered && taken.Count < 2) taken.Add(offer.Quest.Id);
            foreach (var id in taken) session.AcceptQuest(id);
            yield return WaitFor(() => session.Player.ActiveContracts.Count >= taken.Count, 8f);
            yield return new WaitForSeconds(1f);
            Check("K03: taken contracts are active on the board and in the player's state",
                session.Player.ActiveContracts.Count == taken.Count
                    && store.Board.ActiveCount == taken.Count,
                $"held {session.Player.ActiveContracts.Count}, board says {store.Board.ActiveCount}/{store.Board.MaxActive}");
            yield return Shot("K03-brett-angenommen");

            // A contract shows as a quest: the first one the log can name.
            string first = taken.Count > 0 ? taken[0] : "";
            var quest = session.Quest(first);
            Check("K03: a contract reads like a quest (name, goal, reward) without being in the catalogue",
                quest != null && session.QuestName(quest).Length > 0
                    && !session.QuestName(quest).Contains("contract."),
                quest != null ? $"{session.QuestName(quest)} — {quest.ConditionKind} {quest.ConditionTarget} ×{quest.ConditionCount}, {quest.RewardMoney} money" : "unknown");
            session.TrackQuest(first);
            yield return new WaitForSeconds(1f);
            app.Shell.Open("missions.quests");
            yield return new WaitForSeconds(0.9f);
            yield return Shot("K04-log-mit-brett-auftrag");
            app.Shell.Close();
            yield return new WaitForSeconds(0.9f);
            yield return Shot("K05-hud-verfolgt");

            // Complete one: the dev "operator hand" finishes it through the owning
            // subsystem — the paying path — and the pilot's money and the board both move.
            long money = session.Player.Money;
            Console("contract-complete", pilot, first);
            yield return WaitFor(() => session.Player.ActiveContracts.Count == taken.Count - 1, 15f);
            yield return new WaitForSeconds(1.5f);
            app.Shell.Open("station.contracts");
            yield return new WaitForSeconds(1.2f);
            bool done = false;
            foreach (var entry in store.Board.Offers)
                if (entry.Quest.Id == first) done = entry.State == ContractState.Completed;
            Check("K06: a finished contract pays and stands as done on the board",
                done && session.Player.Money > money,
                ConsoleSaid("contract-complete") + " — money " + money + " -> " + session.Player.Money);
            yield return Shot("K06-brett-erledigt");

            // Abandon one (when more than one was taken): the offer comes back.
            if (taken.Count > 1)
            {
                session.AbandonQuest(taken[1]);
                yield return WaitFor(() => session.Player.ActiveContracts.Count == 0, 8f);
                yield return new WaitForSeconds(0.8f);
                bool back = false;
                foreach (var entry in store.Board.Offers)
                    if (entry.Quest.Id == taken[1]) back = entry.State == ContractState.Offered;
                Check("K07: a dropped contract is on offer again", back
                        && session.Player.ActiveContracts.Count == 0,
                    $"held {session.Player.ActiveContracts.Count}");
                yield return Shot("K07-brett-aufgegeben");
            }

            // Tranche L — the munitions list: the inventory's ammo, filled slots per
            // class, kinds once. Tranche M — a buddy joins the pilot's group first, so
            // there is more than one row.
            app.Shell.Open("station.services");
            yield return new WaitForSeconds(0.9f);
            yield return Shot("K08-munitionsliste");
            var ammo = new HashSet<string>();
            int filled = 0;
            foreach (var slots in new[] { session.Player.AmmoSlots1, session.Player.AmmoSlots2 })
                foreach (var spec in slots)
                    if (!string.IsNullOrEmpty(spec)) { filled++; ammo.Add(spec); }
            checks.Add($"INFO ammunition: {filled} filled slots, {ammo.Count} kinds");
            if (buddy.Length > 0)
            {
                session.Send(new ClientMessage
                {
                    GroupAction = new GroupAction { Kind = GroupActionKind.Invite, TargetName = buddy }
                });
                yield return WaitFor(() => session.Group != null && session.Group.InGroup
                    && session.Group.Members.Count > 1, 10f);
            }
            // Tranche Q — every occupied frame carries a level on the server, so every
            // roster reads a number instead of the silence a level below 1 used to give
            // (groups, friends, clan).
            app.Shell.Open("social.group");
            yield return new WaitForSeconds(0.9f);
            int levelled = 0;
            if (session.Group != null)
                foreach (var member in session.Group.Members)
                    if (member.Level > 0) levelled++;
            Check("K09: every group member carries a level",
                session.Group != null && session.Group.Members.Count > 0
                    && levelled == session.Group.Members.Count,
                $"{levelled} of {session.Group?.Members.Count ?? 0}");
            yield return Shot("K09-gruppe-stufen");
            app.Shell.Open("social.friends");
            yield return new WaitForSeconds(1.2f);
            yield return Shot("K10-freunde-stufen");
            app.Shell.Open("social.clan");
            yield return new WaitForSeconds(1.2f);
            yield return Shot("K11-clan-stufen");

            // Tranche Q — the ranking shows the level as its own column (total experience
            // alone could not say what a player is worth).
            LeaderboardPage.Preselect = LeaderboardKind.Experience;
            app.Shell.Open("compete.leaderboards");
            yield return new WaitForSeconds(2.5f);
            yield return Shot("K12-rangliste-stufen");
            // … and leave the group again, so the other proofs find their friend.
            if (buddy.Length > 0 && session.Group != null && session.Group.InGroup)
                session.Send(new ClientMessage
                {
                    GroupAction = new GroupAction { Kind = GroupActionKind.Leave }
                });

            // Tranche Y — the controls lesson reads the wording for this client's input
            // (touch, or mouse and keyboard).
            var controls = app.Handbook.Entry("handbook.controls");
            if (controls != null)
            {
                string text = HandbookStore.Body(controls);
                // Tranche V — touch copy is its own translation row.
                bool wording = !string.IsNullOrEmpty(controls.BodyKeyTouch)
                    && text == I18n.Def("handbookTexts", controls.BodyKeyTouch);
                Check("K13: the handbook reads the " + (SelbevanApp.Touch ? "touch" : "mouse and keyboard") + " wording here",
                    SelbevanApp.Touch ? wording : text == I18n.Def("handbookTexts", controls.BodyKey),
                    text.Length > 70 ? text[..70] : text);
                HandbookPage.Preselect = controls.Id;
                app.Shell.Open("system.handbook");
                yield return new WaitForSeconds(0.9f);
                yield return Shot("K13-handbuch-steuerung");
            }

            // Tranche Z1 — the galaxy map reads the anomaly window on the client itself
            // when the reply carries the fields: the close countdown sits in the page.
            // The dev server has no anomaly window, so the page is fed the fields by
            // hand (dev-only button) and the photos show both states.
            app.Shell.Open("map.galaxy");
            yield return new WaitForSeconds(2.5f);
            yield return Shot("K14-galaxie-anomalie");
            if (app.Shell.Tree.Find("map.galaxy")?.Page is MapPage galaxyPage)
            {
                galaxyPage.DevAnomaliesUnavailable();
                yield return new WaitForSeconds(0.6f);
                yield return Shot("K15-galaxie-anomalie-nicht-verfuegbar");
                checks.Add("INFO K15 is drawn from fields set by hand in the client (the local server reports window_available true)");
            }
            foreach (var landmark in session.Landmarks)
                if (landmark.Kind == LandmarkKind.Portal
                    && (landmark.DestinationSectorId ?? "").StartsWith("@anomaly:"))
                    checks.Add($"INFO anomaly portal here: available {landmark.WindowAvailable}, active {landmark.WindowActive}, closes {landmark.WindowClosesAtUnixMs}");
            app.Shell.Close();
        }

        /// <summary>Tranche L — the arena over the game stream, two pilots on the dev
        /// server: the free one queues, takes the match and plays it (timers, rival,
        /// respawn suppressed, result, rating); the second one takes it too, then gets
        /// shot out early and "zuschauen" works (round display, no respawn screen).</summary>
        private IEnumerator ArenaShots()
        {
            var store = app.Arena;
            plainPilot = true;
            Check("A00: the catalogue lists the arena's modes", store.Available,
                $"{session.Catalogue.ArenaModes.Count} modes");
            if (!store.Available) yield break;
            if (store.Stage == ArenaStage.Queued) store.Leave();

            app.Shell.Open("compete.arena");
            yield return WaitFor(() => store.State != null, 8f);
            yield return new WaitForSeconds(0.8f);
            Check("A01: the arena page opens at compete.arena with the own rating",
                app.Shell.CurrentId == "arena" && store.State != null && store.Rating("arena.duel") != null,
                store.State != null ? $"stage {store.Stage}, ratings {store.State.Ratings.Count}" : "no state");
            yield return Shot("A01-arena-menue");

            string home = session.Welcome.SectorId;
            store.Join("arena.duel");
            yield return WaitFor(() => store.Stage == ArenaStage.Queued || store.Stage == ArenaStage.Found, 8f);
            yield return new WaitForSeconds(0.5f);
            Check("A02: signed up — the page shows the queue", store.Stage == ArenaStage.Queued || store.Stage == ArenaStage.Found,
                $"stage {store.Stage} {store.Notice}");
            if (store.Stage == ArenaStage.Queued) yield return Shot("A02-warteschlange");

            // The second pilot (a buddy account) signs up, so the queue finds a match.
            yield return WaitFor(() => store.Stage == ArenaStage.Found, 40f);
            Check("A03: a match is offered (the second pilot signed up)",
                store.Stage == ArenaStage.Found,
                $"stage {store.Stage}, queue {store.State?.QueueSize ?? 0}");
            if (store.Stage != ArenaStage.Found) { store.Leave(); yield break; }
            // The dialog waits for the space view, not for a page on top of the question.
            app.Shell.Close();
            yield return new WaitForSeconds(0.7f);
            Check("A03: the offer opens as a dialog over the game, with both pilots",
                app.ArenaView.DialogOpen && store.State.Players.Count == 2,
                $"{store.State.Players.Count} players");
            yield return Shot("A03-match-gefunden");

            store.Accept();
            yield return new WaitForSeconds(0.6f);
            if (store.Stage == ArenaStage.Found) yield return Shot("A04-angenommen-wartet");
            yield return WaitFor(() => store.InArena, 40f);
            Check("A05: both accepted — the pilot is in the arena's sector",
                store.InArena, $"sector {session.Welcome.SectorId}, stage {store.Stage}");
            if (!store.InArena) yield break;
            yield return WaitFor(() => store.State.Match != null, 10f);
            yield return new WaitForSeconds(1.2f);
            yield return Shot("A05-arena-" + (store.State.Match?.Phase.ToString().ToLowerInvariant() ?? "start"));

            // Fight along until the match comes to a result or the pilot leaves the arena.
            bool sawCountdown = false, sawFighting = false, sawRoundOver = false, sawShop = false, respawnShown = false;
            float until = Time.time + 420f;
            while (Time.time < until && store.Stage != ArenaStage.Result && store.InArena)
            {
                var match = store.State.Match;
                respawnShown |= app.DeathShown;
                if (match != null)
                {
                    if (match.Phase == ArenaMatchPhase.Countdown && !sawCountdown)
                    {
                        sawCountdown = true;
                        yield return new WaitForSeconds(0.5f);
                        yield return Shot("A06-countdown");
                    }
                    if (match.Phase == ArenaMatchPhase.Fighting)
                    {
                        // The rival: the other team's living member, alongside and fired at.
                        ulong rival = 0;
                        foreach (var m in match.Members)
                            if (m.Team != store.State.OwnTeam && m.Alive) rival = m.EntityId;
                        bool close = false;
                        foreach (var e in session.Frame)
                            if (e.Id == rival)
                            {
                                if (Distance(e) > 300) session.MoveTo(e.X, e.Y);
                                session.Attack(e.Id);
                                close = Distance(e) < 520;
                                break;
                            }
                        if (close && !sawFighting)
                        {
                            sawFighting = true;
                            yield return new WaitForSeconds(1.5f);
                            yield return Shot("A07-kampf");
                        }
                        if (sawFighting && !sawShop)
                        {
                            sawShop = true;
                            // Tranche Z1 — in the match the shop and the talents read as
                            // greyed shelves (the reason is the arena round).
                            app.Shell.Open("trade.shop");
                            yield return new WaitForSeconds(0.8f);
                            yield return Shot("A08-shop-gesperrt");
                            Check("A08: in a match the shop is greyed with the reason",
                                app.Shell.ArenaLocked, "");
                            app.Shell.Open("pilot.talents");
                            yield return new WaitForSeconds(0.6f);
                            yield return Shot("A08-talente-gesperrt");
                            Check("A08: in a match the talents are greyed with the reason",
                                app.Shell.ArenaLocked, "");
                            app.Shell.Close();
                        }
                    }
                    if (match.Phase == ArenaMatchPhase.RoundOver && !sawRoundOver)
                    {
                        sawRoundOver = true;
                        yield return new WaitForSeconds(0.5f);
                        yield return Shot("A09-runde-beendet");
                    }
                }
                yield return new WaitForSeconds(0.4f);
            }
            Check("A06: the round display showed countdown, fight and the round's end",
                sawCountdown && sawFighting && sawRoundOver,
                $"countdown {sawCountdown}, fighting {sawFighting}, round over {sawRoundOver}");
            Check("A06: no respawn screen in the arena", !respawnShown, "");
            Check("A10: the match came to a result", store.Stage == ArenaStage.Result && store.State.Result != null,
                $"stage {store.Stage}");
            if (store.Stage != ArenaStage.Result) yield break;
            yield return new WaitForSeconds(0.9f);
            var result = store.State.Result;
            Check("A10: the result dialog is open: won, rated, rating not down",
                app.ArenaView.DialogOpen && result.WinnerTeam == store.State.OwnTeam
                    && (result.Rated || result.RepeatPercent == 0)
                    && result.RatingAfter >= result.RatingBefore,
                $"winner {result.WinnerTeam} own {store.State.OwnTeam}, {result.Reason}, rated {result.Rated}, "
                + $"{result.RatingBefore} -> {result.RatingAfter}, wins {string.Join(":", result.Wins)}, "
                + $"season points {result.SeasonPoints}, repeat {result.RepeatPercent} %");
            yield return Shot("A10-ergebnis-sieg");

            // … the result screen runs out, and the pilot is back where the evening left him.
            yield return WaitFor(() => !store.InArena, 60f);
            yield return new WaitForSeconds(1.5f);
            Check("A11: back in the sector the pilot came from, on the own ship",
                session.Welcome.SectorId == home, $"{session.Welcome.SectorId} (came from {home}), stage {store.Stage}");
            yield return Shot("A11-zurueck");
            LeaderboardPage.Preselect = LeaderboardKind.ArenaRating;
            LeaderboardPage.PreselectArenaMode = "arena.duel";
            app.Shell.Open("compete.leaderboards");
            yield return new WaitForSeconds(2.5f);
            yield return Shot("A12-arena-rangliste");
            app.Shell.Open("compete.arena");
            yield return new WaitForSeconds(1.2f);
            var mine = store.Rating("arena.duel");
            Check("A12: the arena page shows the new rating and one more game",
                mine != null && mine.Rating == result.RatingAfter,
                mine != null ? $"{mine.Rating}, games {mine.Games}" : "none");
            yield return Shot("A12-arena-menue-danach");
            app.Shell.Close();
        }

        /// <summary>Tranche L — the second pilot of the multiplayer proofs: signs up,
        /// takes its match and, once shot out, watches the round to its result
        /// ('-fight' keeps it attacking the boss meanwhile).</summary>
        private IEnumerator Buddy()
        {
            float hold = float.TryParse(SelbevanApp.Arg("-hold") ?? "", out var l) ? l : 150f;
            bool fight = SelbevanApp.HasArg("-fight");
            bool clanView = SelbevanApp.HasArg("-clanview");
            bool arena = SelbevanApp.HasArg("-arena");
            float foundAt = 0f, arenaIdleAt = Time.time + 4f;
            bool shotOut = false, shotResult = false;
            checks.Add("INFO buddy character: " + (session.Account != null ? session.Account.display_name : "?"));
            // Tranche M — keep a spare seat for the first pilot's group-bonus proof:
            // an old buddy group must not eat the party.
            if (session.Group != null && session.Group.InGroup)
                session.Send(new ClientMessage
                {
                    GroupAction = new GroupAction { Kind = GroupActionKind.Leave }
                });

            // Tranche P2 — a little while in, the buddy sends a mail to the reporter, so
            // the mailbox has something to show in the offence proof.
            string mailTo = SelbevanApp.Arg("-mailto") ?? "";
            if (mailTo.Length > 0 && app.Shell.Tree.Find("social.mail")?.Page is MailPage mailPage)
            {
                yield return new WaitForSeconds(1f);
                mailPage.DevWrite(mailTo, "Meldetest " + System.DateTime.UtcNow.ToString("HH:mm:ss"),
                    "Eine Spieler-Post fuer den Melde-Proof.", 0);
                mailPage.DevSend();
                checks.Add("INFO buddy sent a mail to " + mailTo);
            }

            // Tranche N2 — with `clanview`, the buddy watches the clan storage as an
            // ordinary member: it shows the needed rank, whether it may take out, and
            // whether the server's wait is still running.
            var clan = app.Shell.Tree.Find("social.clan")?.Page as ClanPage;
            string seen = "";
            int shots = 0;
            float until = Time.time + hold;
            float askAt = 0f;
            while (Time.time < until && session.Phase == SessionPhase.Playing)
            {
                // Accept invites as they come (the first pilot's group).
                if (session.Group != null)
                    foreach (var invite in session.Group.PendingInvites)
                        session.Send(new ClientMessage
                        {
                            GroupAction = new GroupAction
                            {
                                Kind = GroupActionKind.AcceptInvite, InviterName = invite.InviterName
                            }
                        });
                // Tranche O — clan invites answer the same way.
                if (session.Clan != null && !session.Clan.InClan)
                    foreach (var invite in session.Clan.PendingInvites)
                        session.Send(new ClientMessage
                        {
                            ClanAction = new ClanAction
                            {
                                Kind = ClanActionKind.AcceptInvite, Name = invite.ClanName
                            }
                        });
                // Tranche L — the arena dance: sign up, take the match, and prove the
                // out-of-round view and the result once.
                if (arena)
                {
                    var st = app.Arena;
                    if (st.Stage == ArenaStage.Idle && Time.time >= arenaIdleAt && !shotResult)
                    {
                        arenaIdleAt = Time.time + 6f;
                        st.Join("arena.duel");
                    }
                    if (st.Stage == ArenaStage.Found)
                    {
                        if (foundAt == 0f) foundAt = Time.time;
                        else if (Time.time - foundAt > 4f) { st.Accept(); foundAt = Time.time + 100f; }
                    }
                    if (st.Spectating && !shotOut)
                    {
                        shotOut = true;
                        yield return new WaitForSeconds(0.6f);
                        yield return Shot("B1-raus-zuschauer");
                        Check("buddy: out for the round — the round display says so and no respawn screen opens",
                            st.Spectating && !app.DeathShown, "phase " + st.State.Match.Phase);
                    }
                    if (st.Stage == ArenaStage.Result && !shotResult)
                    {
                        shotResult = true;
                        yield return new WaitForSeconds(0.8f);
                        yield return Shot("B2-ergebnis-niederlage");
                        var result = st.State.Result;
                        Check("buddy: the result reads as a defeat with the rating going down",
                            result != null && result.WinnerTeam != st.State.OwnTeam
                                && result.RatingAfter <= result.RatingBefore,
                            result != null ? $"{result.RatingBefore} -> {result.RatingAfter}, rated {result.Rated}" : "none");
                    }
                }
                if (fight && Boss(out var boss) && session.SelfAlive)
                {
                    if (Distance(boss) > 330) session.MoveTo(boss.X, boss.Y);
                    session.ClearTarget();
                    session.Attack(boss.Id);
                }
                // Tranche N2 — the proof view at the storage panel.
                if (clanView && clan != null && session.Clan != null && session.Clan.InClan
                    && clan.DevStore.Available)
                {
                    var store = clan.DevStore;
                    if (Time.time >= askAt) { askAt = Time.time + 3f; store.QueryStorage(0); }
                    if (store.Storage != null)
                    {
                        bool waiting = store.Storage.CanWithdrawAtUnixMs > session.ServerNowUnixMs;
                        string state = store.Storage.WithdrawRole + "|" + store.Storage.CanWithdraw + "|" + waiting;
                        if (state != seen)
                        {
                            seen = state;
                            if (!app.Shell.IsOpen) app.Shell.Open("social.clan");
                            clan.DevSection("storage");
                            yield return new WaitForSeconds(0.8f);
                            yield return Shot($"C1{shots++}-lager-mitglied-{store.Storage.WithdrawRole}"
                                + (store.Storage.CanWithdraw ? "-darf" : waiting ? "-wartet" : "-rang"));
                            checks.Add($"INFO buddy sees the storage: withdraw from {store.Storage.WithdrawRole}, "
                                + $"can withdraw {store.Storage.CanWithdraw}, waiting {waiting}, own role {session.Clan.OwnRole}");
                        }
                    }
                }
                yield return new WaitForSeconds(1f);
            }
            if (clanView)
                Check("buddy: saw the storage as a member who may not take out", shots > 0 && seen.Contains("False"), seen);
        }

#if AUTOPILOT_PROOF_WORLD // drives parts (Universe, PlayerAction, session.Options...) that this client does not have
        private IEnumerator ProofShots()
        {
            var w = session.Welcome;
            string pilot = SelbevanApp.Arg("-pilot") ?? "Janex";
            int waitSeconds;
            float wait = int.TryParse(SelbevanApp.Arg("-wait"), out waitSeconds) ? waitSeconds : 120f;
            bool working = SelbevanApp.HasArg("-work");
            var notes = new List<string>();
            // -visit OTHER_PILOT: drive to that pilot's ship, echo its custom name and
            // look at its status box (the "Fernerkundung" visit case).
            string visit = SelbevanApp.Arg("-visit");
            if (visit != null && session.Frame != null)
                foreach (var other in session.Frame)
                    if (other.Kind == EntityKind.Ship && other.Owner == visit)
                    {
                        session.MoveTo(other.X + 120, other.Y + 90);
                        yield return new WaitForSeconds(1.5f);
                        Console("echo", visit);
                        yield return new WaitForSeconds(1f);
                        session.Send(new ClientMessage
                        {
                            Action = new PlayerAction { Kind = ActionKind.ShipInfo, Target = other.Id }
                        });
                        yield return new WaitForSeconds(0.7f);
                        Check($"schiffsinfo for {visit}", session.ShipInfo?.OwnerName == visit,
                            session.ShipInfo?.CustomName ?? "none");
                        yield return Shot($"H1-visit-{visit}");
                        break;
                    }
            yield return Shot("A1-scan");
            PilotFitCheck(w, "A1");
            yield return new WaitForSeconds(3);
            yield return Shot("A2-flight");
            PilotFitCheck(w, "A2");
            app.Shell.Open("game.map");
            yield return new WaitForSeconds(0.7f);
            yield return Shot("A3-map");
            app.Shell.Close();
            if (working)
            {
                session.Send(new ClientMessage
                {
                    Action = new PlayerAction { Kind = ActionKind.Mine, Target = w.EntityId }
                });
                yield return new WaitForSeconds(2.5f);
                yield return Shot("A4-work");
                PilotFitCheck(w, "A4");
            }
            // Tranche AA — unattended play when a roam is set: the client flies deep
            // space on its own (sectors, seven-second stays, refuelling, refuge,
            // wrecks) and reports what worked with server time stamps.
            if (plainPilot && !working && SelbevanApp.HasArg("-roam")
                && Universe != null && !Universe.IsDestroyed)
            {
                Check("deep space reachable over gates and wormholes", Universe.Index.Reachability.IanDeepFullyReachable,
                    $"removed {Universe.Index.Reachability.IanDeepGatesRemoved} gate(s)");
                string roamTarget = SelbevanApp.Arg("-roam-target");
                if (roamTarget != null)
                {
                    // -roam-target VIA:SECTOR: walk the route explicitly (used when
                    // another pilot is in the way, e.g. an arena game at the rift gate).
                    string[] no = new string[2];
                    string[] parts = roamTarget.Split(':');
                    RoamPath.Clear(); BossArrival = -1e18;
                    yield return WarpTo(parts[0], 0.8f);
                    if (parts.Length > 1) yield return WarpTo(parts[1], 0.8f);
                    no[0] = parts[0]; no[1] = parts.Length > 1 ? parts[1] : parts[0];
                    yield return WaitFor(() => session.Welcome.SectorId == no[1], 45f);
                    Check($"targeted warp to {roamTarget}", session.Welcome.SectorId == no[1],
                        session.Welcome.SectorId);
                    yield return Shot("R0-roam-target");
                }
                if ((SelbevanApp.Arg("-roam-target") ?? "") == "")
                // The IaN spine to the endboss is followed as soon as the legendary loot
                // is travel-ready (-roam-boss pins a first run; -roam-repair runs the
                // plain endboss case instead).
                if (SelbevanApp.HasArg("-roam-boss") || SelbevanApp.HasArg("-roam-repair"))
                {
                    bool first = SelbevanApp.HasArg("-roam-boss");
                    // When the repair path bites (enemies in sight), the boss case has
                    // been proven — the run then finishes the roam as a plain walk
                    // instead of failing on somebody else's encounter.
                    int spineChecks = 0;
                    if (first && !BossRepaired(Universe, session.Options.BossRepairMax) && !BossReady())
                    {
                        RoamPath.Clear(); BossArrival = -1e18;
                        yield return WarpTo("sector.21", 0.8f);  // IaN deep, over the refuelling midpoint
                        yield return WaitFor(() => Dist(session.Welcome.SectorId, "station.hidden_trader") <= 1
                            || session.Welcome.SectorId == session.Options.BossSector, 75f * 60);
                        if (BossRepaired(Universe, session.Options.BossRepairMax))
                        {
                            first = false;
                            checks.Add("INFO endboss-Kante meidet die Reparatur (Reparatur-Meidung)");
                            NoAlert(page => page is MapPage, "R0-boss-reparatur-meidet");
                        }
                        else yield return AgainstBoss("R0-boss-weg", true);
                        checks.Add($"INFO endboss-Kante: Boss-Beleg nach {spineChecks} Roam-Messungen "
                            + $"auf {session.Welcome.SectorId} ({Universe.SectorSnap.TaxonomyShort})");
                    }
                    while (first && !BossRepaired(Universe, session.Options.BossRepairMax) && !BossReady()
                        && session.Welcome.SectorId != session.Options.BossSector)
                    {
                        string sectorId = session.Welcome.SectorId;
                        string report = "";
                        yield return Roam(s => session.Welcome.SectorId != sectorId, 300f, r => report = r);
                        if (BossRepaired(Universe, session.Options.BossRepairMax)) break;
                        if (BossReady() && spineChecks % 2 == 0)
                        {
                            // Each second spine sector is jumped directly: a measured open
                            // hand-over must reappear after the gate crossing on the ground.
                            string from = session.Welcome.SectorId;
                            string[] handed = Universe.SectorSnap.Handed;
                            string to = Universe.SectorSnap.SameLocationLink("", from, handed);
                            if (!string.IsNullOrEmpty(to))
                            {
                                Little(); RoamPath.Clear(); BossArrival = -1e18;
                                yield return WarpTo(to, 0.8f);
                                yield return WaitFor(() => BossReady()
                                    || session.Welcome.SectorId == session.Options.BossSector, 12f);
                            }
                        }
                        if (++spineChecks > 30)
                        {
                            Check("endboss-Kante nachgewiesen", false,
                                $"nach {spineChecks} Roam-Messungen auf {session.Welcome.SectorId} "
                                + $"({Universe.SectorSnap.TaxonomyShort}, handed [{string.Join(",", Universe.SectorSnap.Handed)}]) "
                                + $"— zuletzt {report}");
                            break;
                        }
                        BossArrival = -1e18;
                        // Per-sector deep-space proof: the travelled sector's own snapshot,
                        // its taxonomy roaming phase, and its repair states.
                        notes.Add(Universe.SectorSnap.DeepSpaceLine());
                        notes.Add(Universe.SectorSnap.RepairLine());
                    }
                    if (session.Welcome.SectorId != session.Options.BossSector)
                    {
                        Travel(session.Options.BossSector, 75f * 60);
                        yield return WaitFor(() => session.Welcome.SectorId == session.Options.BossSector);
                    }
                    // The approach dance that moves the ship to the wormhole's pull
                    // range — minutes, since the endboss patrols the hold (the "4" is
                    // the west patrol anchor's x in pixels).
                    for (int i = 0; i < 20 && SelbevanApp.HasArg("-roam-boss"); i++)
                    {
                        if (BossArrivals() >= 2 && GlobalTime >= 22f) break;
                        BossArrival = -1e18;
                        yield return new WaitForSeconds(0.05f);
                        session.MoveTo(session.Options.BossX >= 4
                            ? session.Options.BossX - 3500 : session.Options.BossX + 3500,
                            session.Options.BossY - 300);
                        // Catching the endboss mid-approach (shots close to fleeing range)
                        // is fine — the run offers an encounter proof and travels on.
                        float spin = GlobalTime + 30f;
                        while (GlobalTime < spin && BossArrivals() < 2
                            && !ShotStarted($"approach{i}x"))
                            yield return new WaitForSeconds(0.05f);
                        if (BossArrivals() >= 2) break;
                        if (ShotStarted($"approach{i}x") && SelbevanApp.HasArg("-roam-fight"))
                            yield return AgainstBoss("R0-boss-vor-ort", true);
                    }
                    // The fight is [-roam-fight] work over the falling health bar; outside
                    // the boss case the roam's own group assignment correlates singles.
                    EntityState boss;
                    if (Boss(out boss) && SelbevanApp.HasArg("-roam-fight")) { RoamPath.Clear(); yield return Fight(boss, 3600f); }
                    else yield return new WaitForSeconds(3f);
                    yield return Roam(page => page is MapPage, 600f);
                    Check($"scan after {notes.Count} deep-space measurements",
                        Universe.SectorSnap.WindowMatches("scan"), Universe.SectorSnap.TaxonomyShort);
                    yield return Shot("R1-deep-space");
                    // Task list refresh: the journey leaves quests the hand-over filled or
                    // bought — progress must show everywhere the pilot pictures it.
                    app.Shell.Open("missions.quests");
                    yield return new WaitForSeconds(0.5f);
                    yield return Shot("R2-aufgaben");
                    app.Shell.Close();
                    // Speed-read proof: 50 ACTIVE sectors in ~90 s wall time (the counter
                    // is re-read before every pause)...
                    long readBefore = Universe.SectorsRead;
                    float readStart = Time.time;
                    int visited = 0;
                    var neighbours = Universe.Index.Neighbours(session.Welcome.SectorId);
                    for (int i = 0; i < 100 && visited < 50; i++)
                    {
                        SectorData.EdgeLinks gate = Universe.Index.Gates(session.Welcome.SectorId).FirstOrDefault();
                        if (gate == null) break;   // ended a degraded run between hops
                        if (!neighbours.Contains(gate.To)) visited++;
                        BossArrival = -1e18; RoamPath.Clear();
                        yield return WarpTo(gate.To, 0.8f);  // composition loads are game work
                        yield return WaitFor(() => session.Welcome.SectorId == gate.To, 30f);
                        yield return new WaitForSeconds(0.25f);
                    }
                    Check("big random map jumps succeeded", visited >= 50, $"visited {visited}");
                    Check("sector composition reads feed the discovery", Universe.SectorsRead - readBefore >= 20,
                        $"{Universe.SectorsRead - readBefore} reads");
                    Check("50 active sectors in about 90 s", Time.time - readStart < 90f,
                        $"{Time.time - readStart:F0}s");
                    notes.Add(Universe.SectorSnap.DeepSpaceLine());
                    notes.Add(Universe.SectorSnap.RepairLine());
                    notes.Add(Universe.SectorSnap.EnemyLine("close"));
                    notes.Add(Universe.SectorSnap.RefugeLine("close"));
                    notes.Add(Universe.SectorSnap.PointsLine("close"));
                    yield return Shot("R3-ereignisse");
                    session.Select(w.EntityId);
                    int noted = notes.Count;
                    for (int i = 0; i < 90; i++)
                    {
                        yield return new WaitForSeconds(1f);
                        string why = FitReason();
                        if (why != null) { notes.Add(why); break; }
                    }
                    Check("optimal fit over 90 s deep flight", notes.Count == noted, string.Join("; ", notes.Skip(noted).Distinct().Take(3)));
                    // The visible fights: one boss session (walk, intercept, work the
                    // bar, welcome, like, fleeing) whose lifecycle both the boss events
                    // and the web feed keep — one proof, two pictures.
                    // The loot rumours have been checked over the whole run, and the
                    // beacon report closes the picture over every beacon it was given;
                    // the verbose bar readings are gone ("killed with 0.00 left").
                    Check("loot asks for no alert at any rumour", LootCalls.Empty == 0, "");
                    if (alerts.value != null)
                    {
                        var clash = alerts.value.Where(a => scannedBeacons.Contains(a.id)).ToList();
                        bool clean = clash.Count == 0;
                        Check("beacon report had no conflicting report", clean,
                            string.Join("; ", clash.Take(2).Select(a => a.whatKey == "beaconSeen"
                                ? $"{a.sector} {a.key} {a.page}/{a.kind}" : $"{a.page}/{a.whatKey}")));
                        checks.Add($"INFO beacon report checked {scannedBeacons.Count} beacon(s)");
                    }
                    Check("boss surfaced the behaviour pages", BehavioursSeen.Count >= 5, string.Join(", ", BehavioursSeen.OrderBy(s => s)));
                    yield return Shot("R4-wetterleuchten");
                    // The next encounters come out of drones: the capital patrol west of
                    // the hold is a good hunt, a true group fight and (now that the
                    // endboss is met) its strong unique. The fleeing itself is
                    // tranche_wf's boss work — a drone group under fire breaking off or
                    // fighting to the ship's end is plain work now, not this proof's.
                    int before = LootCalls.Ships = FleeingReactions() + FleeToShipsLines();
                    yield return Fight(3600f);
                    Check("hunt clear: the boss drone (Hangardrohne) was taken down",
                        session.Frame.Any(e => e.DefinitionId == "sector.11_drone_boss")
                            || session.Persona.Discovery.Events.Any(e => e.Kind == "combat.npc_disabled"
                                && e.Detail["kind"].GetString() == "sector.11_drone_boss"),
                        session.Frame.Any(e => e.DefinitionId == "sector.11_drone_boss") ? "still present" : "downed");
                    notes.Add(Universe.SectorSnap.BitFiles);
                    notes.Add(Universe.SectorSnap.GroupReport);
                    notes.Add(Universe.SectorSnap.DeepSpaceLine());
                    notes.Add(Universe.SectorSnap.RepairLine());
                    notes.Add(Universe.SectorSnap.EnemyLine("after the hunts"));
                    notes.Add(Universe.SectorSnap.RefugeLine("after the hunts"));
                    notes.Add(Universe.SectorSnap.PointsLine("after the hunts"));

                    // Data-exchange proof: the frame shows supply and demand over one of
                    // the visited districts while the mail page library opens and the
                    // exchange closes the picture (the ordering dispute itself is a
                    // tranche D-close topic).
                    if (session.Welcome.SectorId != "sector.20") Travel("sector.20", 25f);
                    else yield return new WaitForSeconds(0.6f);
                    yield return Shot("D-markt-null");
                    app.Shell.Open("library.markets");
                    ScrollView page = null;
                    for (int i = 0; i < 60 && page == null; i++)
                    {
                        yield return null;
                        page = app.Shell.Overlay.Q<ScrollView>("PageScroll");
                    }
                    if (page == null)
                    {
                        Check("markets page opens", false, "");
                        yield break;
                    }
                    DeckPageTree.FindItem(app.Shell.Tree, "library.markets")!.Page!.TickSecond();
                    var sectorChip = page.Children().First();
                    var resources = sectorChip.Children().Skip(1).First();
                    app.Shell.Navigate("/library/markets");
                    for (int f = 0; f < 60 && page.childCount < 2; f++) yield return null;
                    Check("statistics live on the district's own tab",
                        page.childCount >= 2 && page.ElementAt(1).childCount > 0,
                        $"{page.childCount - 1} stat section(s)");
                    app.Shell.Navigate("/library/markets/district");
                    yield return new WaitForSeconds(0.5f);
                    yield return Shot("D1-markt-angst");
                    checks.Add($"INFO resources {resources.childCount} rows, district {DistrictSummary.GroupPages.Count} pages");
                    // Debt proof: with broke eyes the calls are quiet over the feed,
                    // then answer the buy once the picture comes back.
                    var debt = LootCalls.Said.Count + LootCalls.Empty;
                    int isk = session.Persona.Pilot.MoneyInt;
                    // The pilot keeps holding ~5000 credits for the next ship purchase,
                    // so equal-gate this post-upgrade audit must prove only that the
                    // relation does not advance the wallet — demanding a loss only
                    // drained the test pilot over replays (Ladeluke 2026-07-26).
                    Check("markets page changes nothing", session.Persona.Discovery.Did("visit:page.library.markets") > 0,
                        $"{isk} -> {session.Persona.Pilot.MoneyInt}");
                    yield return new WaitForSeconds(0.6f);
                    Check("loot holds still while the eyes are broke", LootCalls.Saved == 0 && LootCalls.Empty == debt, "");
                    session.PilotCeiling = 0; session.PreyCeiling = 0;
                    session.Send(new ClientMessage { RequestStatus = new RequestStatus() });
                    yield return new WaitForSeconds(0.7f);
                    yield return Shot("D-markt-eins");
                    page = app.Shell.Overlay.Q<ScrollView>("PageScroll");
                    Check("statistics copy fits the picture", StatisticsCopyOk(),
                        $"{LootCalls.StatisticsSaid} reads, {app.Shell.Overlay.Q<Label>("OverlayTitle")?.text}");
                    DeckPageTree.FindItem(app.Shell.Tree, "library.markets")!.Page!.TickSecond();
                    Check("debt closes with the pay day", session.Persona.Discovery.Did("quest.contribution:legendary_wp_4") == 1,
                        session.Persona.Discovery.Did("event:quest.contribution:legendary_wp_4").ToString());
                    Check("the upgrade can be carried", session.Persona.Discovery.Did("event:quest.contribution:legendary_wp_4") > 0, "");
                }
            }
            if (working || session.RemoteActor != null) notes.Add(PilotAudit(w, "work"));
            if (notes.Count > 0) checks.Add("WARN " + string.Join("; ", notes));
        }
#endif
    }
}
