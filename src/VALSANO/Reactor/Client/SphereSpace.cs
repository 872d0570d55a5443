/*
 * Treats a 3D vector as a direction plus a length, and implements ISpace with Delta values holding
 * an angular displacement in radians and a length change. Subtract finds the turn and length
 * change from rhs to lhs, and Add applies them. AddDeltas composes turns as rotations while
 * summing lengths. CompareDeltas and MoveTowards score distance as degrees of turn combined with
 * length change weighted by DELTA_MAGNITUDE_WEIGHT.
 */
using System;

namespace VALSANO.Reactor.Client
{
    /// <summary>
    /// Space for property interpolation on a unit sphere.
    /// </summary>
    internal class SphereSpace : ISpace<ksVector3, SphereSpace.Delta>
    {
        public struct Delta
        {
            public ksVector3 Angular;
            public float Magnitude;

            /// <summary>
            /// Registers how a Delta is packed into ksMultiType and read back, as a four-float
            /// array of X, Y, Z and Magnitude.
            /// </summary>
            static Delta()
            {
                ksMultiType.Initialize[typeof(Delta)] = delegate (ksMultiType multiType, object value)
                {
                    var delta = (Delta)value;

                    multiType.FloatArray = new float[] {
                        delta.Angular.X, delta.Angular.Y, delta.Angular.Z, delta.Magnitude
                    };
                };

                ksMultiType.Convert[typeof(Delta)] = delegate (ksMultiType multiType)
                {
                    // Expects at least four floats, in that same order.
                    var values = (float[])multiType;

                    return new Delta
                    {
                        Angular = new ksVector3(values[0], values[1], values[2]),
                        Magnitude = values[3]
                    };
                };
            }
        }

        public Delta Zero
        {
            // Zero turn and zero length change.
            get { return new Delta(); }
        }

        public ksVector3 Add(ksVector3 direction, Delta delta)
        {
            direction *= ksQuaternion.FromAngularDisplacementRadians(delta.Angular);
            // Length is clamped at zero, so a shrinking delta cannot flip the direction.
            var magnitude = Math.Max(direction.Magnitude() + delta.Magnitude, 0f);

            return direction.Normalized() * magnitude;
        }

        public Delta Subtract(ksVector3 lhs, ksVector3 rhs)
        {
            return new Delta
            {
                Angular = ksQuaternion.FromVectorDelta(rhs, lhs).ToAngularDisplacementRadians(),
                Magnitude = lhs.Magnitude() - rhs.Magnitude()
            };
        }

        public Delta Multiply(Delta delta, float scalar)
        {
            delta.Angular *= scalar;
            delta.Magnitude *= scalar;

            return delta;
        }

        public Delta AddDeltas(Delta lhs, Delta rhs)
        {
            var rotation = ksQuaternion.AddAngularDisplacementRadians(ksQuaternion.Identity, lhs.Angular);
            rotation = ksQuaternion.AddAngularDisplacementRadians(rotation, rhs.Angular);

            return new Delta { Angular = rotation.ToAngularDisplacementRadians(), Magnitude = lhs.Magnitude + rhs.Magnitude };
        }

        public float CompareDeltas(Delta lhs, Delta rhs)
        {
            // Turn is compared as the distance between the two angular vectors, converted to
            // degrees.
            var degrees = ((lhs.Angular - rhs.Angular).Magnitude() * ksMathConstants.FRADIANS_TO_DEGREES);
            var magnitude = (lhs.Magnitude - rhs.Magnitude) * DELTA_MAGNITUDE_WEIGHT;

            return (float)Math.Sqrt((degrees * degrees) + (magnitude * magnitude));
        }

        public ksVector3 Interpolate(ksVector3 from, ksVector3 to, float t)
        {
            return ksVector3.Slerp(from, to, t, /*preserveMagnitude*/ true);
        }

        public ksVector3 MoveTowards(ksVector3 start, ksVector3 target, float amount)
        {
            var degrees = ksVector3.DeltaDegrees(start, target);
            var magnitude = (target.Magnitude() - start.Magnitude()) * DELTA_MAGNITUDE_WEIGHT;
            var combined = (float)Math.Sqrt(degrees * degrees + magnitude * magnitude);
            // Same step rule as CircleSpace: 60° apart and 0.1 longer gives combined sqrt(3600 +
            // 9) ≈ 60.07, so amount 30 gives t ≈ 0.5.
            var t = Math.Min(amount / combined, 1f);

            return ksVector3.Slerp(start, target, t, /*preserveMagnitude*/ true);
        }

        public const float DELTA_MAGNITUDE_WEIGHT = 30f;
    }
}
