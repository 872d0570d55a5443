using System;

namespace VALSANO.Reactor
{
	/// <summary>
	/// Class to represent quaternion values.
	/// </summary>
	public struct ksQuaternion
	{
		/// <summary>
		/// Gets the identity quaternion (0, 0, 0, 1).
		/// </summary>
		public static ksQuaternion Identity
		{
			get { return m_identity; }
		}
		
		/// <summary>
		/// The x component of the quaternion.
		/// </summary>
		public float X
		{
			get { return m_x; }
			set { m_x = value; }
		}
		
		/// <summary>
		/// The y component of the quaternion.
		/// </summary>
		public float Y
		{
			get { return m_y; }
			set { m_y = value; }
		}
		
		/// <summary>
		/// The z component of the quaternion.
		/// </summary>
		public float Z
		{
			get { return m_z; }
			set { m_z = value; }
		}
		
		/// <summary>
		/// The w component of the quaternion.
		/// </summary>
		public float W
		{
			get { return m_w; }
			set { m_w = value; }
		}

		/// <summary>
		/// Accesses the <see cref="ksQuaternion" /> with the specified index. 0 = x, 1 = y , 2 = z, 3 = w.
		/// </summary>
		/// <param name="index">Index.</param>
		/// <exception cref="IndexOutOfRangeException">If 
		/// index is outside of 0-3 bounds.</exception>
		public float this[int index]
		{
			get
			{
				switch (index)
				{
				case 0:
					return m_x;
				case 1:
					return m_y;
				case 2:
					return m_z;
				case 3:
					return m_w;
				default:
					throw new IndexOutOfRangeException("ksQuaternion index " + index + " out of range.");
				}
			}
			
			set
			{
				switch (index)
				{
				case 0:
					m_x = value;
					break;
				case 1:
					m_y = value;
					break;
				case 2:
					m_z = value;
					break;
				case 3:
					m_w = value;
					break;
				default:
					throw new IndexOutOfRangeException("ksQuaternion index " + index + " out of range.");
				}
			}
		}
				
		/// <summary>
		/// Initializes a new instance of the <see cref="ksQuaternion" /> struct.
		/// </summary>
		/// <param name="x">X component of quaternion.</param>
		/// <param name="y">Y component of quaternion.</param>
		/// <param name="z">Z component of quaternion.</param>
		/// <param name="w">W component of quaternion.</param>
		public ksQuaternion(float x, float y, float z, float w)
		
		{
			m_x = x;
			m_y = y;
			m_z = z;
			m_w = w;
		}
		
		/// <summary>
		/// Convert quaternion to float array.
		/// </summary>
		/// <param name="value">The quaternion.</param>
		/// <returns>The converted value.</returns>
		public static implicit operator float[](ksQuaternion value)
		{
			return new float[] { value.X, value.Y, value.Z, value.W };
		}

		/// <summary>
		/// Convert float array to quaternion.
		/// </summary>
		/// <param name="value">The data (expects >= 4 length).</param>
		/// <returns>A quaternion.</returns>
		public static implicit operator ksQuaternion(float[] value)
		{
			// A null array converts to identity, not to an all-zero quaternion.
			if (value == null)
			{
				return ksQuaternion.Identity;
			}
			
			ksQuaternion q = default(ksQuaternion);
			
			// Missing trailing components stay 0; extra elements beyond four are ignored. For
			// example {1, 2} gives (1, 2, 0, 0).
			int c = Math.Min(value.Length, 4);
			for (int i = 0; i < c; ++i)
			{
				q[i] = value[i];
			}
			
			return q;
		}

		/// <summary>
		/// Gets the first non zero component sign that's found.
		/// </summary>
		internal bool GetFirstNonZeroComponentSign()
		{
			// Components are checked in x, y, z, w order; an all-zero quaternion logs a warning
			// and counts as positive.
			for (int i = 0; i < 4; ++i)
			{
				if (this[i] != 0)
				{
					return this[i] > 0;
				}
			}

			ksLog.Warning("ksQuaternion", "Quaternion has all 0 values.");

			return true;
		}

		/// <summary>
		/// Normalize the quaternion.
		/// </summary>
		public void Normalize()
		{
			this = Normalized(this);
		}

		/// <summary>
		/// Returns the inverse quaternion.
		/// </summary>
		public ksQuaternion Inverse()
		{
			ksQuaternion result = default(ksQuaternion);
			// This is the squared length, so the result is the inverse even for a quaternion that
			// is not unit; a zero quaternion yields infinities or NaN.
			float len = X * X + Y * Y + Z * Z + W * W;
			float invLen = 1.0f / len;
			result.X = -X * invLen;
			result.Y = -Y * invLen;
			result.Z = -Z * invLen;
			result.W = W * invLen;
			return result;
		}

		/// <summary>
		/// Invert the quaternion.
		/// </summary>
		public void Invert()
		{
			this = Inverse();
		}

		/// <summary>
		/// Converts to euler angles.
		/// </summary>
		/// <returns>Euler angles.</returns>
		public ksVector3 ToEuler()
		{
			return ToEulerRadians() * ksMathConstants.FRADIANS_TO_DEGREES;
		}
		
		/// <summary>
		/// Converts to euler angles in radians.
		/// </summary>
		/// <returns>Euler angles in radians.</returns>
		public ksVector3 ToEulerRadians()
		{
			float xSquared = X * X;
			float ySquared = Y * Y;
			float zSquared = Z * Z;
			
			// The pitch term is clamped near the poles: beyond ±0.999 the pitch is taken as ±90
			// degrees, roll is set to 0 and all the rotation goes into yaw.
			float test = 2.0f * (W * X - Y * Z);
			
			// North Pole
			if (test > k_tolerance)
			{
				return new ksVector3((float)(Math.PI / 2.0f), (float)(2.0f * Math.Atan2(Y, W)), 0f);
			}
			
			// South Pole
			if (test < -k_tolerance)
			{
				return new ksVector3((float)(-Math.PI / 2.0f), (float)(2.0 * Math.Atan2(Y, W)), 0f);
			}
			
			// Default
			return new ksVector3((float)(Math.Asin(test)),
				(float)(Math.Atan2(2f * (W * Y + X * Z), 1f - 2f * (xSquared + ySquared))),
			    (float)(Math.Atan2(2f * (W * Z + X * Y), 1f - 2f * (xSquared + zSquared))));
		}

		/// <summary>
		/// Creates a quaternion from euler angles.
		/// </summary>
		/// <returns>A quaternion.</returns>
		/// <param name="euler">Values representing euler angles.</param>
		public static ksQuaternion FromEuler(ksVector3 euler)
		{
			return FromEulerRadians(euler * ksMathConstants.FDEGREES_TO_RADIANS);
		}

		/// <summary>
		/// Creates a quaternion from euler angles in radians.
		/// </summary>
		/// <returns>A quaternion.</returns>
		/// <param name="euler">Vector containing euler angles in radians.</param>
		public static ksQuaternion FromEulerRadians(ksVector3 euler)
		{
			ksQuaternion q = default(ksQuaternion);

			// YZX (heading followed by attitude followed by bank).
			float yaw = euler.X * 0.5f;
			float pitch = euler.Y * 0.5f;
			float roll = euler.Z * 0.5f;
			 
			double x = Math.Sin(yaw);
			double w = Math.Cos(yaw);
			double y = Math.Sin(pitch);
			double s = Math.Cos(pitch);
			double z = Math.Sin(roll);
			double v = Math.Cos(roll);
			 
			q.X = (float)(x * s * v + w * y * z);
			q.Y = (float)(w * y * v - x * s * z);
			q.Z = (float)(w * s * z - x * y * v);
			q.W = (float)(w * s * v + x * y * z);

			return q;
		}
		
		/// <summary>
		/// Converts to axis angle.
		/// </summary>
		/// <param name="axis">Axis.</param>
		/// <param name="angle">Angle.</param>
		public void ToAxisAngle(out ksVector3 axis, out float angle)
		{
			ToAxisAngleRadians(out axis, out angle);
			angle *= ksMathConstants.FRADIANS_TO_DEGREES;
		}
		
		/// <summary>
		/// Converts to axis angle.
		/// </summary>
		/// <param name="axis">Axis.</param>
		/// <param name="angle">Angle in radians.</param>
		public void ToAxisAngleRadians(out ksVector3 axis, out float angle)
		{
			// A quaternion with zero vector part has no defined axis, so the X axis is returned.
			if ((X == 0f) && (Y == 0f) && (Z == 0f))
			{
				axis = new ksVector3(1f, 0f, 0f);
			}
			else
			{
				ksVector3 v = new ksVector3(X, Y, Z);
				v.Normalize();

				axis = v;
			}
			
			double length = Math.Sqrt(X * X + Y * Y + Z * Z);
			double w = W;

			// Rescaling by the largest vector component keeps the length finite when squaring
			// overflows; the angle depends only on ratios, so it stays the same.
			if (length > double.MaxValue) 
			{
				double largest = Math.Max(Math.Abs(X), Math.Max(Math.Abs(Y), Math.Abs(Z)));
				double scaledX = X / largest;
				double scaledY = Y / largest;
				double scaledZ = Z / largest;

				length = Math.Sqrt((scaledX * scaledX) + (scaledY * scaledY) + (scaledZ * scaledZ));
				w = W / largest;
			}


			// Atan2 of the vector length and w gives half the angle; doubling it and wrapping the
			// result keeps the angle within (-π, π].
			angle = ((float)Math.Atan2(length, w)) * 2.0f;
			if (angle > Math.PI)
			{
				angle = angle - ksMathConstants.FTWO_PI;
			}
			else if (angle <= -Math.PI)
			{
				angle = angle + ksMathConstants.FTWO_PI;
			}
		}
		
		/// <summary>
		/// Creates a quaternion from axis angle.
		/// </summary>
		/// <returns>A quaternion.</returns>
		/// <param name="axis">Axis.</param>
		/// <param name="angle">Angle.</param>
		public static ksQuaternion FromAxisAngle(ksVector3 axis, float angle)
		{
			angle *= ksMathConstants.FDEGREES_TO_RADIANS;
			return FromAxisAngleRadians(axis, angle);
		}
		
		/// <summary>
		/// Creates a quaternion from axis angle.
		/// </summary>
		/// <returns>A quaternion.</returns>
		/// <param name="axis">Axis.</param>
		/// <param name="angle">Angle in radians.</param>
		public static ksQuaternion FromAxisAngleRadians(ksVector3 axis, float angle)
		{
			// A zero axis cannot be normalized, so this throws instead of returning NaN.
			if (axis.MagnitudeSquared() == 0f)
			{
				throw new InvalidOperationException("axis cannot be 0 vector");
			}
			
			axis.Normalize();
			// The axis is scaled by sin(angle/2) and w is cos(angle/2). For example 180 degrees
			// about Y gives (0, 1, 0, 0).
			ksVector3 n = axis * (float)Math.Sin(0.5 * (angle));
			return Normalized(new ksQuaternion(n.X, n.Y, n.Z, (float)(Math.Cos(0.5 * (angle)))));
		}

		/// <summary>
		/// Converts to angular displacement.
		/// </summary>
		/// <returns>Angular displacement.</returns>
		public ksVector3 ToAngularDisplacement()
		{
			return AngularDisplacement(ksQuaternion.Identity, this);
		}

		/// <summary>
		/// Converts to angular displacement in radians.
		/// </summary>
		/// <returns>Angular displacement in radians.</returns>
		public ksVector3 ToAngularDisplacementRadians()
		{
			return AngularDisplacementRadians(ksQuaternion.Identity, this);
		}
		
		/// <summary>
		/// Creates a quaternion from angular displacement.
		/// </summary>
		/// <returns>A quaternion.</returns>
		/// <param name="angularDisplacement">Angular displacement.</param>
		public static ksQuaternion FromAngularDisplacement(ksVector3 angularDisplacement)
		{
			return AddAngularDisplacement(ksQuaternion.Identity, angularDisplacement);
		}
		
		/// <summary>
		/// Creates a quaternion from angular displacement.
		/// </summary>
		/// <returns>A quaternion.</returns>
		/// <param name="angularDisplacement">Angular displacement in radians.</param>
		public static ksQuaternion FromAngularDisplacementRadians(ksVector3 angularDisplacement)
		{
			return AddAngularDisplacementRadians(ksQuaternion.Identity, angularDisplacement);
		}
		
		/// <summary>
		/// Creates a quaternion from a vector with a suggested up vector of (0, 1, 0).
		/// </summary>
		/// <returns>A quaternion based on the forward vector.</returns>
		/// <param name="forward">The forward vector.</param>
		public static ksQuaternion FromDirection(ksVector3 forward)
		{
			return FromDirection(forward, ksVector3.Up);
		}
		
		/// <summary>
		/// Creates a quaternion from a vector.
		/// </summary>
		/// <returns>A quaternion based on the forward vector.</returns>
		/// <param name="forward">The forward vector.</param>
		/// <param name="up">The up vector.</param>
		public static ksQuaternion FromDirection(ksVector3 forward, ksVector3 up)
		{
			forward.Normalize();
			up.Normalize();
			
			// After orthonormalizing, forward, up and right form the columns of a rotation matrix:
			// right is column 0, up is column 1, forward is column 2.
			ksVector3.OrthoNormalize(ref forward, ref up);
			ksVector3 right = ksVector3.Cross(up, forward);
			right.Normalize();
			float root, x, y, z;
			
			x = right.X;
			y = right.Y;
			z = right.Z;
			
			float m01 = up.X;
			float m11 = up.Y;
			float m21 = up.Z;
			
			float m02 = forward.X;
			float m12 = forward.Y;
			float m22 = forward.Z;
			
			ksQuaternion quaternion = default(ksQuaternion);
			
			// The branches pick the largest diagonal term so the square root stays well away from
			// zero. The branch formulas depend on this column layout, so moving a column changes
			// the resulting rotation.
			float diag = x + m11 + m22;
			if (diag > 0f)
			{
				root = (float)Math.Sqrt((diag + 1.0f));
				quaternion.Z = root * 0.5f;
				root = 0.5f / root;
				quaternion.X = (m02 - z) * root;
				quaternion.Y = (m12 - m21) * root;
				quaternion.W = (m01 - y) * root;
				return quaternion;
			}
			
			if ((x >= m11) && (x >= m22))
			{
				root = (float)Math.Sqrt((1.0f + x - m11 - m22));
				float scale = 0.5f / root;
				quaternion.X = -(y + m01) * scale;
				quaternion.Y = 0.5f * root;
				quaternion.Z = (m12 - m21) * scale;
				quaternion.W = (m02 + z) * scale;
				return quaternion;
			}
			
			if (m11 > m22)
			{
				root = (float)Math.Sqrt((1.0f + m11 - x - m22));
				float scale = 0.5f / root;
				quaternion.X = -0.5f * root;
				quaternion.Y = (m01 + y) * scale;
				quaternion.Z = (z - m02) * scale;
				quaternion.W = (m12 + m21) * scale;
				return quaternion;
			}

			root = (float)Math.Sqrt((1.0f + m22 - x - m11));
			float inverseRoot = 0.5f / root;
			quaternion.X = -(m12 + m21) * inverseRoot;
			quaternion.Y = (m02 + z) * inverseRoot;
			quaternion.Z = (m01 - y) * inverseRoot;
			quaternion.W = 0.5f * root;
			return quaternion;
		}
		
		/// <summary>
		/// Creates a quaternion from start and end direction.
		/// </summary>
		/// <returns>A quaternion.</returns>
		/// <param name="startDirection">Start direction.</param>
		/// <param name="endDirection">End direction.</param>
		public static ksQuaternion FromVectorDelta(ksVector3 startDirection, ksVector3 endDirection)
		{
			ksQuaternion ret = default(ksQuaternion);
			ksVector3 cross = ksVector3.Cross(startDirection, endDirection);
			// With w = |a||b| + a·b and xyz = a×b, normalizing gives the shortest-arc rotation at
			// half the angle, with no trigonometry. Opposite vectors give all zeros, which
			// Normalized turns into identity.
			ret.W = (float)Math.Sqrt(startDirection.MagnitudeSquared() * endDirection.MagnitudeSquared())
				+ ksVector3.Dot(startDirection, endDirection);
			ret.X = cross.X;
			ret.Y = cross.Y;
			ret.Z = cross.Z;
			return Normalized(ret);
		}
		
		/// <summary>
		/// Adds an euler rotation to the quaternion.
		/// </summary>
		/// <returns>A new quaternion.</returns>
		/// <param name="quaternion">Quaternion to add rotation to.</param>
		/// <param name="euler">Euler rotation.</param>
		public static ksQuaternion RotateByEuler(ksQuaternion quaternion, ksVector3 euler)
		{
			// A zero euler vector returns the input unchanged. Otherwise the new rotation
			// multiplies on the left, so it is applied after the existing one.
			if (euler.Magnitude() > 0f)
			{
				ksQuaternion q = FromEuler(euler);
				quaternion = q * quaternion;
			}
			
			return quaternion;
		}
		
		/// <summary>
		/// Adds an euler rotation to the quaternion.
		/// </summary>
		/// <returns>A new quaternion.</returns>
		/// <param name="quaternion">Quaternion to add rotation to.</param>
		/// <param name="euler">Euler rotation in radians.</param>
		public static ksQuaternion RotateByEulerRadians(ksQuaternion quaternion, ksVector3 euler)
		{
			if (euler.Magnitude() > 0f)
			{
				ksQuaternion q = FromEulerRadians(euler);
				quaternion = q * quaternion;
			}
			
			return quaternion;
		}

		/// <summary>
		/// Returns a string representation.
		/// </summary>
		/// <returns>The string.</returns>
		public override string ToString()
		{
			return "(" + X + ", " + Y + ", " + Z + ", " + W + ")";
		}

		/// <summary>
		/// Returns a string representation.
		/// </summary>
		/// <returns>The string.</returns>
		/// <param name="format">String format.</param>
		public string ToString(string format)
		{
			return "(" + X.ToString(format) + ", " + Y.ToString(format) + ", " + Z.ToString(format) + ", " + W.ToString(format) + ")";
		}

		/// <summary>
		/// Returns a string representation.
		/// </summary>
		/// <returns>The string.</returns>
		/// <param name="provider">Format provider.</param>
		public string ToString(IFormatProvider provider)
		{
			return "(" + X.ToString(provider) + ", " + Y.ToString(provider) + ", " + Z.ToString(provider) + ", " + W.ToString(provider) + ")";
		}
		
		/// <summary>
		/// Returns the difference of rotation between two quaternions in degrees.
		/// </summary>
		/// <returns>The delta in degrees.</returns>
		/// <param name="a">A quaternion to find the difference of.</param>
		/// <param name="b">B quaternion to find the difference of.</param>
		public static float DeltaDegrees(ksQuaternion a, ksQuaternion b)
		{
			return DeltaRadians(a, b) * ksMathConstants.FRADIANS_TO_DEGREES;
		}
		
		/// <summary>
		/// Returns the difference of rotation between two quaternions in radians.
		/// </summary>
		/// <returns>The delta in radians.</returns>
		/// <param name="a">A quaternion to find the difference of.</param>
		/// <param name="b">B quaternion to find the difference of.</param>
		public static float DeltaRadians(ksQuaternion a, ksQuaternion b)
		{
			// Taking the absolute value treats q and -q as the same rotation; the clamp to 1
			// protects Acos from rounding just above 1.
			double dot = Math.Min(Math.Abs(Dot(a, b)), 1f);
			return ((float)(Math.Acos(dot) * 2.0));
		}

		/// <summary>
		/// Find the dot product between two quaternions.
		/// </summary>
		/// <returns>The dot product.</returns>
		/// <param name="a">A quaternion.</param>
		/// <param name="b">Another quaternion.</param>
		public static float Dot(ksQuaternion a, ksQuaternion b)
		{
			return (a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W);
		}
		
		/// <summary>
		/// Interpolates between two quaternions over a time factor.
		/// </summary>
		/// <returns>An interpolated quaternion.</returns>
		/// <param name="from">Start quaternion.</param>
		/// <param name="to">Ending quaternion.</param>
		/// <param name="t">A factor between 0 and 1.</param>
		public static ksQuaternion Lerp(ksQuaternion from, ksQuaternion to, float t)
		{
			float scale = t;
			float iscale = 1.0f - scale;

			ksQuaternion q = default(ksQuaternion);
			
			// When the dot product is negative, 'to' is negated so the blend takes the shorter
			// arc.
			if (((from.X * to.X + from.Y * to.Y + from.Z * to.Z + from.W * to.W)) >= (0.0f))
			{
				q.X = iscale * from.X + scale * to.X;
				q.Y = iscale * from.Y + scale * to.Y;
				q.Z = iscale * from.Z + scale * to.Z;
				q.W = iscale * from.W + scale * to.W;
			}
			else
			{
				q.X = iscale * from.X - scale * to.X;
				q.Y = iscale * from.Y - scale * to.Y;
				q.Z = iscale * from.Z - scale * to.Z;
				q.W = iscale * from.W - scale * to.W;
			}
			
			// The result is rescaled by hand and then again by Normalized; if from and to cancel
			// out, the division gives NaN first.
			float lengthSquared = (((q.X * q.X) + (q.Y * q.Y)) + (q.Z * q.Z)) + (q.W * q.W);
			
			float inverseLength = 1.0f / (float)Math.Sqrt(lengthSquared);
			
			q.X *= inverseLength;
			q.Y *= inverseLength;
			q.Z *= inverseLength;
			q.W *= inverseLength;
			
			return Normalized(q);
		}
		
		/// <summary>
		/// Spherically interpolates between two quaternions over a time factor.
		/// </summary>
		/// <returns>A  spherically interpolated quaternion.</returns>
		/// <param name="from">Start quaternion.</param>
		/// <param name="to">Ending quaternion.</param>
		/// <param name="t">A factor between 0 and 1.</param>
		public static ksQuaternion Slerp(ksQuaternion from, ksQuaternion to, float t)
		{
			float scale0, scale1;
			ksQuaternion q = default(ksQuaternion);
			
			float dot = ((((from.X * to.X) + (from.Y * to.Y))
				+ (from.Z * to.Z)) + (from.W * to.W));
			
			bool flipped = false;
			if (dot < (0.0f))
			{
				flipped = true;
				dot = -dot;
			}
			
			// Near-parallel inputs fall back to a linear blend, because sin of the angle would
			// approach zero in the divisor.
			if (dot > (0.999999f))
			{
				scale1 = 1.0f - t;
				scale0 = (flipped) ? -t : t;
			}
			else
			{
				float angle = (float)Math.Acos(dot);
				float inverseSine = (float)(1.0f / Math.Sin(angle));
				scale1 = (float)Math.Sin((1.0f - t) * angle) * inverseSine;
				scale0 = (flipped) ? ((float)(-Math.Sin(t * angle)) * inverseSine)
					: ((float)Math.Sin(t * angle) * inverseSine);
			}
			// Unlike Lerp, the result is not renormalized; it keeps unit length only when both
			// inputs are unit.
			q.X = scale1 * from.X + scale0 * to.X;
			q.Y = scale1 * from.Y + scale0 * to.Y;
			q.Z = scale1 * from.Z + scale0 * to.Z;
			q.W = scale1 * from.W + scale0 * to.W;
			
			return q;
		}
		
		/// <summary>
		/// Rotates from one quaternion to another by the specified delta angle in degrees.
		/// </summary>
		/// <returns>The quaternion closest to the target by the supplied
		/// angle increment.</returns>
		/// <param name="start">Starting orientation.</param>
		/// <param name="target">Target orientation.</param>
		/// <param name="deltaAngle">Angle increment in degrees.</param>
		public static ksQuaternion RotateTowards(ksQuaternion start, ksQuaternion target, float deltaAngle)
		{
			ksQuaternion final;
			if (deltaAngle == 0f)
			{
				final = start;
			}
			else
			{
				float delta = DeltaDegrees(start, target);
				// The step is turned into a fraction of the remaining angle. For example 10
				// degrees toward a target 40 degrees away gives Slerp with t = 0.25. A zero delta
				// divides to infinity and returns the target.
				float amount = deltaAngle / delta;

				if (amount >= 0f)
				{
					// Any fraction of 1 or more snaps exactly to the target, so it never
					// overshoots.
					if (amount >= 1f)
					{ 
						final = target;
					}
					else
					{
						final = Slerp(start, target, amount); 
					}
				}
				else if (amount <= -1f)
				{
					final = Slerp(start, target, -1f);
				}
				else
				{
					final = Slerp(start, target, amount); 
				}
			}
			
			return final;
		}
		
		/// <summary>
		/// Rotates from one quaternion to another by the specified delta angle in
		/// radians.
		/// </summary>
		/// <returns>The quaternion closest to the target by the supplied
		/// angle increment.</returns>
		/// <param name="start">Starting orientation.</param>
		/// <param name="target">Target orientation.</param>
		/// <param name="deltaAngle">Angle increment in radians.</param>
		public static ksQuaternion RotateTowardsRadians(ksQuaternion start, ksQuaternion target, float deltaAngle)
		{
			return RotateTowards(start, target, deltaAngle * ksMathConstants.FRADIANS_TO_DEGREES);
		}
		
		/// <summary>
		/// Finds the angular displacement between two quaternions.
		/// </summary>
		/// <returns>The angular displacement between the two quaternions in degrees.</returns>
		/// <param name="start">Quaternion to find delta from.</param>
		/// <param name="end">End quaternion.</param>
		public static ksVector3 AngularDisplacement(ksQuaternion start, ksQuaternion end)
		{
			return AngularDisplacementRadians(start, end) * ksMathConstants.FRADIANS_TO_DEGREES;
		}
		
		/// <summary>
		/// Finds the angular displacement between two quaternions.
		/// </summary>
		/// <returns>The angular displacement between the two
		/// quaternions in radians.</returns>
		/// <param name="start">Quaternion to find delta from.</param>
		/// <param name="end">End quaternion.</param>
		public static ksVector3 AngularDisplacementRadians(ksQuaternion start, ksQuaternion end)
		{
			float qdot = Dot(start, end);
			// Flipping start keeps both rotations in the same hemisphere, so the shorter path is
			// measured.
			if (qdot < 0)
			{
				start.X *= -1;
				start.Y *= -1;
				start.Z *= -1;
				start.W *= -1;
				qdot *= -1;
			}
			
			qdot = Math.Min(qdot, 1f);
			float theta = (float)Math.Acos(qdot);
			
			float scale;
			// theta/sin(theta) tends to 1 as theta goes to 0. The series 1 + θ²/6 replaces it
			// below 1e-4, and the constant 1 below 1e-6, to avoid dividing by a near-zero sine.
			if (theta < ksMathConstants.NEAR_ZERO)
			{
				scale = 1f;
			}
			else if (theta < ksMathConstants.NEARISH_ZERO)
			{
				scale = 1f + (theta * theta) / 6.0f;
			}
			else
			{
				scale = theta / (float)Math.Sin(theta);
			}
			
			float cosTheta = (float)Math.Cos(theta);
			
			ksQuaternion q = (new ksQuaternion()
			{
				X = scale * (end.X - cosTheta * start.X),
				Y = scale * (end.Y - cosTheta * start.Y),
				Z = scale * (end.Z - cosTheta * start.Z),
				W = scale * (end.W - cosTheta * start.W)
			}) * start.Inverse();
			
			// The doubled vector part of the logarithm is a rotation vector: its direction is the
			// axis and its length is the angle in radians.
			return new ksVector3(q.X, q.Y, q.Z) * 2f;
		}
		
		/// <summary>
		/// Adds angular displacement to a quaternion.
		/// </summary>
		/// <returns>A quaternion with angular displacement added.</returns>
		/// <param name="quaternion">Quaternion to add displacement to.</param>
		/// <param name="angularDisplacement">Angular displacement.</param>
		public static ksQuaternion AddAngularDisplacement(ksQuaternion quaternion, ksVector3 angularDisplacement)
		{
			return AddAngularDisplacementRadians(quaternion, angularDisplacement * ksMathConstants.FDEGREES_TO_RADIANS);
		}
		
		/// <summary>
		/// Returns a quaternion with angular displacement added.
		/// </summary>
		/// <returns>The angular displacement.</returns>
		/// <param name="quaternion">Quaternion to add displacement to.</param>
		/// <param name="angularDisplacement">Angular displacement (radians).</param>
		public static ksQuaternion AddAngularDisplacementRadians(ksQuaternion quaternion, ksVector3 angularDisplacement)
		{
			float x = angularDisplacement.X;
			float y = angularDisplacement.Y;
			float z = angularDisplacement.Z;
			float d = (float)Math.Sqrt(x * x + y * y + z * z);
			// A zero displacement returns the input untouched; it also protects the divisions by d
			// below.
			if (d <= 0f)
			{
				return quaternion;
			}
			
			float c = (float)Math.Cos(d * 0.5f);
			float s = (float)Math.Sin(d * 0.5f);
			
			ksQuaternion q = default(ksQuaternion);
			// The displacement vector length is the angle and its direction the axis. For example
			// (0, π, 0) gives (0, 1, 0, 0).
			q.X = x * s / d;
			q.Y = y * s / d;
			q.Z = z * s / d;
			q.W = c;
			
			// This is q * quaternion, so the displacement is applied after the existing rotation.
			ksQuaternion ret = new ksQuaternion()
			{
				X = q.W * quaternion.X + q.X * quaternion.W + q.Y * quaternion.Z -
					q.Z * quaternion.Y,
				Y = q.W * quaternion.Y - q.X * quaternion.Z + q.Y * quaternion.W +
					q.Z * quaternion.X,
				Z = q.W * quaternion.Z + q.X * quaternion.Y - q.Y * quaternion.X +
					q.Z * quaternion.W,
				W = q.W * quaternion.W - q.X * quaternion.X - q.Y * quaternion.Y -
					q.Z * quaternion.Z
			};
			
			return ret;
		}
		
		/// <summary>
		/// Negate a quaternion.
		/// </summary>
		/// <returns>The negation.</returns>
		/// <param name="q">A quaternion.</param>
		public static ksQuaternion operator -(ksQuaternion q)
		{
			return new ksQuaternion(-q.X, -q.Y, -q.Z, -q.W);
		}

		/// <summary>
		/// Multiplication arithmetic of quaternions.
		/// </summary>
		/// <returns>The result of combining two quaternions.</returns>
		/// <param name="lhs">A quaternion.</param>
		/// <param name="rhs">Another quaternion.</param>
		public static ksQuaternion operator *(ksQuaternion lhs, ksQuaternion rhs)
		{
			// Products are summed in double before rounding to float, to reduce drift in repeated
			// composition.
			return new ksQuaternion()
			{
				X = (float)(
					(double)lhs.W * (double)rhs.X +
				    (double)lhs.X * (double)rhs.W +
				    (double)lhs.Y * (double)rhs.Z -
				    (double)lhs.Z * (double)rhs.Y ),
				Y = (float)(
					(double)lhs.W * (double)rhs.Y +
				    (double)lhs.Y * (double)rhs.W +
				    (double)lhs.Z * (double)rhs.X -
				    (double)lhs.X * (double)rhs.Z ),
				Z = (float)(
					(double)lhs.W * (double)rhs.Z +
				    (double)lhs.Z * (double)rhs.W +
				    (double)lhs.X * (double)rhs.Y -
				    (double)lhs.Y * (double)rhs.X ),
				W = (float)(
					(double)lhs.W * (double)rhs.W -
				    (double)lhs.X * (double)rhs.X -
				    (double)lhs.Y * (double)rhs.Y -
				    (double)lhs.Z * (double)rhs.Z )
			};
		}

		/// <summary>
		/// Multiplication of a quaternion with a vector.
		/// </summary>
		/// <returns>The result of multiplying a quaternion and a vector 3.</returns>
		/// <param name="rotation">A quaternion.</param>
		/// <param name="point">Multipicand.</param>
		public static ksVector3 operator *(ksQuaternion rotation, ksVector3 point)
		{
			// This is the rotation-matrix form of q·v·q⁻¹ and assumes a unit quaternion; non-unit
			// input also scales the vector.
			float x = rotation.X * 2.0F;
			float y = rotation.Y * 2.0F;
			float z = rotation.Z * 2.0F;
			double xx = rotation.X * x;
			double yy = rotation.Y * y;
			double zz = rotation.Z * z;
			double xy = rotation.X * y;
			double xz = rotation.X * z;
			double yz = rotation.Y * z;
			double wx = rotation.W * x;
			double wy = rotation.W * y;
			double wz = rotation.W * z;
			
			return new ksVector3()
			{
				X = (float)((1.0 - (yy + zz)) * point.X + (xy - wz) * point.Y + (xz + wy) * point.Z),
				Y = (float)((xy + wz) * point.X + (1.0 - (xx + zz)) * point.Y + (yz - wx) * point.Z),
				Z = (float)((xz - wy) * point.X + (yz + wx) * point.Y + (1.0 - (xx + yy)) * point.Z)
			};
		}

		/// <summary>
		/// Multiplication of a vector with a quaternion.
		/// </summary>
		/// <returns>The result of multiply a quaternion to a vector.</returns>
		/// <param name="point">Multipicand.</param>
		/// <param name="rotation">A quaternion.</param>
		public static ksVector3 operator *(ksVector3 point, ksQuaternion rotation)
		{
			// Vector-times-quaternion still rotates by the quaternion; the operand order does not
			// change the result.
			return rotation * point;
		}
		
		/// <summary>
		/// Equality operator. 
		/// </summary>
		/// <param name="lhs">First one to compare.</param>
		/// <param name="rhs">Second one to compare.</param>
		/// <returns>True if equal false otherwise.</returns>
		public static bool operator ==(ksQuaternion lhs, ksQuaternion rhs)
		{
			// Equality is exact per component, so q and -q compare unequal even though they are
			// the same rotation.
			return lhs.X == rhs.X && lhs.Y == rhs.Y && lhs.Z == rhs.Z && lhs.W == rhs.W;
		}
		
		/// <summary>
		/// Inequality operator. 
		/// </summary>
		/// <param name="lhs">First one to compare.</param>
		/// <param name="rhs">Second one to compare.</param>
		/// <returns>True if not equal false otherwise.</returns>
		public static bool operator !=(ksQuaternion lhs, ksQuaternion rhs)
		{
			return !(lhs == rhs);
		}
		
		/// <summary>
		/// Checks if one object equal this.
		/// </summary>
		/// <param name="obj">Another Object to check.</param>
		/// <returns>Return true if it is equal, otherwise false.</returns>
		public override bool Equals(object obj)
		{
			if (!(obj is ksQuaternion))
			{
				return false;
			}
			
			return this == (ksQuaternion)obj;
		}

		/// <summary>
		/// Determines whether the specified <see cref="ksQuaternion"/> is equal to the current <see cref="ksQuaternion"/>.
		/// </summary>
		/// <returns><c>true</c> if the specified <see cref="ksQuaternion"/> is equal to the current <see cref="ksQuaternion"/>; otherwise, <c>false</c>.</returns>
		/// <param name="other">The <see cref="ksQuaternion"/> to compare with the current <see cref="ksQuaternion"/>.</param>
		public bool Equals(ksQuaternion other)
		{
			return this == other;
		}

		/// <summary>
		/// Get the hash code.
		/// </summary>
		/// <returns>An interger hash code.</returns>
		public override int GetHashCode()
		{
			// Summing the component hashes is order-insensitive, so quaternions with permuted
			// components share a hash.
			return X.GetHashCode() + Y.GetHashCode() + Z.GetHashCode() + W.GetHashCode();
		}

		/// <summary>
		/// Gets the normalized result of another quaternion.
		/// </summary>
		/// <returns>The normalized quaternion.</returns>
		/// <param name="quaternion">The quaternion to normalize.</param>
		private static ksQuaternion Normalized(ksQuaternion quaternion)
		{
			ksQuaternion result = new ksQuaternion(quaternion.X, quaternion.Y, quaternion.Z, quaternion.W);
			const double tol = 1e-6;
			double lengthSquared;

			{
				double xx = result.X * result.X;
				double yy = result.Y * result.Y;
				double zz = result.Z * result.Z;
				double ww = result.W * result.W;
				lengthSquared = xx + yy + zz + ww;
			}

			// Anything with squared length below 1e-6 becomes identity, not a scaled-up tiny
			// quaternion.
			if (lengthSquared < tol) 
			{
				return new ksQuaternion(0, 0, 0, 1);
			}
			
			// Rescaling by the largest component keeps the square root finite when the squared sum
			// overflows.
			if (lengthSquared > double.MaxValue)
			{
				float invmax = 1f / Math.Max(Math.Max(Math.Abs(result.X), Math.Abs(result.Y)), Math.Max(Math.Abs(result.Z), Math.Abs(result.W)));

				result.X *= invmax;
				result.Y *= invmax;
				result.Z *= invmax;
				result.W *= invmax;

				double xx = result.X * result.X;
				double yy = result.Y * result.Y;
				double zz = result.Z * result.Z;
				double ww = result.W * result.W;
				lengthSquared = xx + yy + zz + ww;
			}

			float invsqrt = (float)(1d / Math.Sqrt(lengthSquared));

			result.X *= invsqrt;
			result.Y *= invsqrt;
			result.Z *= invsqrt;
			result.W *= invsqrt;

			return result;
		}
		                                                    
		/// <summary>
		/// Convert a quaternion to unity Quaternion.
		/// </summary>
		/// <param name="value">The value.</param>
		public static implicit operator UnityEngine.Quaternion(ksQuaternion value)
		{
			return new UnityEngine.Quaternion(value.X, value.Y, value.Z, value.W);
		}

		/// <summary>
		/// Convert a unity Quaternion to our quaternion.
		/// </summary>
		/// <param name="value">The value.</param>
		public static implicit operator ksQuaternion(UnityEngine.Quaternion value)
		{
			return new ksQuaternion(value.x, value.y, value.z, value.w);
		}
		
		/// <summary>
		/// (ksQuaternion)lhs * (unity Quaternion)rhs.
		/// </summary>
		public static ksQuaternion operator *(ksQuaternion lhs, UnityEngine.Quaternion rhs)
		{
			return lhs * (ksQuaternion)rhs;
		}

		/// <summary>
		/// (unity Quaternion)lhs * (ksQuaternion)rhs.
		/// </summary>
		public static UnityEngine.Quaternion operator *(UnityEngine.Quaternion lhs, ksQuaternion rhs)
		{
			// The multiplication here is the engine's own Quaternion product, not the ksQuaternion
			// operator.
			return lhs * (UnityEngine.Quaternion)rhs;
		}

		/// <summary>
		/// == between ksQaternion and unity Quaternion.
		/// </summary>
		public static bool operator ==(ksQuaternion lhs, UnityEngine.Quaternion rhs)
		{
			return lhs == (ksQuaternion)rhs;
		}

		/// <summary>
		/// == between unity Quaternion and ksQaternion.
		/// </summary>
		public static bool operator ==(UnityEngine.Quaternion lhs, ksQuaternion rhs)
		{
			// Comparison here follows the engine's Quaternion equality, which may differ from the
			// exact component test used for ksQuaternion.
			return lhs == (UnityEngine.Quaternion)rhs;
		}

		/// <summary>
		/// != between ksQaternion and unity Quaternion.
		/// </summary>
		public static bool operator !=(ksQuaternion lhs, UnityEngine.Quaternion rhs)
		{
			return lhs != (ksQuaternion)rhs;
		}

		/// <summary>
		/// != between unity Quaternion and ksQaternion.
		/// </summary>
		public static bool operator !=(UnityEngine.Quaternion lhs, ksQuaternion rhs)
		{
			return lhs != (UnityEngine.Quaternion)rhs;
		}

		/// <summary>
		/// Tolerance used to detect the poles when converting to euler angles.
		/// </summary>
		private const float k_tolerance = 0.999f;
		
		/// <summary>
		/// The x component.
		/// </summary>
		private float m_x;
		
		/// <summary>
		/// The y component.
		/// </summary>
		private float m_y;

		/// <summary>
		/// The z component.
		/// </summary>
		private float m_z;
				
		/// <summary>
		/// The w component.
		/// </summary>
		private float m_w;
		
		/// <summary>
		/// The identity identifier.
		/// </summary>
		private static ksQuaternion m_identity = new ksQuaternion(0, 0, 0, 1);
	}
}
