using System;

namespace VALSANO.Reactor.Client
{
    /// <summary>
    /// Class for interpolating along a third-order polynomial curve.
    /// </summary>
    internal class CubicInterpolator<T>
    {
        /// <summary>
        /// Initialization.
        /// </summary>
        /// <param name="math">Type-specific math operations</param>
        public CubicInterpolator(IMath<T> math)
        {
            // The curve starts at rest until Init carries a velocity forward from a curve in
            // progress.
            m_math = math;
            m_initialVelocity = math.Zero;
        }

        /// <summary>
        /// Initializes per-component curve values for the current interpolation state.
        /// </summary>
        /// <param name="target">Final value</param>
        /// <param name="duration">Duration of the curve</param>
        public void Init(T target, float duration)
        {
            // A zero duration would divide by zero below, so the curve collapses to a constant
            // zero offset instead.
            if (duration == 0f)
            {
                // Immediate transition.
                m_initialAcceleration = m_math.Zero;
                m_deltaAcceleration = m_math.Zero;
                m_initialVelocity = m_math.Zero;
                return;
            }

            // If we have previous calculations, record the updated conditions.
            if (m_time >= 0f)
            {
                var a = m_math.Multiply(m_initialAcceleration, m_time);
                var b = m_math.Multiply(m_deltaAcceleration, m_time * m_time / 2);
                var accelerationIntegral = m_math.Add(a, b);

                // This adds a*t + d*t^2/2 to the start velocity; for a = 1, d = 2 and t = 0.5 it
                // adds 0.75.
                m_initialVelocity = m_math.Add(m_initialVelocity, accelerationIntegral);
            }
            
            // Reset interpolation w.r.t. new conditions.
            m_time = 0f;

            // See https://www.cs.cmu.edu/afs/andrew/scs/cs/15-462/web/old/asst2camera.html for details.
            float t = duration;
            // The coefficients make the curve end at the target with zero velocity after duration
            // seconds, starting from zero offset at the carried velocity.
            float tsqr = t * t;
            float tcub = tsqr * t;
            
            // For a zero start velocity, a target of 1 and a duration of 1, this gives a jerk of
            // -12 and then a start acceleration of 6.
            var acc0 = m_math.Multiply(m_initialVelocity, 6f / tsqr);
            var acc1 = m_math.Multiply(target, -12f / tcub);
            m_deltaAcceleration = m_math.Add(acc0, acc1);

            // This uses the jerk just computed, so the jerk must be set first.
            acc0 = m_math.Multiply(m_initialVelocity, -1f / t);
            acc1 = m_math.Multiply(m_deltaAcceleration, -t / 2);
            m_initialAcceleration = m_math.Add(acc0, acc1);
        }

        /// <summary>
        /// Calculates the interpolated value at a specific time along the curve.
        /// </summary>
        /// <param name="t">Time since the curve started</param>
        public T Interpolate(float t)
        {
            // The sample time is kept so a later Init can carry the velocity at this point
            // forward.
            m_time = t;

            float tsqr = t * t;
            float tcub = tsqr * t;

            // The curve has no constant term, so it is an offset from a base value and is zero at
            // t = 0.
            var velocity = m_math.Multiply(m_initialVelocity, t);
            var acceleration = m_math.Multiply(m_initialAcceleration, tsqr / 2);
            var jerk = m_math.Multiply(m_deltaAcceleration, tcub / 6);

            var result = m_math.Add(velocity, acceleration);
            return m_math.Add(jerk, result);
        }

        /// <summary>
        /// Resets this interpolator so it can be reused.
        /// </summary>
        public void Finish()
        {
            // A negative time stops the next Init from carrying velocity over from this curve.
            m_time = -1f;
            m_initialVelocity = m_math.Zero;
        }

        private T m_initialAcceleration;
        private T m_deltaAcceleration;
        private T m_initialVelocity;
        private IMath<T> m_math;
        private float m_time = -1f;
    }
}
