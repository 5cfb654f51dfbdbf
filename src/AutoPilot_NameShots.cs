using System.Collections;
using UnityEngine;
using Priviria.V1;

namespace Selbevan.Client
{
    public partial class AutoPilot : MonoBehaviour
    {
        /// <summary>
        /// The free first name, chosen in its dialog: a name under three characters is refused in
        /// the form, a free one is taken, the dialog goes and the choice is used up.
        /// </summary>
        IEnumerator NameShots()
        {
            // The dialog waits for the faction; an account without one picks the first playable.
            if (string.IsNullOrEmpty(session.Account?.faction_id))
            {
                foreach (FactionInfo f in session.Catalogue.Factions)
                {
                    if (!f.Npc) { app.Factions.DevChoose(f.Id); break; }
                }
                yield return WaitFor(() => !string.IsNullOrEmpty(session.Account?.faction_id), 6f);
            }
            // The login put the dialog off with Later; this shows it as the next connection would.
            app.Names.DevReopen();
            yield return WaitFor(() => app.Names.IsOpen, 3f);
            yield return Shot("NM01-name-dialog");
            Check("NM01: the name dialog opens while the free first name is owed", app.Names.IsOpen,
                "name_choice_pending " + session.Player.NameChoicePending);

            app.Names.DevChoose("ab");
            yield return new WaitForSeconds(0.3f);
            yield return Shot("NM02-zu-kurz");
            Check("NM02: a name under three characters is refused in the form", app.Names.IsOpen && app.Names.DevError.Length > 0, app.Names.DevError);

            // The tick count varies the name from run to run, so a second run finds it free.
            string name = "Pilot" + (System.DateTime.UtcNow.Ticks % 100000).ToString();
            app.Names.DevChoose(name);
            yield return WaitFor(() => !app.Names.DevBusy && session.Account?.display_name == name && !session.Player.NameChoicePending, 10f);
            yield return Shot("NM03-name-gewaehlt");
            Check("NM03: a free name is taken and the dialog closes", !app.Names.IsOpen && session.Account?.display_name == name,
                session.Account?.display_name + (app.Names.DevError.Length > 0 ? ", " + app.Names.DevError : ""));
            Check("NM04: the free choice is used up", !session.Player.NameChoicePending, "");
        }

        /// <summary>
        /// The director of a perf run whose pilot (-pilot) has no console, as on the web: it sends
        /// the cheats Perf sends for itself, on Perf's clock, while the pilot measures.
        /// </summary>
        IEnumerator PerfDirector()
        {
            string pilot = SelbevanApp.Arg("-pilot") ?? "Nova";
            // Scene 1: the quiet spot, then Perf's settle time and its 20 s window.
            Console("teleport", pilot, "sector.01", "900", "650");
            yield return new WaitForSeconds(30f);
            Check("PD1: the pilot is put on the quiet spot", ConsoleSaid("teleport").StartsWith("teleport: ok"), ConsoleSaid("teleport"));

            // Scene 2: twelve raiders around a pilot they cannot end.
            Console("teleport", pilot, "sector.02", "2600", "2400");
            Console("max-hull", pilot, "500000");
            Console("hull", pilot, "500000");
            Console("spawn-npcs", "12", "npc.raider", pilot);
            yield return new WaitForSeconds(25f);
            Check("PD2: twelve raiders are sent to the pilot", ConsoleSaid("spawn-npcs").StartsWith("spawn-npcs: ok"), ConsoleSaid("spawn-npcs"));

            // Scene 3: the boss, seen from the far side of sector.02, with the pilot set beside it.
            yield return Teleport(app.Social.OwnName, "sector.02", 600, 600);
            if (!Boss(out _)) { Console("spawn-boss", "sector.02"); yield return WaitFor(() => Boss(out _), 8f); }
            bool found = Boss(out EntityState boss);
            Check("PD3: the boss is in sector.02", found, ConsoleSaid("spawn-boss"));
            if (found) Console("teleport", pilot, "sector.02", ((int)boss.X + 340).ToString(), ((int)boss.Y + 60).ToString());
            foreach (var (kind, n) in new[] { ("drone.gunship", "2"), ("drone.aegis", "1"), ("drone.scout", "1") })
            {
                Console("give-drone", pilot, kind, "2");
                Console("set-drone-count", pilot, kind, n);
            }
            yield return new WaitForSeconds(30f);
            Console("max-hull", pilot, "reset");
        }

        /// <summary>
        /// The pointer through InputController's own path (DevPointerAt): a click on open space
        /// flies there, a held press follows the cursor, and letting go flies to where it stood.
        /// </summary>
        IEnumerator InputTest()
        {
            // Right of the ship, which the camera keeps in the middle of the screen.
            Vector2 at = new Vector2(Screen.width * 0.7f, Screen.height * 0.5f);
            Vector2 start = new Vector2((float)session.Self.X, (float)session.Self.Y);
            Vector2 goal = app.World.ScreenToWorld(at);
            Check("IN1: the point right of the ship is open space, not UI", !app.IsPointerOverUi(at), "");

            // One frame down, then up: a click.
            InputController.DevPointerAt = at;
            yield return null;
            InputController.DevPointerAt = null;
            yield return new WaitForSeconds(2.5f);
            Vector2 now = new Vector2((float)session.Self.X, (float)session.Self.Y);
            Check("IN2: a click on open space flies the ship toward it", (goal - now).magnitude < (goal - start).magnitude - 60f,
                (goal - start).magnitude.ToString("0") + " → " + (goal - now).magnitude.ToString("0") + " units from the point");
            yield return Shot("IN2-klick");

            // Held past FollowHoldSeconds: the ship follows the cursor, which moves on with it.
            start = now;
            InputController.DevPointerAt = at;
            yield return new WaitForSeconds(1.5f);
            now = new Vector2((float)session.Self.X, (float)session.Self.Y);
            Check("IN3: a held press flies the ship after the cursor", now.x > start.x + 60f,
                "x " + start.x.ToString("0") + " → " + now.x.ToString("0"));
            yield return Shot("IN3-folgen");

            // Let go: the ship flies to the point under the cursor and stops there.
            goal = app.World.ScreenToWorld(at);
            InputController.DevPointerAt = null;
            yield return new WaitForSeconds(3f);
            now = new Vector2((float)session.Self.X, (float)session.Self.Y);
            Check("IN4: letting go flies the ship to the point under the cursor", (goal - now).magnitude < 40f,
                (goal - now).magnitude.ToString("0") + " units off");
        }

        /// <summary>
        /// Each sector plays its own music: the cue the sector asks for feeds the music, its clip
        /// is heard, and sound leaves the speaker.
        /// </summary>
        IEnumerator MusicTest()
        {
            foreach (string sector in new[] { "sector.01", "sector.02" })
            {
                yield return Teleport(app.Social.OwnName, sector, 3200, 5200);
                // Past the two-second fade, so the new track is at its level.
                yield return new WaitForSeconds(3f);
                AudioDirector audio = app.Audio;
                Check("MU1: " + sector + " plays the music it asks for", audio.SectorMusicWanted.Length > 0 && audio.MusicCue == audio.SectorMusicWanted,
                    "wanted \"" + audio.SectorMusicWanted + "\", playing \"" + audio.MusicCue + "\", ambient \"" + audio.AmbientCue + "\"");
                Check("MU2: " + sector + ": its clip is heard", audio.MusicHeard != "—" && !audio.MusicHeard.EndsWith("(stopped)"), audio.MusicHeard);
                Check("MU3: " + sector + ": sound leaves the speaker", audio.OutputPeak() > 0f, audio.OutputPeak().ToString("0.000"));
                yield return Shot("MU-" + sector);
            }
        }
    }
}
