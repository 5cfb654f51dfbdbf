using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Google.Protobuf;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// Drives the client the way a pilot uses it, against a live gateway. It checks what it sees,
    /// takes screenshots and writes a report. Any check that does not hold fails the run.
    /// </summary>
    public partial class AutoPilot : MonoBehaviour
    {
        readonly List<string> checks = new List<string>();
        readonly List<string> errors = new List<string>();
        readonly List<string> combatLog = new List<string>();
        readonly List<string> refusals = new List<string>();
        readonly List<string> consoleReplies = new List<string>();
        readonly Queue<string> consoleAsked = new Queue<string>();
        void Check(string name, bool ok, string detail = "")
        {
            checks.Add((ok ? "PASS " : "FAIL ") + name + (detail.Length > 0 ? " — " + detail : ""));
            if (!ok) failed = true;
            Debug.Log("[autopilot] " + checks[checks.Count - 1]);
        }

        /// <summary>Exercises the boss encounter the way a pilot meets it: finding the boss,
        /// the life bar, the shield phase with its generators, the rage, the telegraph showing
        /// where the boss is about to hit, the report on the kill and the leaderboard.</summary>
        IEnumerator BossFight()
        {
            var pilot = SelbevanApp.Arg("-pilot") ?? "Nova";
            var bosses = BossStore.For(session);
            yield return new WaitForSeconds(3f);

            // The hull first: with a boss in the sector being shot by someone else, a live pilot
            // can take more in the seconds it walks over than it gets back.
            Console("gm", new[] { pilot, "off" });
            Console("max-hull", new[] { pilot, "500000" });
            Console("hull", new[] { pilot, "500000" });

            // The boss test runs in sector.02, so the pilot goes there first.
            if (session.Welcome.SectorId != "sector.02")
            {
                Console("teleport", new[] { pilot, "sector.02", "600", "600" });
                yield return WaitFor(() => session.Welcome != null && session.Welcome.SectorId == "sector.02" && session.HasSelf, 15f);
                yield return new WaitForSeconds(2f);
            }
            Check("boss test: in sector.02", session.Welcome.SectorId == "sector.02", "");

            EntityState boss;
            if (!Boss(out boss))
            {
                Console("spawn-boss", new[] { "sector.02" });
                yield return WaitFor(() => Boss(out _), 8f);
            }
            bool found = Boss(out boss);
            Check("boss test: the boss is in the frame from anywhere in the sector", found, "");
            if (!found) yield break;

            Console("teleport", new[] { pilot, "sector.02",
                ((int)boss.X + 320).ToString(), ((int)boss.Y).ToString() });
            var buddy = SelbevanApp.Arg("-buddy-name") ?? "";
            if (buddy.Length > 0) Console("teleport", new[] { buddy, "sector.02",
                ((int)boss.X - 320).ToString(), ((int)boss.Y).ToString() });
            yield return new WaitForSeconds(3f);
            if (buddy.Length > 0)
            {
                // The buddy gets the same hull as the pilot.
                Console("max-hull", new[] { buddy, "500000" });
                Console("hull", new[] { buddy, "500000" });
            }
            Console("hull", new[] { pilot, "500000" });

            // A speed that walks the pilot in without overshooting the boss.
            Console("max-speed", new[] { pilot, "1400" });

            // Close in on the boss and hit it.
            float closeBy = Time.time + 25f;
            while (Time.time < closeBy && Boss(out boss) && (Distance(in boss) > 380f || hitsDealt == 0))
            {
                if (Distance(in boss) > 330f) session.MoveTo(boss.X, boss.Y);
                else if (session.HasSelf) session.MoveTo(session.Self.X, session.Self.Y);
                session.ClearTarget();
                session.Attack(boss.Id);
                yield return new WaitForSeconds(0.8f);
            }
            // Then the test holds fire and stays on the boss.
            bossHoldFire = true;
            session.ClearTarget();
            StartCoroutine(StayOnBoss(bosses));
            Check("boss test: reached the boss and hit it", hitsDealt > 0,
                Boss(out boss) ? "distance " + Distance(in boss).ToString("0") + ", " + hitsDealt + " hits" : "no boss");

            yield return WaitFor(() => bosses.Fighting, 10f);
            yield return new WaitForSeconds(1.5f);
            yield return Shot("boss-bar");
            Check("boss: the life bar comes from BossStatus", bosses.Fighting && bosses.Status.MaxHull > 0,
                bosses.Fighting ? bosses.BossName + " phase " + bosses.Status.Phase + "/" + bosses.Status.PhaseCount : "no status");

            // What the server reports about the boss and its schedule.
            Console("boss-status", new[] { "sector.02" });
            Console("boss-schedule", new[] { "sector.02" });
            yield return new WaitForSeconds(1.2f);
            checks.Add("INFO " + ConsoleSaid("boss-status"));
            checks.Add("INFO " + ConsoleSaid("boss-schedule"));

            // The shield phase, re-asked until the shield shows.
            Console("boss-phase", new[] { "sector.02", "2" });
            yield return new WaitForSeconds(0.5f);
            if (Boss(out boss)) { session.ClearTarget(); session.Attack(boss.Id); }
            for (int attempt = 0; attempt < 3 && (!bosses.Fighting || !bosses.Status.ShieldActive); attempt++)
            {
                if (attempt > 0) Console("boss-phase", new[] { "sector.02", "2" });
                yield return WaitFor(() => bosses.Fighting && bosses.Status.ShieldActive, 6f);
            }
            yield return new WaitForSeconds(1f);
            yield return Shot("boss-shield");
            Check("boss: shield phase shows its generators",
                bosses.Fighting && bosses.Status.ShieldActive && bosses.Status.GeneratorEntityIds.Count > 0,
                (bosses.Fighting ? bosses.Status.GeneratorEntityIds.Count + " of " + bosses.Status.GeneratorsTotal
                    + ", phase " + bosses.Status.Phase : "no status") + " — " + ConsoleSaid("boss-phase"));

            // The enrage.
            Console("boss-enrage", new[] { "sector.02" });
            yield return new WaitForSeconds(0.5f);
            if (Boss(out boss)) { session.ClearTarget(); session.Attack(boss.Id); }
            yield return WaitFor(() => bosses.Fighting && bosses.Status.Enraged, 6f);
            yield return new WaitForSeconds(0.8f);
            yield return Shot("boss-enraged");
            Check("boss: rage is shown", bosses.Fighting && bosses.Status.Enraged, ConsoleSaid("boss-enrage"));

            // The attacks: the warning goes out before a shape lands, which is what a
            // pilot reads to get out of the way.
            bossHoldFire = true;
            Console("boss-phase", new[] { "sector.02", "3" });
            yield return new WaitForSeconds(0.5f);
            if (Boss(out boss)) { session.ClearTarget(); session.Attack(boss.Id); }
            yield return WaitFor(() => bosses.Telegraphs.Count > 0, 25f);
            int seen = bosses.Telegraphs.Count;
            string shape = seen > 0 ? bosses.Telegraphs[0].Info.Shape.ToString() : "";
            yield return new WaitForSeconds(0.1f);
            yield return Shot("boss-telegraph");
            Check("boss: an announced attack is drawn before it fires", seen > 0, seen + " area(s), " + shape);

            // And the area goes when the shape lands.
            yield return WaitFor(() => bosses.Telegraphs.Count == 0, 6f);
            Check("boss: a fired attack is gone", bosses.Telegraphs.Count == 0 || bosses.Telegraphs[0].FireAt > Time.unscaledTime, "");
            bossHoldFire = false;

            Console("gm", new[] { pilot, "on" });
            yield return new WaitForSeconds(1f);

            // The kill: the report every participant gets, with the contribution table.
            float killBy = Time.time + 30f;
            while (Time.time < killBy && bosses.LastResult == null && Boss(out boss))
            {
                if (Distance(in boss) > 330f) session.MoveTo(boss.X, boss.Y);
                else if (session.HasSelf) session.MoveTo(session.Self.X, session.Self.Y);
                session.ClearTarget();
                session.Attack(boss.Id);
                yield return new WaitForSeconds(0.8f);
            }
            yield return WaitFor(() => bosses.LastResult != null, 5f);
            yield return new WaitForSeconds(1f);
            yield return Shot("boss-report");

            Check("boss: the battle report opens for a pilot who is on it",
                app.BossReport.IsOpen, bosses.LastResult != null ? bosses.LastResult.Entries.Count + " entries, " + BossReport.Clock(bosses.LastResult.KillSeconds) : "no result");
            Check("boss: the bar is gone after the kill", !bosses.Fighting, "");
            if (buddy.Length > 0)
                Check("boss: the report lists both pilots", bosses.LastResult != null && bosses.LastResult.Entries.Count >= 2,
                    bosses.LastResult != null ? bosses.LastResult.Entries.Count + " entries" : "no result");

            // Then the leaderboard for the fastest kill.
            app.BossReport.Close();
            LeaderboardPage.Preselect = LeaderboardKind.BossFastestKill;
            app.Shell.Open("compete.leaderboards");
            yield return new WaitForSeconds(1.5f);
            yield return Shot("boss-board");
            app.Shell.Close();

            // Put the pilot back how the rest of the test expects it.
            Console("gm", new[] { pilot, "off" });
            Console("max-hull", new[] { pilot, "reset" });
            Console("max-speed", new[] { pilot, "reset" });
            yield return new WaitForSeconds(3f);
        }

        /// <summary>Times each graphics tier and a few open menus with the FPS limit off, and logs
        /// frame time and memory for each, with a screenshot per tier.</summary>
        IEnumerator Bench()
        {
            // The legacy per-pixel nebula first, for comparison with the current one.
            var tiers = new[]
            {
                ("before: per-pixel nebula, glass everywhere, 100 %", new Action(() => { Gfx.Use(Gfx.Preset.Ultra); Gfx.LegacyNebula = true; })),
                ("ultra, glass everywhere, 100 %",            new Action(() => { Gfx.LegacyNebula = false; Gfx.Use(Gfx.Preset.Ultra); })),
                ("ultra, glass menus only",                   new Action(() => { Gfx.Use(Gfx.Preset.Ultra); Gfx.Glass = 1; })),
                ("ultra, nebula medium",                      new Action(() => { Gfx.Use(Gfx.Preset.Ultra); Gfx.Glass = 1; Gfx.Nebula = 2; })),
                ("ultra, nebula off",                         new Action(() => { Gfx.Use(Gfx.Preset.Ultra); Gfx.Glass = 1; Gfx.Nebula = 0; })),
                ("ultra, no bloom",                           new Action(() => { Gfx.Use(Gfx.Preset.Ultra); Gfx.Glass = 1; Gfx.Nebula = 2; Gfx.Bloom = 0; })),
                ("ultra, no dust",                            new Action(() => { Gfx.Use(Gfx.Preset.Ultra); Gfx.Glass = 1; Gfx.Nebula = 2; Gfx.Dust = false; })),
                ("high",                                      new Action(() => { Gfx.Use(Gfx.Preset.High); })),
                ("balanced",                                  new Action(() => { Gfx.Use(Gfx.Preset.Balanced); })),
                ("low",                                       new Action(() => { Gfx.Use(Gfx.Preset.Low); })),
                ("balanced, MENU open (shop)",                new Action(() => { Gfx.Use(Gfx.Preset.Balanced); app.Shell.Open("trade.shop"); })),
                ("balanced, MENU open (options)",             new Action(() => { Gfx.Use(Gfx.Preset.Balanced); app.Shell.Open("system.options"); })),
                ("balanced, MENU open (map)",                 new Action(() => { Gfx.Use(Gfx.Preset.Balanced); app.Shell.Open("map"); })),
                ("balanced, MENU open, glass off",            new Action(() => { Gfx.Use(Gfx.Preset.Balanced); Gfx.Glass = 0; app.Shell.Open("trade.shop"); })),
            };
            foreach (var (name, apply) in tiers)
            {
                apply();
                Gfx.FpsLimit = 0;          // measure the machine, not the governor
                app.ApplyQuality();
                yield return new WaitForSeconds(1f);
                int frames = Time.frameCount;
                float start = Time.realtimeSinceStartup;
                yield return new WaitForSeconds(6f);
                float ms = (Time.realtimeSinceStartup - start) * 1000f / Mathf.Max(1, Time.frameCount - frames);
                checks.Add(string.Format("BENCH {0}: {1:0.00} ms/frame ({2:0} fps) at {3}x{4}, VRAM measured {5} est {6} of {7} MB, RAM {8} of {9} MB",
                    name, ms, 1000f / ms, Screen.width, Screen.height,
                    Gfx.VramMeasured / 1048576, Gfx.VramEstimate() / 1048576, Gfx.VramAvailable / 1048576,
                    Gfx.RamProcess / 1048576, Gfx.RamInstalled / 1048576));
                yield return Shot("bench-" + name.Replace(",", "").Replace(" ", "-").Replace("%", ""));
            }
        }

        float Distance(in EntityState e)
        {
            double dx = e.X - session.Self.X, dy = e.Y - session.Self.Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        bool TryNearest(Func<EntityState, bool> match, out EntityState found)
        {
            found = default;
            float best = float.MaxValue;
            foreach (var e in session.Frame)
            {
                if (!match(e)) continue;
                float d = Distance(in e);
                if (d < best) { best = d; found = e; }
            }
            return best < float.MaxValue;
        }

        Vector2? NearestSpawn()
        {
            Vector2? best = null;
            float bestD = float.MaxValue;
            foreach (var sp in session.Welcome.NpcAreas)
            {
                var p = new Vector2((float)sp.X, (float)sp.Y);
                float d = (p - new Vector2((float)session.Self.X, (float)session.Self.Y)).magnitude;
                if (d < bestD) { bestD = d; best = p; }
            }
            return best;
        }

        IEnumerator WaitFor(Func<bool> condition, float timeoutSeconds)
        {
            float deadline = Time.realtimeSinceStartup + timeoutSeconds;
            while (!condition() && Time.realtimeSinceStartup < deadline) yield return null;
        }

        /// <summary>A screenshot, so a failing check can be seen rather than only counted. Rendering
        /// happens at the end of the frame, so the capture waits for it and lets the file land.</summary>
        IEnumerator Shot(string name)
        {
            if (shotDir == null) yield break;
            shot++;
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(shotDir, $"{shot:00}-{name}.png"));
            // The UI audit for the same moment, when it is on.
            if (UiAudit.On) UiAudit.Write(app.Hud?.Root, Path.Combine(shotDir, "ui-audit.jsonl"),
                $"{shot:00}-{name}");
            yield return null;
            yield return null;
        }

        int CountNpcs()
        {
            int n = 0;
            foreach (var e in session.Frame)
                if (e.Kind == EntityKind.Npc && e.Hull > 0) n++;
            return n;
        }

        IEnumerator Finish()
        {
            var sb = new StringBuilder();
            sb.AppendLine(failed ? "RESULT: FAIL" : "RESULT: PASS");
            foreach (var c in checks) sb.AppendLine(c);
            sb.AppendLine($"hitsDealt={hitsDealt} hitsTaken={hitsTaken} destroyed={destroyed} ping={session.PingMs}ms entities={session.Frame.Count} sector={session.Welcome?.SectorId}");
            foreach (var e in errors) sb.AppendLine("ERROR: " + e);
            // The action log is written next to the report.
            if (reportPath != null) File.WriteAllLines(Path.Combine(Path.GetDirectoryName(reportPath) ?? ".", "combat.txt"), combatLog);
            if (reportPath != null) File.WriteAllText(reportPath, sb.ToString());
            Debug.Log("[autopilot]\n" + sb);
            yield return new WaitForSeconds(0.5f);
            session.Logout();
            yield return new WaitForSeconds(0.5f);
            Application.Quit(failed ? 1 : 0);
        }

        string stepNote = "";
        void NoteRefusal(ShopResult result) {
            if (!string.IsNullOrEmpty(result.Reason) && result.Reason != "ok" && stepNote.Length < 400) {
                stepNote = stepNote + result.Kind + " refused: " + result.Reason + "; ";
            }
        }

        bool NotWaitingForLevel() {
            return session.Player.Onboarding == null
                || session.Player.Onboarding.Status != OnboardingStatus.WaitingLevel;
        }
        string storeRefill = "";

        MapPage SectorMapPage() {
            return app.Shell.Tree.Find("map.sector")?.Page as MapPage;
        }
        internal static bool IsShown(VisualElement x) {
            for (VisualElement p = x; p != null; p = p.parent) if (p.resolvedStyle.display == DisplayStyle.None) return false;
            return x.panel != null && x.worldBound.width > 4f;
        }
    }
}
