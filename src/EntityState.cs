using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// One entity as the world shows it for one tick. A value type: the snapshot buffer copies and
    /// blends these freely.
    /// </summary>
    public struct EntityState
    {
        public ulong Id;
        public EntityKind Kind;
        public double X;
        public double Y;
        public double Vx;
        public double Vy;
        public double Rotation;
        public int Hull;
        public int MaxHull;
        public int Shield;
        public int MaxShield;
        public long Amount;
        public bool Invulnerable;
        public uint ShipType;
        public ulong OwnerEntity;
        public uint DesignIndex;
        public uint NpcRank;
        public uint NpcType;
        // DroneType, AmmoType and ResourceType are catalogue indices plus one; 0 means none.
        public uint DroneType;
        public uint AmmoType;
        public uint ResourceType;
    }
}
