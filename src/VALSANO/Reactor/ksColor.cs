/*
 * A four-float RGBA value with indexed access, component-wise add, subtract and scale, linear and
 * distance-limited blending, and implicit conversions to and from float arrays and
 * UnityEngine.Color. Lerp and MoveTowards are built only from the three operators, and the
 * float-array conversion fills a default color through the indexer.
 */
namespace VALSANO.Reactor {
	/// <summary>
	/// Plain value struct holding red, green, blue and alpha.
	/// </summary>
	public struct ksColor {
		////////////////////////////////////////////////////////////////
		//  Statics
		////////////////////////////////////////////////////////////////
		private static ksColor m_zero = new ksColor(0.0f, 0.0f, 0.0f, 0.0f);
		/// <summary>
		/// Returns a copy, as ksColor is a struct, so changing the result leaves the shared zero as
		/// it was; it equals default(ksColor).
		/// </summary>
		public static ksColor Zero { get { return m_zero; } }

		////////////////////////////////////////////////////////////////
		//  Fields
		////////////////////////////////////////////////////////////////
		private float m_r;
		private float m_g;
		private float m_b;
		private float m_a;

		////////////////////////////////////////////////////////////////
		//  Members
		////////////////////////////////////////////////////////////////
		public ksColor(float r, float g, float b, float a) {
			m_r = r;
			m_g = g;
			m_b = b;
			m_a = a;
		}

		////////////////////////////////////////////////////////////////
		//  Conversions
		////////////////////////////////////////////////////////////////
		public static implicit operator float[](ksColor value) {
			// Components go out in indexer order, R at 0 through A at 3, as a new four-element
			// array.
			return new float[] { value.R, value.G, value.B, value.A };
		}
		public static implicit operator ksColor(float[] value) {
			ksColor result = new ksColor();
			// A null array gives all zeros, a short one leaves the missing components at zero and
			// a longer one has its extra elements ignored: {1, 0.5} gives (1, 0.5, 0, 0).
			int count = value == null ? 0 : System.Math.Min(value.Length, 4);
			for(int i = 0; i < count; i++) {
				result[i] = value[i];
			}
			return result;
		}

		////////////////////////////////////////////////////////////////
		//  Interface
		////////////////////////////////////////////////////////////////
		public float R { get { return m_r; } set { m_r = value; } }
		public float G { get { return m_g; } set { m_g = value; } }
		public float B { get { return m_b; } set { m_b = value; } }
		public float A { get { return m_a; } set { m_a = value; } }

		/// <summary>
		/// Index 0 is R, 1 is G, 2 is B and 3 is A; any other index throws IndexOutOfRangeException
		/// on both get and set.
		/// </summary>
		public float this[int index] {
			get {
				switch(index) {
					case 0: return m_r;
					case 1: return m_g;
					case 2: return m_b;
					case 3: return m_a;
				}
				throw new System.IndexOutOfRangeException("ksColor index " + index + " out of range.");
			}
			set {
				switch(index) {
					case 0: m_r = value; return;
					case 1: m_g = value; return;
					case 2: m_b = value; return;
					case 3: m_a = value; return;
				}
				throw new System.IndexOutOfRangeException("ksColor index " + index + " out of range.");
			}
		}

		public override string ToString() {
			return "(" + R + ", " + G + ", " + B + ", " + A + ")";
		}

		////////////////////////////////////////////////////////////////
		//  Utility Functions
		////////////////////////////////////////////////////////////////
		public static ksColor Lerp(ksColor from, ksColor to, float t) {
			// t is not clamped: 0 gives from, 1 gives to, t above 1 runs past to, and from
			// (0,0,0,0) to (1,1,1,1) at t 0.25 gives 0.25 in each component.
			return from + (to - from) * t;
		}

		/// <summary>
		/// Moves by at most delta, measured as the distance over all four components.
		/// </summary>
		public static ksColor MoveTowards(ksColor start, ksColor target, float delta) {
			ksColor difference = target - start;
			float remainder = (float)System.Math.Sqrt(difference.R * difference.R + difference.G * difference.G
				+ difference.B * difference.B + difference.A * difference.A);
			// A delta at or past the remaining distance returns target exactly, which for equal
			// colors and a delta of zero or more also avoids dividing by a zero remainder;
			// otherwise the difference is scaled to length delta, so from (0,0,0,0) to (3,4,0,0)
			// with delta 1 the remainder is 5 and the result is (0.6, 0.8, 0, 0).
			return delta >= remainder ? target : start + difference * (delta / remainder);
		}

		////////////////////////////////////////////////////////////////
		//  Operators
		////////////////////////////////////////////////////////////////
		public static ksColor operator +(ksColor lhs, ksColor rhs) { return new ksColor(lhs.R + rhs.R, lhs.G + rhs.G, lhs.B + rhs.B, lhs.A + rhs.A); }
		public static ksColor operator -(ksColor lhs, ksColor rhs) { return new ksColor(lhs.R - rhs.R, lhs.G - rhs.G, lhs.B - rhs.B, lhs.A - rhs.A); }
		public static ksColor operator *(ksColor color, float scale) { return new ksColor(color.R * scale, color.G * scale, color.B * scale, color.A * scale); }

		////////////////////////////////////////////////////////////////
		//  Unity Conversions
		////////////////////////////////////////////////////////////////
		public static implicit operator UnityEngine.Color(ksColor value) {
			// Both Unity conversions copy the components one for one, with no clamping.
			return new UnityEngine.Color(value.R, value.G, value.B, value.A);
		}
		public static implicit operator ksColor(UnityEngine.Color value) {
			return new ksColor(value.r, value.g, value.b, value.a);
		}
	}
}
