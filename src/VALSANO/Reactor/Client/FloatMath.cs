/*
 * Supplies plain float arithmetic through IMath, so generic code such as CubicInterpolator can run
 * on single numbers.
 */
namespace VALSANO.Reactor.Client
{
    /// <summary>
    /// Arithmetic operations for floating-point numbers.
    /// </summary>
    internal class FloatMath : IMath<float>
    {
        /// <summary>
        /// Additive identity that generic callers start from.
        /// </summary>
        public float Zero { get { return 0f; } }

        public float Add(float lhs, float rhs)
        {
            return (lhs + rhs);
        }

        public float Subtract(float lhs, float rhs)
        {
            return (lhs - rhs);
        }

        public float Multiply(float value, float scalar)
        {
            return (value * scalar);
        }
    }
}
