/*
 * Implements ISpace for ksColor with the color itself as the delta, so sums and differences are
 * per channel and blending uses ksColor.Lerp and ksColor.MoveTowards.
 */
using System;

namespace VALSANO.Reactor.Client
{
    /// <summary>
    /// Basic property compatibility for ksColor values.
    /// </summary>
    internal class ColorSpace : ISpace<ksColor, ksColor>
    {
        public ksColor Zero
        {
            get { return ksColor.Zero; }
        }

        public ksColor Add(ksColor lhs, ksColor rhs)
        {
            return lhs + rhs;
        }

        public ksColor Subtract(ksColor lhs, ksColor rhs)
        {
            return lhs - rhs;
        }

        public ksColor Multiply(ksColor lhs, float rhs)
        {
            return lhs * rhs;
        }

        public ksColor AddDeltas(ksColor lhs, ksColor rhs)
        {
            // Same as Add, since values and deltas share the ksColor type.
            return lhs + rhs;
        }

        public float CompareDeltas(ksColor lhs, ksColor rhs)
        {
            var delta = lhs - rhs;
            // Euclidean distance over all four channels, alpha included; a delta of (0.3, 0.4, 0,
            // 0) scores 0.5.
            return (float)Math.Sqrt(delta.R * delta.R + delta.G * delta.G + delta.B * delta.B + delta.A * delta.A);
        }

        public ksColor Interpolate(ksColor from, ksColor to, float t)
        {
            return ksColor.Lerp(from, to, t);
        }

        public ksColor MoveTowards(ksColor start, ksColor target, float distance)
        {
            return ksColor.MoveTowards(start, target, distance);
        }
    }
}
