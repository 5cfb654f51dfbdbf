using System;
using System.Collections.Generic;

namespace Selbevan.Client
{
    // Buffers server snapshots and interpolates the local view a couple of ticks behind.
    // Once it runs out of snapshots it extrapolates on velocity briefly, then resyncs.
    public class SnapshotBuffer
    {
        private class Buffered
        {
            public double Tick;
            public Dictionary<ulong, EntityState> Entities;
        }

        private readonly List<Buffered> buffer = new List<Buffered>();
        private readonly Stack<Dictionary<ulong, EntityState>> spare = new Stack<Dictionary<ulong, EntityState>>();

        public Dictionary<ulong, EntityState> Rent()
        {
            // The caller fills the rented map and hands it to Push. From then on the buffer owns
            // it and clears it for reuse, so the caller must not keep the reference.
            return spare.Count > 0 ? spare.Pop() : new Dictionary<ulong, EntityState>();
        }

        private void Retire(Buffered b)
        {
            // At most eight spare maps are kept.
            if (b?.Entities == null || spare.Count >= 8) return;
            b.Entities.Clear();
            spare.Push(b.Entities);
        }
        private readonly Dictionary<ulong, (double dx, double dy)> corrections = new Dictionary<ulong, (double, double)>();
        private readonly Dictionary<ulong, (double x, double y)> extrapolated = new Dictionary<ulong, (double, double)>();
        private readonly List<EntityState> result = new List<EntityState>();

        private ulong latestTick;
        private double playbackTick;
        // -1 until the first sample: the first frame carries no elapsed time, so the
        // playback position does not jump ahead once for it.
        private double lastSampleAt = -1;
        private int ticksPerSnapshot = 2;
        // Snapshot cadence follows the tick cadence the welcome declared (GD-19).
        // Defaults to 30 Hz ticks and 15 Hz snapshots.
        private double tickRateHz = 30;

        /// <summary>The tick cadence the server declared in its welcome (GD-19).</summary>
        public void Configure(int tickRate, int snapshotRate, double delayIntervals)
        {
            if (tickRate > 0) tickRateHz = tickRate;
            if (tickRate > 0 && snapshotRate > 0)
                ticksPerSnapshot = Math.Max(1, (int)Math.Round((double)tickRate / snapshotRate));
            if (delayIntervals > 0) renderDelayIntervals = delayIntervals;
        }
        private const double MaxExtrapolationIntervals = 1.0;
        // Each frame, this fraction of the remaining (true - predicted) error is
        // folded into the entity, converging over roughly a second.
        private const double CorrectionBlendPerFrame = 0.18;
        // ~1.3 s of buffer at 15 Hz snapshots: covers a jitter burst.
        private const int MaxBufferedSnapshots = 20;

        // The render delay in snapshot intervals (1.5 intervals by default); the server
        // declares its ticks per snapshot (GD-19).
        private double renderDelayIntervals = 1.5;

        public bool IsExtrapolating { get; private set; }
        public int Length => buffer.Count;
        public ulong LatestTick => latestTick;

        public void Push(Dictionary<ulong, EntityState> entities, ulong tick)
        {
            // Keep tick order without a sort: a late or repeated tick is dropped,
            // everything else appends.
            if (buffer.Count > 0 && tick <= latestTick)
            {
                // Without this a late packet takes the map out of the rotation.
                if (spare.Count < 8) { entities.Clear(); spare.Push(entities); }
                return;
            }
            latestTick = tick;
            buffer.Add(new Buffered { Tick = tick, Entities = entities });

            // For example, with 2 ticks per snapshot and playback at 100, reach is 96. From ticks
            // 90, 94 and 98, only 90 goes. At least two snapshots always stay.
            double reach = playbackTick - ticksPerSnapshot * 2; // playback trails the newest snapshot
            while (buffer.Count > 2 && buffer[1].Tick < reach) { Retire(buffer[0]); buffer.RemoveAt(0); }
            // A hard cap for when playback stalls and the first loop drops nothing.
            while (buffer.Count > MaxBufferedSnapshots) { Retire(buffer[0]); buffer.RemoveAt(0); }
        }

        public void Reset()
        {
            // Anything still on the list when the world is cleared goes back to the spares.
            foreach (var b in buffer) Retire(b);
            buffer.Clear();
            latestTick = 0;
            playbackTick = 0;
            lastSampleAt = -1;
            corrections.Clear();
            extrapolated.Clear();
            IsExtrapolating = false;
        }

        /// <summary>Advance playback from real elapsed time, not a fixed per-frame step.</summary>
        private void Advance(double nowSeconds)
        {
            if (buffer.Count == 0) return;
            // playbackTick is in server tick IDs. The delay is 1.5 snapshot
            // intervals, which is 3 ticks at the deployed 30 Hz / 15 Hz combination
            // (GD-20); the declared cadence, not a hardcoded 2, sets that interval.
            double desired = buffer[buffer.Count - 1].Tick - renderDelayIntervals * ticksPerSnapshot;

            // The first sample, or one after Reset, jumps straight to the target without easing.
            if (lastSampleAt < 0 || playbackTick == 0)
            {
                playbackTick = desired;
                lastSampleAt = nowSeconds;
                return;
            }

            double dt = Math.Max(0, nowSeconds - lastSampleAt);
            lastSampleAt = nowSeconds;

            // At 30 Hz a 16 ms frame moves playback 0.48 ticks.
            playbackTick += dt * tickRateHz;

            double gap = desired - playbackTick;
            // More than four snapshot intervals behind (8 ticks at 2 per snapshot) jumps instead.
            // Playback running ahead of the target is not pulled back here.
            if (gap > ticksPerSnapshot * 4)
            {
                playbackTick = desired; // far behind (jitter/resume): snap, don't crawl
            }
            else if (gap > 0)
            {
                // Catch up at up to 10 % above normal speed so motion stays continuous.
                playbackTick += Math.Min(gap, dt * tickRateHz * 0.10);
            }
        }

        /// <summary>Entity states for this frame, interpolated at the playback position.</summary>
        public List<EntityState> Sample(double nowSeconds)
        {
            Advance(nowSeconds);
            result.Clear();
            if (buffer.Count == 0) return result;

            Buffered older = null, newer = null;
            foreach (var b in buffer)
            {
                if (b.Tick <= playbackTick) older = b;
                else { newer = b; break; }
            }

            // Playback sits before the oldest snapshot, so that snapshot is shown raw.
            if (older == null)
            {
                IsExtrapolating = false;
                foreach (var kv in buffer[0].Entities) result.Add(kv.Value);
                return result;
            }

            if (newer == null)
            {
                Extrapolate(older);
                return result;
            }

            IsExtrapolating = false;
            double span = newer.Tick - older.Tick;
            // Equal ticks give alpha 1, so no division by zero.
            double alpha = span <= 0 ? 1 : Clamp01((playbackTick - older.Tick) / span);

            foreach (var kv in older.Entities)
            {
                // An entity missing from the newer snapshot is dropped for this frame.
                if (!newer.Entities.TryGetValue(kv.Key, out var b)) continue;
                var a = kv.Value;
                // Fields other than position and rotation come from the newer snapshot.
                var e = b;
                e.X = a.X + (b.X - a.X) * alpha;
                e.Y = a.Y + (b.Y - a.Y) * alpha;
                // Turns the short way round: from 350° to 10° it turns +20°, not −340°.
                e.Rotation = a.Rotation + NormalizeAngle(b.Rotation - a.Rotation) * alpha;
                if (extrapolated.TryGetValue(kv.Key, out var p)) corrections[kv.Key] = (p.x - e.X, p.y - e.Y);
                ApplyCorrection(ref e);
                result.Add(e);
            }
            // An extrapolated entity that left with the newer snapshot keeps no error for later.
            extrapolated.Clear();

            foreach (var kv in newer.Entities)
                if (!older.Entities.ContainsKey(kv.Key)) result.Add(kv.Value);

            return result;
        }

        private void Extrapolate(Buffered newest)
        {
            IsExtrapolating = true;
            // Dead reckoning reaches at most one snapshot interval past the newest snapshot.
            double extrapolateTicks = Math.Min(playbackTick - newest.Tick, MaxExtrapolationIntervals * ticksPerSnapshot);
            double seconds = extrapolateTicks / tickRateHz;

            foreach (var kv in newest.Entities)
            {
                var e = kv.Value;
                double predX = e.Vx * seconds;
                double predY = e.Vy * seconds;
                e.X += predX;
                e.Y += predY;
                // Snapshot is authoritative but arrives off the frame timeline:
                // record the shown position so the error against the resumed interpolation
                // can be folded back in over the next frames instead of a step.
                extrapolated[kv.Key] = (e.X, e.Y);
                result.Add(e);
            }
        }

        /// <summary>
        /// Server snapshot is authoritative but arrives off the frame timeline:
        /// feeding it back raw makes the sprite step a couple of pixels (small at
        /// cruise, a visible jerk at warp) and then replay the step as a false stop.
        /// Fold the recorded error out over a few frames; the error is recomputed
        /// from scratch on the next snapshot, so dropping it here cannot drift.
        /// </summary>
        private void ApplyCorrection(ref EntityState e)
        {
            if (!corrections.TryGetValue(e.Id, out var c)) return;

            // The decay comes before the add, so the first frame already applies 82 % of the
            // recorded error. An offset of 2.0 falls under 0.05 after about 19 frames.
            c.dx *= (1 - CorrectionBlendPerFrame);
            c.dy *= (1 - CorrectionBlendPerFrame);

            if (Math.Abs(c.dx) < 0.05 && Math.Abs(c.dy) < 0.05)
            {
                // A leftover under 0.05 on both axes is discarded rather than applied.
                corrections.Remove(e.Id);
                return;
            }

            corrections[e.Id] = c;
            e.X += c.dx;
            e.Y += c.dy;
        }

        private static double NormalizeAngle(double a)
        {
            const double pi = Math.PI;
            // C#'s % keeps the sign of the dividend, so the result lies in (−2π, 2π) before it is
            // folded into [−π, π].
            double result = a % (2 * pi);
            if (result > pi) result -= 2 * pi;
            if (result < -pi) result += 2 * pi;
            return result;
        }

        private static double Clamp01(double v) => v < 0 ? 0 : (v > 1 ? 1 : v);
    }
}
