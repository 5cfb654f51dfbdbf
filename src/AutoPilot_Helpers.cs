/*
 * Drives the client automatically through small actions, answer handlers and state checks that the
 * rest of the AutoPilot class combines into longer runs. Server answers come in through handlers
 * that each copy one kind of ServerMessage into a field, and one-line predicates read those
 * fields, usually as conditions for WaitFor. Coroutines feed simulated gamepad input, record timed
 * clips with TrailerRecorder, and loop mining, fighting or camera framing for as long as a
 * caller-supplied condition holds. Most helpers read the shared session for player, frame and
 * group state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Priviria.V1;

namespace Selbevan.Client
{
    public partial class AutoPilot : MonoBehaviour
    {
        // ---------- drone actions ----------

        string droneAnswer = "";
        string switchedProfile;

        /// <summary>
        /// Waits 1.1 s, clears the old answer, then listens for this drone's result before sending
        /// the action so a fast reply is not missed. It allows up to 5 s for an answer and writes
        /// "(no answer)" on timeout.
        /// </summary>
        IEnumerator AskDrone(DroneStore wire, string id)
        {
            yield return new WaitForSeconds(1.1f);
            _ = wire.LastActionUsed;
            droneAnswer = "";
            var answered = false;
            // Results for other drone ids are ignored, and a null reason is stored as "" so the
            // caller can still tell an empty answer from a timeout.
            Action<ServerMessage> onResult = m =>
            {
                if (m.PayloadCase == ServerMessage.PayloadOneofCase.DroneActionResult && m.DroneActionResult.DroneId == id)
                {
                    droneAnswer = m.DroneActionResult.Reason ?? "";
                    answered = true;
                }
            };
            session.MessageReceived += onResult;
            wire.Action(id);
            yield return WaitFor(() => answered, 5f);
            // Unsubscribes on both the answered and the timeout path, so a late result cannot
            // overwrite droneAnswer afterwards.
            session.MessageReceived -= onResult;
            if (!answered) droneAnswer = "(no answer)";
        }

        void OnProfileSwitched(ServerMessage m)
        {
            if (m.PayloadCase == ServerMessage.PayloadOneofCase.DroneActionResult && m.DroneActionResult.DroneId == "drone.prism")
                switchedProfile = m.DroneActionResult.Reason ?? "";
        }

        static bool ProfileActive(DroneStore wire, string other) => wire.Bay.Entry("drone.prism")?.ActiveProfile == other;

        /// <summary>
        /// The field starts as null, and null differs from "(none)", so this reports an answer
        /// unless the field is set to "(none)" before the request.
        /// </summary>
        bool ProfileSwitchAnswered() => switchedProfile != "(none)";

        // ---------- mail and blocking ----------

        string groupReason;

        bool Blocked(string buddy) => session.HasBlocked(buddy);

        /// <summary>
        /// Mail of kind System never counts, even when its sender name matches, and the name match
        /// ignores case, so "ALPHA" matches "alpha".
        /// </summary>
        static bool FromBuddy(MailSummary m, string buddy) =>
            m.Kind != MailKind.System && string.Equals(m.SenderName, buddy, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// False when no mail is open. Otherwise the open mail and the summary are matched by Id.
        /// </summary>
        static bool IsOpen(MailStore store, MailSummary mail) => store.Open?.Mail != null && store.Open.Mail.Id == mail.Id;

        void OnGroupAction(ServerMessage msg)
        {
            if (msg.PayloadCase == ServerMessage.PayloadOneofCase.GroupActionResult)
                groupReason = msg.GroupActionResult.Reason;
        }

        /// <summary>
        /// groupReason stays null until a GroupActionResult arrives, so the caller must reset it to
        /// null before each request.
        /// </summary>
        bool GroupAnswered() => groupReason != null;

        // ---------- soak ----------

        int lowMemory;

        void OnLowMemory() => lowMemory++;

        bool InFrontier() => session.Welcome != null && session.Welcome.SectorId == "sector.01";

        /// <summary>
        /// Counts only NPCs in the current frame whose Hull is above zero, so wrecks with zero hull
        /// are left out.
        /// </summary>
        int LiveNpcs()
        {
            var count = 0;
            foreach (EntityState e in session.Frame)
                if (e.Kind == EntityKind.Npc && e.Hull > 0) count++;
            return count;
        }

        /// <summary>
        /// Needs both the sector id "sector.02" and at least six live NPCs. Five live NPCs still
        /// returns false.
        /// </summary>
        bool InCrowdedSector() => session.Welcome != null && session.Welcome.SectorId == "sector.02" && LiveNpcs() >= 6;

        bool BossInSight() => Boss(out _);

        // ---------- gamepad ----------

        Gamepad pad;
        GamepadState padState;
        string sentChat = "";
        int slot2;

        /// <summary>
        /// Queues the state once at once, then again every frame until the time is up, so a zero
        /// duration still sends one event. Unscaled time keeps the hold length independent of
        /// Time.timeScale.
        /// </summary>
        IEnumerator HoldPad(float seconds)
        {
            InputSystem.QueueStateEvent(pad, padState);
            var until = Time.unscaledTime + seconds;
            while (Time.unscaledTime < until)
            {
                InputSystem.QueueStateEvent(pad, padState);
                yield return null;
            }
        }

        /// <summary>
        /// Changes only this button in the shared padState, so other held buttons stay down. It
        /// holds the press for 0.12 s and the release for 0.2 s.
        /// </summary>
        IEnumerator PressPad(GamepadButton button)
        {
            padState = padState.WithButton(button, true);
            yield return HoldPad(0.12f);
            padState = padState.WithButton(button, false);
            yield return HoldPad(0.2f);
        }

        void OnChatSent(ServerMessage m)
        {
            // Records only chat whose body is exactly "o7". Any other message leaves sentChat as
            // it was.
            if (m.PayloadCase == ServerMessage.PayloadOneofCase.ChatMessage && m.ChatMessage.Body == "o7")
                sentChat = m.ChatMessage.Body;
        }

        bool ChatSent() => sentChat.Length > 0;

        /// <summary>
        /// slot2 must hold the slot seen before the switch. Any later difference counts as a
        /// change.
        /// </summary>
        bool AmmoSlotChanged() => session.Player.ActiveAmmoSlot2 != slot2;

        // ---------- trailer ----------

        static bool Wanted(HashSet<string> only, string scene) => only.Count == 0 || only.Contains(scene);

        /// <summary>
        /// Writes the clip to dir/name.mp4. The during routine is started but not awaited, so it
        /// can keep running after End is called.
        /// </summary>
        IEnumerator RunClip(TrailerRecorder recorder, string dir, string ffmpeg, string name, float seconds, Func<IEnumerator> during = null)
        {
            recorder.Begin(Path.Combine(dir, name + ".mp4"), ffmpeg);
            var until = Time.unscaledTime + seconds;
            if (during != null) StartCoroutine(during());
            while (Time.unscaledTime < until) yield return null;
            recorder.End();
        }

        bool Docked() => session.Player.AtStation;

        static bool BossFighting(BossStore bosses) => bosses.Fighting;

        /// <summary>
        /// Re-checks mining before each pass. Each 0.4 s pass heads for and collects the nearest
        /// resource, then attacks live NPCs within 400 units while nothing is targeted.
        /// </summary>
        IEnumerator MineNearby(Func<bool> mining)
        {
            while (mining())
            {
                EntityState nearest = default;
                var best = float.MaxValue;
                foreach (EntityState e in session.Frame)
                {
                    if (e.Kind == EntityKind.Resource && Distance(in e) < best)
                    {
                        best = Distance(in e);
                        nearest = e;
                    }
                }
                // best stays at float.MaxValue when the frame holds no resource, and then no move
                // or collect is sent.
                if (best < float.MaxValue)
                {
                    session.MoveTo(nearest.X, nearest.Y);
                    session.Collect(nearest.Id, nearest.X, nearest.Y);
                }
                foreach (EntityState e in session.Frame)
                {
                    if (e.Kind == EntityKind.Npc && e.Hull > 0 && Distance(in e) < 400f && session.TargetId == 0ul)
                        session.Attack(e.Id);
                }
                yield return new WaitForSeconds(0.4f);
            }
        }

        IEnumerator FightNearest(Func<bool> fighting)
        {
            while (fighting())
            {
                // Moves only when the NPC is farther than 260 units. It clears the target and
                // re-attacks only when the current target is a different entity.
                if (TryNearest(e => e.Kind == EntityKind.Npc && e.Hull > 0, out var npc))
                {
                    if (Distance(in npc) > 260f) session.MoveTo(npc.X, npc.Y);
                    if (session.TargetId != npc.Id)
                    {
                        session.ClearTarget();
                        session.Attack(npc.Id);
                    }
                }
                yield return new WaitForSeconds(0.3f);
            }
        }

        /// <summary>
        /// True after at least two new hits, for example startHits 10 and hitsDealt 12.
        /// </summary>
        bool LandedHits(int startHits) => hitsDealt - startHits >= 2;

        IEnumerator FrameBoss(Func<bool> framing)
        {
            while (framing())
            {
                // Focuses the camera halfway between the boss and the ship: a boss at (100, 40)
                // and the ship at (300, 0) give (200, 20).
                if (Boss(out var boss) && session.HasSelf)
                    WorldView.ProofFocus = new Vector2((float)(boss.X + session.Self.X) / 2f, (float)(boss.Y + session.Self.Y) / 2f);
                yield return null;
            }
            // Clears the focus once the condition fails, so the view goes back to normal.
            WorldView.ProofFocus = null;
        }

        // ---------- structures and events ----------

        ShopResult placeAnswer;

        MapPage SectorMap() => app.Shell.Tree.Find("map.sector")?.Page as MapPage;

        /// <summary>
        /// Being in a group is not enough. The group also needs at least two members.
        /// </summary>
        bool InSquad() => session.Group != null && session.Group.InGroup && session.Group.Members.Count >= 2;

        static bool HasMarkers(StructureStore structures) => structures.Markers.Count > 0;

        void OnPlaceStructure(ShopResult result)
        {
            // Keeps only PlaceStructure results, and the latest one replaces any earlier one.
            if (result.Kind == ShopActionKind.PlaceStructure) placeAnswer = result;
        }

        bool PlaceAnswered() => placeAnswer != null;

        static bool InEventInstance(EventStore events) => events.InInstance;

        // ---------- ship switching ----------

        string shopSaid;

        /// <summary>
        /// Teleports to the dock at whole-unit coordinates, then waits up to 12 s to be docked and
        /// 8 s to own the ship. After that it sends at most three switch requests, 5 s apart, and
        /// sends none when the ship is already active.
        /// </summary>
        IEnumerator SwitchShip(string pilot, Landmark dock, string to)
        {
            Console("teleport", new[] { pilot, "sector.01", ((int)dock.X).ToString(), ((int)dock.Y).ToString() });
            yield return WaitFor(() => session.Player.AtStation, 12f);
            yield return WaitFor(() => session.Player.OwnedShipIds.Contains(to), 8f);
            for (var tries = 0; tries < 3 && session.Player.ActiveShipId != to; tries++)
            {
                session.Shop(new ShopAction { Kind = ShopActionKind.SwitchShip, ShipTypeId = to });
                yield return WaitFor(() => session.Player.ActiveShipId == to, 5f);
            }
        }

        void OnShopResult(ServerMessage msg)
        {
            // Stores the text as "Kind: reason", or as "Kind: ok" when the reason is empty.
            if (msg.PayloadCase == ServerMessage.PayloadOneofCase.ShopResult)
                shopSaid = msg.ShopResult.Kind.ToString() + ": " + (string.IsNullOrEmpty(msg.ShopResult.Reason) ? "ok" : msg.ShopResult.Reason);
        }

        // ---------- onboarding and cargo ----------

        bool OnboardingMoved(int step) => session.Player.Onboarding == null || session.Player.Onboarding.Step != step;

        /// <summary>
        /// Returns the count of the first holding with this resource id, or 0 when none is carried.
        /// </summary>
        long CargoOf(string resource)
        {
            foreach (CargoHolding holding in session.Player.Cargo)
                if (holding.ResourceId == resource) return holding.Count;
            return 0L;
        }

        static bool IsDeposit(Landmark lm, string resource) => lm.Kind == LandmarkKind.Deposit && lm.ResourceId == resource;
    }
}
