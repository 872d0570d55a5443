namespace VALSANO.Reactor {
	/// <summary>
	/// The interface implemented by rigid bodies.
	/// </summary>
	public interface ksIRigidBody {
		/// <summary>
		/// Velocities that can be read and written directly on a 3D body.
		/// </summary>
		ksVector3 Velocity { get; set; }
		ksVector3 AngularVelocity { get; set; }
	}
}
