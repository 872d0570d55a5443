/*
 * Reads and writes position, rotation and scale straight through to a ksRigidBodyData held by
 * reference, so changes show in every other view sharing that instance.
 */
namespace VALSANO.Reactor {
	/// <summary>
	/// 3D view over a rigid body's transform.
	/// </summary>
	public class ksTransform {
		private ksRigidBodyData m_rigidBody;

		internal ksTransform(ksRigidBodyData rigidBody) {
			m_rigidBody = rigidBody;
		}

		public ksVector3 Position {
			get { return m_rigidBody.Position; }
			set { m_rigidBody.Position = value; }
		}

		public ksQuaternion Rotation {
			get { return m_rigidBody.Rotation; }
			set { m_rigidBody.Rotation = value; }
		}

		public ksVector3 Scale {
			get { return m_rigidBody.Scale; }
			set { m_rigidBody.Scale = value; }
		}
	}
}
