/*
 * Supplies ksVector2 addition, subtraction and scaling through IMath, so generic code can work on
 * 2D vectors.
 */
namespace VALSANO.Reactor.Client
{
    /// <summary>
    /// Arithmetic operations for 2-element vectors.
    /// </summary>
    internal class Vector2Math : IMath<ksVector2>
    {
        /// <summary>
        /// Additive identity used as the starting value by generic callers.
        /// </summary>
        public ksVector2 Zero { get { return ksVector2.Zero; } }

        public ksVector2 Add(ksVector2 lhs, ksVector2 rhs)
        {
            return (lhs + rhs);
        }

        public ksVector2 Subtract(ksVector2 lhs, ksVector2 rhs)
        {
            return (lhs - rhs);
        }

        public ksVector2 Multiply(ksVector2 value, float scalar)
        {
            return (value * scalar);
        }
    }
}
