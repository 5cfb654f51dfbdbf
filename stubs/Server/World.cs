// Stand-in for the game's server: the pilots in the sector and their plain straight-line moves.
using Priviria.V1;

namespace Selbevan.Server;

/// <summary>An account's ship and state; kept while the server runs, in the sector while a socket is open.</summary>
public sealed class Pilot
{
    public Account Account;
    public ulong EntityId;
    public PlayerState State;
    public double X, Y, Vx, Vy, Rotation;
    public bool HasTarget;
    public double TargetX, TargetY;
    public bool HasHeading;
    public double Heading, Thrust;
    public string Sector = Sample.SectorId;
    public int Hull, MaxHull, Shield, MaxShield;
    public int Online;
    // Raised on every change, so each socket knows when to send PlayerState or the identity again.
    public int StateVersion = 1;
    public int IdentityVersion = 1;

    public void StateChanged() => StateVersion++;
    public void IdentityChanged() => IdentityVersion++;

    public PlayerIdentity Identity() => new()
    {
        EntityId = EntityId,
        Name = Account.DisplayName.Length > 0 ? Account.DisplayName : Account.Username,
        Level = State.Level,
        FactionId = Account.FactionId,
        Rank = State.Rank,
        StaffBadge = Account.IsAdmin ? "admin" : "",
    };

    public EntityDelta Entity() => new()
    {
        EntityId = EntityId, Kind = EntityKind.Ship, X = X, Y = Y, Vx = Vx, Vy = Vy, Rotation = Rotation,
        Hull = Hull, MaxHull = MaxHull, Shield = Shield, MaxShield = MaxShield,
        ShipType = Sample.ShipIndex(State.ActiveShipId),
    };

    public void MoveTo(double x, double y)
    {
        if (!double.IsFinite(x) || !double.IsFinite(y)) return;
        HasHeading = false;
        HasTarget = true;
        TargetX = Math.Clamp(x, 0, Sample.SectorWidth);
        TargetY = Math.Clamp(y, 0, Sample.SectorHeight);
    }

    /// <summary>A missing heading keeps the current bow direction.</summary>
    public void Steer(double? heading, double thrust)
    {
        if (heading.HasValue && !double.IsFinite(heading.Value) || !double.IsFinite(thrust)) return;
        Heading = heading ?? (HasHeading ? Heading : Rotation);
        HasTarget = false;
        HasHeading = true;
        Thrust = Math.Clamp(thrust, 0, 1);
    }

    public void Step(double dt)
    {
        var speed = Sample.ShipType(State.ActiveShipId)?.MaxSpeed ?? 0;
        if (HasHeading)
        {
            Rotation = Heading;
            Vx = Math.Cos(Heading) * speed * Thrust;
            Vy = Math.Sin(Heading) * speed * Thrust;
        }
        else if (HasTarget)
        {
            double dx = TargetX - X, dy = TargetY - Y;
            double distance = Math.Sqrt(dx * dx + dy * dy);
            if (distance <= Sample.ArrivalRadius || distance <= speed * dt)
            {
                X = TargetX;
                Y = TargetY;
                Vx = Vy = 0;
                HasTarget = false;
            }
            else
            {
                Vx = dx / distance * speed;
                Vy = dy / distance * speed;
                Rotation = Math.Atan2(dy, dx);
            }
        }
        else Vx = Vy = 0;

        X = Math.Clamp(X + Vx * dt, 0, Sample.SectorWidth);
        Y = Math.Clamp(Y + Vy * dt, 0, Sample.SectorHeight);

        double sx = X - Sample.StationX, sy = Y - Sample.StationY;
        var docked = Sector == Sample.SectorId && sx * sx + sy * sy <= Sample.StationRadius * Sample.StationRadius;
        if (State.AtStation != docked)
        {
            State.AtStation = docked;
            StateChanged();
        }
    }
}

public static class World
{
    /// <summary>The one lock over all in-memory state: accounts, sessions, pilots.</summary>
    public static readonly object Gate = new();

    private static readonly Dictionary<long, Pilot> pilots = new();
    private static ulong tick;
    private static TaskCompletionSource<ulong> nextTick = NewTick();

    public static ulong CurrentTick => tick;

    public static IEnumerable<Pilot> Online => pilots.Values.Where(p => p.Online > 0);

    public static Pilot PilotOf(Account account) => pilots.TryGetValue(account.Id, out var pilot) ? pilot : null;

    /// <summary>The account's pilot, made on its first connection, placed beside the station.</summary>
    public static Pilot Join(Account account)
    {
        if (!pilots.TryGetValue(account.Id, out var pilot))
        {
            var ship = Sample.ShipType(Sample.Catalogue.Ships[0].Id);
            pilot = new Pilot
            {
                Account = account,
                EntityId = 100000 + (ulong)account.Id,
                State = Sample.StartingState(account),
                X = Sample.StationX + 150,
                Y = Sample.StationY + 100,
                Rotation = -Math.PI / 2,
                Hull = ship.Hull, MaxHull = ship.Hull, Shield = 150, MaxShield = 150,
            };
            pilots[account.Id] = pilot;
        }
        pilot.Online++;
        return pilot;
    }

    public static void Leave(Pilot pilot)
    {
        pilot.Online = Math.Max(0, pilot.Online - 1);
        if (pilot.Online == 0) pilot.HasTarget = pilot.HasHeading = false;
    }

    public static void Forget(Account account) => pilots.Remove(account.Id);

    /// <summary>Every entity in the sector now, with all their fields set.</summary>
    public static List<EntityDelta> Entities()
    {
        var list = Sample.Entities().Where(GameSocket.Present).ToList();
        list.AddRange(GameSocket.StructureEntities());
        foreach (var pilot in Online) list.Add(pilot.Entity());
        return list;
    }

    /// <summary>Completes with the tick number once the next tick has been stepped.</summary>
    public static Task<ulong> NextTick()
    {
        lock (Gate) return nextTick.Task;
    }

    public static async Task Run(CancellationToken stop)
    {
        var dt = 1.0 / Sample.TickRateHz;
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(dt));
        try
        {
            while (await timer.WaitForNextTickAsync(stop))
            {
                TaskCompletionSource<ulong> done;
                ulong now;
                lock (Gate)
                {
                    foreach (var pilot in Online) pilot.Step(dt);
                    now = ++tick;
                    done = nextTick;
                    nextTick = NewTick();
                }
                done.SetResult(now);
            }
        }
        catch (OperationCanceledException) { }
    }

    private static TaskCompletionSource<ulong> NewTick() => new(TaskCreationOptions.RunContinuationsAsynchronously);
}
