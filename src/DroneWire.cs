using System.Collections.Generic;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// The drone source of a live server: the pilot's orders go out as DroneCommand, DroneAction
    /// and ShopAction, and the bay they change comes back through DroneStore. One per session.
    /// </summary>
    public sealed class DroneWire : DroneStore
    {
        private static readonly Dictionary<GameSession, DroneWire> Wires = new Dictionary<GameSession, DroneWire>();

        public static DroneWire For(GameSession session)
        {
            if (!Wires.TryGetValue(session, out DroneWire wire)) Wires[session] = wire = new DroneWire(session);
            return wire;
        }

        /// <summary>Whether the server's catalogue has the drone rework: drone types with roles.</summary>
        public static bool Ready(GameSession session)
        {
            Catalogue catalogue = session?.Catalogue;
            if (catalogue == null) return false;
            for (int i = 0; i < catalogue.Drones.Count; i++)
                if ((DroneRoleKind)catalogue.Drones[i].Role != DroneRoleKind.Unspecified) return true;
            return false;
        }

        private DroneWire(GameSession session) : base(session) { }

        public override void Fit(string droneId)
        {
            ClearRefusal();
            session.Shop(new ShopAction { Kind = ShopActionKind.FitDrone, DroneId = droneId });
        }

        public override void Unfit(string droneId)
        {
            ClearRefusal();
            session.Shop(new ShopAction { Kind = ShopActionKind.UnfitDrone, DroneId = droneId });
        }

        /// <summary>An order for one drone type, or for all fitted drones when the id is empty.</summary>
        public override void Command(DroneOrder order, string droneId)
        {
            if (Bay.Entries.Count == 0) { Refuse("drone_no_drones"); return; }
            ClearRefusal();
            session.Send(new ClientMessage
            {
                DroneCommand = new DroneCommand
                {
                    Mode = ModeOf(order),
                    DroneId = droneId ?? "",
                    TargetEntityId = order == DroneOrder.Attack ? session.TargetId : 0UL,
                }
            });
        }

        public override void Action(string droneId)
        {
            if (Bay.Entry(droneId) == null) { Refuse("drone_not_fitted"); return; }
            ClearRefusal();
            session.Send(new ClientMessage
            {
                DroneAction = new DroneAction { DroneId = droneId, TargetEntityId = session.TargetId }
            });
        }

        public override void SwitchProfile(string droneId, string profileId)
        {
            if (Bay.Entry(droneId) == null) { Refuse("drone_not_fitted"); return; }
            ClearRefusal();
            session.Send(new ClientMessage
            {
                DroneAction = new DroneAction { DroneId = droneId, ProfileId = profileId ?? "" }
            });
        }

        public override void SetFormation(string formation)
        {
            ClearRefusal();
            session.Send(new ClientMessage
            {
                DroneCommand = new DroneCommand { Mode = DroneMode.Unspecified, FormationId = formation ?? "" }
            });
        }

        /// <summary>
        /// The server's own numbers for a drone type on this ship, each null where the bay stats give
        /// none; null when there are no stats for it at all.
        /// </summary>
        public DroneEffective EffectiveStats(string droneId)
        {
            if (droneId == null || !Bay.Stats.TryGetValue(droneId, out DroneStatsView s)) return null;
            return new DroneEffective
            {
                Hull = s.Hull > 0 ? s.Hull : (double?)null,
                Range = s.Range > 0 ? s.Range : (double?)null,
                RespawnSeconds = s.RespawnSeconds > 0 ? s.RespawnSeconds : (double?)null,
            };
        }
    }

    /// <summary>Effective drone figures from the server; the bay stats carry no damage per shot or fire rate.</summary>
    public sealed class DroneEffective
    {
        public double? Hull;
        public double? Damage;
        public double? FireRate;
        public double? Range;
        public double? RespawnSeconds;
    }
}
