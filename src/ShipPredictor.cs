using System;

namespace Selbevan.Client
{
    /// <summary>
    /// Client mirror of backend/internal/game/ship/ship.go. Must stay behaviourally in
    /// step with that file: anything it gets wrong is visible as the ship heading off
    /// and being pulled back, which is precisely the effect this exists to remove.
    ///
    /// Predicted movement and the authoritative target are kept separate. A snapshot
    /// never overwrites the drawn position directly, it only adds to a decaying
    /// correction offset, so a single rejected move or a late packet reads as one small
    /// step instead of a snap. Only a divergence bigger than any plausible error
    /// hard-resets.
    /// </summary>
    public class ShipPredictor
    {
        /// <summary>
        /// Position, velocity, and rotation in radians, in the same units as the server state.
        /// </summary>
        public struct State
        {
            public double X;
            public double Y;
            public double Vx;
            public double Vy;
            public double Rotation;
        }

        // -- Authoritative inputs, taken from Welcome.Me and MoveResult. -- //
        private double acceleration;
        private double turnRate;
        private double arrivalRadius;
        private double maxSpeed;
        private double boundsWidth;
        private double boundsHeight;
        /// <summary>
        /// True only once Configure receives a positive acceleration.
        /// </summary>
        private bool configured;

        // -- Predicted state. This is what the ship is drawn at. -- //
        private State state;
        private bool hasState;
        private double targetX;
        private double targetY;
        private bool hasTarget;

        private double heading;
        private double thrust;
        private bool hasHeading;
        /// <summary>
        /// A heading was asked for before any state was known. The first snapshot supplies it.
        /// </summary>
        private bool headingFromRotation;

        /// <summary>
        /// Seconds in the caller's clock, compared with the nowSeconds passed to Step.
        /// </summary>
        private double lastAuthoritativeAt;

        /// <summary>Offset added at draw time that decays to zero.</summary>
        private double correctionX;
        private double correctionY;

        /// <summary>
        /// Also needs a positive speed cap from SetMaxSpeed.
        /// </summary>
        public bool Enabled => configured && maxSpeed > 0;

        public void Configure(double acceleration, double turnRate, double arrivalRadius)
        {
            this.acceleration = acceleration;
            this.turnRate = turnRate;
            this.arrivalRadius = arrivalRadius;
            // Zero or negative acceleration switches prediction off.
            configured = acceleration > 0;
        }

        public void ConfigureBounds(double width, double height)
        {
            // Zero or negative leaves that axis unclamped.
            boundsWidth = width;
            boundsHeight = height;
        }

        /// <summary>
        /// Non-positive values are ignored, so the cap stays at the last real one. Prediction
        /// stays off until the first real cap arrives.
        /// </summary>
        public void SetMaxSpeed(double value)
        {
            if (value > 0) maxSpeed = value;
        }

        /// <summary>
        /// Multiplier applied to the speed cap while predicting. Anything that is not a
        /// positive finite number counts as 1.
        /// </summary>
        private double speedFactor = 1;

        public void SetSpeedFactor(double factor)
        {
            // Infinity and NaN fall back to 1, like zero and negatives.
            speedFactor = factor > 0 && !double.IsNaN(factor) && !double.IsInfinity(factor) ? factor : 1;
        }

        public void Reset()
        {
            // Forgetting the state makes the next Reconcile adopt the snapshot wholesale, with no
            // correction.
            hasState = false;
            ClearMovement();
            correctionX = correctionY = 0;
        }

        /// <summary>
        /// Releases the destination and the heading without forgetting where the ship is.
        /// </summary>
        public void ClearMovement()
        {
            hasTarget = false;
            hasHeading = false;
            headingFromRotation = false;
            thrust = 0;
        }

        /// <summary>
        /// A new destination clears the held heading and its thrust rather than keeping it.
        /// The rotation is untouched, so the bow still carries its last heading and the
        /// ship turns from there toward the destination.
        /// </summary>
        public void SetTarget(double x, double y)
        {
            hasHeading = false;
            thrust = 0;
            targetX = x;
            targetY = y;
            hasTarget = true;
        }

        public void ClearTarget() { hasTarget = false; }

        /// <summary>
        /// A heading with thrust applied instead of a destination to arrive at.
        /// Mirrors backend/internal/game/ship/ship.go SetHeading.
        ///
        /// A null heading keeps the last one. If there is none yet, the current rotation is
        /// used, or, when no state is known, the rotation of the first snapshot to arrive.
        /// </summary>
        public void SetHeading(double? headingRadians, double thrustValue)
        {
            if (headingRadians == null)
            {
                if (!hasHeading)
                {
                    // The ship holds its current bow direction. With no state yet, this waits for
                    // Reconcile.
                    if (hasState) heading = state.Rotation;
                    else headingFromRotation = true;
                }
            }
            else
            {
                heading = headingRadians.Value;
                headingFromRotation = false;
            }
            hasHeading = true;
            // Zero thrust makes Step brake rather than coast.
            thrust = Math.Clamp(thrustValue, 0, 1);
            // A heading and a destination are exclusive. The heading wins here.
            hasTarget = false;
        }

        /// <summary>
        /// Accepts the server's view without teleporting to it. Small divergences are
        /// folded into a correction that decays over the following frames; the predicted
        /// position only hard-resets on a gap far too large for network jitter.
        /// </summary>
        public void Reconcile(State authoritative, double nowSeconds)
        {
            // Stamped even on snaps, so Step keeps predicting after any snapshot.
            lastAuthoritativeAt = nowSeconds;

            if (!hasState)
            {
                state = authoritative;
                hasState = true;
                // Resolves a heading SetHeading(null) asked for before any state existed.
                if (headingFromRotation)
                {
                    heading = authoritative.Rotation;
                    headingFromRotation = false;
                }
                return;
            }

            // dx is predicted minus authoritative. Adding it to the correction keeps the drawn
            // position where it was. Example: predicted 105, server 100 gives +5, which then
            // decays toward 100.
            double dx = state.X - authoritative.X;
            double dy = state.Y - authoritative.Y;
            double distance = Math.Sqrt(dx * dx + dy * dy);
            // Far beyond anything a clamp or a delayed packet could produce: snapping is
            // then the only honest option, and rare.
            bool tooFar = distance > HardSnapDistance;

            if (tooFar)
            {
                // After a snap the old correction is meaningless, so it is dropped.
                state = authoritative;
                correctionX = correctionY = 0;
            }
            else
            {
                // Corrections accumulate, so several close snapshots add up until they decay.
                correctionX += dx;
                correctionY += dy;
                state = authoritative;
            }
        }

        /// <summary>
        /// Advances the prediction by dt seconds, mirroring the server tick. Returns
        /// false when nothing should be predicted (no config, no state, or stale).
        /// </summary>
        public bool Step(double dt, double nowSeconds, out State predicted)
        {
            // Returned as is, without correction, when there is nothing to predict.
            predicted = state;
            if (!configured || !hasState || maxSpeed <= 0) return false;

            // Old enough that the prediction is guesswork rather than interpolation: stop
            // extrapolating, the next snapshot will catch up either way.
            if (nowSeconds - lastAuthoritativeAt > StaleAfterSeconds) return true;

            double effectiveMaxSpeed = maxSpeed * speedFactor;

            if (hasHeading)
            {
                // Turns first, then thrusts along the new bow direction.
                state.Rotation = StepAngleToward(state.Rotation, heading, turnRate * dt);
                if (thrust > 0)
                {
                    double step = acceleration * thrust * dt;
                    state.Vx += Math.Cos(state.Rotation) * step;
                    state.Vy += Math.Sin(state.Rotation) * step;
                    double speed = Math.Sqrt(state.Vx * state.Vx + state.Vy * state.Vy);
                    // Scales the vector down and keeps its direction.
                    if (speed > effectiveMaxSpeed)
                    {
                        state.Vx = state.Vx / speed * effectiveMaxSpeed;
                        state.Vy = state.Vy / speed * effectiveMaxSpeed;
                    }
                }
                else
                {
                    // Without thrust the ship brakes at full acceleration. It stops exactly rather
                    // than reversing.
                    double step = acceleration * dt;
                    double speed = Math.Sqrt(state.Vx * state.Vx + state.Vy * state.Vy);
                    if (speed <= step) { state.Vx = state.Vy = 0; }
                    else { state.Vx -= state.Vx / speed * step; state.Vy -= state.Vy / speed * step; }
                }

                // Position uses the velocity just updated this tick.
                state.X += state.Vx * dt;
                state.Y += state.Vy * dt;
                ClampToBounds();
                predicted = WithCorrection();
                return true;
            }

            // With no target the desired velocity stays zero, so the ship brakes to a stop.
            double desiredVx = 0, desiredVy = 0;
            if (hasTarget)
            {
                // The fastest speed this can still stop from within what remains: capping
                // speed alone overshoots, because a deficit of a few units each second adds
                // up once the ship is moving fast enough to cross that in a single tick.
                double dX0 = targetX - state.X, dY0 = targetY - state.Y;
                double dist0 = Math.Sqrt(dX0 * dX0 + dY0 * dY0);
                // Avoids dividing by a zero distance.
                if (dist0 > 1e-9)
                {
                    // Example: acceleration 50 and distance 100 give √(2·50·100) = 100, cut to the
                    // cap when the cap is lower.
                    double desired = Math.Min(effectiveMaxSpeed, Math.Sqrt(2 * acceleration * dist0));
                    desiredVx = dX0 / dist0 * desired;
                    desiredVy = dY0 / dist0 * desired;
                }
            }

            double maxDV = acceleration * dt;
            double dvx = desiredVx - state.Vx;
            double dvy = desiredVy - state.Vy;
            double dvMagnitude = Math.Sqrt(dvx * dvx + dvy * dvy);
            if (dvMagnitude <= maxDV)
            {
                // Close enough that this tick could land exactly on the desired velocity:
                // snapping avoids the small oscillation a plain per-axis cap produces at the
                // end of a turn, where it would otherwise flip between two velocities every
                // tick around the one that is actually wanted.
                state.Vx = desiredVx;
                state.Vy = desiredVy;
            }
            else
            {
                // Moves along the velocity difference by at most acceleration·dt.
                state.Vx += (dvx / dvMagnitude) * maxDV;
                state.Vy += (dvy / dvMagnitude) * maxDV;
            }
            double velMagnitude = Math.Sqrt(state.Vx * state.Vx + state.Vy * state.Vy);
            // A stopped ship keeps its rotation instead of turning toward a meaningless Atan2(0,
            // 0).
            if (velMagnitude > 1e-6)
                state.Rotation = StepAngleToward(state.Rotation, Math.Atan2(state.Vy, state.Vx), turnRate * dt);

            double moveX = state.Vx * dt;
            double moveY = state.Vy * dt;

            if (hasTarget)
            {
                double dX = targetX - state.X, dY = targetY - state.Y;
                double dist = Math.Sqrt(dX * dX + dY * dY);
                double step = Math.Sqrt(moveX * moveX + moveY * moveY);
                // The step this tick would move is the whole remainder or more: stop at the
                // target rather than passing it, mirroring the server's arrivalRadius snap.
                if (dist <= arrivalRadius || step >= dist)
                {
                    state.X = targetX;
                    state.Y = targetY;
                    state.Vx = state.Vy = 0;
                    hasTarget = false;
                    ClampToBounds();
                    predicted = WithCorrection();
                    return true;
                }
            }

            state.X += moveX;
            state.Y += moveY;
            ClampToBounds();
            predicted = WithCorrection();
            return true;
        }

        /// <summary>
        /// Keeps the predicted position inside the configured bounds. An axis with no known
        /// size is left unclamped.
        /// </summary>
        private void ClampToBounds()
        {
            if (boundsWidth > 0) state.X = Math.Max(0, Math.Min(boundsWidth, state.X));
            if (boundsHeight > 0) state.Y = Math.Max(0, Math.Min(boundsHeight, state.Y));
        }

        /// <summary>
        /// Returns the predicted position with the outstanding correction applied, and
        /// decays that correction by CorrectionRatePerFrame each frame. This is what turns
        /// a snapshot into a glide instead of a snap: a few frames of extrapolation are
        /// quietly undone once the authoritative value has arrived.
        /// </summary>
        private State WithCorrection()
        {
            // Decays per Step call, not per second. Example: 5 becomes 4.4, then 3.87. Both axes
            // are zeroed once each is below 0.05.
            correctionX *= 1 - CorrectionRatePerFrame;
            correctionY *= 1 - CorrectionRatePerFrame;
            if (Math.Abs(correctionX) < 0.05 && Math.Abs(correctionY) < 0.05)
            {
                correctionX = correctionY = 0;
            }

            State drawn = state;
            drawn.X += correctionX;
            drawn.Y += correctionY;
            return drawn;
        }

        private static double NormalizeAngle(double a)
        {
            const double full = Math.PI * 2;
            // C# % keeps the sign of a, so both corrections are needed to land in [-π, π].
            double n = a % full;
            if (n > Math.PI) n -= full;
            if (n < -Math.PI) n += full;
            return n;
        }

        private static double StepAngleToward(double current, double target, double maxDelta)
        {
            // Turns the short way round. Example: from 3.0 toward -3.0 the delta becomes about
            // +0.28, across π.
            double delta = NormalizeAngle(target - current);
            if (delta > maxDelta) delta = maxDelta;
            else if (delta < -maxDelta) delta = -maxDelta;
            return NormalizeAngle(current + delta);
        }
        /// <summary>
        /// Units of position. A larger gap is adopted without smoothing.
        /// </summary>
        private const double HardSnapDistance = 120;
        private const double CorrectionRatePerFrame = 0.12;
        private const double StaleAfterSeconds = 1.0;
    }
}
