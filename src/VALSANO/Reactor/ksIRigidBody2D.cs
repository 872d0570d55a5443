namespace VALSANO.Reactor {
	/// <summary>
	/// The interface followed by 2D rigid bodies.
	/// </summary>
	public interface ksIRigidBody2D {
		/// <summary>
		/// In 2D the angular velocity is a single scalar.
		/// </summary>
		ksVector2 Velocity { get; set; }
		float AngularVelocity { get; set; }
	}
}
