namespace Selbevan.Client
{
    /// <summary>Picks the drone source for a session.</summary>
    public static class DroneSources
    {
        /// <summary>
        /// The server's bay once its catalogue has the drone rework; until then the grey-box preview
        /// where that is switched on.
        /// </summary>
        public static IDroneSource Current(GameSession session) =>
            DroneWire.Ready(session) || !DronePreview.On ? DroneWire.For(session) : DronePreview.Instance;
    }
}
