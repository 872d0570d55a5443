/*
 * A mutable 2D float vector with arithmetic, angle conversion, interpolation, and conversions to
 * float arrays and UnityEngine.Vector2. Angles run counterclockwise from +X. ToRadians turns a
 * vector into an angle from 0 up to ksRange.TAU, and FromRadians rebuilds a vector from an angle
 * and a length. Rotation and Slerp are both built on this pair. Equality compares components
 * exactly. That exact test against Zero is what guards normalization, projection and the angle
 * functions from a zero vector.
 */
namespace VALSANO.Reactor {
	public struct ksVector2 {
		////////////////////////////////////////////////////////////////
		//  Statics
		////////////////////////////////////////////////////////////////
		private static ksVector2 m_one = new ksVector2(1.0f, 1.0f);
		public static ksVector2 One { get { return m_one; } }
		private static ksVector2 m_zero = new ksVector2(0.0f, 0.0f);
		public static ksVector2 Zero { get { return m_zero; } }

		////////////////////////////////////////////////////////////////
		//  Fields
		////////////////////////////////////////////////////////////////
		private float m_x;
		private float m_y;

		////////////////////////////////////////////////////////////////
		//  Members
		////////////////////////////////////////////////////////////////
		public ksVector2(float x, float y) {
			m_x = x;
			m_y = y;
		}

		////////////////////////////////////////////////////////////////
		//  Conversions
		////////////////////////////////////////////////////////////////
		public static implicit operator float[](ksVector2 value) {
			return new float[] { value.X, value.Y };
		}
		/// <summary>
		/// A null array gives (0,0). Only the first two entries are copied: {3} gives (3,0) and
		/// extra entries are ignored.
		/// </summary>
		public static implicit operator ksVector2(float[] value) {
			ksVector2 result = new ksVector2();
			int count = value == null ? 0 : System.Math.Min(value.Length, 2);
			for(int i = 0; i < count; i++) {
				result[i] = value[i];
			}
			return result;
		}

		////////////////////////////////////////////////////////////////
		//  Interface
		////////////////////////////////////////////////////////////////
		public float X { get { return m_x; } set { m_x = value; } }
		public float Y { get { return m_y; } set { m_y = value; } }

		/// <summary>
		/// Index 0 is X and 1 is Y; any other index throws IndexOutOfRangeException, for both get
		/// and set.
		/// </summary>
		public float this[int index] {
			get {
				switch(index) {
					case 0: return m_x;
					case 1: return m_y;
				}
				throw new System.IndexOutOfRangeException("ksVector2 index " + index + " out of range.");
			}
			set {
				switch(index) {
					case 0: m_x = value; return;
					case 1: m_y = value; return;
				}
				throw new System.IndexOutOfRangeException("ksVector2 index " + index + " out of range.");
			}
		}

		public float Magnitude() { return (float)System.Math.Sqrt(MagnitudeSquared()); }
		public float MagnitudeSquared() { return X * X + Y * Y; }

		//	Port of http://answers.unity3d.com/questions/522417/how-exactly-does-vectornormalize-work.html
		public ksVector2 Normalized() {
			// Works on a copy, so the original is left as is; a zero vector stays zero.
			ksVector2 result = new ksVector2(X, Y);
			result.Normalize();
			return result;
		}
		public bool Normalize() {
			// A zero vector is left unchanged and reported as false.
			if(this == Zero) { return false; }

			float max = System.Math.Abs(X);
			float testVal = System.Math.Abs(Y);
			if(testVal > max) { max = testVal; }
			
			// Dividing by the larger absolute component first keeps both within -1 to 1, so the
			// sum of squares stays between 1 and 2 even for huge or tiny inputs. Example: (3,4)
			// becomes (0.75,1), length 1.25, result (0.6,0.8).
			X /= max; Y /= max; 
			float length = (float)System.Math.Sqrt(X * X + Y * Y);
			X /= length; Y /= length; 

			return true;
		}
		/// <summary>
		/// Shortens only vectors longer than maxMagnitude. Example: (6,8) clamped to 5 gives (3,4);
		/// (1,1) comes back unchanged.
		/// </summary>
		public ksVector2 Clamped(float maxMagnitude) { return Magnitude() > maxMagnitude ? Normalized() * maxMagnitude : this; }
		public void Clamp(float maxMagnitude) {
			if(Magnitude() > maxMagnitude) {
				Normalize();
				this = this * maxMagnitude;
			}
		}

		public float ToDegrees() { return ksRange.DegreesPerRadian * ToRadians(); }
		public float ToRadians() {
			float radians = (float)System.Math.Atan2(Y, X);
			// Atan2 returns -π to π, so adding a full turn to negative results gives a range from
			// 0 up to ksRange.TAU. A zero vector gives 0.
			return radians < 0.0f ? radians + ksRange.TAU : radians;
		}

		public static ksVector2 FromDegrees(float angle, float magnitude = 1.0f) { return FromRadians(angle * ksRange.RadiansPerDegree, magnitude); }
		public static ksVector2 FromRadians(float angle, float magnitude = 1.0f) {
			// The angle is wrapped first, so the quarter-turn tests and the quadrant flip below
			// compare against the wrapped value.
			angle = ksRange.Radians.Wrap(angle);

			const float halfPI = ksRange.HalfPI;
			const float fullCircle = ksRange.TAU;
			
			//	Special cases where tan is undefined
			if(angle == halfPI) { return new ksVector2(0.0f, magnitude); }
			if(angle == fullCircle - halfPI) { return new ksVector2(0.0f, -magnitude); }

			//	Perform calculation
			ksVector2 result = new ksVector2();
			// Example: angle 3π/4 gives tan -1, so (1,-1) normalizes to about (0.707,-0.707), and
			// the flip below turns it into (-0.707,0.707).
			float xy = (float)System.Math.Tan(angle);
			result.Y = xy;
			result.X = 1.0f;
			result.Normalize();
			//	X and Y end up in the range 1.0f to -1.0f.
			//	Since we can't detect the signage of the dividend in the above calculation,
			//		we use the angle to manually flip the sign as the angle transitions
			//		out of the quadrants where cos is negative.
			if(angle > halfPI && angle < halfPI + ksRange.PI) { result *= -1.0f; }

			// A negative magnitude points the result the opposite way.
			return result * magnitude;
		}

		public override string ToString() {
			return "(" + X + ", " + Y + ")";
		}
		public string ToString(string format) {
			return "(" + X.ToString(format) + ", " + Y.ToString(format) + ")";
		}
		public string ToString(System.IFormatProvider provider) {
			return "(" + X.ToString(provider) + ", " + Y.ToString(provider) + ")";
		}

		////////////////////////////////////////////////////////////////
		//  Utility Functions
		////////////////////////////////////////////////////////////////
		public static float DeltaDegrees(ksVector2 from, ksVector2 to) { return ksVector2.DeltaRadians(from, to) * ksRange.DegreesPerRadian; }
		/// <summary>
		/// Returns 0 when either vector is zero, because a zero vector has no direction.
		/// </summary>
		public static float DeltaRadians(ksVector2 from, ksVector2 to) {
			if(from == Zero || to == Zero) { return 0.0f; }
			return ksRange.Radians.Delta(from.ToRadians(), to.ToRadians());
		}
		public static float Dot(ksVector2 lhs, ksVector2 rhs) { return lhs.X * rhs.X + lhs.Y * rhs.Y; }

		public static ksVector2 Max(ksVector2 lhs, ksVector2 rhs) { return new ksVector2(System.Math.Max(lhs.X, rhs.X), System.Math.Max(lhs.Y, rhs.Y)); }
		public static ksVector2 Min(ksVector2 lhs, ksVector2 rhs) { return new ksVector2(System.Math.Min(lhs.X, rhs.X), System.Math.Min(lhs.Y, rhs.Y)); }

		/// <summary>
		/// A zero target gives Zero instead of dividing by zero. Example: (3,4) onto (2,0) has dot
		/// 6 over 4, so 1.5 times (2,0) is (3,0).
		/// </summary>
		public static ksVector2 Project(ksVector2 vector, ksVector2 target) { return target == Zero ? Zero : target * Dot(vector, target) / Dot(target, target); }
		public static ksVector2 Reflect(ksVector2 direction, ksVector2 normal) {
			float dot = Dot(direction, normal);
			// This is a true mirror only for a unit-length normal. Example: (1,-1) with normal
			// (0,1) gives (1,1).
			return direction - 2.0f * normal * dot;
		}
		public static ksVector2 Lerp(ksVector2 from, ksVector2 to, float t) {
			// t is not clamped, so values outside 0 to 1 extrapolate.
			return new ksVector2((1.0f - t) * from.X + t * to.X, (1.0f - t) * from.Y + t * to.Y);
		}
		public static ksVector2 Slerp(ksVector2 from, ksVector2 to, float t, bool lerpMagnitude = false) {
			// With a zero input there is no angle, so it falls back to Lerp or returns from
			// unchanged.
			if(from == Zero || to == Zero) { return lerpMagnitude ? Lerp(from, to, t) : from; }

			float angle = ksRange.Radians.Slerp(from.ToRadians(), to.ToRadians(), t);
			// Without lerpMagnitude the result keeps from's length and only its direction turns.
			float magnitude = lerpMagnitude ? (1.0f - t) * from.Magnitude() + t * to.Magnitude() : from.Magnitude();
			return FromRadians(angle, magnitude);
		}

		public static ksVector2 MoveTowards(ksVector2 start, ksVector2 target, float delta) {
			float remainder = (start - target).Magnitude();
			// When delta exceeds the remaining distance it returns the target exactly. If start
			// equals target, Normalized leaves zero, so start comes back.
			return delta > remainder ? new ksVector2(target.X, target.Y) : start + (target - start).Normalized() * delta;
		}

		public static ksVector2 Rotate(ksVector2 direction, float angle) { return RotateRadians(direction, angle * ksRange.RadiansPerDegree); }
		/// <summary>
		/// Keeps the input's length. A zero vector stays zero because its magnitude is 0. Rotate
		/// takes degrees, and ksTransform2D's space conversions call it.
		/// </summary>
		public static ksVector2 RotateRadians(ksVector2 direction, float angle) { return FromRadians(direction.ToRadians() + angle, direction.Magnitude()); }

		public static ksVector2 Scale(ksVector2 a, ksVector2 b) { return new ksVector2(a.X * b.X, a.Y * b.Y); }

		////////////////////////////////////////////////////////////////
		//  Operators
		////////////////////////////////////////////////////////////////
		public static ksVector2 operator -(ksVector2 lhs, ksVector2 rhs) { return new ksVector2(lhs.X - rhs.X, lhs.Y - rhs.Y); }
		public static ksVector2 operator -(ksVector2 v) { return new ksVector2(-v.X, -v.Y); }
		public static ksVector2 operator *(ksVector2 vector, float scale) { return new ksVector2(vector.X * scale, vector.Y * scale); }
		public static ksVector2 operator *(float scale, ksVector2 vector) { return new ksVector2(vector.X * scale, vector.Y * scale); }
		public static ksVector2 operator /(ksVector2 vector, float scale) { return new ksVector2(vector.X / scale, vector.Y / scale); }
		/// <summary>
		/// Divides number by each component, as in ToLocal's 1.0f / Scale.
		/// </summary>
		public static ksVector2 operator /(float number, ksVector2 vector) { return new ksVector2(number / vector.X, number / vector.Y); }
		public static ksVector2 operator +(ksVector2 lhs, ksVector2 rhs) { return new ksVector2(lhs.X + rhs.X, lhs.Y + rhs.Y); }
		
		/// <summary>
		/// Exact float comparison with no tolerance; a NaN component makes vectors unequal, even to
		/// themselves.
		/// </summary>
		public static bool operator ==(ksVector2 lhs, ksVector2 rhs) { return lhs.X == rhs.X && lhs.Y == rhs.Y; }
		public static bool operator !=(ksVector2 lhs, ksVector2 rhs) { return !(lhs == rhs); }
		public override bool Equals(object obj) {
			// Only a boxed ksVector2 can compare equal; any other type, including
			// UnityEngine.Vector2, gives false.
			return obj is ksVector2 ? this == (ksVector2)obj : false;
		}
		public bool Equals(ksVector2 other) {
			return this == other;
		}
		public override int GetHashCode() { return m_x.GetHashCode() * 7 + m_y.GetHashCode(); }

		////////////////////////////////////////////////////////////////
		//  Unity Conversions
		////////////////////////////////////////////////////////////////
		public static implicit operator UnityEngine.Vector2(ksVector2 value) {
			// The Unity conversions copy components and lose nothing.
			return new UnityEngine.Vector2(value.X, value.Y);
		}
		public static implicit operator ksVector2(UnityEngine.Vector2 value) {
			return new ksVector2(value.x, value.y);
		}

		////////////////////////////////////////////////////////////////
		//  Unity Operators
		////////////////////////////////////////////////////////////////
		public static ksVector2 operator +(ksVector2 lhs, UnityEngine.Vector2 rhs) { return lhs + (ksVector2)rhs; }
		public static UnityEngine.Vector2 operator +(UnityEngine.Vector2 rhs, ksVector2 lhs) { return lhs + rhs; }
		public static ksVector2 operator -(ksVector2 lhs, UnityEngine.Vector2 rhs) { return lhs - (ksVector2)rhs; }
		public static UnityEngine.Vector2 operator -(UnityEngine.Vector2 lhs, ksVector2 rhs) { return lhs - (UnityEngine.Vector2)rhs; }
		/// <summary>
		/// Comparison follows the left operand: a ksVector2 on the left compares exactly here. With
		/// a UnityEngine.Vector2 on the left, Unity's own operator is used, and it allows a small
		/// tolerance.
		/// </summary>
		public static bool operator ==(ksVector2 lhs, UnityEngine.Vector2 rhs) { return lhs == (ksVector2)rhs; }
		public static bool operator ==(UnityEngine.Vector2 lhs, ksVector2 rhs) { return lhs == (UnityEngine.Vector2)rhs; }
		public static bool operator !=(ksVector2 lhs, UnityEngine.Vector2 rhs) { return lhs != (ksVector2)rhs; }
		public static bool operator !=(UnityEngine.Vector2 lhs, ksVector2 rhs) { return lhs != (UnityEngine.Vector2)rhs; }
	}
}
