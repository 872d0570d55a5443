/*
 * Implements ISpace for quaternion rotations with angular displacement vectors as deltas. Subtract
 * measures the displacement from rhs to lhs, Add applies one to a rotation, and MoveTowards turns
 * by at most the given number of degrees.
 */
namespace VALSANO.Reactor.Client
{
    /// <summary>
    /// Basic property compatibility for Quaternion values.
    /// </summary>
    internal class RotationSpace : ISpace<ksQuaternion, ksVector3>
    {
        public ksVector3 Zero
        {
            get { return ksVector3.Zero; }
        }

        public ksQuaternion Add(ksQuaternion rotation, ksVector3 angularDisplacement)
        {
            return ksQuaternion.AddAngularDisplacement(rotation, angularDisplacement);
        }

        public ksVector3 Subtract(ksQuaternion lhs, ksQuaternion rhs)
        {
            return ksQuaternion.AngularDisplacement(rhs, lhs);
        }

        public ksVector3 Multiply(ksVector3 lhs, float rhs)
        {
            return lhs * rhs;
        }

        public ksVector3 AddDeltas(ksVector3 lhs, ksVector3 rhs)
        {
            // Deltas are composed as rotations starting from identity rather than summed as
            // vectors, since rotations about different axes don't add componentwise.
            var rotation = ksQuaternion.AddAngularDisplacement(ksQuaternion.Identity, lhs);
            rotation = ksQuaternion.AddAngularDisplacement(rotation, rhs);

            return rotation.ToAngularDisplacement();
        }

        public float CompareDeltas(ksVector3 lhs, ksVector3 rhs)
        {
            // Compared as plain vector distance, without going through rotations.
            return (lhs - rhs).Magnitude();
        }

        public ksQuaternion Interpolate(ksQuaternion from, ksQuaternion to, float t)
        {
            return ksQuaternion.Slerp(from, to, t);
        }

        public ksQuaternion MoveTowards(ksQuaternion start, ksQuaternion target, float degrees)
        {
            return ksQuaternion.RotateTowards(start, target, degrees);
        }
    }
}
