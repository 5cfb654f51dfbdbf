using System.Collections.Generic;

namespace Selbevan.Client
{
    /// <summary>Where the drone bay page and the HUD's drone bar read the bay and send the pilot's drone orders.</summary>
    public interface IDroneSource
    {
        IReadOnlyList<DroneTypeView> Types { get; }
        DroneBayView Bay { get; }
        /// <summary>The code of the last refused order, empty when none is showing.</summary>
        string Refusal { get; }
        /// <summary>Called often (every frame on the HUD); advances timers between updates.</summary>
        void Tick();
        void Fit(string droneId);
        void Unfit(string droneId);
        void Command(DroneOrder order, string droneId);
        void SwitchProfile(string droneId, string profileId);
        void Action(string droneId);
        void SetFormation(string formation);
    }
}
