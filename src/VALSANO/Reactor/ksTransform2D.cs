/*
 * Presents a 3D rigid body as a 2D transform. Positions and scales read X and Y, and writes keep
 * the body's Z. Rotation is a single angle about ksVector3.Forward. RotationRadians derives that
 * angle from the body's quaternion and caches it against the last quaternion it saw. Every
 * rotating method ends in RotateToRadians, which sets the cache and the body together. Direction
 * helpers and space conversions read the getters, so they use the body's state at the moment of
 * the call.
 */
namespace VALSANO.Reactor {
	public class ksTransform2D {
		/// <summary>
		/// Every read and write goes straight to this body, so changes made to it elsewhere show up
		/// here.
		/// </summary>
		private ksRigidBodyData m_rigidBody;
		private float m_rotationRadians;
		/// <summary>
		/// Starts as the identity quaternion with a cached angle of 0, which matches: the identity
		/// leaves Right at (1,0), whose angle is 0.
		/// </summary>
		private ksQuaternion m_lastQuaternion = ksQuaternion.Identity;

		//////////////////////////////////////////////////////
		//  Setup
		//////////////////////////////////////////////////////
		internal ksTransform2D(ksRigidBodyData rigidBody) {
			m_rigidBody = rigidBody;
		}

		//////////////////////////////////////////////////////
		//  Accessors
		//////////////////////////////////////////////////////
		public ksVector2 Position { get { return new ksVector2(m_rigidBody.Position.X, m_rigidBody.Position.Y); } }
		/// <summary>
		/// Derived from the cached radians on every call, so degrees and radians never disagree.
		/// </summary>
		public float Rotation { get { return RotationRadians * ksRange.DegreesPerRadian; } }
		public float RotationRadians {
			get {
				// Recomputes only when the body's quaternion no longer equals the cached one;
				// otherwise it returns the stored angle.
				if(m_lastQuaternion != m_rigidBody.Rotation) {
					m_lastQuaternion = m_rigidBody.Rotation;
					// Rotates the X axis by the body's rotation, drops Z and takes the planar
					// angle, which ToRadians puts between 0 and ksRange.TAU.
					ksVector3 r = ksVector3.Right * m_lastQuaternion;
					m_rotationRadians = new ksVector2(r.X, r.Y).ToRadians();
				}
				return m_rotationRadians;
			}
		}
		public ksVector2 Scale { get { return new ksVector2(m_rigidBody.Scale.X, m_rigidBody.Scale.Y); } }

		//////////////////////////////////////////////////////
		//  Directions
		//////////////////////////////////////////////////////
		public ksVector2 Forward() { return ksVector2.FromRadians(RotationRadians, 1.0f); }
		public ksVector2 Left() { return ksVector2.FromRadians(RotationRadians + ksRange.HalfPI, 1.0f); }
		public ksVector2 Right() { return ksVector2.FromRadians(RotationRadians - ksRange.HalfPI, 1.0f); }
		public ksVector2 Backwards() { return ksVector2.FromRadians(RotationRadians + ksRange.PI, 1.0f); }

		//////////////////////////////////////////////////////
		//  Moving
		//////////////////////////////////////////////////////
		public void Move(ksVector2 delta) { m_rigidBody.Position += new ksVector3(delta.X, delta.Y, 0.0f); }
		public void MoveTo(ksVector2 position) { m_rigidBody.Position = new ksVector3(position.X, position.Y, m_rigidBody.Position.Z); }

		//////////////////////////////////////////////////////
		//  Teleport
		//////////////////////////////////////////////////////
		public void Teleport(ksVector2 position) {
			// Unlike MoveTo, this also clears SimulateMotion and sets Teleported on the body.
			MoveTo(position);
			m_rigidBody.SimulateMotion = false;
			m_rigidBody.Teleported = true;
		}

		//////////////////////////////////////////////////////
		//  Rotation
		//////////////////////////////////////////////////////
		public void RotateTo(float rotation) { RotateToRadians(rotation * ksRange.RadiansPerDegree); }
		/// <summary>
		/// Stores the angle exactly as given, without wrapping. RotateToRadians(7) makes
		/// RotationRadians return 7 until the body's quaternion is changed by other code.
		/// </summary>
		public void RotateToRadians(float rotation) {
			m_rotationRadians = rotation;
			m_lastQuaternion = ksQuaternion.FromAxisAngleRadians(ksVector3.Forward, rotation);
			m_rigidBody.Rotation = m_lastQuaternion;
		}
		public void ScaleTo(ksVector2 scale) { m_rigidBody.Scale = new ksVector3(scale.X, scale.Y, m_rigidBody.Scale.Z); }
		/// <summary>
		/// Works in degrees: it reads Rotation, adds the offset, and RotateTo converts back to
		/// radians.
		/// </summary>
		public void Rotate(float rotation) { RotateTo(Rotation + rotation); }
		public void RotateRadians(float rotation) { RotateToRadians(RotationRadians + rotation); }
		/// <summary>
		/// If position equals Position, the direction is zero, Atan2(0,0) is 0, and the heading
		/// becomes 0.
		/// </summary>
		public void LookAt(ksVector2 position) {
			ksVector2 direction = position - Position;
			RotateToRadians(direction.ToRadians());
		}
		public void RotateTowards(float target, float deltaAngle) { RotateTo(ksRange.Degrees.MoveTowards(Rotation, target, deltaAngle)); }
		/// <summary>
		/// Only the step size is converted to radians; the target position needs no conversion.
		/// </summary>
		public void RotateTowards(ksVector2 position, float deltaAngle) { RotateTowardsRadians(position, deltaAngle * ksRange.RadiansPerDegree); }
		public void RotateTowardsRadians(float target, float deltaAngle) { RotateToRadians(ksRange.Radians.MoveTowards(RotationRadians, target, deltaAngle)); }
		public void RotateTowardsRadians(ksVector2 position, float deltaAngle) {
			ksVector2 direction = position - Position;
			RotateToRadians(ksRange.Radians.MoveTowards(RotationRadians, direction.ToRadians(), deltaAngle));
		}

		//////////////////////////////////////////////////////
		//  Space Conversion
		//////////////////////////////////////////////////////
		public ksVector2 ToWorld(ksVector2 localPosition) {
			return ksVector2.Rotate(ksVector2.Scale(localPosition, Scale), Rotation) + Position;
		}
		/// <summary>
		/// Undoes ToWorld in reverse order. A zero scale component makes 1.0f / Scale infinite, so
		/// that coordinate becomes infinite or NaN.
		/// </summary>
		public ksVector2 ToLocal(ksVector2 worldPosition) {
			return ksVector2.Scale(ksVector2.Rotate(worldPosition - Position, -Rotation), 1.0f / Scale);
		}
	}
}
