/*
 * DroneArt turns drone roles, orders and result codes into icon names, localisation keys, display
 * text and sprites, falling back to generic values when nothing matches. DronePreview is a lazily
 * created single instance that holds an in-memory drone type list and bay, and applies fit, unfit,
 * command, profile, action and formation requests locally. Refused requests leave a result code in
 * Refusal for four unscaled seconds, and every state change raises Changed. Tick has to be called
 * regularly to count down action cooldowns, respawn timers and the refusal. UseCatalogue can swap
 * the built-in type list for mapped catalogue types, which Fit and the role checks then use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Selbevan.Client
{
    /// <summary>Where each piece of drone art and text lives.</summary>
    public static class DroneArt
    {
        /// <summary>
        /// Any role without its own icon gets the generic "package" icon.
        /// </summary>
        public static string RoleIcon(DroneRoleKind role) => role switch
        {
            DroneRoleKind.Laser => "role-laser",
            DroneRoleKind.Rocket => "role-rocket",
            DroneRoleKind.Salvage => "role-salvage",
            DroneRoleKind.Shield => "role-shield",
            DroneRoleKind.Repair => "role-repair",
            DroneRoleKind.Lure => "role-lure",
            DroneRoleKind.Mark => "role-mark",
            DroneRoleKind.Emp => "role-emp",
            DroneRoleKind.Switch => "role-switch",
            _ => "package",
        };

        /// <summary>
        /// Builds the icon name from the enum member name in lower case, so a member named Hold
        /// would give "mode.hold".
        /// </summary>
        public static string OrderIcon(DroneOrder order) => "mode." + order.ToString().ToLowerInvariant();

        /// <summary>
        /// Empty or unknown codes end at the generic unknown-error text rather than showing a raw
        /// key.
        /// </summary>
        public static string RefusalText(string code)
        {
            if (code == "soon") return I18n.T("shop.comingSoon");
            // The order of the namespaces decides which text wins when a code exists in several of
            // them; the command-result text comes first.
            foreach (string candidate in new[] { "droneCommandResult." + code, "droneActionResult." + code, "shopResult." + code, "ui.shop.reason.drone." + code })
                if (I18n.Has(candidate)) return I18n.T(candidate);
            return I18n.T("apiError.UNKNOWN_ERROR");
        }

        public static string RoleKey(DroneRoleKind role) => "droneRole." + role.ToString().ToLowerInvariant();
        public static string OrderKey(DroneOrder order) => "droneOrder." + order.ToString().ToLowerInvariant();

        /// <summary>
        /// Tries three sprites in turn, each only when the one before yields null: the art key with
        /// underscores made hyphens ("drone_scout" becomes "drone-scout"), then the id without its
        /// "drone." prefix, then "drone-player". A null art key counts as empty.
        /// </summary>
        public static Sprite Sprite(DroneTypeView type) =>
            Shapes.World((type.ArtKey ?? "").Replace('_', '-'))
            ?? Shapes.World("drone-" + type.Id.Replace("drone.", ""))
            ?? Shapes.World("drone-player");
    }

    /// <summary>Grey-box drone bay so the menu and hangar tab have something to show on dev servers.
    /// Every number here is a stand-in.</summary>
    public sealed class DronePreview : IDroneSource
    {
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so "-drone-preview" turns preview on even when
        /// "-no-drone-preview" is also given; otherwise the default server address decides.
        /// </summary>
        public static bool On =>
            SelbevanApp.HasArg("-drone-preview") ||
            !SelbevanApp.HasArg("-no-drone-preview") && SelbevanApp.DefaultServer.Contains("cosmos.dev.");

        private static DronePreview instance;
        public static DronePreview Instance => instance ??= new DronePreview();

        private readonly List<DroneTypeView> types = new();
        public IReadOnlyList<DroneTypeView> Types => types;
        public DroneBayView Bay { get; } = new DroneBayView();
        /// <summary>
        /// Empty means no current refusal; otherwise it holds a result code that RefusalText can
        /// turn into text.
        /// </summary>
        public string Refusal { get; private set; } = "";
        /// <summary>
        /// Unscaled time, in seconds, after which Tick clears Refusal.
        /// </summary>
        private float refusalUntil;
        /// <summary>
        /// Unscaled seconds gathered by Tick but not yet applied to the timers.
        /// </summary>
        private float accumulated;
        /// <summary>
        /// Version and drone count of the last catalogue applied, used to skip applying the same
        /// catalogue again.
        /// </summary>
        private string catalogueSeen = "";
        public event Action Changed;

        private DronePreview()
        {
            // Id, name key, art, role, min level, price, premium price, unique role, action, profiles
            Add("drone.scout", "droneScout", "drone_scout", DroneRoleKind.Laser, 2, 900, 0, false);
            Add("drone.gunship", "droneGunship", "drone_gunship", DroneRoleKind.Laser, 5, 2600, 0, false);
            Add("drone.salvager", "droneSalvager", "drone_salvager", DroneRoleKind.Salvage, 8, 6000, 0, true);
            Add("drone.aegis", "droneAegis", "drone_aegis", DroneRoleKind.Shield, 12, 15000, 0, true);
            Add("drone.mender", "droneMender", "drone_mender", DroneRoleKind.Repair, 16, 30000, 0, true);
            // Its two profiles give it both the Shield and Repair roles for the unique-role check,
            // and its premium price limits it to one owned.
            Add("drone.warden", "droneWarden", "drone_warden", DroneRoleKind.Switch, 16, 0, 1500, true, "switch", "drone.aegis", "drone.mender");
            Add("drone.striker", "droneStriker", "drone_striker", DroneRoleKind.Rocket, 20, 60000, 0, false);
            Add("drone.prism", "dronePrism", "drone_prism", DroneRoleKind.Switch, 20, 0, 1200, false, "switch", "drone.gunship", "drone.striker");
            Add("drone.decoy", "droneDecoy", "drone_decoy", DroneRoleKind.Lure, 26, 150000, 0, true, "lure");
            Add("drone.spotter", "droneSpotter", "drone_spotter", DroneRoleKind.Mark, 32, 300000, 0, true, "mark");
            Add("drone.disruptor", "droneDisruptor", "drone_disruptor", DroneRoleKind.Emp, 38, 600000, 0, true, "pulse");
            Bay.ShipTypeId = "ship.frigate";
            Bay.Slots = 3;
            Bay.DronePower = 3;
            Bay.PilotLevel = 22;
            // Slot count for each ship type, alongside the current ship's Slots.
            Bay.SlotsByShip.AddRange(new[] { ("ship.frigate", 3), ("ship.cruiser", 3), ("ship.battleship", 4) });
            // Per-drone numbers.
            Stat("drone.scout", dps: 28.8f, range: 420, hull: 540, respawn: 12);
            Stat("drone.gunship", dps: 59.4f, range: 460, hull: 840, respawn: 18);
            Stat("drone.salvager", hull: 720, collect: 2, respawn: 20);
            Stat("drone.aegis", hull: 960, shield: 120, respawn: 25);               // shield drone — passive, no action
            Stat("drone.mender", hull: 960, repair: 3.6f, respawn: 25);
            Stat("drone.striker", dps: 67.5f, range: 700, hull: 840, respawn: 20);
            Stat("drone.decoy", hull: 3000, respawn: 30, cooldown: 30, energy: 20, duration: 6, radius: 600);
            Stat("drone.spotter", hull: 720, respawn: 20, cooldown: 20, energy: 15, duration: 8, radius: 0);
            Stat("drone.disruptor", hull: 960, respawn: 30, cooldown: 25, energy: 30, duration: 0 /*pulse: one event does it*/, radius: 250);
            Stat("drone.prism", dps: 59.4f, range: 460, hull: 840, respawn: 18, cooldown: 20);
            Stat("drone.warden", hull: 960, shield: 120, respawn: 25, cooldown: 30);
            // Dev map: a few drones in the hold, a Gunship fitted on another ship, and a Gunship, an Aegis
            // and a destroyed Scout fitted here.
            Bay.Owned["drone.scout"] = 1;
            Bay.Owned["drone.gunship"] = 2;
            Bay.Owned["drone.salvager"] = 1;
            Bay.Owned["drone.aegis"] = 1;
            Bay.Owned["drone.prism"] = 1;
            Bay.FittedElsewhere["drone.gunship"] = "ship.lancer";
            // LowestHull is a fraction of full hull, so 0.62 means 62 percent.
            Bay.Entries.Add(new DroneBayEntryView { DroneId = "drone.gunship", Fitted = 1, Alive = 1, LowestHull = 0.62f });
            Bay.Entries.Add(new DroneBayEntryView { DroneId = "drone.aegis", Fitted = 1, Alive = 1, LowestHull = 1f });
            // One Scout destroyed, waiting out its respawn.
            var lostScout = new DroneBayEntryView { DroneId = "drone.scout", Fitted = 1, Alive = 0, LowestHull = 0 };
            // Respawn timers are kept in milliseconds, one per destroyed drone; 9000 means nine
            // seconds.
            lostScout.RespawnRemainingMs.Add(9000);
            Bay.Entries.Add(lostScout);
            Bay.Formations.AddRange(new[] { "wing", "line", "wedge", "triangle", "diamond", "ring", "screen" });
            Bay.Formation = "triangle";
        }

        /// <summary>
        /// The name key also serves as the description key; MaxOwned is 1 for premium-priced types
        /// and 0 otherwise.
        /// </summary>
        private void Add(string id, string nameKey, string art, DroneRoleKind role, int level, long money, long premium,
            bool unique, string action = "", params string[] profiles) =>
            types.Add(new DroneTypeView
            {
                Id = id, NameKey = nameKey, DescriptionKey = nameKey, ArtKey = art, Role = role, MinLevel = level,
                PriceMoney = money, PricePremium = premium, UniqueRole = unique, ActionKind = action,
                Profiles = profiles, MaxOwned = premium > 0 ? 1 : 0,
            });

        /// <summary>
        /// Stats are keyed by drone id, so a second call for the same id replaces the first.
        /// </summary>
        private void Stat(string id, float dps = 0, float range = 0, float hull = 0, float shield = 0,
            float repair = 0, float collect = 0, float respawn = 0, float cooldown = 0, float energy = 0,
            float duration = 0, float radius = 0) =>
            Bay.Stats[id] = new DroneStatsView
            {
                DroneId = id, Dps = dps, Range = range, Hull = hull, ShieldBonus = shield, RepairPerSecond = repair,
                CollectIntervalSeconds = collect, RespawnSeconds = respawn, ActionCooldownSeconds = cooldown,
                ActionEnergy = energy, ActionDurationSeconds = duration, ActionRadius = radius,
            };

        /// <summary>
        /// Linear search over the current type list; returns null for an unknown id.
        /// </summary>
        public DroneTypeView Type(string id) => types.Find(t => t.Id == id);

        /// <summary>
        /// Null or empty catalogues are ignored, and so is a mapping that yields no types. The
        /// signature is stored only after a mapping succeeds, so a failed mapping is tried again on
        /// the next call. Only the type list is replaced; bay stats and entries are left as they
        /// are.
        /// </summary>
        public void UseCatalogue(Priviria.V1.Catalogue catalogue)
        {
            if (catalogue == null || catalogue.Drones.Count == 0) return;
            string seen = catalogue.Version + ":" + catalogue.Drones.Count;
            if (seen == catalogueSeen) return;
            var mapped = DroneTypeView.FromCatalogue(catalogue);
            if (mapped.Count == 0) return;
            catalogueSeen = seen;
            types.Clear();
            types.AddRange(mapped);
            Changed?.Invoke();
        }

        /// <summary>
        /// Clears the last refusal and ignores unknown ids without a refusal. Free slots are
        /// checked before the role limit, so with the starting bay (three fitted, three slots)
        /// every fit is refused as "no_free_slot". A new entry starts on the type's first profile,
        /// and each fit adds one to both Fitted and Alive.
        /// </summary>
        public void Fit(string droneId)
        {
            Refusal = "";
            var type = Type(droneId);
            if (type == null) return;
            if (Bay.FittedTotal >= Bay.Slots) { Refuse("no_free_slot"); return; }
            // The role limit applies only when the drone being added has a unique role.
            if (type.UniqueRole && Bay.Entries.Exists(e => Clash(Type(e.DroneId), type))) { Refuse("drone_role_limit"); return; }
            var entry = Bay.Entry(droneId);
            if (entry == null)
            {
                Bay.Entries.Add(entry = new DroneBayEntryView { DroneId = droneId, ActiveProfile = type.Profiles.Length > 0 ? type.Profiles[0] : "" });
            }
            entry.Fitted++;
            entry.Alive++;
            Changed?.Invoke();
        }

        /// <summary>
        /// A clash needs both drones to have unique roles and at least one role in common. Fitting
        /// the Warden (Shield and Repair) while an Aegis (Shield) is fitted is a clash.
        /// </summary>
        private bool Clash(DroneTypeView fitted, DroneTypeView added)
        {
            if (fitted == null || !fitted.UniqueRole) return false;
            var had = Roles(fitted);
            return Roles(added).Exists(had.Contains);
        }

        /// <summary>
        /// A drone's profiles replace its own role. Profile ids missing from the type list are
        /// skipped, so a drone whose profiles are all unknown gets an empty list and never clashes.
        /// </summary>
        private List<DroneRoleKind> Roles(DroneTypeView type)
        {
            var roles = new List<DroneRoleKind>();
            if (type.Profiles.Length == 0) roles.Add(type.Role);
            foreach (var profile in type.Profiles)
            {
                var p = Type(profile);
                if (p != null) roles.Add(p.Role);
            }
            return roles;
        }

        /// <summary>
        /// Unlike the other requests, this leaves Refusal untouched. Alive is capped at the new
        /// Fitted count, and the entry is dropped once nothing is fitted.
        /// </summary>
        public void Unfit(string droneId)
        {
            var entry = Bay.Entry(droneId);
            if (entry == null) return;
            entry.Fitted--;
            if (entry.Alive > entry.Fitted) entry.Alive = entry.Fitted;
            if (entry.Fitted <= 0) Bay.Entries.Remove(entry);
            Changed?.Invoke();
        }

        /// <summary>
        /// An empty id gives the order to every entry. An id that matches nothing changes no entry
        /// but still raises Changed.
        /// </summary>
        public void Command(DroneOrder order, string droneId)
        {
            Refusal = "";
            if (Bay.Entries.Count == 0) { Refuse("drone_no_drones"); return; }
            foreach (var entry in Bay.Entries)
                if (droneId.Length == 0 || entry.DroneId == droneId) entry.Mode = order;
            Changed?.Invoke();
        }

        /// <summary>
        /// The profile id is stored as given; only a missing entry or a repeat of the active
        /// profile is refused.
        /// </summary>
        public void SwitchProfile(string droneId, string profileId)
        {
            Refusal = "";
            var entry = Bay.Entry(droneId);
            if (entry == null) { Refuse("drone_not_fitted"); return; }
            if (entry.ActiveProfile == profileId) { Refuse("drone_profile_same"); return; }
            entry.ActiveProfile = profileId;
            Changed?.Invoke();
        }

        /// <summary>
        /// Checks run in a fixed order: no action, still on cooldown, then every fitted drone
        /// destroyed.
        /// </summary>
        public void Action(string droneId)
        {
            Refusal = "";
            var entry = Bay.Entry(droneId);
            var type = Type(droneId);
            if (entry == null || type == null || type.ActionKind.Length == 0) { Refuse("drone_action_none"); return; }
            if (entry.ActionCooldownMs > 0) { Refuse("drone_action_cooldown"); return; }
            if (entry.Alive == 0) { Refuse("drone_all_destroyed"); return; }
            // Seconds become milliseconds; the Prism's 20 second cooldown gives 20000.
            entry.ActionCooldownMs = (long)(Bay.Stats[droneId].ActionCooldownSeconds * 1000f);
            // The switch action toggles between the two profiles. If the active profile is neither
            // of them, it goes to the first.
            if (type.ActionKind == "switch" && type.Profiles.Length == 2)
                entry.ActiveProfile = entry.ActiveProfile == type.Profiles[0] ? type.Profiles[1] : type.Profiles[0];
            Changed?.Invoke();
        }

        public void SetFormation(string formation)
        {
            Bay.Formation = formation;
            Changed?.Invoke();
        }

        /// <summary>
        /// Also raises Changed so the refusal shows at once; Tick clears it after four unscaled
        /// seconds.
        /// </summary>
        private void Refuse(string code)
        {
            Refusal = code;
            refusalUntil = Time.unscaledTime + 4f;
            Changed?.Invoke();
        }

        /// <summary>
        /// Works in steps of at least a quarter second, so Changed fires at most about four times a
        /// second from here. Running cooldowns and respawn timers count as change, so Changed fires
        /// on every step while any timer is running.
        /// </summary>
        public void Tick()
        {
            accumulated += Time.unscaledDeltaTime;
            if (accumulated < 0.25f) return;
            // The fraction of a millisecond is dropped, so 0.3004 s becomes 300 ms.
            long elapsed = (long)(accumulated * 1000);
            accumulated = 0;
            bool moved = false;
            foreach (var entry in Bay.Entries)
            {
                if (entry.ActionCooldownMs > 0) { entry.ActionCooldownMs = Math.Max(0, entry.ActionCooldownMs - elapsed); moved = true; }
                // Walks backwards so RemoveAt does not skip the next timer. A timer that reaches
                // zero brings back one drone, never beyond Fitted, at full hull.
                for (int i = entry.RespawnRemainingMs.Count - 1; i >= 0; i--)
                {
                    entry.RespawnRemainingMs[i] -= elapsed;
                    moved = true;
                    if (entry.RespawnRemainingMs[i] <= 0)
                    {
                        entry.RespawnRemainingMs.RemoveAt(i);
                        entry.Alive = Math.Min(entry.Fitted, entry.Alive + 1);
                        entry.LowestHull = 1;
                    }
                }
            }
            // The refusal expiry is checked only on steps that pass the quarter-second gate.
            if (Refusal.Length > 0 && Time.unscaledTime > refusalUntil) { Refusal = ""; moved = true; }
            if (moved) Changed?.Invoke();
        }

        /// <summary>Dev forcing: `destroyed` knocks the Scout out, `frozen` stretches every respawn wait to ten
        /// minutes, and `rolelimit` frees a slot if needed and tries to fit the Warden.</summary>
        public void DevState(string what)
        {
            // An unknown value changes nothing but still raises Changed.
            switch (what)
            {
                case "destroyed":
                    foreach (var e in Bay.Entries)
                        if (e.DroneId == "drone.scout") { e.Alive = 0; e.LowestHull = 0; e.RespawnRemainingMs.Clear(); e.RespawnRemainingMs.Add(9000); }
                    break;
                case "frozen":
                    foreach (var e in Bay.Entries)
                        for (int i = 0; i < e.RespawnRemainingMs.Count; i++) e.RespawnRemainingMs[i] = 600000;
                    break;
                case "rolelimit":
                    // With the starting bay, removing the Scout frees a slot, and fitting the
                    // Warden is then refused as "drone_role_limit" because the Aegis already
                    // covers Shield.
                    if (Bay.FittedTotal >= Bay.Slots) Unfit("drone.scout");
                    Fit("drone.warden");
                    break;
            }
            Changed?.Invoke();
        }
    }
}
