using System.Collections.Generic;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>Rules about the economy that are the same wherever they are read. The economy's
    /// numbers reach the client in `Catalogue`, so the same build runs against an older server: that
    /// one sends no energy in its catalogue and the economy stays dormant.</summary>
    public static class EnergyRules
    {
        /// <summary>Refusal reasons the server sends when there is not enough energy.</summary>
        public const string FireRefused = "fire_insufficient_energy";
        public const string BoostRefused = "boost_insufficient_energy";
        public const string AbilityRefused = "ability_insufficient_energy";
        /// <summary>The reason given when a repair costs no energy.</summary>
        public const string RepairFree = "repair_energy_free";

        public const string StatMaxEnergy = "max_energy";
        public const string StatEnergyRegen = "energy_regen";

        /// <summary>One step between a module kind and each family built on it, so every family has an
        /// id of its own: one step for the pool, two for the recharge, three for anything else.</summary>
        const int FamilyStep = 1000;

        /// <summary>The pool family of kind 2 and the recharge family of kind 3.</summary>
        public const ModuleKind Capacitor = (ModuleKind)(FamilyStep + 2);
        /// <summary>
        /// Values 1002 and 2003 follow the family scheme below.
        /// </summary>
        public const ModuleKind Reactor = (ModuleKind)(2 * FamilyStep + 3);

        public static double ShipMaxEnergy(ShipTypeInfo ship) => ship?.MaxEnergy ?? 0;
        public static double ShipEnergyRegen(ShipTypeInfo ship) => ship?.EnergyRegenPerSecond ?? 0;

        /// <summary>True once the server's catalogue carries an economy. An absent catalogue or a zero
        /// pool on every ship both mean the pre-economy server, where nothing regenerates.</summary>
        public static bool Live(Catalogue catalogue)
        {
            if (catalogue == null) return false;
            // One ship with a pool is enough to treat the economy as live.
            foreach (var s in catalogue.Ships) if (s.MaxEnergy > 0) return true;
            return false;
        }

        /// <summary>
        /// Low means below a quarter: 24 of 100 is low, 25 is not. A zero pool is never low.
        /// </summary>
        public static bool IsLow(double energy, double max) => max > 0 && energy / max < 0.25;

        /// <summary>The energy refusal carried by a server message: the reason of an energy notice,
        /// or the ability refusal of an activation result; null for anything else.</summary>
        public static string Refusal(ServerMessage msg)
        {
            switch (msg.PayloadCase)
            {
                case ServerMessage.PayloadOneofCase.AbilityActivationResult:
                    // Other activation failures are not energy refusals, so they yield null.
                    return msg.AbilityActivationResult.Reason == AbilityRefused ? AbilityRefused : null;
                case ServerMessage.PayloadOneofCase.EnergyNotice:
                    // An energy notice without a reason still counts as a refusal, returning an
                    // empty string rather than null.
                    return msg.EnergyNotice.Reason ?? "";
                default:
                    return null;
            }
        }

        /// <summary>The localised wording for a refusal reason, or the general "insufficient energy"
        /// text when no wording exists for it.</summary>
        public static string RefusalText(string reason)
        {
            // Notice wording is tried before ability wording. The first key that exists wins.
            foreach (var field in new[] { "energyNotice", "abilityResult" })
                if (!string.IsNullOrEmpty(reason) && I18n.Has(field + "." + reason)) return I18n.T(field + "." + reason);
            return I18n.T("ui.energy.insufficient");
        }

        /// <summary>The equipped ability, if it is one you hold down: press starts it, release ends it.
        /// Null when the equipped ability is a toggle, or there is none.</summary>
        public static AbilityInfo HoldAbility(Catalogue catalogue, PlayerState player)
        {
            if (catalogue == null || player == null || string.IsNullOrEmpty(player.EquippedAbilityId)) return null;
            foreach (var a in catalogue.Abilities)
                if (a.Id == player.EquippedAbilityId) return a.Held ? a : null;
            return null;
        }

        /// <summary>Tells the server whether the boost key is held down.</summary>
        public static void SendBoost(GameSession session, bool held)
        {
            session.Send(new ClientMessage { BoostIntent = new BoostIntent { Boosting = held } });
        }

        /// <summary>What holding it costs per second. Nought where the catalogue gives none.</summary>
        public static double BoostDrainPerSecond(AbilityInfo ability) => ability?.DrainPerSecond ?? 0;

        /// <summary>The factor the ship's speed is multiplied by while it is held; one when none is
        /// given.</summary>
        public static double BoostSpeedFactor(AbilityInfo ability)
            => ability != null && ability.Magnitude > 0 ? ability.Magnitude : 1;

        /// <summary>Whether a module names no stat of its own, so its kind alone is its family.</summary>
        public static bool ActsOnOwnStat(ModuleInfo module) => string.IsNullOrEmpty(module.Stat);

        /// <summary>The family a module works in: its kind when it names no stat, otherwise its kind
        /// offset by one step for the pool stat, two for the recharge stat and three for any other.</summary>
        public static ModuleKind Family(ModuleInfo module)
            => ActsOnOwnStat(module)
                ? module.Kind
                : (ModuleKind)((int)module.Kind + FamilyStep * (module.Stat == StatMaxEnergy ? 1 : module.Stat == StatEnergyRegen ? 2 : 3));

        /// <summary>The slot kind a family is built on, with the family step factored out.</summary>
        public static ModuleKind SlotOf(ModuleKind family) => (ModuleKind)((int)family % FamilyStep);

        /// <summary>Whether a family raises the pool.</summary>
        public static bool IsPoolFamily(ModuleKind family) => (int)family / FamilyStep == 1;

        /// <summary>Whether a family raises the recharge rate.</summary>
        public static bool IsRegenFamily(ModuleKind family) => (int)family / FamilyStep == 2;

        /// <summary>Every family that any of these slots can hold: the kind itself, pool, recharge and
        /// any other stat.</summary>
        public static ModuleKind[] Families(params ModuleKind[] slotKinds)
        {
            var families = new System.Collections.Generic.List<ModuleKind>();
            foreach (var kind in slotKinds)
                for (int step = 0; step <= 3; step++) families.Add((ModuleKind)((int)kind + FamilyStep * step));
            return families.ToArray();
        }

        /// <summary>The icon drawn for a module of this family, or null for anything that is neither
        /// a pool nor a recharge family.</summary>
        public static string FamilyIcon(ModuleKind family) => IsPoolFamily(family) || IsRegenFamily(family) ? "zap" : null;

        /// <summary>Whether this catalogue carries an economy in which repairs are reported as free of
        /// energy.</summary>
        public static bool EnergyRepairFree(Catalogue catalogue) => Live(catalogue);

        /// <summary>Whether a reason is the free-repair answer rather than a failure.</summary>
        public static bool NothingToPay(string reason) => reason == RepairFree;
    }
}
