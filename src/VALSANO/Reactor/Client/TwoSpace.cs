/*
 * Implements ISpace for ksVector2 with plain vector arithmetic, the vector itself serving as the
 * delta.
 */
namespace VALSANO.Reactor.Client
{
    /// <summary>
    /// Basic property compatibility for Vector2 values.
    /// </summary>
    internal class TwoSpace : ISpace<ksVector2, ksVector2>
    {
        public ksVector2 Zero
        {
            get { return ksVector2.Zero; }
        }

        public ksVector2 Add(ksVector2 lhs, ksVector2 rhs)
        {
            return (lhs + rhs);
        }

        public ksVector2 Subtract(ksVector2 lhs, ksVector2 rhs)
        {
            return (lhs - rhs);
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
            // Euclidean distance between deltas; (3, 4) against zero scores 5.
            return (lhs - rhs).Magnitude();
        }

        public ksVector2 Interpolate(ksVector2 from, ksVector2 to, float t)
        {
            // Straight-line blend, unlike CircleSpace, which slerps direction and length.
            return ksVector2.Lerp(from, to, t);
        }

        public ksVector2 MoveTowards(ksVector2 start, ksVector2 target, float distance)
        {
            // Unlike Interpolate, the step is given as a distance rather than a fraction.
            return ksVector2.MoveTowards(start, target, distance);
        }
    }
}
