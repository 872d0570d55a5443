/*
 * Treats a 2D vector as a direction plus a length, and implements ISpace with deltas packed as
 * (angle in radians, length change). Subtract builds such a delta and Add applies one to a vector.
 * Multiply and AddDeltas scale and sum deltas as plain vectors. CompareDeltas and MoveTowards both
 * turn the angle into degrees and weight the length by DELTA_MAGNITUDE_WEIGHT, so their distances
 * share one scale.
 */
using System;

namespace VALSANO.Reactor.Client
{
    /// <summary>
    /// Space for property interpolation on a unit circle.
    /// </summary>
    internal class CircleSpace : ISpace<ksVector2, ksVector2>
    {
        public ksVector2 Zero
        {
            get { return ksVector2.Zero; }
        }

        public ksVector2 Add(ksVector2 direction, ksVector2 delta)
        {
            direction = ksVector2.RotateRadians(direction, delta.X);
            // Length is clamped at zero, so a large negative delta.Y collapses the vector instead
            // of flipping its direction.
            var magnitude = Math.Max(direction.Magnitude() + delta.Y, 0f);
            
            return direction.Normalized() * magnitude;
        }

        public ksVector2 Subtract(ksVector2 lhs, ksVector2 rhs)
        {
            // rhs goes first to DeltaRadians, so X is the turn from rhs to lhs and Y the length
            // change between them.
            return new ksVector2(ksVector2.DeltaRadians(rhs, lhs), lhs.Magnitude() - rhs.Magnitude());
        }

        public ksVector2 Multiply(ksVector2 lhs, float rhs)
        {
            return (lhs * rhs);
        }

        public ksVector2 AddDeltas(ksVector2 lhs, ksVector2 rhs)
        {
            return (lhs + rhs);
        }

        public float CompareDeltas(ksVector2 lhs, ksVector2 rhs)
        {
            var delta = lhs - rhs;
            delta.X *= ksMathConstants.FRADIANS_TO_DEGREES;
            // One unit of length change counts as much as 30 degrees of turn.
            delta.Y *= DELTA_MAGNITUDE_WEIGHT;
            return delta.Magnitude();
        }

        public ksVector2 Interpolate(ksVector2 from, ksVector2 to, float t)
        {
            return ksVector2.Slerp(from, to, t, /*preserveMagnitude*/ true);
        }

        public ksVector2 MoveTowards(ksVector2 start, ksVector2 target, float amount)
        {
            var degrees = ksVector2.DeltaDegrees(start, target);
            var magnitude = (target.Magnitude() - start.Magnitude()) * DELTA_MAGNITUDE_WEIGHT;
            var combined = (float)Math.Sqrt(degrees * degrees + magnitude * magnitude);
            // With equal lengths 90° apart, amount 45 gives t = 0.5; any amount at or above the
            // combined distance reaches the target.
            var t = Math.Min(amount / combined, 1f);

            return ksVector2.Slerp(start, target, t, /*preserveMagnitude*/ true);
        }

        public const float DELTA_MAGNITUDE_WEIGHT = 30f;
    }
}
