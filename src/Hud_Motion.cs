using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    public partial class Hud
    {
        partial class WaypointLayer : VisualElement
        {
            void Draw(MeshGenerationContext ctx)
            {
                var painter = ctx.painter2D;
                foreach (var pointer in pointers)
                {
                    var tint = pointer.Tint;
                    if (pointer.SpotVisible)
                    {
                        painter.lineWidth = KillCueSeconds;
                        painter.strokeColor = new Color(tint.r, tint.g, tint.b, 0.7f);
                        painter.BeginPath();
                        painter.Arc(pointer.Spot, 9f, Angle.Degrees(0), Angle.Degrees(360));
                        painter.Stroke();
                        painter.fillColor = new Color(tint.r, tint.g, tint.b, 0.9f);
                        painter.BeginPath();
                        painter.Arc(pointer.Spot, 2f, Angle.Degrees(0), Angle.Degrees(360));
                        painter.Fill();
                    }

                    // The target ring is drawn before this check, so it still shows when the arrow
                    // itself is faded out or unplaced.
                    if (pointer.Alpha <= 0.01f || !pointer.Placed)
                    {
                        continue;
                    }

                    var direction = pointer.Direction;
                    // Perpendicular is the direction rotated 90 degrees, giving the arrow's
                    // sideways axis for its two wings.
                    var perpendicular = new Vector2(-direction.y, direction.x);
                    var centre = pointer.Shown;
                    var tip = centre + direction * 12f;
                    var left = centre - direction * 8f + perpendicular * 9f;
                    var right = centre - direction * 8f - perpendicular * 9f;
                    // The notch sits 3 units behind centre, between the tip at +12 and the wings
                    // at -8, giving the arrow its swept-back tail.
                    var notch = centre - direction * 3f;
                    // A negative Breath turns the halo off; from 0 to 1 it grows from radius 15 to
                    // 24 while its alpha falls to zero.
                    if (Breath >= 0f)
                    {
                        painter.lineWidth = KillCueSeconds;
                        painter.strokeColor = new Color(tint.r, tint.g, tint.b, 0.32f * (1f - Breath) * pointer.Alpha);
                        painter.BeginPath();
                        painter.Arc(centre, 15f + 9f * Breath, Angle.Degrees(0), Angle.Degrees(360));
                        painter.Stroke();
                    }
                    painter.lineJoin = LineJoin.Round;
                    painter.lineWidth = 4f;
                    // The dark outline is stroked before the fill so the fill covers its inner
                    // half, leaving a border outside the tint.
                    painter.strokeColor = new Color(0f, 0f, 0f, TouchHoldSeconds * pointer.Alpha);
                    painter.fillColor = new Color(tint.r, tint.g, tint.b, pointer.Alpha);
                    painter.BeginPath();
                    painter.MoveTo(tip);
                    painter.LineTo(left);
                    painter.LineTo(notch);
                    painter.LineTo(right);
                    painter.ClosePath();
                    painter.Stroke();
                    painter.Fill();
                }
            }
        }
    }

    // A motion gate for UI-only animation: where animation is off, a control's final state is
    // applied synchronously.
    public static class HudMotion
    {
        // Four lengths, in seconds, for the transitions this interface animates.
        public const float Instant = 0.08f;
        public const float Fast = 0.12f;
        public const float Base = 0.16f;
        public const float Slow = 0.19f;

        // Reveal classes: `m-rev` marks a revealed surface; the directional forms choose the frame it
        // arrives from, so callers apply one class rather than composing style values per direction.
        public const string Rev = "m-rev";
        public const string FromTop = "m-rev--top";
        public const string FromRight = "m-rev--right";
        public const string Fade = "m-rev--fade";

        // Held for the enter delay while a surface arrives.
        const string Pre = "m-pre";

        // Held while a surface departs; it is hidden once `LeaveMs` has passed.
        const string Out = "m-out";
        const int EnterDelayMs = 16;
        const int LeaveMs = 130;

        // The single switch. Every caller asks this rather than checking its own idea of reduced motion.
        public static bool On => Gfx.Motion;

        // Exponential follow: approach `target` at `rate` per second (higher is sharper), snapping once
        // within `snap`, so the final value is exact. Frame-rate independent; with motion off, the final value at once.
        public static float Approach(float shown, float target, float rate, float dt, float snap = 0.001f)
        {
            // Motion off returns the target, so callers never see an intermediate value.
            if (!On)
            {
                return target;
            }
            // Same frame-rate independent fraction as CountUp; a larger dt closes more of the gap,
            // never overshooting since the fraction stays below one.
            shown = Mathf.Lerp(shown, target, 1f - Mathf.Exp(-rate * dt));
            // Snap so the follow ends exactly on target instead of approaching it asymptotically.
            return Mathf.Abs(shown - target) < snap ? target : shown;
        }

        // Mark `element` as revealed: `edge`, when given, names where it arrives from — one of
        // `FromTop` / `FromRight`. The element starts hidden until `Present` brings it in.
        public static T Reveals<T>(this T element, string edge = null) where T : VisualElement
        {
            element.AddToClassList(Rev);
            if (edge != null)
            {
                element.AddToClassList(edge);
            }
            // Revealed elements start hidden; Present is the only path shown that brings them in.
            element.style.display = DisplayStyle.None;
            return element;
        }

        // A surface withdrawn with the departure still running has already left — visibility reads
        // `display` and the out class together.
        public static bool Shown(VisualElement element) => element != null && element.style.display != DisplayStyle.None && !element.ClassListContains(Out);

        // Ease a surface in or out through its classes. With motion off, or for a surface that is not
        // attached to a panel or not marked with `Rev`, the final state is applied at once.
        public static void Present(VisualElement element, bool visible)
        {
            // Comparing against Shown, not display alone, lets a surface that is mid-departure be
            // presented again.
            if (element == null || Shown(element) == visible)
            {
                return;
            }
            // Without a panel the scheduler will not drive the transition, and without Rev there
            // are no classes to animate, so the final state must be set directly.
            if (!On || element.panel == null || !element.ClassListContains(Rev))
            {
                // Final state now. Removing the out class keeps a departure still on the clock from
                // later closing a surface its owner has since re-asked for.
                element.RemoveFromClassList(Pre);
                element.RemoveFromClassList(Out);
                element.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            }
            else if (visible)
            {
                // Clearing the out class here is what cancels a pending departure's timer from
                // hiding the surface again.
                element.RemoveFromClassList(Out);
                element.AddToClassList(Pre);
                element.style.display = DisplayStyle.Flex;
                // The start class is held for the enter delay; removing it starts the transition.
                element.schedule.Execute(() => element.RemoveFromClassList(Pre)).StartingIn(EnterDelayMs);
            }
            else
            {
                element.RemoveFromClassList(Pre);
                element.AddToClassList(Out);
                // Hide at the timer only if nothing re-presented the surface in the meantime.
                element.schedule.Execute(() =>
                {
                    // The out class is the token for this departure; if a later Present or Hide
                    // removed it, the surface was re-asked for or already hidden, and this timer
                    // must leave it alone.
                    if (!element.ClassListContains(Out))
                    {
                        return;
                    }
                    element.RemoveFromClassList(Out);
                    element.style.display = DisplayStyle.None;
                }).StartingIn(LeaveMs);
            }
        }

        // Hide at once: no enter class pending, no out class left, and `display` set to none.
        public static void Hide(VisualElement element)
        {
            if (element == null)
            {
                return;
            }
            element.RemoveFromClassList(Pre);
            element.RemoveFromClassList(Out);
            element.style.display = DisplayStyle.None;
        }

        // A short class pulse on `element`, run on the element's own scheduler. Skipped with motion off
        // or when the element is not attached to a panel.
        public static void Pulse(VisualElement element, string className, int milliseconds = 90)
        {
            // Pulses are decorative; with motion off or no panel the class is never added, so it
            // can never be left stuck on.
            if (element == null || !On || element.panel == null)
            {
                return;
            }
            element.AddToClassList(className);
            element.schedule.Execute(() =>
            {
                element.RemoveFromClassList(className);
            }).StartingIn(milliseconds);
        }
    }

    // A value that climbs to its target instead of appearing. It comes to rest between refreshes
    // and then costs nothing.
    public struct CountUp
    {
        double shown;
        long drawn;
        bool started;

        // Forget the climb, so the next step draws its target exactly.
        public void Reset()
        {
            started = false;
        }

        // True when the displayed value changed, and on the first pass.
        // Motion-off and the first pass draw the target outright.
        public bool Step(long target, float dt, out long display, float rate = 9f)
        {
            // `started` is false in a default struct, so a fresh CountUp draws its first target
            // outright rather than climbing from zero.
            var first = !started;
            if (first || !HudMotion.On)
            {
                shown = target;
            }
            else
            {
                // Exponential step: the fraction 1 - e^(-rate*dt) closes the same share of the gap
                // per second at any frame rate. At rate 9 and dt 1/60 that is about 14% of the
                // remaining gap per frame.
                shown += (target - shown) * (1.0 - Math.Exp(-rate * dt));
                // Snap inside 0.6 so the rounded display lands exactly on the target instead of
                // creeping toward it for ever.
                if (Math.Abs(target - shown) < 0.6)
                {
                    shown = target;
                }
            }
            started = true;
            display = (long)Math.Round(shown);
            // Compared on the rounded value, so sub-unit drift in `shown` reports no change and
            // the caller can skip redrawing.
            var changed = first || display != drawn;
            drawn = display;
            return changed;
        }
    }
}
