// Stand-in for the game engine's UnityEngine assembly. The engine is not rebuilt: this holds only
// the members the library calls, so that it builds and runs outside the engine.
using System;

namespace UnityEngine {
	public class Object {
	}

	public abstract class PropertyAttribute : Attribute {
	}

	public static class Mathf {
		public const float PI = (float)Math.PI;
	}

	public struct Vector2 {
		public float x;
		public float y;

		public static Vector2 zero { get { return new Vector2(0f, 0f); } }

		public Vector2(float x, float y) {
			this.x = x;
			this.y = y;
		}

		public float this[int index] {
			get {
				switch(index) {
					case 0: return x;
					case 1: return y;
				}
				throw new IndexOutOfRangeException("Invalid Vector2 index!");
			}
			set {
				switch(index) {
					case 0: x = value; return;
					case 1: y = value; return;
				}
				throw new IndexOutOfRangeException("Invalid Vector2 index!");
			}
		}

		public static Vector2 operator -(Vector2 a, Vector2 b) {
			return new Vector2(a.x - b.x, a.y - b.y);
		}

		/// <summary>
		/// Unity counts two Vector2s equal when they are approximately equal; this stub compares x
		/// and y exactly.
		/// </summary>
		public static bool operator ==(Vector2 a, Vector2 b) {
			return a.x == b.x && a.y == b.y;
		}

		public static bool operator !=(Vector2 a, Vector2 b) {
			return !(a == b);
		}

		public override bool Equals(object other) {
			return other is Vector2 && this == (Vector2)other;
		}

		public override int GetHashCode() {
			return x.GetHashCode() ^ (y.GetHashCode() << 2);
		}
	}

	public struct Vector3 {
		public float x;
		public float y;
		public float z;

		public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }

		public Vector3(float x, float y, float z) {
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public float this[int index] {
			get {
				switch(index) {
					case 0: return x;
					case 1: return y;
					case 2: return z;
				}
				throw new IndexOutOfRangeException("Invalid Vector3 index!");
			}
			set {
				switch(index) {
					case 0: x = value; return;
					case 1: y = value; return;
					case 2: z = value; return;
				}
				throw new IndexOutOfRangeException("Invalid Vector3 index!");
			}
		}

		public static Vector3 operator -(Vector3 a, Vector3 b) {
			return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
		}

		/// <summary>
		/// Unity's Vector3 == allows a small difference; this stub requires exact equality.
		/// </summary>
		public static bool operator ==(Vector3 a, Vector3 b) {
			return a.x == b.x && a.y == b.y && a.z == b.z;
		}

		public static bool operator !=(Vector3 a, Vector3 b) {
			return !(a == b);
		}

		public override bool Equals(object other) {
			return other is Vector3 && this == (Vector3)other;
		}

		public override int GetHashCode() {
			return x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
		}
	}

	public struct Quaternion {
		public float x;
		public float y;
		public float z;
		public float w;

		public static Quaternion identity { get { return new Quaternion(0f, 0f, 0f, 1f); } }

		public Quaternion(float x, float y, float z, float w) {
			this.x = x;
			this.y = y;
			this.z = z;
			this.w = w;
		}

		public float this[int index] {
			get {
				switch(index) {
					case 0: return x;
					case 1: return y;
					case 2: return z;
					case 3: return w;
				}
				throw new IndexOutOfRangeException("Invalid Quaternion index!");
			}
			set {
				switch(index) {
					case 0: x = value; return;
					case 1: y = value; return;
					case 2: z = value; return;
					case 3: w = value; return;
				}
				throw new IndexOutOfRangeException("Invalid Quaternion index!");
			}
		}

		public static Quaternion operator *(Quaternion a, Quaternion b) {
			return new Quaternion(
				a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
				a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
				a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
				a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
		}

		/// <summary>
		/// Unity counts quaternions equal when their dot product is within a small epsilon of one;
		/// this stub compares the four components exactly.
		/// </summary>
		public static bool operator ==(Quaternion a, Quaternion b) {
			return a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w;
		}

		public static bool operator !=(Quaternion a, Quaternion b) {
			return !(a == b);
		}

		public override bool Equals(object other) {
			return other is Quaternion && this == (Quaternion)other;
		}

		public override int GetHashCode() {
			return x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2) ^ (w.GetHashCode() >> 1);
		}
	}

	public struct Color {
		public float r;
		public float g;
		public float b;
		public float a;

		public static Color clear { get { return new Color(0f, 0f, 0f, 0f); } }

		public Color(float r, float g, float b, float a) {
			this.r = r;
			this.g = g;
			this.b = b;
			this.a = a;
		}

		public float this[int index] {
			get {
				switch(index) {
					case 0: return r;
					case 1: return g;
					case 2: return b;
					case 3: return a;
				}
				throw new IndexOutOfRangeException("Invalid Color index!");
			}
			set {
				switch(index) {
					case 0: r = value; return;
					case 1: g = value; return;
					case 2: b = value; return;
					case 3: a = value; return;
				}
				throw new IndexOutOfRangeException("Invalid Color index!");
			}
		}
	}

	public static class Debug {
		/// <summary>
		/// The context argument is ignored here, and the message goes to the console rather than to
		/// the Unity log.
		/// </summary>
		public static void Log(object message, Object context) {
			Console.WriteLine(message);
		}

		public static void LogWarning(object message, Object context) {
			Console.WriteLine(message);
		}

		public static void LogError(object message, Object context) {
			// Errors and exceptions go to standard error, while Log and LogWarning write to
			// standard output.
			Console.Error.WriteLine(message);
		}

		public static void LogException(Exception exception) {
			Console.Error.WriteLine(exception);
		}
	}
}
