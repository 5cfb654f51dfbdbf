using System.Collections.Generic;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// The entity states as of the newest applied delta. A full snapshot replaces them all; a
    /// partial one builds on the tick it names and carries only what changed: entities that
    /// entered or changed, with only their changed fields, and the ids that left.
    /// </summary>
    public class DeltaView
    {
        private readonly Dictionary<ulong, EntityState> entities = new Dictionary<ulong, EntityState>();
        private ulong tick;
        private bool hasBase;

        public void Clear()
        {
            entities.Clear();
            tick = 0;
            hasBase = false;
        }

        /// <summary>
        /// False, with nothing changed, when the delta is partial and does not build on the state
        /// held here (none yet, or another tick).
        /// </summary>
        public bool Apply(DeltaSnapshot delta, out bool fullSnapshot)
        {
            fullSnapshot = delta.Full;
            if (fullSnapshot) entities.Clear();
            else if (!hasBase || delta.BaseTick != tick) return false;

            foreach (var change in delta.Entities)
            {
                // An entity new to the view starts from zero values.
                entities.TryGetValue(change.EntityId, out var state);
                state.Id = change.EntityId;
                Merge(ref state, change);
                entities[state.Id] = state;
            }
            // Removed after the changes, so an id that enters and leaves in one delta is gone.
            foreach (var left in delta.Left) entities.Remove(left);

            tick = delta.Tick;
            hasBase = true;
            return true;
        }

        private static void Merge(ref EntityState s, EntityDelta d)
        {
            if (d.HasKind) s.Kind = d.Kind;
            if (d.HasX) s.X = d.X;
            if (d.HasY) s.Y = d.Y;
            if (d.HasVx) s.Vx = d.Vx;
            if (d.HasVy) s.Vy = d.Vy;
            if (d.HasRotation) s.Rotation = d.Rotation;
            if (d.HasHull) s.Hull = d.Hull;
            if (d.HasMaxHull) s.MaxHull = d.MaxHull;
            if (d.HasShield) s.Shield = d.Shield;
            if (d.HasMaxShield) s.MaxShield = d.MaxShield;
            if (d.HasAmount) s.Amount = d.Amount;
            if (d.HasInvulnerable) s.Invulnerable = d.Invulnerable;
            if (d.HasShipType) s.ShipType = d.ShipType;
            if (d.HasOwnerEntityId) s.OwnerEntity = d.OwnerEntityId;
            if (d.HasDesignIndex) s.DesignIndex = d.DesignIndex;
            if (d.HasNpcRank) s.NpcRank = d.NpcRank;
            if (d.HasNpcType) s.NpcType = d.NpcType;
            if (d.HasDroneType) s.DroneType = d.DroneType;
            if (d.HasAmmoType) s.AmmoType = d.AmmoType;
            if (d.HasResourceType) s.ResourceType = d.ResourceType;
        }

        /// <summary>Copies the current states into the map and returns it.</summary>
        public Dictionary<ulong, EntityState> SnapshotInto(Dictionary<ulong, EntityState> into)
        {
            foreach (var pair in entities) into[pair.Key] = pair.Value;
            return into;
        }

        public bool TryGet(ulong id, out EntityState state)
        {
            return entities.TryGetValue(id, out state);
        }
    }
}
