using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    public partial class AutoPilot : MonoBehaviour
    {
        /// <summary>
        /// Sound run: the audio options, a press on a tab, the menu opening and closing, a chat
        /// line and a repair order, each looked up in the audio director's log as heard with its
        /// sound file. Started with -audiodebug, every shot carries the director's overlay.
        /// </summary>
        IEnumerator SoundShots()
        {
            AudioDirector audio = app.Audio;
            yield return new WaitForSeconds(2f);
            Check("T00: the catalogue carries sound cues", session.Catalogue.AudioCues.Count > 0, session.Catalogue.AudioCues.Count + " cues");
            app.Shell.Open("system.options");
            (app.Shell.Tree.Find("system.options")?.Page as OptionsPage)?.DevTab("audio");
            yield return new WaitForSeconds(1f);
            yield return Shot("T01-optionen-ton");
            // The press goes through the panel as a pointer's would, so the director hears it the
            // way it hears a player's.
            int downs = audio.PointerDowns;
            VisualElement tab = app.Shell.Root.Q(className: "k-tab");
            if (tab != null) Press(tab);
            yield return new WaitForSeconds(0.5f);
            Check("T02: a press on a tab reaches the tab", audio.PointerDowns > downs && audio.LastDown.EndsWith("-> Button"), audio.LastDown);
            app.Shell.Close();
            session.SendChat(ChatChannel.Sector, "o7", "");
            // Refused away from a station and done at one: either answer has its sound.
            session.Shop(new ShopAction { Kind = ShopActionKind.RepairHull });
            yield return new WaitForSeconds(1.5f);
            yield return Shot("T03-chat-und-reparatur");
            foreach (var (signal, value) in new[] { ("ui", "tab"), ("ui", "open"), ("ui", "close"), ("ui", "chat_message"), ("shop", "repair_hull") })
            {
                Check("T04: " + signal + " " + value + " is heard with its sound file",
                    audio.Log.Exists(h => h.Signal.StartsWith(signal) && h.Value == value && h.HasSound),
                    audio.Resolve(signal, value)?.Id ?? "no cue");
            }
            checks.Add("INFO heard: " + audio.DebugText(12).Replace("\n", " | "));
        }

        /// <summary>
        /// Staff plates: with the server calling the pilot staff, the own ship wears each of the
        /// six ranks in turn on the full plate and on the line cut, and the own chat line carries
        /// the rank's tag.
        /// </summary>
        IEnumerator StaffPlateShots()
        {
            string pilot = SelbevanApp.Arg("-pilot") ?? "Nova";
            plainPilot = true;
            StartCoroutine(PutCardsAway());
            Console("staff-badge", pilot, "on");
            Console("gm", pilot, "off");
            PlayerIdentity own = null;
            yield return WaitFor(() => session.Identities.TryGetValue(session.SelfId, out own) && StaffFrame.Is(own), 8f);
            Check("ST01: the server calls the pilot staff", StaffFrame.Is(own),
                (own == null ? "no identity" : "badge '" + own.StaffBadge + "'") + " — " + ConsoleSaid("staff-badge"));

            session.SendChat(ChatChannel.Sector, "o7", "");
            app.Hud.OpenChat();
            yield return WaitFor(() => session.Chat.Exists(l => l.Own && l.Body == "o7"), 5f);
            yield return new WaitForSeconds(0.5f);
            yield return Shot("ST02-chat-rang");
            Check("ST02: the own chat line carries the staff rank", session.Chat.Exists(l => l.Own && l.Body == "o7" && StaffRanks.IsStaff(l.SenderStaff)), "");
            app.Hud.CloseChat();

            // A proof rank only replaces a rank the plate already has, so every picture below
            // rests on ST01.
            List<string> bare = new List<string>();
            List<string> nameless = new List<string>();
            foreach (string rank in StaffRanks.Ids)
            {
                Nameplate.ProofStaffLevel = rank;
                WorldView.ProofOwnLineCut = false;
                yield return new WaitForSeconds(0.4f);
                if (app.UiRoot.Q(className: "np--staffA") == null) bare.Add(rank);
                if (StaffRanks.Name(rank) == rank) nameless.Add(rank);
                yield return Shot("ST03-schild-" + rank);
                WorldView.ProofOwnLineCut = true;
                yield return new WaitForSeconds(0.4f);
                yield return Shot("ST04-linie-" + rank);
            }
            Nameplate.ProofStaffLevel = null;
            WorldView.ProofOwnLineCut = false;
            Check("ST03: the own plate wears each rank's end cap", bare.Count == 0, string.Join(", ", bare));
            Check("ST05: every rank has its name in " + I18n.Locale, nameless.Count == 0, string.Join(", ", nameless));
            Console("staff-badge", pilot, "off");
            plainPilot = false;
        }

        /// <summary>
        /// Effects run: a fight against raiders spawned beside the pilot, with a shot the moment
        /// the pilot's own fire lands (beam, sparks, number), the moment a raider's lands on the
        /// pilot (edge, shake) and the moment something explodes.
        /// </summary>
        IEnumerator FxShots()
        {
            string pilot = SelbevanApp.Arg("-pilot") ?? "Nova";
            yield return new WaitForSeconds(3f);
            Console("gm", pilot, "off");
            yield return Teleport(pilot, "sector.02", 2600, 2400);
            Console("spawn-npcs", "5", "npc.raider", pilot);
            yield return new WaitForSeconds(2f);
            int dealt = hitsDealt, taken = hitsTaken, wrecks = app.Audio.KindsSeen[(int)CombatEventKind.Destroyed];
            bool fighting = true;
            StartCoroutine(FightNearest(() => fighting));
            yield return WaitFor(() => hitsDealt > dealt, 20f);
            yield return Shot("FX01-treffer");
            Check("FX01: the pilot's fire lands", hitsDealt > dealt, (hitsDealt - dealt) + " hits — " + CountNpcs() + " enemies in view, " + ConsoleSaid("spawn-npcs"));
            yield return WaitFor(() => hitsTaken > taken, 20f);
            yield return Shot("FX02-getroffen");
            Check("FX02: a raider's fire lands on the pilot", hitsTaken > taken, (hitsTaken - taken) + " hits");
            // The audio director counts every kind of combat event, the explosions among them.
            yield return WaitFor(() => app.Audio.KindsSeen[(int)CombatEventKind.Destroyed] > wrecks, 30f);
            yield return Shot("FX03-explosion");
            Check("FX03: a destroyed ship explodes", app.Audio.KindsSeen[(int)CombatEventKind.Destroyed] > wrecks, "");
            fighting = false;
            session.ClearTarget();
            Console("max-hull", pilot, "reset");
        }

        /// <summary>
        /// The store pictures: a plain pilot at full hull, docked in sector 1, and the menus a
        /// store page shows. The start screen was taken before the login, its version label hidden
        /// by the same switch.
        /// </summary>
        IEnumerator StoreShots()
        {
            string pilot = SelbevanApp.Arg("-pilot") ?? "Nova";
            plainPilot = true;
            StartCoroutine(PutCardsAway());
            Console("gm", pilot, "off");
            Console("staff-badge", pilot, "off");
            storeRefill = pilot;
            StartCoroutine(KeepFull());
            yield return Teleport(pilot, "sector.01", 900, 650);
            yield return ClearEnemiesNear(1600f);
            yield return Shot("S01-flug");
            Landmark station = Station();
            if (station != null)
            {
                Console("teleport", pilot, "sector.01", ((int)station.X).ToString(), ((int)station.Y).ToString());
                yield return WaitFor(() => session.Player.AtStation, 12f);
            }
            Check("S02: the pilot is docked", session.Player.AtStation, ConsoleSaid("teleport"));
            Check("S02: the pilot's plate carries no staff mark",
                !session.Identities.TryGetValue(session.SelfId, out PlayerIdentity plate) || !StaffFrame.Is(plate), ConsoleSaid("staff-badge"));
            foreach (string node in new[] { "station.services", "ship.hangar", "trade.shop", "map.sector", "map.galaxy", "pilot.profile" })
            {
                app.Shell.Open(node);
                yield return new WaitForSeconds(1.5f);
                yield return Shot("S03-" + node.Replace('.', '-'));
            }
            app.Shell.Close();
            storeRefill = "";
            plainPilot = false;
        }
    }
}
