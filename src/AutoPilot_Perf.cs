/*
 * Scripted proof runs over a logged-in client, built as two coroutines. PadTest attaches a virtual
 * gamepad, drives the sector map, a scrolling page, the quick-chat wheel and ammunition switching,
 * and records each result with Check and a screenshot. It then swaps in a PlayStation pad to test
 * that device's signs. Perf measures three 20-second scenes (a quiet world, a fight among raiders,
 * a boss with a drone escort) between PerfMeter.Begin/End and appends one PERF line per scene to
 * checks. Fields such as pad, padState, sentChat, slot2, plainPilot and bossHoldFire are shared
 * with the rest of the partial class.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    public partial class AutoPilot : MonoBehaviour
    {
        /// <summary>
        /// The steps run in a fixed order, and later checks build on earlier state: P02 and P03
        /// read the same mapView, and the test pad is removed before the PlayStation pad is added.
        /// </summary>
        IEnumerator PadTest()
        {
            // The pilot comes from the -pilot argument and falls back to "Nova" when it is absent.
            var name = SelbevanApp.Arg("-pilot") ?? "Nova";
            yield return Teleport(name, "sector.01", 900, 650);
            // padState starts at the default state, so no button or stick value carries over into
            // the first HoldPad.
            pad = InputSystem.AddDevice<Gamepad>("ProofPad");
            padState = default(GamepadState);
            var padNav = app.GetComponent<GamepadNav>();
            yield return HoldPad(0.3f);

            app.Shell.Open("map.sector");
            yield return new WaitForSeconds(1.2f);   // a newly shown panel is hidden for one frame
            // If the page is missing or is not a MapPage, mapView is null and every reading falls
            // back to Vector3.zero, so P02 and P03 fail instead of throwing.
            var mapView = (app.Shell.Tree.Find("map.sector")?.Page as MapPage)?.View;
            var vorher = mapView != null ? mapView.DevView : Vector3.zero;
            // RT is held fully for 0.8 s and then released; the extra 0.2 s lets the release
            // register before the zoom is read.
            padState.rightTrigger = 1f; yield return HoldPad(0.8f); padState.rightTrigger = 0f; yield return HoldPad(0.2f);
            var nachher = mapView != null ? mapView.DevView : Vector3.zero;
            var sign = app.UiRoot.Q(className: "h-gh__pad");
            // This passes only if the sign exists, is displayed as Flex and has a texture; the
            // detail gives the texture's name or the reason it failed.
            Check("P09: the cockpit shows the controller's sign (RT) instead of the key",
                sign != null && sign.resolvedStyle.display == DisplayStyle.Flex
                                 && sign.resolvedStyle.backgroundImage.texture != null,
                sign == null ? "no sign" : sign.resolvedStyle.display + ", " +
                    (sign.resolvedStyle.backgroundImage.texture != null ? sign.resolvedStyle.backgroundImage.texture.name : "no picture"));
            Check("P01: a controller in use hides the keyboard's hints (panel class pad)",
                padNav.PadInUse && app.UiRoot.ClassListContains("pad") && (app.UiRoot.Q(className: "keyhint") == null
                    || app.UiRoot.Q(className: "keyhint").resolvedStyle.display == DisplayStyle.None), "");
            // Zoom is read from DevView.z and must grow by more than 0.2: 1.00 → 1.35 passes, 1.00
            // → 1.15 fails.
            Check("P02: RT zooms the sector map", nachher.z > vorher.z + 0.2f,
                vorher.z.ToString("0.00") + " → " + nachher.z.ToString("0.00"));

            // The stick is pushed 0.9 to the right; P03 then needs the view's x to rise by more
            // than 1.
            padState.rightStick = new Vector2(0.9f, 0f); yield return HoldPad(0.6f);
            padState.rightStick = Vector2.zero; yield return HoldPad(0.2f);
            var afterStick = mapView != null ? mapView.DevView : Vector3.zero;
            Check("P03: the right stick moves the map's view", afterStick.x > nachher.x + 1f,
                nachher.x.ToString("0") + " → " + afterStick.x.ToString("0"));
            yield return Shot("P03-karte-gamepad");

            yield return PressPad(GamepadButton.West);
            yield return new WaitForSeconds(0.6f);
            yield return Shot("P04-karte-auswahl");

            // The achievements page — a list to scroll for P05.
            app.Shell.Open("pilot.achievements");
            yield return new WaitForSeconds(1.2f);
            // This picks the first visible ScrollView whose content is more than 1 pixel taller
            // than its viewport, which is one that can actually scroll.
            var scroll = app.Shell.Root.Query<ScrollView>().Where(v => v.resolvedStyle.display != DisplayStyle.None && v.contentContainer.layout.height > v.contentViewport.layout.height + 1f).First();
            var vor2 = scroll != null ? scroll.scrollOffset.y : 0f;
            // A stick pushed down (negative y) should raise scrollOffset.y by more than 20 for P05
            // to pass.
            padState.rightStick = new Vector2(0f, -0.9f); yield return HoldPad(0.5f);
            padState.rightStick = Vector2.zero; yield return HoldPad(0.2f);
            Check("P05: the right stick scrolls the page",
                scroll != null && scroll.scrollOffset.y > vor2 + 20f,
                scroll != null ? vor2.ToString("0") + " → " + scroll.scrollOffset.y.ToString("0") : "no scrolling list");
            app.Shell.Close();

            // Quick chat: RB opens the wheel, A sends the message under it; the server's echo is the proof.
            yield return new WaitForSeconds(0.8f);
            // sentChat is cleared before subscribing, so only an echo after this press counts. The
            // handler is held in a local so the same delegate can be removed once the wait ends.
            sentChat = ""; Action<ServerMessage> chatHandler = OnChatSent; session.MessageReceived += chatHandler;
            yield return PressPad(GamepadButton.RightShoulder);
            yield return new WaitForSeconds(0.4f);
            Check("P06: RB opens the quick chat", padNav.QuickChatOpen, "");
            yield return Shot("P06-schnellchat");
            yield return PressPad(GamepadButton.South);
            // The wait ends on the first echo or after 4 s, whichever comes first.
            yield return WaitFor(() => sentChat.Length > 0, 4f);
            session.MessageReceived -= chatHandler;
            Check("P07: A sends the focused quick message", sentChat == "o7", sentChat.Length > 0 ? sentChat : "nothing heard back");
            Check("P07: the quick chat closed", !padNav.QuickChatOpen, "");

            // P08 — the second weapon's ammunition: D-pad down steps through it.
            slot2 = session.Player.ActiveAmmoSlot2;
            // Only non-empty ammunition entries count. With fewer than two there is nothing to
            // step to, so P08 passes whatever the slot does.
            int filled = 0; foreach (var spec in session.Player.AmmoSlots2) if (!string.IsNullOrEmpty(spec)) filled++;
            yield return PressPad(GamepadButton.DpadDown);
            yield return WaitFor(() => session.Player.ActiveAmmoSlot2 != slot2, 3f);
            Check("P08: D-pad down steps the second weapon's ammunition",
                filled < 2 || session.Player.ActiveAmmoSlot2 != slot2,
                slot2 + " → " + session.Player.ActiveAmmoSlot2 + " (" + filled + " filled)");
            // The test pad is removed first so the PlayStation pad becomes the only gamepad when
            // it is attached.
            InputSystem.RemoveDevice(pad);

            // A PlayStation pad over the same hook shows its own family of signs.
            var ps4 = (Gamepad)InputSystem.AddDevice("DualShock4GamepadHID", "ProofPS4");
            // MakeCurrent makes this pad Gamepad.current, and the ten empty frames give the
            // cockpit time to swap its sign.
            ps4.MakeCurrent();
            for (int n = 0; n < 10; n++) yield return null;
            var sign2 = app.UiRoot.Q(className: "h-gh__pad");
            var file2 = sign2 != null && sign2.resolvedStyle.backgroundImage.texture != null ? sign2.resolvedStyle.backgroundImage.texture.name : "";
            // Only the exact texture name "pad-ps-r2" passes; a missing sign yields "" and fails.
            Check("P10: a PlayStation pad shows its own signs (R2 for the fire group)", file2 == "pad-ps-r2", file2);
            yield return Shot("P10-playstation");
            InputSystem.RemoveDevice(ps4);
        }

        // -- PERF: measured scenes over a logged-in world ---------------------

        IEnumerator Perf()
        {
            // One meter serves all three scenes. Each End returns the scene's line, which is added
            // to checks together with the extra fields passed in.
            PerfMeter meter = gameObject.AddComponent<PerfMeter>();
            // The runner's isolation switches (`-perf-variant`, comma-separated) turn one thing off without changing the measured scene, so the report can say *which* part of a frame is expensive.
            string variant = SelbevanApp.Arg("-perf-variant") ?? "";
            // With no argument, splitting "" gives a set holding only "", which matches no switch,
            // so a plain run changes nothing. Switches combine, for example "nobloom,noglass".
            var kinds = new HashSet<string>(variant.Split(','));
            if (kinds.Contains("nonumbers")) Gfx.DamageNumbers = false;   // floating damage numbers
            if (kinds.Contains("nolabels")) WorldView.ProofNoLabels = true;
            if (kinds.Contains("noparticles")) Gfx.Particles = 0;
            if (kinds.Contains("notrails")) Gfx.Trails = false;
            if (kinds.Contains("noshadow")) WorldView.ProofPlainNumbers = true;
            if (kinds.Contains("low")) Gfx.Use(Gfx.Preset.Low);
            if (kinds.Contains("nobloom")) Gfx.Bloom = 0;
            if (kinds.Contains("nonebula")) Gfx.Nebula = 0;
            if (kinds.Contains("noglass")) Gfx.Glass = 0;
            if (kinds.Contains("nohud")) app.UiRoot.style.visibility = Visibility.Hidden;
            // Gfx.Apply runs once, after every switch has been set.
            Gfx.Apply();
            if (variant.Length > 0) checks.Add("INFO perf variant " + variant);
            // Low-memory warnings, counted over the whole run.
            int lowMemory = 0;
            // The lambda captures the local counter, so warnings raised during any scene are
            // included in the memoryWarnings line at the end.
            Application.lowMemory += () => lowMemory++;
            // Time-to-playable: the engine's own count from process start to here. Logged once per run.
            {
                var s = UnityEngine.Time.realtimeSinceStartup;
                // InvariantCulture keeps the decimal point as '.', so the JSON stays valid in any
                // locale; for example, 12.34 s is written as "12.3".
                checks.Add("PERF {\"scene\":\"load\",\"engineToPlayableS\":" + s.ToString("0.0", CultureInfo.InvariantCulture) +
                           ",\"platform\":\"" + Application.platform + "\"}");
            }
            string me = app.Social.OwnName;

            // -- Scene 1: the quiet world, 20 seconds of nothing but the pilot. -------------------------------------
            Console("teleport", new[] { me, "sector.01", "900", "650" });
            yield return new WaitForSeconds(3f);
            // The console's reply decides whether the cheat commands are used. Without them, each
            // scene waits for the world to supply what it needs.
            bool cheat = ConsoleSaid("teleport").StartsWith("teleport: ok");
            checks.Add("INFO perf pilot " + me + ", console " + (cheat ? "yes" : "no — waiting for a director"));
            plainPilot = true;
            StartCoroutine(PutCardsAway());
            if (!cheat)
            {
                // Without the console, the run waits up to 60 s for the pilot's own entity to
                // appear in the frame.
                yield return WaitFor(() => session.Frame.Any(e => e.Id == session.SelfId), 60f);
            }
            yield return new WaitForSeconds(4f);
            meter.Begin("ruhig");
            PerfProbe.On = true;
            // The probe is reset right after Begin so that its counts cover the same window as the
            // meter.
            PerfProbe.Reset();
            yield return new WaitForSeconds(20f);
            checks.Add(meter.End(Heard() + PerfProbe.Report()));

            // -- Scene 2: the pilot among twelve raiders in sector.02. --------------------
            if (cheat)
            {
                yield return Teleport(me, "sector.02", 2600, 2400);
                Console("max-hull", new[] { me, "500000" });     // so no denizen's return fire ends the measurement early
                Console("hull", new[] { me, "500000" });
                Console("spawn-npcs", new[] { "12", "npc.raider", me });
            }
            // The timeout is 15 s when raiders were spawned and 90 s when they have to turn up on
            // their own.
            yield return WaitFor(() => session.Frame.Any(e => e.Kind == EntityKind.Npc && e.Hull > 0), cheat ? 15 : 90);
            yield return new WaitForSeconds(2f);
            meter.Begin("kampf");
            PerfProbe.On = true;
            PerfProbe.Reset();
            int denizens = 0;
            // Every 0.4 s, the loop records the peak NPC count and heads for the nearest living
            // NPC when it is more than 260 away. It re-targets only when the target has changed,
            // so Attack is not re-sent on every tick.
            float fightEnds = Time.time + 20;
            while (Time.time < fightEnds)
            {
                denizens = Math.Max(denizens, session.Frame.Count(e => e.Kind == EntityKind.Npc));
                if (TryNearest(e => e.Kind == EntityKind.Npc && e.Hull > 0, out var denizen))
                {
                    if (Distance(denizen) > 260f) session.MoveTo(denizen.X, denizen.Y);     // close the distance
                    if (session.TargetId != denizen.Id) { session.ClearTarget(); session.Attack(denizen.Id); }
                }
                yield return new WaitForSeconds(0.4f);
            }
            session.ClearTarget();
            // Heard ends with a comma when it has content, so enemiesPeak and the probe report
            // follow it as further JSON fields.
            checks.Add(meter.End(Heard() + "\"enemiesPeak\":" + denizens + "," + PerfProbe.Report()));

            // -- Scene 3: the boss in sector.02, spawned when missing, with a drone escort. -------------------------------
            var bosses = BossStore.For(session);
            if (cheat)
            {
                // A boss is spawned only when none is present, and the run then waits up to 8 s
                // for it.
                if (!Boss(out _)) { Console("spawn-boss", new[] { "sector.02" }); yield return WaitFor(() => Boss(out _), 8); }
                // The pilot lands 340 right of and 60 off the boss after truncation to int; a boss
                // at (3000.7, 2000.2) gives (3340, 2060).
                if (Boss(out var b)) Console("teleport", new[] { me, "sector.02", ((int)b.X + 340).ToString(), ((int)b.Y + 60).ToString() });
                // Each drone kind is given twice, then its count is set: two gunships, one aegis
                // and one scout.
                foreach (var (kind, n) in new[] { ("drone.gunship", "2"), ("drone.aegis", "1"), ("drone.scout", "1") })
                {
                    Console("give-drone", new[] { me, kind, "2" });
                    Console("set-drone-count", new[] { me, kind, n });
                }
            }
            yield return WaitFor(() => Boss(out _), cheat ? 10 : 90);
            yield return new WaitForSeconds(3f);
            if (Boss(out var boss)) session.Attack(boss.Id);
            bossHoldFire = true;                           // a stray kill would take the boss out of the scene mid-window
            StartCoroutine(StayOnBoss(bosses));
            meter.Begin("boss");
            PerfProbe.On = true;
            PerfProbe.Reset();
            int teles = 0, drones = 0;
            float bossEnds = Time.time + 20;
            // Unlike the fight loop, this loop samples every frame and tracks the peak telegraph
            // count and the number of live drones.
            while (Time.time < bossEnds)
            {
                teles = Math.Max(teles, bosses.Telegraphs.Count);
                drones = Math.Max(drones, session.Frame.Count(e => e.Kind == EntityKind.Drone && e.Hull > 0));
                yield return null;
            }
            bossHoldFire = false;
            session.ClearTarget();
            checks.Add(meter.End(Heard() + "\"bossInView\":" + (Boss(out _) ? "true" : "false") + ",\"telegraphsPeak\":" + teles + ",\"dronesInView\":" + drones + "," + PerfProbe.Report()));
            // The memory-warning line is written once, after all three scenes.
            checks.Add("PERF {\"scene\":\"memoryWarnings\",\"count\":" + lowMemory + "}");
            if (cheat) Console("max-hull", new[] { me, "reset" });        // the cheat that kept the pilot alive is switched off again at the end
            plainPilot = false;
        }

        // The audio director's counts so far, as the first fields of a scene's perf line.
        string Heard() => app.Audio == null ? "" : "\"cuesHeard\":" + app.Audio.Resolved + ",\"cuesSilent\":" + app.Audio.Silent + ",";
    }
}
