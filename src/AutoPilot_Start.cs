using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Selbevan.Client;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// The unattended playtest bot.
    ///
    /// It drives a real client against a real server the way a player does: it opens the UI,
    /// reads the state the UI has on screen and clicks the same buttons. Over the course of a
    /// default run it
    ///
    ///   * signs in and takes the welcome, the catalogue and the player state,
    ///   * receives the first snapshots,
    ///   * moves, burns the afterburner and fights an NPC until something is destroyed,
    ///   * collects a drop and docks at the nearest station,
    ///   * puts up and withdraws an auction offer and claims a season pass reward,
    ///   * opens every node of the navigation, the map, the search and the staff console,
    ///   * runs the logout countdown, signs back in and jumps through a portal,
    ///   * and writes a chat line on the new sector channel.
    ///
    /// Command-line switches run one focused scenario instead.
    /// </summary>
    public partial class AutoPilot : MonoBehaviour
    {
        /// <summary>
        /// Entry coroutine: sets up logging and combat counters, signs in, then either runs one
        /// focused scenario picked by a command-line switch or the full default walk. Each scenario
        /// ends in Finish() and yield break, so the first matching switch wins and the order of the
        /// checks below decides which one runs when several are given.
        /// </summary>
        private IEnumerator Start()
        {
            app = SelbevanApp.Instance;
            session = app.Session;
            // Both paths may be null; a null shotDir is checked again before the portal shot.
            shotDir = SelbevanApp.Arg("-shots");
            reportPath = SelbevanApp.Arg("-report");
            if (shotDir != null)
            {
                Directory.CreateDirectory(shotDir);
            }

            // Started before any subscription so it runs alongside the whole walk rather than
            // after it.
            StartCoroutine(Silent());
            // Every error, exception or failed assert logged anywhere in the client is kept with
            // its stack; the last check fails if even one arrived.
            Application.logMessageReceived += delegate (string message, string stack, LogType type)
            {
                if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
                {
                    errors.Add(message + "\n" + stack);
                }
            };

            // One handler does all combat bookkeeping. The counters read focusId, which the fight
            // loop sets and clears, so what counts as "on focus" depends on the loop's current
            // choice.
            session.CombatEvents += delegate (IList<CombatEvent> events)
            {
                foreach (CombatEvent e in events)
                {
                    // Only events that touch the own ship, plus every destruction, go into the
                    // log; hits between other entities would drown it.
                    if (e.SourceEntityId == session.SelfId || e.TargetEntityId == session.SelfId || e.Kind == CombatEventKind.Destroyed)
                    {
                        combatLog.Add("t=" + Time.time.ToString("0.00") + " " + e.Kind +
                            " source=" + e.SourceEntityId + " target=" + e.TargetEntityId +
                            " damage=" + e.Damage + " cause=" + e.CauseId + " self=" + session.SelfId);
                    }

                    if (e.Kind == CombatEventKind.Hit && e.SourceEntityId == session.SelfId)
                    {
                        hitsDealt++;
                    }

                    // focusId 0 means no focus, so hits are only tied to a focus once the fight
                    // loop has picked one.
                    if (e.Kind == CombatEventKind.Hit && e.SourceEntityId == session.SelfId && focusId != 0 && e.TargetEntityId == focusId)
                    {
                        ownHitsOnFocus++;
                    }

                    // Hits on the chosen NPC from someone else are logged one by one, so a lost
                    // fight can be told apart from a stolen one.
                    if (e.Kind == CombatEventKind.Hit && e.SourceEntityId != session.SelfId && focusId != 0 && e.TargetEntityId == focusId)
                    {
                        hitsOnFocusByOthers++;
                        combatLog.Add("t=" + Time.time.ToString("0.00") + " HIT ON FOCUS by other source=" + e.SourceEntityId + " damage=" + e.Damage + " cause=" + e.CauseId);
                    }

                    if (e.Kind == CombatEventKind.Hit && e.TargetEntityId == session.SelfId)
                    {
                        hitsTaken++;
                    }

                    if (e.Kind == CombatEventKind.Destroyed)
                    {
                        // The focus was killed by something else before the bot landed a single
                        // hit. This is counted apart and the focus is cleared, so the fight loop
                        // picks a new NPC instead of waiting on a dead one. The continue keeps
                        // this kill out of destroyed below.
                        if (e.SourceEntityId != session.SelfId && e.SourceEntityId == focusId && e.TargetEntityId != session.SelfId && ownHitsOnFocus == 0)
                        {
                            focusLostToOthers++;
                            combatLog.Add("t=" + Time.time.ToString("0.00") + " FOCUS LOST npc=" + focusId + " destroyed by another source before an own hit");
                            focusId = 0;
                            continue;
                        }
                        // destroyed rises when the own ship dies or when the own ship destroys
                        // the focus. The fight loop stops as soon as destroyed moves, so
                        // either outcome ends the fight.
                        if (e.TargetEntityId == session.SelfId || (e.SourceEntityId == session.SelfId && focusId != 0 && e.TargetEntityId == focusId))
                        {
                            destroyed++;
                        }
                    }
                }
            };
            session.LogReceived += delegate (LogEntry entry)
            {
                logEntries++;
            };
            session.Notice += delegate (string text, bool isError)
            {
                // Only the first 20 refusals are kept, which keeps the failure detail lines short
                // on a long run.
                if (isError && refusals.Count < 20)
                {
                    refusals.Add("t=" + Time.time.ToString("0.0") + " " + text);
                }
            };

            // Let Unity create the camera, the sprite library, the HUD and the network graph first.
            yield return null;
            // The first screenshot shows the login screen before anything has been sent.
            yield return Shot("auth");

            if (SelbevanApp.HasArg("-ishots"))
            {
                // The invite request from the login screen, end to end: the link is there, the
                // form needs the ticked consent, and a plausible address goes through.
                yield return WaitFor(delegate () { return app.Auth.DevInviteOffered; }, 8f);
                // The check text quotes the German link label as the UI shows it.
                Check("I01: the login offers \"Einladung anfragen\" when the server takes requests", app.Auth.DevInviteOffered, "");
                yield return Shot("I01-login-mit-anfrage");

                app.Auth.DevInviteOpen();
                yield return new WaitForSeconds(0.5f);
                yield return Shot("I02-formular");

                // The tick count modulo 100000 varies the address from run to run, so repeated
                // runs do not send the same request twice. The final false leaves consent unticked
                // on purpose.
                System.Threading.Tasks.Task noConsent = app.Auth.DevInviteSend(
                    "autopilot-" + (System.DateTime.UtcNow.Ticks % 100000).ToString() + "@example.org",
                    "Autopilot", "Testanfrage aus dem Autopiloten.", false);
                // The send is a Task; the coroutine polls IsCompleted because it cannot await.
                yield return new WaitUntil(delegate () { return noConsent.IsCompleted; });
                yield return new WaitForSeconds(0.3f);
                yield return Shot("I03-ohne-einwilligung");
                // The refusal is proven by the form itself: an error text and no info text.
                Check("I03: without consent nothing is sent and the form says so",
                    app.Auth.DevError.Length > 0 && app.Auth.DevInfo.Length == 0, app.Auth.DevError);

                System.Threading.Tasks.Task sent = app.Auth.DevInviteSend(
                    "autopilot-" + (System.DateTime.UtcNow.Ticks % 100000).ToString() + "@example.org",
                    "Autopilot", "Testanfrage aus dem Autopiloten.", true);
                yield return new WaitUntil(delegate () { return sent.IsCompleted; });
                yield return new WaitForSeconds(0.5f);
                yield return Shot("I04-danke");
                Check("I04: the request is taken and thanked neutrally",
                    app.Auth.DevInfo.Length > 0 && app.Auth.DevError.Length == 0, app.Auth.DevError);

                // Each scenario ends the run here; nothing of the default walk follows.
                yield return Finish();
                yield break;
            }

            if (SelbevanApp.HasArg("-consentshots"))
            {
                // Invited registration, end to end: both ticks are needed, the form says what is
                // still missing, and the account is made once both are set.
                app.Auth.DevRegisterOpen();
                // The terms version arrives from the server; until it is there the form is not
                // fully built.
                yield return WaitFor(delegate () { return app.Auth.DevTermsVersion.Length > 0; }, 6f);
                yield return new WaitForSeconds(0.4f);
                yield return Shot("C01-registrieren-leer");
                Check("C01: the register form starts with both ticks empty and \"Register\" locked",
                    !app.Auth.DevTermsComplete && !app.Auth.DevSubmitEnabled, "version " + app.Auth.DevTermsVersion);

                // Only the first of the two ticks is set, to prove that one tick alone keeps the
                // button locked.
                app.Auth.DevTerms(true, false);
                yield return null;
                Check("C02: one tick is not enough", !app.Auth.DevSubmitEnabled, "");

                // A fresh name from the tick count modulo 1000000, so each run registers a new
                // account. The same name is reused for the real registration below.
                string fresh = "m47-" + (System.DateTime.UtcNow.Ticks % 1000000).ToString();
                // This attempt must be refused on the client, so it proves the age tick is
                // enforced and not just the button.
                System.Threading.Tasks.Task refused = app.Auth.DevRegister(fresh, "autopilot-" + System.DateTime.UtcNow.Ticks.ToString() + "-pw", SelbevanApp.Arg("-invite") ?? "");
                yield return WaitFor(delegate () { return refused.IsCompleted; }, 10f);
                yield return new WaitForSeconds(0.3f);
                yield return Shot("C02-nur-agb");
                // Still not Playing shows nothing was made; the error text shows the form said
                // why.
                Check("C02: without the age tick nothing is sent and the form says why",
                    session.Phase != SessionPhase.Playing && app.Auth.DevError.Length > 0, app.Auth.DevError);

                app.Auth.DevTerms(true, true);
                yield return null;
                Check("C03: both ticks unlock \"Register\"", app.Auth.DevSubmitEnabled, "");
                yield return Shot("C03-beide");

                System.Threading.Tasks.Task made = app.Auth.DevRegister(fresh, "autopilot-" + System.DateTime.UtcNow.Ticks.ToString() + "-pw", SelbevanApp.Arg("-invite") ?? "");
                yield return WaitFor(delegate () { return made.IsCompleted; }, 20f);
                // The task finishing is not enough; the session must reach Playing with its own
                // ship before the check counts.
                yield return WaitFor(delegate () { return session.Phase == SessionPhase.Playing && session.HasSelf; }, 20f);
                Check("C04: with both ticks the account is made and signed in",
                    session.Phase == SessionPhase.Playing, fresh + " " + app.Auth.DevError);
                if (session.Phase == SessionPhase.Playing)
                {
                    // The INFO line records the account so it can be found after the run.
                    checks.Add("INFO C04 account " + fresh);
                }
                yield return new WaitForSeconds(1.5f);
                yield return Shot("C04-im-spiel");
                yield return Finish();
                yield break;
            }

            // -demo starts a guest session; otherwise the credentials come from -user and -pass,
            // and empty strings stand in when they are missing.
            System.Threading.Tasks.Task login = SelbevanApp.HasArg("-demo")
                ? app.Auth.DevStartDemo()
                : app.Auth.LoginWith(SelbevanApp.Arg("-user") ?? "", SelbevanApp.Arg("-pass") ?? "");
            yield return WaitFor(delegate () { return login.IsCompleted; }, 20f);
            // A faulted task and an error on the auth screen are both recorded, but the run goes
            // on to the check below, which decides whether it stops.
            if (login.IsFaulted)
            {
                errors.Add("login task: " + login.Exception);
            }
            if (!string.IsNullOrEmpty(app.Auth.ErrorText))
            {
                errors.Add("auth screen: " + app.Auth.ErrorText);
            }
            // All four must hold at once: phase, own entity, catalogue and player state arrive in
            // separate messages.
            yield return WaitFor(delegate () { return session.Phase == SessionPhase.Playing && session.HasSelf && session.Catalogue != null && session.Player != null; }, 20f);
            Check("login + welcome + catalogue + player state",
                session.Phase == SessionPhase.Playing && session.HasSelf && session.Catalogue != null && session.Player != null, "");
            // failed is set by a failed Check; without login nothing after this can work, so the
            // run ends here.
            if (failed)
            {
                yield return Finish();
                yield break;
            }
            // 1.5 s gives the rate counter time to settle before the rate is judged.
            yield return new WaitForSeconds(1.5f);
            // Fewer than 10 snapshots per second fails the check, and the measured rate is
            // recorded.
            Check("snapshots arriving (>= 10/s)", session.SnapshotRate >= 10f, session.SnapshotRate.ToString() + "/s");

            // Demo sessions are skipped; the name dialog is only expected for real accounts still
            // owed their free first name.
            if (session.Player.NameChoicePending && !session.IsDemo)
            {
                yield return WaitFor(delegate () { return app.Names.IsOpen; }, 3f);
                yield return Shot("name-dialog");
                Check("name dialog opens while the free first name choice is open (name_choice_pending)", app.Names.IsOpen, "");
                // Later closes the dialog without using up the free choice, so later runs still
                // see it.
                app.Names.DevLater();
                yield return new WaitForSeconds(0.3f);
                Check("name dialog put off with Later", !app.Names.IsOpen, "");
            }

            yield return Shot("spawn");

            // Only valid in a demo session; in a normal session the switch falls through to the
            // next scenario.
            if (SelbevanApp.HasArg("-claimshots") && session.IsDemo)
            {
                // The demo take-over dialog, walked end to end: both ticks are needed before
                // anything is sent, and with both the demo becomes an account.
                yield return new WaitForSeconds(1f);
                // A demo without a faction picks the first playable one first.
                if (string.IsNullOrEmpty(session.Account?.faction_id))
                {
                    // The first non-NPC faction is chosen; NPC factions are not playable.
                    foreach (FactionInfo f in session.Catalogue.Factions)
                    {
                        if (!f.Npc) { app.Factions.DevChoose(f.Id); break; }
                    }
                    yield return WaitFor(delegate () { return !string.IsNullOrEmpty(session.Account?.faction_id); }, 6f);
                    yield return new WaitForSeconds(0.5f);
                }
                app.Demo.Open();
                yield return new WaitForSeconds(0.6f);
                yield return Shot("D01-uebernahme-leer");
                Check("D01: the take-over starts with both ticks empty and its button locked",
                    app.Demo.DevOpen && !app.Demo.DevSubmitEnabled, "");

                string fresh = "m47d-" + (System.DateTime.UtcNow.Ticks % 1000000).ToString();
                string pw = "autopilot-" + System.DateTime.UtcNow.Ticks.ToString() + "-pw";
                // Age ticked, terms not: the reverse of the register scenario, so each tick is
                // proven on its own.
                app.Demo.DevTerms(false, true);
                System.Threading.Tasks.Task refused = app.Demo.DevClaim(fresh, pw, SelbevanApp.Arg("-invite") ?? "");
                yield return WaitFor(delegate () { return refused.IsCompleted; }, 10f);
                yield return Shot("D02-ohne-agb");
                Check("D02: without the terms tick nothing is sent and the dialog says why",
                    session.IsDemo && app.Demo.DevError.Length > 0, app.Demo.DevError);

                app.Demo.DevTerms(true, true);
                yield return null;
                Check("D03: both ticks unlock the take-over", app.Demo.DevSubmitEnabled, "");
                yield return Shot("D03-beide");

                System.Threading.Tasks.Task claimed = app.Demo.DevClaim(fresh, pw, SelbevanApp.Arg("-invite") ?? "");
                yield return WaitFor(delegate () { return claimed.IsCompleted; }, 20f);
                // IsDemo turning false is the sign the take-over happened; the phase must still be
                // Playing after it.
                yield return WaitFor(delegate () { return !session.IsDemo && session.Phase == SessionPhase.Playing; }, 20f);
                Check("D04: with both ticks the demo becomes an account",
                    !session.IsDemo, fresh + " " + app.Demo.DevError);
                if (!session.IsDemo) { checks.Add("INFO D04 account " + fresh); }
                yield return new WaitForSeconds(1f);
                yield return Shot("D04-uebernommen");
                yield return Finish();
                yield break;
            }

            if (SelbevanApp.HasArg("-buddy"))
            {
                yield return Buddy();
                yield return Finish();
                yield break;
            }

            if (SelbevanApp.HasArg("-gshots"))
            {
                yield return GateShots();
                yield return Finish();
                yield break;
            }

            if (SelbevanApp.HasArg("-stshots"))
            {
                yield return StationShots();
                yield return Finish();
                yield break;
            }

            if (SelbevanApp.HasArg("-sshots"))
            {
                yield return SoundShots();
                yield return Finish();
                yield break;
            }

            if (SelbevanApp.HasArg("-fshots"))
            {
                yield return ProfileShots();
                yield return Finish();
                yield break;
            }

            if (SelbevanApp.HasArg("-postshots"))
            {
                yield return MailShots();
                yield return Finish();
                yield break;
            }

            if (SelbevanApp.HasArg("-kshots"))
            {
                yield return ContractShots();
                yield return Finish();
                yield break;
            }

            if (SelbevanApp.HasArg("-dronewire"))
            {
                yield return DroneWireShots();
                yield return Finish();
                yield break;
            }

            if (SelbevanApp.HasArg("-droneshots"))
            {
                yield return DroneShots();
                yield return Finish();
                yield break;
            }

            if (SelbevanApp.HasArg("-staffshots"))
            {
                yield return StaffPlateShots();
                yield return Finish();
                yield break;
            }

            if (SelbevanApp.HasArg("-fxshots"))
            {
                yield return FxShots();
                yield return Finish();
                yield break;
            }

            if (SelbevanApp.HasArg("-reportshots"))
            {
                yield return ReportShots();
                yield return Finish();
                yield break;
            }

            if (SelbevanApp.HasArg("-nameshots"))
            {
                yield return NameShots();
                yield return Finish();
                yield break;
            }

            if (SelbevanApp.HasArg("-perfdirector"))
            {
                yield return PerfDirector();
                yield return Finish();
                yield break;
            }

            if (SelbevanApp.HasArg("-perf"))
            {
                yield return Perf();
                yield return Finish();
                yield break;
            }

            if (SelbevanApp.HasArg("-padtest"))
            {
                yield return PadTest();
                yield return Finish();
                yield break;
            }

            if (SelbevanApp.HasArg("-inputtest"))
            {
                yield return InputTest();
                yield return Finish();
                yield break;
            }

            if (SelbevanApp.HasArg("-musictest"))
            {
                yield return MusicTest();
                yield return Finish();
                yield break;
            }

            if (SelbevanApp.HasArg("-portaltest"))
            {
                yield return PortalWakeTest();
                yield return Finish();
                yield break;
            }

            // -idle never returns; the run goes on until the process is stopped from outside.
            if (SelbevanApp.HasArg("-idle"))
            {
                // Stands still and stays connected, so the keepalive and the grace period can
                // be watched on the wire from outside.
                while (true)
                {
                    yield return new WaitForSeconds(1f);
                }
            }

            if (SelbevanApp.HasArg("-mstrailer"))
            {
                yield return MsTrailer();
                yield return Finish();
                yield break;
            }

            if (SelbevanApp.HasArg("-msstoreshots"))
            {
                yield return MsStoreShots();
                yield return Finish();
                yield break;
            }

            if (SelbevanApp.HasArg("-storeshots"))
            {
                yield return StoreShots();
                yield return Finish();
                yield break;
            }

            if (SelbevanApp.HasArg("-arunavail"))
            {
                yield return ArenaUnavailableShots();
                yield return Finish();
                yield break;
            }

            if (SelbevanApp.HasArg("-arshots"))
            {
                yield return ArenaShots();
                yield return Finish();
                yield break;
            }

            if (SelbevanApp.HasArg("-chainplay"))
            {
                yield return ChainPlay();
                yield return Finish();
                yield break;
            }

            if (SelbevanApp.HasArg("-chain"))
            {
                yield return ChainWalk();
                yield return Finish();
                yield break;
            }

            if (SelbevanApp.HasArg("-lshots"))
            {
                yield return LandingShots();
                yield return Finish();
                yield break;
            }

            if (SelbevanApp.HasArg("-hshots"))
            {
                yield return HandbookShots();
                yield return Finish();
                yield break;
            }

            if (SelbevanApp.HasArg("-rshots"))
            {
                // The failed-debit state, end to end: a debt the server knows is set, the premium
                // page shows purchases paused while the shop still opens, and restoring the
                // balance clears the debt so purchases open again.
                string pw = SelbevanApp.Arg("-pilot") ?? "Nova";
                yield return new WaitForSeconds(3f);
                // The balance is remembered so it can be restored after the test.
                long held = session.Player.PremiumCurrency;
                // The debt is set 300 above the current balance, so the balance cannot cover it
                // and purchases must pause.
                Console("premium-debt", pw, "set", (held + 300L).ToString());
                yield return WaitFor(delegate () { return session.Player.PremiumPurchasesBlocked; }, 25f);
                Check("R01: the server reports the debt and pauses purchases",
                    session.Player.PremiumPurchasesBlocked && session.Player.PremiumDebt > 0,
                    "debt " + session.Player.PremiumDebt + " — " + ConsoleSaid("premium-debt"));

                app.Shell.Open("trade.premium");
                yield return new WaitForSeconds(1.5f);
                yield return Shot("R01-kauf-pausiert");

                // The shop must still open while purchases are paused; the designs kind is chosen
                // so the screenshot shows items.
                app.Shell.Open("trade.shop");
                (app.Shell.Tree.Find("trade.shop")?.Page as ShopPage)?.SelectKind("designs");
                yield return new WaitForSeconds(1.2f);
                yield return Shot("R02-ausgeben-geht");
                app.Shell.Close();

                // Clearing the debt alone is not enough to end the test: the balance is also set
                // back to the value held before it.
                Console("premium-debt", pw, "clear");
                Console("premium", pw, held.ToString());
                yield return WaitFor(delegate () { return !session.Player.PremiumPurchasesBlocked; }, 25f);
                Check("R03: with the debt gone purchases are open again",
                    !session.Player.PremiumPurchasesBlocked, ConsoleSaid("premium-debt"));
                yield return Finish();
                yield break;
            }

            if (SelbevanApp.HasArg("-flyship"))
            {
                yield return FlyShip();
                yield return Finish();
                yield break;
            }

            if (SelbevanApp.HasArg("-nshots"))
            {
                yield return PlateShots();
                yield return Finish();
                yield break;
            }

#if AUTOPILOT_PROOF_WORLD // ProofShots drives parts (Universe, PlayerAction, session.Options...) that this client does not have
            if (SelbevanApp.HasArg("-pshots"))
            {
                yield return ProofShots();
                yield return Finish();
                yield break;
            }
#endif

            if (SelbevanApp.HasArg("-split"))
            {
                yield return BossSplit();
                yield return Finish();
                yield break;
            }

            if (SelbevanApp.HasArg("-ashots"))
            {
                yield return ArtShots();
                yield return Finish();
                yield break;
            }

            if (SelbevanApp.HasArg("-cshots"))
            {
                yield return ClanShots();
                yield return Finish();
                yield break;
            }

            if (SelbevanApp.HasArg("-mshots"))
            {
                yield return MapShots();
                yield return Finish();
                yield break;
            }

            if (SelbevanApp.HasArg("-boss"))
            {
                yield return BossFight();
                yield return Finish();
                yield break;
            }

            if (SelbevanApp.HasArg("-bench"))
            {
                yield return Bench();
                yield return Finish();
                yield break;
            }

            // Move: aim at a world point that no other entity is close to.
            yield return new WaitForSeconds(4f);
            // Six fixed offsets are tried in turn; the first with no other entity within 140 units
            // of the spot wins. If none is clear, the first offset is used anyway.
            Vector2 start = new Vector2((float)session.Self.X, (float)session.Self.Y);
            Vector2 goal = start + new Vector2(320f, 140f);
            foreach (Vector2 offset in new[] { new Vector2(320f, 140f), new Vector2(-320f, 140f), new Vector2(320f, -140f), new Vector2(-320f, -140f), new Vector2(0f, 340f), new Vector2(0f, -340f) })
            {
                bool clear = true;
                foreach (EntityState e in session.Frame)
                {
                    if (e.Id == session.SelfId)
                    {
                        continue;
                    }
                    // Entity coordinates are doubles and are narrowed to float; at these distances
                    // that is accurate enough for a 140-unit test.
                    if (((Vector2)(new Vector2((float)e.X, (float)e.Y) - (start + offset))).magnitude < 140f)
                    {
                        clear = false;
                        break;
                    }
                }
                if (clear)
                {
                    goal = start + offset;
                    break;
                }
            }

            // One click is not enough to prove movement: something can still end up blocking the
            // straight path for a few seconds. Alternating between the goal and its mirror image
            // makes the proof dependable without leaving the server's normal movement rules.
            float walked = 0f;
            int clicks = 0;
            // At most three clicks. The loop stops early once the ship is more than 60 units from
            // the start. Example: goal at start+(320,140); the second click aims at
            // start-(320,140).
            while (clicks < 3 && walked <= 60f)
            {
                Vector2 target = clicks % 2 == 0 ? goal : start - (goal - start);
                GetComponent<InputController>().ClickWorld(target);
                yield return new WaitForSeconds(2.5f);
                // The distance is measured from the first start, not from the last click, so
                // moving back and forth still counts.
                walked = (((Vector2)new Vector2((float)session.Self.X, (float)session.Self.Y)) - start).magnitude;
                clicks++;
            }
            Check("ship moved after MoveIntent", walked > 60f, walked.ToString("0") + " units, " + clicks + " click(s)");

            // The afterburner needs a held ability on the hull: the first held one in the
            // catalogue is equipped if there is none, and the boost then has to burn energy
            // while held and end when it is released.
            if (session.HoldAbility == null && session.Catalogue != null)
            {
                // Only the first held ability found is equipped; 1.2 s is given for the server to
                // apply it.
                foreach (AbilityInfo c in session.Catalogue.Abilities)
                {
                    if (c.Held)
                    {
                        session.Shop(new ShopAction { Kind = ShopActionKind.EquipAbility, AbilityId = c.Id });
                        break;
                    }
                }
                yield return new WaitForSeconds(1.2f);
            }
            // Without a held ability the boost checks are skipped entirely, with no SKIP line.
            if (session.HoldAbility != null)
            {
                double energyBefore = session.Player.Energy;
                session.SetBoost(true);
                yield return new WaitForSeconds(1.5f);
                // BoostActive comes from the server; reading it after 1.5 s confirms the boost was
                // accepted, not just asked for.
                bool confirmed = session.Player.BoostActive;
                yield return Shot("boost");
                session.SetBoost(false);
                yield return new WaitForSeconds(0.6f);
                // Energy must drop by more than 1 so that ordinary jitter or regeneration does not
                // count as burning. When it fails, the detail lists the states that can block a
                // boost.
                bool burns = confirmed && session.Player.Energy < energyBefore - 1d;
                Check("afterburner burns energy while held", burns, "confirmed=" + confirmed + " energy " + energyBefore.ToString("0") + " -> " + session.Player.Energy.ToString("0")
                    + (burns ? "" : "; boosting=" + session.Boosting + " hold=" + session.HoldAbility?.Id + " overlay=" + app.OverlayOpen + " text=" + app.TextFocused + " phase=" + session.Phase + " alive=" + session.SelfAlive + " docked=" + session.Player.AtStation + " sector=" + session.Welcome?.SectorId + " refusals=[" + string.Join(" | ", refusals) + "]"));
                Check("afterburner ends on release", !session.Player.BoostActive, "");
            }
            yield return Shot("moved");

            // Fight until something dies: pick a rank-0 NPC close to the ship and keep firing at
            // it until it is destroyed; with none near, fly towards the nearest spawn.
            float deadline = Time.time + 75f;
            int destroyedBefore = destroyed;
            // focus is the loop's own copy. focusId is shared with the combat handler, which
            // resets it to 0 when the focus is lost to another source.
            ulong focus = 0;
            focusId = 0;
            while (Time.time < deadline && (destroyed == destroyedBefore && session.SelfAlive))
            {
                EntityState npc = default;
                // A focus that is still alive stays the focus even after shots have come in, so
                // drift and the ship's own damage exchange can never turn one fight into two.
                if (focusId == 0)
                {
                    // The handler cleared focusId, so the local copy is dropped too and a new NPC
                    // gets picked.
                    focus = 0;
                }
                bool have = focus != 0 && TryNearest(delegate (EntityState e) { return e.Id == focus && e.Hull > 0; }, out npc);
                // Only rank-0 NPCs within 2500 units are picked, the weakest kind nearby.
                if (!have && TryNearest(delegate (EntityState e) { return e.Kind == EntityKind.Npc && e.Hull > 0 && e.NpcRank == 0 && Distance(e) < 2500f; }, out npc))
                {
                    focus = npc.Id;
                    focusId = npc.Id;
                    // The own-hit count restarts with each new focus; the handler uses it to tell
                    // whether a kill by others came before any own hit.
                    ownHitsOnFocus = 0;
                    // The count of NPCs within 900 units is only logged, to explain a lost fight
                    // by the odds.
                    int npcsWithin = 0;
                    foreach (EntityState x in session.Frame)
                    {
                        if (x.Kind == EntityKind.Npc && x.Hull > 0 && Distance(x) < 900f)
                        {
                            npcsWithin++;
                        }
                    }
                    combatLog.Add("t=" + Time.time.ToString("0.00") + " FOCUS npc=" + npc.Id + " hull=" + npc.Hull + "/" + npc.MaxHull + " shield=" + npc.Shield + "/" + npc.MaxShield
                        + " distance=" + Distance(npc).ToString("0") + " npcsWithin900=" + npcsWithin + " ownHull=" + session.Self.Hull + " ownShield=" + session.Self.Shield);
                    have = true;
                }
                if (have)
                {
                    // The attack is sent again only when the target or firing has dropped, not
                    // every tick.
                    if (session.TargetId != npc.Id || !session.Firing)
                    {
                        session.Attack(npc.Id);
                    }
                    // The ship closes in beyond 380 units; inside that range it holds position and
                    // fires.
                    if (Distance(npc) > 380f)
                    {
                        session.MoveTo(npc.X, npc.Y);
                    }
                    // At most five combat screenshots, and only once more than two hits have
                    // landed, so the pictures show the fight.
                    if (shot < 5 && hitsDealt > 2)
                    {
                        yield return Shot("combat");
                    }
                }
                else
                {
                    Vector2? spawn = NearestSpawn();
                    if (spawn.HasValue)
                    {
                        session.MoveTo(spawn.Value.x, spawn.Value.y);
                    }
                }
                yield return new WaitForSeconds(0.4f);
            }
            // If the ship died before any hit, the damage check would measure the death and not
            // the weapons, so it is turned into a warning.
            if (hitsDealt > 0 || session.SelfAlive)
            {
                Check("dealt damage to an NPC", hitsDealt > 0, hitsDealt + " hits" + (hitsDealt > 0 ? ""
                    : "; focus=" + focus + " hitsOnFocusByOthers=" + hitsOnFocusByOthers + " focusLostToOthers=" + focusLostToOthers + " target=" + session.TargetId + " firing=" + session.Firing + " overlay=" + app.OverlayOpen + " text=" + app.TextFocused + " sector=" + session.Welcome?.SectorId + " danger=" + session.Player?.InDangerZone + " npcsInView=" + CountNpcs() + " ownHull=" + session.Self.Hull + " refusals=[" + string.Join(" | ", refusals) + "]"));
            }
            else
            {
                checks.Add("WARN dealt damage to an NPC — destroyed before the first hit landed");
            }
            if (focusLostToOthers > 0)
            {
                checks.Add("INFO fight: " + focusLostToOthers + " chosen NPC(s) destroyed by another source before an own hit — the next one was taken");
            }
            // A kill is not required: a fight lost is a warning, not a failure.
            checks.Add((destroyed > destroyedBefore ? "PASS" : "WARN") + " destroyed an NPC" + (destroyed > destroyedBefore ? "" : " — the ship did not win the fight"));
            yield return new WaitForSeconds(0.3f);
            yield return Shot("after-kill");
            session.ClearTarget();

            // After a death, wait for the ship to come back.
            if (!session.SelfAlive)
            {
                yield return Shot("death");
                yield return WaitFor(delegate () { return session.SelfAlive; }, 20f);
                Check("respawned after death", session.SelfAlive, "");
            }

            // Collect one drop, if any reached the click radius.
            long cargoBefore = GameSession.CargoUnits(session.Player);
            long moneyBefore = session.Player.Money;
            deadline = Time.time + 25f;
            bool sawDrop = false;
            // Collecting stops as soon as cargo or money has grown, or the ship dies, or 25 s
            // pass.
            while (Time.time < deadline && session.SelfAlive)
            {
                if (GameSession.CargoUnits(session.Player) > cargoBefore || session.Player.Money > moneyBefore)
                {
                    break;
                }
                EntityState drop;
                // Drops are only clicked within 1500 units; sawDrop decides between a real check
                // and a SKIP.
                if (TryNearest(delegate (EntityState e) { return GameSession.IsCollectable(e.Kind) && Distance(e) < 1500f; }, out drop))
                {
                    sawDrop = true;
                    session.Collect(drop.Id, drop.X, drop.Y);
                }
                yield return new WaitForSeconds(0.5f);
            }
            EntityState any;
            string verdict = "last result: " + session.LastCollectReason
                + (TryNearest(delegate (EntityState e) { return GameSession.IsCollectable(e.Kind); }, out any) ? ", nearest drop " + any.Kind + " at " + Distance(any).ToString("0") + " units" : ", no drop left in view");
            if (sawDrop)
            {
                // Ammunition gained also counts as a successful pick-up.
                Check("collected a drop", GameSession.CargoUnits(session.Player) > cargoBefore || session.Player.Money > moneyBefore || session.AmmoGained, verdict);
            }
            else
            {
                checks.Add("SKIP collected a drop (none in view)");
            }
            Check("event log received entries", logEntries > 0, logEntries + " entries");
            yield return Shot("collected");

            // Dock at the nearest station.
            Landmark dock = null;
            double best = double.MaxValue;
            foreach (Landmark lm in session.Landmarks)
            {
                if (lm.Kind != LandmarkKind.Station)
                {
                    continue;
                }
                double dx = lm.X - session.Self.X, dy = lm.Y - session.Self.Y;
                double d = System.Math.Sqrt(dx * dx + dy * dy);
                if (d < best)
                {
                    best = d;
                    dock = lm;
                }
            }
            // With no station landmark the docking check is skipped without a SKIP line.
            if (dock != null)
            {
                deadline = Time.time + 45f;
                while (Time.time < deadline && !session.Player.AtStation)
                {
                    // While dead the ship is not steered; the loop keeps waiting until the
                    // deadline.
                    if (session.SelfAlive)
                    {
                        session.MoveTo(dock.X, dock.Y);
                    }
                    yield return new WaitForSeconds(0.5f);
                }
                Check("docked at a station", session.Player.AtStation, "");
                yield return new WaitForSeconds(0.6f);
                yield return Shot("docked");
            }

            // Auction house: one offer is put up, seen as its own, withdrawn, and the hold
            // box receives the resource back. Runs docked with a resource in the hold.
            AuctionStore auctions = app.Auctions;
            if (!auctions.Available)
            {
                checks.Add("SKIP auction house (this server has none)");
            }
            else if (!session.Player.AtStation || session.Player.Cargo.Count == 0 || session.Player.Cargo[0].Count == 0)
            {
                checks.Add("SKIP auction round trip (not docked or no cargo)");
            }
            else
            {
                CargoHolding lot = session.Player.Cargo[0];
                int boxBefore = auctions.Mailbox.Count;
                app.Shell.Open("station.auction");
                yield return new WaitForSeconds(0.5f);
                yield return Shot("auction-market");

                // The price is the resource's sell price per unit, at least 1; the shortest
                // allowed duration is used.
                auctions.Create(AuctionItemKind.Resource, lot.ResourceId, 1, System.Math.Max(1, session.Resource(lot.ResourceId)?.SellPricePerUnit ?? 1), 0, auctions.Rules.DurationsHours[0]);
                yield return new WaitForSeconds(1.2f);
                auctions.Query(AuctionScope.Mine, 0);
                yield return WaitFor(delegate () { return !auctions.Loading && auctions.Listings.Count > 0; }, 4f);
                yield return Shot("auction-mine");
                // Listings[0] is assumed to be the new offer, because the query asks only for the
                // bot's own offers.
                Check("auction: an offer can be put up", auctions.Listings.Count > 0 && auctions.Listings[0].Yours, auctions.Notice);

                if (auctions.Listings.Count > 0)
                {
                    auctions.Cancel(auctions.Listings[0].Id);
                    yield return WaitFor(delegate () { return auctions.Mailbox.Count > boxBefore; }, 4f);
                    app.Shell.Open("station.mailbox");
                    yield return new WaitForSeconds(0.5f);
                    yield return Shot("mailbox");
                    Check("auction: a withdrawn offer lies in the pick-up box", auctions.Mailbox.Count > boxBefore, auctions.Mailbox.Count + " entries, " + auctions.Notice);
                    // The badge on the mailbox node must equal the number of entries.
                    Check("pick-up box counts at its nodes", app.Badges.CountOf(app.Shell.Tree.Find("station.mailbox")) == auctions.Mailbox.Count, "");

                    yield return new WaitForSeconds(1.2f);
                    // Collect(0) is expected to empty the whole box; the check waits for a count
                    // of 0, not one less.
                    auctions.Collect(0);
                    yield return WaitFor(delegate () { return auctions.Mailbox.Count == 0; }, 4f);
                    yield return new WaitForSeconds(0.3f);
                    Check("pick-up box: everything can be collected",
                        auctions.Mailbox.Count == 0 && GameSession.CargoUnits(session.Player) > 0, auctions.Notice);
                }
            }

            // Season pass: open the browser, take one claimable reward exactly like a
            // player would, and check that the claim is recorded against the right level.
            SeasonPassStore pass = app.SeasonPass;
            if (!pass.Active)
            {
                checks.Add("SKIP season pass (no pass in this season)");
            }
            else
            {
                app.Shell.Open("compete.season");
                yield return new WaitForSeconds(0.6f);
                yield return Shot("season-pass");

                SeasonPassLevel take = null;
                // Only the free track is tried, and the first claimable level in list order is
                // taken.
                foreach (SeasonPassLevel level in pass.State.Levels)
                {
                    if (take == null && pass.Claimable(level, SeasonPassTrack.Free))
                    {
                        take = level;
                    }
                }
                if (take == null)
                {
                    checks.Add("SKIP season pass claim (nothing to take at level " + pass.State.Level + ")");
                }
                else
                {
                    // The badge must equal the claimable count before the claim; after it, exactly
                    // one fewer must be claimable.
                    int before = pass.ClaimableCount();
                    Check("season pass rewards count at Wettbewerb",
                        app.Badges.CountOf(app.Shell.Tree.Find("compete.season")) == before, before + " to claim");
                    pass.Claim(take.Level, SeasonPassTrack.Free);
                    yield return WaitFor(delegate () { return pass.Claimed(take.Level, SeasonPassTrack.Free); }, 4f);
                    yield return new WaitForSeconds(0.3f);
                    yield return Shot("season-pass-claimed");
                    Check("season pass: a reached level can be claimed",
                        pass.Claimed(take.Level, SeasonPassTrack.Free) && pass.ClaimableCount() == before - 1,
                        "level " + take.Level + ", " + pass.Notice);
                }
            }

            // Every reachable node of the navigation and the one rule that makes the menu
            // trustworthy: the list a player sees, and nothing else.
            int nodesOpened = 0;
            int tabsMissed = 0;
            foreach (NavNode node in app.Shell.Tree.All)
            {
                // Action nodes, hidden nodes and nodes without a page are not opened.
                if (node.Kind == NavKind.Action || !node.Shown() || node.Page == null)
                {
                    continue;
                }
                if (!node.Page.Available)
                {
                    checks.Add("SKIP " + node.Id + " (not available here)");
                    continue;
                }
                app.Shell.Open(node.Id);
                yield return new WaitForSeconds(0.4f);
                // A node whose page did not become current counts as missed, and one miss fails
                // the check.
                if (app.Shell.CurrentNode != node.Id)
                {
                    tabsMissed++;
                }
                ++nodesOpened;
                yield return Shot("nav-" + node.Id);

                // The shop shows everything that is currently on sale in every category.
                if (node.Id == "trade.shop")
                {
                    foreach (Category category in session.Catalogue.Categories)
                    {
                        // Premium categories are left out of the shop walk.
                        if (category.Kind == "premium")
                        {
                            continue;
                        }
                        ((ShopPage)node.Page).SelectCategory(category.Id);
                        yield return new WaitForSeconds(0.3f);
                        yield return Shot("shop-" + category.Id);
                    }

                    // A live-ops price applies exactly while its event is running: the discounted
                    // row appears with the event and the list price comes back when it ends. The
                    // server renders one moment of the schedule, so both directions are compared
                    // against the store's own event list rather than against a remembered value.
                    var liveEvents = LiveOpsStore.For(session).Events;
                    // Milliseconds to seconds, as Quote.Of is given the time in seconds.
                    long serverNow = session.ServerNowUnixMs / 1000;
                    foreach (ModuleInfo m in session.Catalogue.Modules)
                    {
                        if (m.Discount == null || string.IsNullOrEmpty(m.Discount.LiveopsKind))
                        {
                            continue;
                        }
                        bool running = liveEvents.Exists(delegate (LiveOpsEvent e) { return e.Active && e.KindId == m.Discount.LiveopsKind; });
                        Quote quote = Quote.Of(m.Price, m.Discount, serverNow);
                        // Both directions: with the event running the price must be lower, without
                        // it there must be no discount.
                        Check("live-ops discount " + m.Id + " shown exactly while " + m.Discount.LiveopsKind + " runs",
                            quote.Discounted == running && (!running || quote.Now < m.Price),
                            m.Price + " → " + quote.Now + (running ? " (event running)" : " (no event)"));
                    }
                }
            }
            // At least 20 nodes must open, so a shrunken tree fails the check even when every node
            // opens.
            Check("every node of the navigation opens", nodesOpened >= 20 && tabsMissed == 0,
                nodesOpened + " nodes, " + tabsMissed + " did not show");

            string wrongLocales = "";
            // Each pair is a device locale and the expected game language. German-speaking regions
            // give de whatever the language part says; everything else, including the empty
            // string, gives en.
            foreach (var fix in new[] {
                new System.ValueTuple<string, string>("de-DE", "de"),
                new System.ValueTuple<string, string>("de-AT", "de"),
                new System.ValueTuple<string, string>("de-CH", "de"),
                new System.ValueTuple<string, string>("en-AT", "de"),
                new System.ValueTuple<string, string>("en-DE", "de"),
                new System.ValueTuple<string, string>("fr-CH", "de"),
                new System.ValueTuple<string, string>("en-US", "en"),
                new System.ValueTuple<string, string>("es-ES", "en"),
                new System.ValueTuple<string, string>("ja-JP", "en"),
                new System.ValueTuple<string, string>("de", "de"), new System.ValueTuple<string, string>("en", "en"), new System.ValueTuple<string, string>("zh-Hans-CN", "en"), new System.ValueTuple<string, string>("de_LI", "de"), new System.ValueTuple<string, string>("", "en") })
            {
                if (I18n.LocaleFor(fix.Item1) != fix.Item2) { wrongLocales += fix.Item1 + " "; }
            }
            Check("language follows the device's origin (de-*, DACH regions)", wrongLocales.Length == 0, wrongLocales);
            List<string> navProblems = app.Shell.Tree.Problems();
            // The tree is checked in both languages; the locale is switched to the other one and
            // then set back.
            string restore = I18n.Locale;
            app.SetLocale(restore == "de" ? "en" : "de");
            navProblems.AddRange(app.Shell.Tree.Problems());
            app.SetLocale(restore);
            Check("navigation definition is sound (icons, texts de+en, keys)", navProblems.Count == 0,
                navProblems.Count == 0 ? "" : string.Join("; ", navProblems));
            app.Shell.Close();

            // The hit-direction edges: each side is triggered the way a strike arrives and
            // photographed while the edge still shows.
            foreach (var t in new[] { new System.ValueTuple<string, Vector2>("left", new Vector2(-1f, 0f)),
                new System.ValueTuple<string, Vector2>("right", new Vector2(1f, 0f)),
                new System.ValueTuple<string, Vector2>("top", new Vector2(0f, -1f)),
                new System.ValueTuple<string, Vector2>("bottom", new Vector2(0f, 1f)) })
            {
                string side = t.Item1;
                Vector2 dir = t.Item2;
                // The vector points the way the strike arrives. Top is -y and bottom is +y, so y
                // grows downward here.
                app.Hud.DevHit(dir);
                // 0.12 s, so the edge is still visible when the shot is taken; 1.2 s then lets it
                // fade before the next side.
                yield return new WaitForSeconds(0.12f);
                yield return Shot("hit-" + side);
                yield return new WaitForSeconds(1.2f);
            }

            app.Shell.Open("map.sector");
            yield return new WaitForSeconds(0.6f);
            IDeckPage mapNode = app.Shell.Tree.Find("map.sector")?.Page;
            // The map checks only run when the node's page is a MapPage.
            if (mapNode is MapPage map)
            {
                float share = map.DevSurfaceShare();
                Check("map: the surface takes at least 70 % of the screen", share >= 0.7f, (share * 100f).ToString("0") + " %");
                bool station = map.DevPick(LandmarkKind.Station);
                yield return new WaitForSeconds(0.4f);
                yield return Shot("map-pick-station");
                Check("map: a picked station gets its card", station, "");
                bool portal = map.DevPick(LandmarkKind.Portal);
                yield return new WaitForSeconds(0.4f);
                yield return Shot("map-pick-portal");
                Check("map: a picked portal gets its card", portal, "");
                // The tap goes 600 and 300 units off the ship, to a spot expected to be empty.
                bool free = map.DevTapFree(session.Self.X + 600, session.Self.Y + 300);
                yield return new WaitForSeconds(0.3f);
                yield return Shot("map-tap-menu");
                Check("map: a tap on free space asks fly · marker · waypoint", free, "");
                bool layers = map.DevLayers();
                yield return new WaitForSeconds(0.3f);
                yield return Shot("map-layers");
                Check("map: the layers can be switched", layers, "");
                map.DevReset();
            }
            // NPC types without flight art of their own are listed rather than failed.
            List<string> missingArt = new List<string>();
            foreach (NPCInfo npc in session.Catalogue.Npcs)
            {
                // The art key drops a leading "npc." and turns underscores into hyphens.
                if (Shapes.World("npc-" + (npc.Id.StartsWith("npc.") ? npc.Id.Substring(4) : npc.Id).Replace('_', '-')) == null)
                {
                    missingArt.Add(npc.Id.Replace("npc.", ""));
                }
            }
            checks.Add("INFO enemy types without art of their own (drawn with a stand-in): " + (missingArt.Count == 0 ? "none" : missingArt.Count + " of " + session.Catalogue.Npcs.Count + " — " + string.Join(", ", missingArt)));

            // Pure rules: route, hunt, delivery and the quest's own landmark must hold together
            // without the game running around them.
            List<string> fails = NavRules.SelfCheck();
            Check("target resolution rules hold (route, hunt, delivery, quest's own landmark)", fails.Count == 0, string.Join("; ", fails));

            Check("menu is open after paging through it", app.Shell.IsOpen, "");
            app.Shell.Close();

            // The System › Spiel screen, opened as a player opens it.
            app.Shell.Open("system.game");
            yield return new WaitForSeconds(0.5f);
            yield return Shot("system-game");
            Check("System › Spiel opens", app.Shell.CurrentNode == "system.game", "");
            app.Shell.Close();

            // The search over the command centre.
            app.Shell.Open("overview");
            app.Shell.OpenSearch();
            yield return new WaitForSeconds(0.4f);
            yield return Shot("search");
            Check("search opens over the command centre", app.Shell.SearchOpen, "");
            app.Shell.Close();

            // The action dock, so its icon size can be judged.
            yield return new WaitForSeconds(0.2f);
            yield return Shot("hud-dock");

            // The staff console is not a category: it opens on top of whatever the client is
            // showing and runs its commands against a real character.
            if (app.Admin.Available)
            {
                app.Admin.Open();
                yield return new WaitForSeconds(0.6f);
                yield return Shot("admin-commands");
                app.Admin.DevType("tele", false);
                yield return new WaitForSeconds(0.5f);
                yield return Shot("admin-search");
                app.Admin.DevType("players", true);
                yield return new WaitForSeconds(0.8f);
                // "unmute" on a character that is not muted changes nothing, so it is safe to
                // send while the session is still opening.
                app.Admin.DevType("unmute Nova", true);
                yield return new WaitForSeconds(0.8f);
                app.Admin.DevType("teleport Nova ", false);
                yield return new WaitForSeconds(0.6f);
                yield return Shot("admin-results");
                Check("staff console opens", app.Admin.IsOpen, "");

                // Everything that came back can be copied into another window.
                Clip.Copy(app.Admin.DevAllText());
                Check("console output can be copied", app.Admin.DevAllText().Contains("players"),
                    app.Admin.DevAllText().Length + " characters");

                // Closed three times, once for each layer the typing may have opened on top of it.
                app.Admin.Close();
                app.Admin.Close();
                app.Admin.Close();
            }

            // The logout countdown, cancelled and then run to the end: leaving must land on the
            // start screen without reconnecting.
            app.Hud.OpenChat();
            session.LeaveOrderly(GameSession.LeaveGoal.StartScreen);
            float logoutAsked = Time.unscaledTime;
            // Wait until the countdown shows a value, but no longer than 3 s.
            while (session.LogoutSecondsLeft == 0 && Time.unscaledTime - logoutAsked < 3f)
            {
                yield return null;
            }
            int counting = session.LogoutSecondsLeft;
            Check("logout countdown starts", counting > 0, counting + " s");
            yield return new WaitForSeconds(0.4f);
            yield return Shot("logout-countdown");

            session.CancelLogout();
            float cancelAsked = Time.unscaledTime;
            while (session.LogoutSecondsLeft > 0 && Time.unscaledTime - cancelAsked < 3f)
            {
                yield return null;
            }
            Check("logout countdown can be cancelled", session.LogoutSecondsLeft == 0 && session.Phase == SessionPhase.Playing, "");

            bool aliveAtLogout = session.SelfAlive;
            // Whether the ship is alive is taken before leaving, because a dead ship leaves at
            // once and has no countdown to judge.
            session.LeaveOrderly(GameSession.LeaveGoal.StartScreen);
            float logoutStart = Time.unscaledTime;
            while (session.Phase == SessionPhase.Playing && Time.unscaledTime - logoutStart < 30f)
            {
                yield return null;
            }
            if (aliveAtLogout)
            {
                Check("logout completes on the start screen without reconnecting",
                    session.Phase == SessionPhase.LoggedOut && session.LastCloseCode == 4015,
                    "phase " + session.Phase + ", close " + session.LastCloseCode + ", after " + (Time.unscaledTime - logoutStart).ToString("0.0") + " s");
            }
            else
            {
                checks.Add("SKIP logout completion (the ship was destroyed; leaving is immediate then)");
            }

            // The guest's way back: the sign-in remembers the account and offers one button.
            yield return new WaitForSeconds(1.2f);
            Check("start screen shows the remembered account", app.Auth.ShowsProfile, "");
            yield return Shot("welcome-back");
            if (app.Auth.ShowsProfile)
            {
                System.Threading.Tasks.Task resume = app.Auth.ResumeRemembered();
                yield return WaitFor(delegate () { return resume.IsCompleted; }, 15f);
                yield return WaitFor(delegate () { return session.Phase == SessionPhase.Playing && session.HasSelf; }, 20f);
                Check("one click signs the remembered account back in", session.Phase == SessionPhase.Playing, "");
            }

            // Jump through a portal to another sector: the new sector replaces the old one
            // in place, so the login, the welcome and the snapshot flow have to survive it.
            Landmark gate = null;
            foreach (Landmark lm in session.Landmarks)
            {
                if (lm.Kind == LandmarkKind.Portal && !string.IsNullOrEmpty(lm.DestinationSectorId))
                {
                    gate = lm;
                    break;
                }
            }
            if (gate == null)
            {
                checks.Add("SKIP sector jump (no portal with a destination)");
            }
            else
            {
                string wasSector = session.Welcome.SectorId;
                // The server's answer to the jump request is captured from the wire, so a
                // refusal shows its reason and the required level.
                string portalReason = "(no answer)";
                // The handler is never removed, so it stays subscribed for the rest of the run.
                session.MessageReceived += delegate (ServerMessage m)
                {
                    if (m.PayloadCase == ServerMessage.PayloadOneofCase.EnterPortalResult)
                    {
                        portalReason = "reason='" + m.EnterPortalResult.Reason + "' level=" + m.EnterPortalResult.RequiredLevel;
                    }
                };
                deadline = Time.time + 60f;
                while (Time.time < deadline && session.Welcome.SectorId == wasSector)
                {
                    if (!session.SelfAlive)
                    {
                        yield return new WaitForSeconds(1f);
                        continue;
                    }
                    // Inside half the portal's radius the jump is asked for; elsewhere the ship
                    // just approaches.
                    double dx = session.Self.X - gate.X, dy = session.Self.Y - gate.Y;
                    // The jump is asked for only inside half the portal radius, and asked for
                    // again every 0.5 s until the sector changes or 60 s pass.
                    if (System.Math.Sqrt(dx * dx + dy * dy) > gate.Radius * 0.5)
                    {
                        session.MoveTo(gate.X, gate.Y);
                    }
                    else
                    {
                        // The moment of the jump is photographed until the server has answered.
                        if (shotDir != null && portalReason == "(no answer)")
                        {
                            yield return Shot("portal");
                        }
                        session.EnterPortal(gate.Id);
                    }
                    yield return new WaitForSeconds(0.5f);
                }
                Check("jumped to another sector", session.Welcome.SectorId != wasSector,
                    wasSector + " -> " + session.Welcome.SectorId + ", portal " + gate.Id + " r=" + gate.Radius.ToString("0")
                    + ", " + portalReason);
                yield return new WaitForSeconds(1.5f);
                // After the jump the snapshot rate and the own entity must both come back.
                Check("snapshots arriving after the jump", session.SnapshotRate >= 10f && session.HasSelf, session.SnapshotRate.ToString() + "/s");
                yield return Shot("after-jump");
            }

            // Chat on the new sector channel.
            session.SendChat(ChatChannel.Sector, "o7", "");
            yield return new WaitForSeconds(1f);
            yield return Shot("chat");
            app.Hud.CloseChat();

            yield return new WaitForSeconds(0.3f);
            yield return Shot("final");

            // Any error logged during the whole run fails this last check.
            Check("no errors logged", errors.Count == 0, errors.Count + " errors");
            yield return Finish();
        }
    }
}
