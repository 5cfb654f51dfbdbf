using System;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>Mirrors the server economy between snapshots so the gauge and the cost displays move
    /// every frame rather than every tenth of a second: a hull's own reserve, what boosting and
    /// firing take, and the lockout after use. Each snapshot resets the mirror; between them the
    /// drain, the pause and regeneration are predicted here.</summary>
    public class EnergyModel
    {
        PlayerState seen;
        bool fireSpends;      // energy fell while regeneration was paused, so firing drains on prediction
        double fireBudget;    // how far it fell, so the client spends no more than that

        public bool Live { get; private set; }
        public double Current { get; private set; }
        public double Max { get; private set; }
        public double RegenPerSecond { get; private set; }
        public double PauseLeft { get; private set; }
        /// <summary>The longest pause seen since the last reset.</summary>
        public double PauseSpan { get; private set; }
        /// <summary>
        /// With no pool known, the gauge reads full rather than dividing by zero.
        /// </summary>
        public float Fraction => Max > 0 ? (float)Math.Max(0, Math.Min(1, Current / Max)) : 1f;
        public bool Low => Live && EnergyRules.IsLow(Current, Max);
        public bool RegenPaused => Live && PauseLeft > 0;

        public void Reset() { seen = null; PauseLeft = PauseSpan = 0; fireSpends = false; fireBudget = 0; }

        public void Tick(GameSession session, double dt)
        {
            var p = session.Player;
            if (p == null) return;
            Live = EnergyRules.Live(session.Catalogue);
            // A new snapshot arrives as a new object, so a reference change is what marks a reset.
            if (!ReferenceEquals(p, seen))
            {
                // A drop in energy since the previous snapshot, while regeneration is paused, is
                // taken as the cost of firing and bounds what the prediction may spend.
                double took = seen != null ? seen.Energy - p.Energy : 0;
                seen = p;
                Current = p.Energy;
                Max = p.MaxEnergy;
                RegenPerSecond = p.EnergyRegenPerSecond;
                // With no economy, no pause is carried, and the model never reports regeneration
                // as paused.
                PauseLeft = Live ? Math.Max(0, p.EnergyRegenDelayRemaining) : 0;
                // PauseSpan only grows between Reset calls, giving a stable length for drawing the
                // pause.
                PauseSpan = Math.Max(PauseSpan, PauseLeft);
                fireSpends = took > 0 && PauseLeft > 0;
                fireBudget = Math.Max(0, took);
            }
            // Nothing is predicted while the economy is dormant or the player is dead. The
            // snapshot values stand.
            if (!Live || !session.SelfAlive) return;
            double drain = 0;
            if (p.BoostActive) drain += EnergyRules.BoostDrainPerSecond(session.HoldAbility) * dt;
            // Firing drains only when the last snapshot showed a paid shot, and only with a
            // target.
            if (fireSpends && session.TargetId != 0)
            {
                double cost = 0;
                if (session.Firing) cost += FireCostPerSecond(session, p.AmmoSlots1, p.ActiveAmmoSlot);
                if (session.Firing2) cost += FireCostPerSecond(session, p.AmmoSlots2, p.ActiveAmmoSlot2);
                // Predicted fire cost never exceeds the drop seen at the snapshot. Once the budget
                // is spent, firing costs nothing until the next snapshot.
                cost = Math.Min(cost * dt, fireBudget);
                fireBudget -= cost;
                drain += cost;
            }
            // While anything drains, the pause does not count down and nothing regenerates.
            if (drain > 0) { Current = Math.Max(0, Current - drain); return; }
            // The pause runs out before regeneration resumes. Both never happen in one tick.
            if (PauseLeft > 0) { PauseLeft = Math.Max(0, PauseLeft - dt); return; }
            Current = Math.Min(Max, Current + RegenPerSecond * dt);
        }

        static double FireCostPerSecond(GameSession session, System.Collections.Generic.IList<string> slots, int active)
        {
            var ammo = active >= 0 && active < slots.Count && session.Catalogue != null ? session.Ammo(slots[active]) : null;
            if (ammo == null) return 0;
            foreach (var w in session.Catalogue.Weapons)
                if (w.Id == ammo.Weapon || w.Id == "weapon." + ammo.Weapon) return Math.Max(0, w.EnergyCost * w.FireRate);
            return 0;
        }
    }
}
