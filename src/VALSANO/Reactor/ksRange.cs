namespace VALSANO.Reactor {
	/// <summary>
	/// A range of values that wraps around, such as the angles of a circle: Min is part of the
	/// range, Max is the same point as Min.
	/// </summary>
	public struct ksRange {
		////////////////////////////////////////////////////////////////
		//  Statics
		////////////////////////////////////////////////////////////////
		public const float PI = (float)System.Math.PI;
		public const float HalfPI = PI / 2.0f;
		public const float TAU = PI * 2.0f;
		public const float DegreesPerRadian = 180.0f / PI;
		public const float RadiansPerDegree = PI / 180.0f;

		private static ksRange m_radians = new ksRange(0.0f, TAU);
		public static ksRange Radians { get { return m_radians; } }
		private static ksRange m_degrees = new ksRange(0.0f, 360.0f);
		public static ksRange Degrees { get { return m_degrees; } }

		////////////////////////////////////////////////////////////////
		//  Fields
		////////////////////////////////////////////////////////////////
		private float m_min;
		private float m_max;

		////////////////////////////////////////////////////////////////
		//  Members
		////////////////////////////////////////////////////////////////
		public ksRange(float min, float max) {
			m_min = min;
			m_max = max;
		}

		public float Min { get { return m_min; } }
		public float Max { get { return m_max; } }

		/// <summary>
		/// Brings a value into [Min, Max). Example: in the degree range, 370 gives 10 and -90 gives
		/// 270.
		/// </summary>
		public float Wrap(float value) {
			float size = m_max - m_min;
			float result = (value - m_min) % size;
			if(result < 0.0f) { result += size; }
			result += m_min;
			// Rounding can land a value just below Min exactly on Max.
			return result >= m_max ? m_min : result;
		}

		/// <summary>
		/// The shortest signed step from one value to another, going either way around. Example: in
		/// the degree range, 350 to 10 gives 20 and 10 to 350 gives -20.
		/// </summary>
		public float Delta(float from, float to) {
			float size = m_max - m_min;
			float delta = (to - from) % size;
			if(delta > size / 2.0f) { delta -= size; }
			else if(delta <= -size / 2.0f) { delta += size; }
			return delta;
		}

		/// <summary>
		/// Interpolates along the shortest way around; t is not clamped.
		/// </summary>
		public float Slerp(float from, float to, float t) {
			return Wrap(from + Delta(from, to) * t);
		}

		/// <summary>
		/// Steps from start towards target the shortest way around by at most delta.
		/// </summary>
		public float MoveTowards(float start, float target, float delta) {
			float remainder = Delta(start, target);
			if(System.Math.Abs(remainder) <= delta) { return Wrap(target); }
			return Wrap(start + (remainder < 0.0f ? -delta : delta));
		}
	}
}
