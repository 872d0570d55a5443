/*
 * Implements ISpace for plain floats, using the float itself as the delta, with linear blending
 * and absolute difference as the delta distance.
 */
using System;

namespace VALSANO.Reactor.Client
{
    /// <summary>
    /// Basic property compatibility for floating-point numbers.
    /// </summary>
    internal class OneSpace : ISpace<float, float>
    {
        public float Zero
        {
            get { return 0f; }
        }

        public float Add(float lhs, float rhs)
        {
            return (lhs + rhs);
        }

        public float Subtract(float lhs, float rhs)
        {
            return (lhs - rhs);
        }

        public float Multiply(float lhs, float rhs)
        {
            return (lhs * rhs);
        }

        public float AddDeltas(float lhs, float rhs)
        {
            return (lhs + rhs);
        }

        public float CompareDeltas(float lhs, float rhs)
        {
            return Math.Abs(lhs - rhs);
        }

        public float Interpolate(float from, float to, float t)
        {
            // t = 0 gives from and t = 1 gives to; t is not clamped, so values outside [0, 1]
            // extrapolate.
            return from + (to - from) * t;
        }

        public float MoveTowards(float start, float target, float distance)
        {
            var diff = target - start;

            // Within reach the result snaps to target: start 1, target 4 gives 3 for distance 2
            // and 4 for distance 5.
            if (Math.Abs(diff) <= distance)
            {
                return target;
            }

            var sign = (diff > 0) ? 1 : -1;

            return start + (distance * sign);
        }
    }
}
