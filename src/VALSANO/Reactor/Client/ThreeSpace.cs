/*
 * Implements ISpace for ksVector3 with plain vector arithmetic, the vector itself serving as the
 * delta.
 */
namespace VALSANO.Reactor.Client
{
    /// <summary>
    /// Basic property compatibility for Vector3 values.
    /// </summary>
    internal class ThreeSpace : ISpace<ksVector3, ksVector3>
    {
        public ksVector3 Zero
        {
            get { return ksVector3.Zero; }
        }

        public ksVector3 Add(ksVector3 lhs, ksVector3 rhs)
        {
            return (lhs + rhs);
        }

        public ksVector3 Subtract(ksVector3 lhs, ksVector3 rhs)
        {
            return (lhs - rhs);
        }

        public ksVector3 Multiply(ksVector3 lhs, float rhs)
        {
            return (lhs * rhs);
        }

        public ksVector3 AddDeltas(ksVector3 lhs, ksVector3 rhs)
        {
            return (lhs + rhs);
        }

        public float CompareDeltas(ksVector3 lhs, ksVector3 rhs)
        {
            // Euclidean distance between deltas; (1, 2, 2) against zero scores 3.
            return (lhs - rhs).Magnitude();
        }

        public ksVector3 Interpolate(ksVector3 from, ksVector3 to, float t)
        {
            // Straight-line blend, unlike SphereSpace, which slerps direction and length.
            return ksVector3.Lerp(from, to, t);
        }

        public ksVector3 MoveTowards(ksVector3 start, ksVector3 target, float distance)
        {
            // Unlike Interpolate, the step is given as a distance rather than a fraction.
            return ksVector3.MoveTowards(start, target, distance);
        }
    }
}
