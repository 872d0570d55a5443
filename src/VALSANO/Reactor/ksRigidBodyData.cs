namespace VALSANO.Reactor {
	/// <summary>
	/// The transform and motion of a controlled entity. One instance is shared by a player
	/// controller's 3D rigid body, 2D rigid body and both transforms.
	/// </summary>
	public class ksRigidBodyData : ksIRigidBody {
		public ksVector3 Position = ksVector3.Zero;
		public ksQuaternion Rotation = ksQuaternion.Identity;
		public ksVector3 Scale = ksVector3.One;
		public bool SimulateMotion = true;
		public bool Teleported = false;

		public ksVector3 Velocity { get; set; }
		public ksVector3 AngularVelocity { get; set; }
	}
}
