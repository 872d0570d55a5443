/*
 * A mutable 3D float vector, the counterpart of ksVector2, with the same conversions and exact
 * equality. It adds cross products, orthonormalization and unit axis vectors. Angles here are
 * unsigned angles between two vectors, not headings. DeltaRadians finds them from chord lengths;
 * Slerp builds on DeltaRadians, and RotateTowardsRadians builds on both. Normalize uses the same
 * max-component scaling as the 2D version.
 */
namespace VALSANO.Reactor {
	public struct ksVector3 {
		////////////////////////////////////////////////////////////////
		//  Statics
		////////////////////////////////////////////////////////////////
		private static ksVector3 m_one = new ksVector3(1.0f, 1.0f, 1.0f);
		public static ksVector3 One { get { return m_one; } }
		private static ksVector3 m_zero = new ksVector3(0.0f, 0.0f, 0.0f);
		public static ksVector3 Zero { get { return m_zero; } }
		
		/// <summary>
		/// Forward is +Z, Up is +Y and Right is +X; Backwards, Down and Left are negated on each
		/// read.
		/// </summary>
		private static ksVector3 m_forward = new ksVector3(0.0f, 0.0f, 1.0f);
		public static ksVector3 Forward { get { return m_forward; } }
		private static ksVector3 m_up = new ksVector3(0.0f, 1.0f, 0.0f);
		public static ksVector3 Up { get { return m_up; } }
		/// <summary>
		/// Unlike the other static fields this one is public and writable. Assigning to it changes
		/// what Right and Left return, and the X axis ksTransform2D rotates to find its heading.
		/// </summary>
		public static ksVector3 m_right = new ksVector3(1.0f, 0.0f, 0.0f);
		public static ksVector3 Right { get { return m_right; } }

		public static ksVector3 Backwards { get { return -m_forward; } }
		public static ksVector3 Down { get { return -m_up; } }
		public static ksVector3 Left { get { return -m_right; } }

		////////////////////////////////////////////////////////////////
		//  Fields
		////////////////////////////////////////////////////////////////
		private float m_x;
		private float m_y;
		private float m_z;

		////////////////////////////////////////////////////////////////
		//  Members
		////////////////////////////////////////////////////////////////
		public ksVector3(float x, float y) {
			m_x = x;
			m_y = y;
			m_z = 0.0f;
		}
		public ksVector3(float x, float y, float z) {
			m_x = x;
			m_y = y;
			m_z = z;
		}

		////////////////////////////////////////////////////////////////
		//  Conversions
		////////////////////////////////////////////////////////////////
		public static implicit operator float[](ksVector3 value) {
			return new float[] { value.X, value.Y, value.Z };
		}
		/// <summary>
		/// A null array gives (0,0,0); up to three leading entries are copied.
		/// </summary>
		public static implicit operator ksVector3(float[] value) {
			ksVector3 result = new ksVector3();
			int count = value == null ? 0 : System.Math.Min(value.Length, 3);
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
		public float Z { get { return m_z; } set { m_z = value; } }

		/// <summary>
		/// Indices 0, 1 and 2 map to X, Y and Z; anything else throws IndexOutOfRangeException.
		/// </summary>
		public float this[int index] {
			get {
				switch(index) {
					case 0: return m_x;
					case 1: return m_y;
					case 2: return m_z;
				}
				throw new System.IndexOutOfRangeException("ksVector3 index " + index + " out of range.");
			}
			set {
				switch(index) {
					case 0: m_x = value; return;
					case 1: m_y = value; return;
					case 2: m_z = value; return;
				}
				throw new System.IndexOutOfRangeException("ksVector3 index " + index + " out of range.");
			}
		}
		
		public float Magnitude() { return (float)System.Math.Sqrt(MagnitudeSquared()); }
		public float MagnitudeSquared() { return X * X + Y * Y + Z * Z; }

		//	Port of http://answers.unity3d.com/questions/522417/how-exactly-does-vectornormalize-work.html
		public ksVector3 Normalized() {
			ksVector3 result = new ksVector3(X, Y, Z);
			result.Normalize();
			return result;
		}
		public bool Normalize() {
			if(this == Zero) { return false; }

			float max = System.Math.Abs(X);
			float testVal = System.Math.Abs(Y);
			if(testVal > max) { max = testVal; }
			testVal = System.Math.Abs(Z);
			if(testVal > max) { max = testVal; }
			
			// Example: (0,3,4) divided by 4 is (0,0.75,1), length 1.25, result (0,0.6,0.8).
			X /= max; Y /= max; Z /= max;
			float length = (float)System.Math.Sqrt(X * X + Y * Y + Z * Z);
			X /= length; Y /= length; Z /= length;

			return true;
		}
		/// <summary>
		/// Only vectors longer than maxMagnitude are shortened; shorter ones come back unchanged.
		/// </summary>
		public ksVector3 Clamped(float maxMagnitude) { return Magnitude() > maxMagnitude ? Normalized() * maxMagnitude : this; }
		public void Clamp(float maxMagnitude) {
			if(Magnitude() > maxMagnitude) {
				Normalize();
				this = this * maxMagnitude;
			}
		}
		
		public override string ToString() {
			return "(" + X + ", " + Y + ", " + Z + ")";
		}
		public string ToString(string format) {
			return "(" + X.ToString(format) + ", " + Y.ToString(format) + ", " + Z.ToString(format) + ")";
		}
		public string ToString(System.IFormatProvider provider) {
			return "(" + X.ToString(provider) + ", " + Y.ToString(provider) + ", " + Z.ToString(provider) + ")";
		}

		////////////////////////////////////////////////////////////////
		//  Utility Functions
		////////////////////////////////////////////////////////////////
		public static float DeltaDegrees(ksVector3 from, ksVector3 to) { return (float)(ksVector3.DeltaRadians(from, to) * ksRange.DegreesPerRadian); }
		public static float DeltaRadians(ksVector3 from, ksVector3 to) {
			// from and to are copies, so normalizing them leaves the caller's vectors untouched.
			// Either input being zero gives 0.
			if(!from.Normalize() || !to.Normalize()) { return 0.0f; }
			// For an obtuse angle it measures the chord from -from to to, which gives π minus the
			// angle. This keeps the arcsine argument below about 0.71.
			if(Dot(from, to) < 0.0f) {
				return ksRange.PI - 2.0f * (float)System.Math.Asin(((-from - to).Magnitude() / 2.0f));
			}
			// For unit vectors the chord length is 2·sin(θ/2), so θ = 2·asin(chord/2). Example:
			// (1,0,0) and (0,1,0) have chord √2, so θ = π/2. Results range from 0 to π and carry
			// no sign.
			return 2.0f * (float)System.Math.Asin((from - to).Magnitude() / 2.0f);
		}
		public static float Dot(ksVector3 lhs, ksVector3 rhs) { return lhs.X * rhs.X + lhs.Y * rhs.Y + lhs.Z * rhs.Z; }
		/// <summary>
		/// Right-handed: Cross(Right, Up) gives (0,0,1), which is Forward.
		/// </summary>
		public static ksVector3 Cross(ksVector3 lhs, ksVector3 rhs) { return new ksVector3(lhs.Y * rhs.Z - lhs.Z * rhs.Y, lhs.Z * rhs.X - lhs.X * rhs.Z, lhs.X * rhs.Y - lhs.Y * rhs.X); }

		public static ksVector3 Max(ksVector3 lhs, ksVector3 rhs) { return new ksVector3(System.Math.Max(lhs.X, rhs.X), System.Math.Max(lhs.Y, rhs.Y), System.Math.Max(lhs.Z, rhs.Z)); }
		public static ksVector3 Min(ksVector3 lhs, ksVector3 rhs) { return new ksVector3(System.Math.Min(lhs.X, rhs.X), System.Math.Min(lhs.Y, rhs.Y), System.Math.Min(lhs.Z, rhs.Z)); }

		/// <summary>
		/// Changes both arguments in place. Example: normal (0,2,0) and tangent (1,1,0) give
		/// binormal (0,0,-1), then tangent (1,0,0), and normal becomes (0,1,0). A tangent parallel
		/// to the normal gives a zero binormal, so the tangent becomes zero.
		/// </summary>
		public static void OrthoNormalize(ref ksVector3 normal, ref ksVector3 tangent) {
			normal.Normalize();
			ksVector3 binormal = ksVector3.Cross(normal, tangent);
			// Binormal cross normal lies in the plane of normal and tangent, on the side of the
			// original tangent.
			tangent = ksVector3.Cross(binormal, normal);
			tangent.Normalize();
		}
		/// <summary>
		/// Returns Zero for a zero target rather than dividing by zero.
		/// </summary>
		public static ksVector3 Project(ksVector3 vector, ksVector3 target) { return target == Zero ? Zero : target * Dot(vector, target) / Dot(target, target); }
		public static ksVector3 Reflect(ksVector3 direction, ksVector3 normal) {
			float dot = Dot(direction, normal);
			// A true mirror only when normal has unit length.
			return direction - 2.0f * normal * dot;
		}
		public static ksVector3 Lerp(ksVector3 from, ksVector3 to, float t) {
			// t is not clamped, so values outside 0 to 1 extrapolate.
			return new ksVector3((1.0f - t) * from.X + t * to.X, (1.0f - t) * from.Y + t * to.Y, (1.0f - t) * from.Z + t * to.Z);
		}

		public static ksVector3 Slerp(ksVector3 from, ksVector3 to, float t, bool lerpMagnitude = false) {
			ksVector3 fromNormal = from.Normalized();
			ksVector3 toNormal = to.Normalized();
			float angle = ksVector3.DeltaRadians(fromNormal, toNormal);
			// Zero inputs also end here, because DeltaRadians returns 0 for them.
			if(angle == 0.0f) { return lerpMagnitude ? Lerp(from, to, t) : from; }

			// Weights the unit vectors so the result stays on the arc between them. Example:
			// (1,0,0) to (0,1,0) at t 0.5 gives about (0.707,0.707,0).
			ksVector3 result = (float)(System.Math.Sin((1.0f - t) * angle) / System.Math.Sin(angle)) * fromNormal
				+ (float)(System.Math.Sin(t * angle) / System.Math.Sin(angle)) * toNormal;
			float magnitude = lerpMagnitude ? (1.0f - t) * from.Magnitude() + t * to.Magnitude() : from.Magnitude();
			return result * magnitude;
		}

		public static ksVector3 MoveTowards(ksVector3 start, ksVector3 target, float delta) {
			float remainder = (start - target).Magnitude();
			// Returns a copy of target once delta exceeds the remaining distance; equal points
			// return start.
			return delta > remainder ? new ksVector3(target.X, target.Y, target.Z) : start + (target - start).Normalized() * delta;
		}
		
		/// <summary>
		/// Converts degrees and passes on.
		/// </summary>
		public static ksVector3 RotateTowards(ksVector3 vector, ksVector3 direction, float deltaDegrees) { return RotateTowardsRadians(vector, direction, deltaDegrees * ksRange.RadiansPerDegree); }
		public static ksVector3 RotateTowardsRadians(ksVector3 vector, ksVector3 direction, float deltaRadians) {
			if(deltaRadians == 0.0f) { return vector; }

			// This angle is always zero or positive, so the sign of t comes only from
			// deltaRadians.
			float angle = DeltaRadians(vector, direction);

			// Example: (1,0,0) toward (0,1,0) by π/4 gives t 0.5 and about (0.707,0.707,0).
			// Parallel vectors give an infinite t: positive returns direction, and negative slerps
			// at -1, which returns vector.
			float t = deltaRadians / angle;
			// Any t of 1 or more returns direction itself, at direction's own length. Otherwise
			// Slerp keeps vector's length. A negative t turns away from direction and is capped at
			// -1.
			return t < 0.0f ? t <= -1.0f ? Slerp(vector, direction, -1.0f) : Slerp(vector, direction, t) : t >= 1.0f ? direction : Slerp(vector, direction, t);
		}

		public static ksVector3 Scale(ksVector3 a, ksVector3 b) { return new ksVector3(a.X * b.X, a.Y * b.Y, a.Z * b.Z); }

		////////////////////////////////////////////////////////////////
		//  Operators
		////////////////////////////////////////////////////////////////
		public static ksVector3 operator -(ksVector3 lhs, ksVector3 rhs) { return new ksVector3(lhs.X - rhs.X, lhs.Y - rhs.Y, lhs.Z - rhs.Z); }
		public static ksVector3 operator -(ksVector3 v) { return new ksVector3(-v.X, -v.Y, -v.Z); }
		public static ksVector3 operator *(ksVector3 vector, float scale) { return new ksVector3(vector.X * scale, vector.Y * scale, vector.Z * scale); }
		public static ksVector3 operator *(float scale, ksVector3 vector) { return new ksVector3(vector.X * scale, vector.Y * scale, vector.Z * scale); }
		public static ksVector3 operator /(ksVector3 vector, float scale) { return new ksVector3(vector.X / scale, vector.Y / scale, vector.Z / scale); }
		/// <summary>
		/// Divides number by each component separately.
		/// </summary>
		public static ksVector3 operator /(float number, ksVector3 vector) { return new ksVector3(number / vector.X, number / vector.Y, number / vector.Z); }
		public static ksVector3 operator +(ksVector3 lhs, ksVector3 rhs) { return new ksVector3(lhs.X + rhs.X, lhs.Y + rhs.Y, lhs.Z + rhs.Z); }

		/// <summary>
		/// Exact component comparison with no tolerance.
		/// </summary>
		public static bool operator ==(ksVector3 lhs, ksVector3 rhs) { return lhs.X == rhs.X && lhs.Y == rhs.Y && lhs.Z == rhs.Z; }
		public static bool operator !=(ksVector3 lhs, ksVector3 rhs) { return !(lhs == rhs); }
		public override bool Equals(object obj) {
			return obj is ksVector3 ? this == (ksVector3)obj : false;
		}
		public bool Equals(ksVector3 other) {
			return this == other;
		}
		/// <summary>
		/// Built from the same three components that == compares.
		/// </summary>
		public override int GetHashCode() { return (m_x.GetHashCode() * 7 + m_y.GetHashCode()) * 7 + m_z.GetHashCode(); }
		
		////////////////////////////////////////////////////////////////
		//  Unity Conversions
		////////////////////////////////////////////////////////////////
		public static implicit operator UnityEngine.Vector3(ksVector3 value) {
			// The Unity conversions copy all three components.
			return new UnityEngine.Vector3(value.X, value.Y, value.Z);
		}
		public static implicit operator ksVector3(UnityEngine.Vector3 value) {
			return new ksVector3(value.x, value.y, value.z);
		}

		////////////////////////////////////////////////////////////////
		//  Unity Operators
		////////////////////////////////////////////////////////////////
		public static ksVector3 operator +(ksVector3 lhs, UnityEngine.Vector3 rhs) { return lhs + (ksVector3)rhs; }
		public static UnityEngine.Vector3 operator +(UnityEngine.Vector3 rhs, ksVector3 lhs) { return lhs + rhs; }
		public static ksVector3 operator -(ksVector3 lhs, UnityEngine.Vector3 rhs) { return lhs - (ksVector3)rhs; }
		public static UnityEngine.Vector3 operator -(UnityEngine.Vector3 lhs, ksVector3 rhs) { return lhs - (UnityEngine.Vector3)rhs; }
		/// <summary>
		/// As in the 2D type, the left operand decides: a ksVector3 on the left compares exactly,
		/// while a UnityEngine.Vector3 on the left uses Unity's tolerant operator.
		/// </summary>
		public static bool operator ==(ksVector3 lhs, UnityEngine.Vector3 rhs) { return lhs == (ksVector3)rhs; }
		public static bool operator ==(UnityEngine.Vector3 lhs, ksVector3 rhs) { return lhs == (UnityEngine.Vector3)rhs; }
		public static bool operator !=(ksVector3 lhs, UnityEngine.Vector3 rhs) { return lhs != (ksVector3)rhs; }
		public static bool operator !=(UnityEngine.Vector3 lhs, ksVector3 rhs) { return lhs != (UnityEngine.Vector3)rhs; }
	}
}
