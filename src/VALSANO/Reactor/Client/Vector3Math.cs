/*
 * Supplies ksVector3 arithmetic through IMath; ForwardInputPredictor's
 * CubicInterpolator<ksVector3> builds its curve terms with it.
 */
namespace VALSANO.Reactor.Client
{
    /// <summary>
    /// Arithmetic operations for 3-element vectors.
    /// </summary>
    internal class Vector3Math : IMath<ksVector3>
    {
        /// <summary>
        /// CubicInterpolator uses this zero to reset its initial velocity.
        /// </summary>
        public ksVector3 Zero { get { return ksVector3.Zero; } }

        public ksVector3 Add(ksVector3 lhs, ksVector3 rhs)
        {
            return (lhs + rhs);
        }

        public ksVector3 Subtract(ksVector3 lhs, ksVector3 rhs)
        {
            return (lhs - rhs);
        }

        public ksVector3 Multiply(ksVector3 value, float scalar)
        {
            return (value * scalar);
        }
    }
}
