namespace Selbevan.Client
{
    /// <summary>
    /// A drone type's role. The values line up with the catalogue's wire role (DroneInfo.Role), which
    /// DroneTypeView casts; Unspecified is a drone without a role.
    /// </summary>
    public enum DroneRoleKind
    {
        Unspecified = 0,
        Laser = 1,
        Rocket = 2,
        Salvage = 3,
        Shield = 4,
        Repair = 5,
        Lure = 6,
        Mark = 7,
        Emp = 8,
        Switch = 9,
    }

    /// <summary>What fitted drones are told to do; DroneWire sends it as the wire's DroneMode.</summary>
    public enum DroneOrder
    {
        Follow,
        Attack,
        Return,
        Guard,
    }
}
