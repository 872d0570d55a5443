/*
 * Implements ISpace for floats held in a ksRange. Values pass through the range: Subtract uses
 * ksRange.Delta, Add wraps its sum, and Interpolate and MoveTowards defer to the range. Deltas
 * stay plain floats that are scaled, summed and compared without wrapping.
 */
using System;

namespace VALSANO.Reactor.Client
{
    /// <summary>
    /// Basic compatibility for shortest-path-around rotational property values.
    /// </summary>
    internal class RangeSpace : ISpace<float, float>
    {
        public float Zero
        {
            get { return 0f; }
        }

        /// <summary>
        /// Initialization.
        /// </summary>
        /// <param name="min">Minimum range</param>
        /// <param name="max">Maximum range</param>
        public RangeSpace(float min, float max)
        {
            m_range = new ksRange(min, max);
        }

        public float Add(float lhs, float rhs)
        {
            return m_range.Wrap(lhs + rhs);
        }

        public float Subtract(float lhs, float rhs)
        {
            // rhs is passed first, the same order as DeltaRadians in CircleSpace and
            // AngularDisplacement in RotationSpace.
            return m_range.Delta(rhs, lhs);
        }

        public float Multiply(float lhs, float rhs)
        {
            return (lhs * rhs);
        }

        public float AddDeltas(float lhs, float rhs)
        {
            // Deltas are summed unwrapped, so two large steps keep their full total.
            return (lhs + rhs);
        }

        public float CompareDeltas(float lhs, float rhs)
        {
            return Math.Abs(lhs - rhs);
        }

        public float Interpolate(float from, float to, float t)
        {
            return m_range.Slerp(from, to, t);
        }

        public float MoveTowards(float start, float target, float distance)
        {
            return m_range.MoveTowards(start, target, distance);
        }

        /// <summary>
        /// Bounds given to the constructor; every value operation routes through it.
        /// </summary>
        private ksRange m_range;
    }
}
