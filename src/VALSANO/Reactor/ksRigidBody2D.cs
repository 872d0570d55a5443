namespace VALSANO.Reactor {
	/// <summary>
	/// 2D view over rigid body data: X and Y of the velocity, and the spin about Z.
	/// </summary>
	public class ksRigidBody2D : ksIRigidBody2D {
		private ksRigidBodyData m_rigidBody;

		internal ksRigidBody2D(ksRigidBodyData rigidBody) {
			m_rigidBody = rigidBody;
		}

		public ksVector2 Velocity {
			get { return new ksVector2(m_rigidBody.Velocity.X, m_rigidBody.Velocity.Y); }
			set { m_rigidBody.Velocity = new ksVector3(value.X, value.Y, m_rigidBody.Velocity.Z); }
		}

		public float AngularVelocity {
			get { return m_rigidBody.AngularVelocity.Z; }
			set { m_rigidBody.AngularVelocity = new ksVector3(m_rigidBody.AngularVelocity.X, m_rigidBody.AngularVelocity.Y, value); }
		}
	}
}
