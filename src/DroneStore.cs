/*
 * Mirrors the server's drone state for the client. On any catalogue, player-state or welcome event
 * it rebuilds the bay view, and it rebuilds the type list only when the catalogue's version or
 * drone count changed. On drone and shop result messages it records refusals and the last used
 * action. Subclasses supply the outgoing orders through the abstract members and can use Refuse,
 * ClearRefusal, OrderOf and ModeOf. Tick has to be called repeatedly to run the local countdowns
 * and to expire refusals, and every change raises Changed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// The drone bay as the server reports it: the types from the catalogue, the bay from
    /// PlayerState.drone_bay with its stats and formations, and the answers to drone orders.
    /// Nothing here decides; DroneWire sends what the pilot asks for.
    /// </summary>
    public abstract class DroneStore : IDroneSource
    {
        /// <summary>A refusal shows this long, then clears on Tick.</summary>
        private const float RefusalSeconds = 4f;

        /// <summary>
        /// Kept for subclasses, and read on every rebuild for the catalogue and the player state.
        /// </summary>
        protected readonly GameSession session;
        private readonly List<DroneTypeView> types = new List<DroneTypeView>();
        /// <summary>
        /// Key the type list was built for: the catalogue version and drone count joined by a
        /// colon, or null without a catalogue; version "v3" with 12 drones gives "v3:12".
        /// </summary>
        private string typesFor;
        /// <summary>
        /// Unscaled time at which the current refusal expires.
        /// </summary>
        private float refusalUntil;
        /// <summary>
        /// Unscaled seconds gathered since the last countdown step; Tick only acts once this
        /// reaches a quarter second.
        /// </summary>
        private float accumulated;

        public IReadOnlyList<DroneTypeView> Types => types;
        /// <summary>
        /// Starts empty and is replaced by a fresh view on every rebuild, which discards any
        /// countdowns Tick made in the meantime.
        /// </summary>
        public DroneBayView Bay { get; private set; } = new DroneBayView();
        /// <summary>The last refusal code, empty when the last order went through.</summary>
        public string Refusal { get; private set; } = "";
        /// <summary>The drone whose action the server last confirmed as used.</summary>
        public string LastActionUsed { get; private set; } = "";
        /// <summary>
        /// Raised after a rebuild, when a refusal is set or cleared by a message or by expiry, and
        /// after a countdown step that moved something.
        /// </summary>
        public event Action Changed;

        protected DroneStore(GameSession session)
        {
            this.session = session;
            session.CatalogueChanged += Rebuild;
            session.PlayerStateChanged += Rebuild;
            // A welcome clears the refusal and the last used action before rebuilding, so answers
            // from before it do not linger.
            session.WelcomeReceived += () => { Refusal = ""; LastActionUsed = ""; Rebuild(); };
            session.MessageReceived += OnMessage;
            // Builds once at construction so Types and Bay are filled before any event arrives.
            Rebuild();
        }

        /// <summary>
        /// Linear search by id; null when no type has that id.
        /// </summary>
        public DroneTypeView Type(string id) => types.Find(t => t.Id == id);

        public abstract void Fit(string droneId);
        public abstract void Unfit(string droneId);
        public abstract void Command(DroneOrder order, string droneId);
        public abstract void SwitchProfile(string droneId, string profileId);
        public abstract void Action(string droneId);
        public abstract void SetFormation(string formation);

        /// <summary>Counts timers down between pushes and lets an old refusal go.</summary>
        public void Tick()
        {
            accumulated += Time.unscaledDeltaTime;
            if (accumulated < 0.25f) return;
            // The whole gathered time becomes milliseconds, truncated: 0.26 s subtracts 260 ms
            // from each running timer.
            long elapsed = (long)(accumulated * 1000f);
            accumulated = 0f;
            bool moved = false;
            foreach (DroneBayEntryView entry in Bay.Entries)
            {
                if (entry.ActionCooldownMs > 0)
                {
                    // Clamped at zero so a long step never goes negative; moved is set whenever a
                    // timer was running, even if it only now reached zero.
                    entry.ActionCooldownMs = Math.Max(0, entry.ActionCooldownMs - elapsed);
                    moved = true;
                }
                // Only the server brings a drone back; the timers stop at zero until it says so.
                for (int i = 0; i < entry.RespawnRemainingMs.Count; i++)
                {
                    if (entry.RespawnRemainingMs[i] <= 0) continue;
                    entry.RespawnRemainingMs[i] = Math.Max(0, entry.RespawnRemainingMs[i] - elapsed);
                    moved = true;
                }
            }
            // Unscaled time, so a paused or slowed game still lets a refusal go after four
            // seconds.
            if (Refusal.Length > 0 && Time.unscaledTime > refusalUntil)
            {
                Refusal = "";
                moved = true;
            }
            // Changed fires at most once per step, and only when a timer ran or a refusal cleared.
            if (moved) Changed?.Invoke();
        }

        protected void Refuse(string code)
        {
            // A null code is stored as empty, which reads as no refusal, though Changed is still
            // raised.
            Refusal = code ?? "";
            refusalUntil = Time.unscaledTime + RefusalSeconds;
            Changed?.Invoke();
        }

        /// <summary>A new order clears the refusal of the one before.</summary>
        protected void ClearRefusal() => Refusal = "";

        private void OnMessage(ServerMessage msg)
        {
            // Command results: a reason refuses, while an empty reason clears a showing refusal
            // and raises Changed only in that case.
            if (msg.PayloadCase == ServerMessage.PayloadOneofCase.DroneCommandResult)
            {
                string reason = msg.DroneCommandResult.Reason ?? "";
                if (reason.Length > 0) Refuse(reason);
                else if (Refusal.Length > 0) { Refusal = ""; Changed?.Invoke(); }
            }
            else if (msg.PayloadCase == ServerMessage.PayloadOneofCase.DroneActionResult)
            {
                string reason = msg.DroneActionResult.Reason ?? "";
                if (reason.Length > 0)
                {
                    Refuse(reason);
                    return;
                }
                // A used action records its drone and clears the refusal without touching
                // refusalUntil.
                LastActionUsed = msg.DroneActionResult.DroneId ?? "";
                Refusal = "";
                Changed?.Invoke();
            }
            else if (msg.PayloadCase == ServerMessage.PayloadOneofCase.ShopResult
                && (msg.ShopResult.Kind == ShopActionKind.FitDrone || msg.ShopResult.Kind == ShopActionKind.UnfitDrone))
            {
                string reason = msg.ShopResult.Reason ?? "";
                // Only fit and unfit shop results are looked at; "ok" counts as no reason, and
                // success leaves an earlier refusal standing until Tick expires it.
                if (reason.Length > 0 && reason != "ok") Refuse(reason);
            }
        }

        private void Rebuild()
        {
            Catalogue catalogue = session.Catalogue;
            string version = catalogue == null ? null : catalogue.Version + ":" + catalogue.Drones.Count;
            if (version != typesFor)
            {
                typesFor = version;
                types.Clear();
                // Adding or removing drones changes the count in the key, so the list is rebuilt
                // even when the version string stays the same.
                types.AddRange(DroneTypeView.FromCatalogue(catalogue));
            }
            // The bay, unlike the types, is read anew on every event.
            Bay = Read(session.Player, catalogue);
            Changed?.Invoke();
        }

        /// <summary>
        /// The bay of the active ship. Without drone_bay (an older server) the fitted drones stand in,
        /// all alive, with no stats and no formations.
        /// </summary>
        private static DroneBayView Read(PlayerState player, Catalogue catalogue)
        {
            var bay = new DroneBayView();
            // Without player state the bay stays empty: no ship, no slots, no entries.
            if (player == null) return bay;
            bay.ShipTypeId = player.ActiveShipId ?? "";
            bay.PilotLevel = player.Level;
            bay.Formation = player.DroneFormationId ?? "";
            // Every ship type with drone slots is listed, not only the active one; Slots stays 0
            // when the active ship has none or is not in the catalogue.
            if (catalogue != null)
                foreach (ShipTypeInfo ship in catalogue.Ships)
                {
                    if (ship.DroneSlots <= 0) continue;
                    bay.SlotsByShip.Add((ship.Id, ship.DroneSlots));
                    if (ship.Id == bay.ShipTypeId) bay.Slots = ship.DroneSlots;
                }
            foreach (OwnedDrone owned in player.OwnedDrones)
            {
                // Several records for one drone id are summed; a missing key starts at 0.
                bay.Owned.TryGetValue(owned.DroneId, out int count);
                bay.Owned[owned.DroneId] = count + owned.Count;
            }
            // For a drone fitted on other ships, only the first such ship in the list is kept.
            foreach (FittedDrone fitted in player.FittedDrones)
                if (fitted.ShipTypeId != bay.ShipTypeId && fitted.Count > 0 && !bay.FittedElsewhere.ContainsKey(fitted.DroneId))
                    bay.FittedElsewhere[fitted.DroneId] = fitted.ShipTypeId;

            DroneBayState wire = player.DroneBay;
            // A bay with no entries is treated like a missing one and falls back to the fitted
            // drones.
            if (wire != null && wire.Entries.Count > 0)
            {
                foreach (var e in wire.Entries)
                {
                    var entry = new DroneBayEntryView
                    {
                        DroneId = e.DroneId,
                        Fitted = e.Fitted,
                        Alive = e.Alive,
                        ActiveProfile = e.ActiveProfile ?? "",
                        LowestHull = (float)e.LowestHull,
                        ActionCooldownMs = e.ActionCooldownMs,
                    };
                    foreach (var ms in e.RespawnRemainingMs) entry.RespawnRemainingMs.Add(ms);
                    bay.Entries.Add(entry);
                }
            }
            else
            {
                foreach (FittedDrone fitted in player.FittedDrones)
                {
                    if (fitted.ShipTypeId != bay.ShipTypeId || fitted.Count <= 0) continue;
                    // Several records for one drone on the active ship merge into one entry:
                    // counts 2 and 1 give Fitted 3 and Alive 3.
                    DroneBayEntryView entry = bay.Entry(fitted.DroneId);
                    if (entry == null) bay.Entries.Add(entry = new DroneBayEntryView { DroneId = fitted.DroneId });
                    entry.Fitted += fitted.Count;
                    entry.Alive += fitted.Count;
                }
            }
            // A type order wins over the ship-wide order.
            foreach (DroneBayEntryView entry in bay.Entries)
            {
                // When several type orders name the same drone, the last one in the list wins.
                DroneMode mode = player.DroneMode;
                foreach (DroneTypeOrder order in player.DroneTypeOrders)
                    if (order.DroneId == entry.DroneId) mode = order.Mode;
                entry.Mode = OrderOf(mode);
                // Every entry gets the same ship-wide target.
                entry.TargetEntityId = player.DroneTargetEntityId;
            }
            // Without a wire bay, power, stats and formations keep the defaults of a new view; a
            // wire bay with no entries still supplies them.
            if (wire == null) return bay;

            // A power of zero or less keeps the default.
            if (wire.DronePower > 0) bay.DronePower = (float)wire.DronePower;
            foreach (var s in wire.Stats)
            {
                // A later stats record with the same drone id overwrites an earlier one.
                bay.Stats[s.DroneId] = Stats(s);
                // A converter's profiles carry their own numbers, keyed by the profile's drone id.
                foreach (var profile in s.Profiles) bay.Stats[profile.DroneId] = Stats(profile);
            }
            foreach (var f in wire.Formations)
            {
                bay.Formations.Add(f.Id);
                if (!string.IsNullOrEmpty(f.NameKey)) bay.FormationNames[f.Id] = f.NameKey;
                // A formation without places is still listed but gets no entry in FormationPlaces.
                if (f.Places.Count == 0) continue;
                var places = new List<Vector2>();
                foreach (var p in f.Places) places.Add(new Vector2((float)p.X, (float)p.Y));
                bay.FormationPlaces[f.Id] = places;
            }
            return bay;
        }

        /// <summary>
        /// Copies each wire value into the view, narrowed to float.
        /// </summary>
        private static DroneStatsView Stats(DroneBayStats s) => new DroneStatsView
        {
            DroneId = s.DroneId,
            Dps = (float)s.Dps,
            Range = (float)s.Range,
            Hull = (float)s.Hull,
            ShieldBonus = (float)s.ShieldBonus,
            RepairPerSecond = (float)s.RepairPerSecond,
            CollectIntervalSeconds = (float)s.CollectIntervalSeconds,
            RespawnSeconds = (float)s.RespawnSeconds,
            ActionCooldownSeconds = (float)s.ActionCooldownSeconds,
            ActionEnergy = (float)s.ActionEnergy,
            ActionDurationSeconds = (float)s.ActionDurationSeconds,
            ActionRadius = (float)s.ActionRadius,
        };

        /// <summary>
        /// Follow, and any mode not listed, maps to Follow; ModeOf below maps the same four pairs
        /// the other way.
        /// </summary>
        protected static DroneOrder OrderOf(DroneMode mode) => mode switch
        {
            DroneMode.Attack => DroneOrder.Attack,
            DroneMode.Return => DroneOrder.Return,
            DroneMode.Guard => DroneOrder.Guard,
            _ => DroneOrder.Follow,
        };

        protected static DroneMode ModeOf(DroneOrder order) => order switch
        {
            DroneOrder.Attack => DroneMode.Attack,
            DroneOrder.Return => DroneMode.Return,
            DroneOrder.Guard => DroneMode.Guard,
            _ => DroneMode.Follow,
        };
    }
}
