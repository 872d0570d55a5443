using System;

namespace VALSANO.Reactor {
	// An interface for an entity that will be rendered, or processed by the physics system of your application.
	public interface ksIEntity {
		/// <summary>
		/// The 2D members are separate from the 3D members. RotationRadians2D suggests that
		/// Rotation2D is in another unit.
		/// </summary>
		uint Id { get; }
		string Type { get; }
		ksVector3 Position { get; }
		ksQuaternion Rotation { get; }
		ksVector3 Scale { get; }
		ksVector3 Velocity { get; }
		ksVector3 AngularVelocity { get; }
		ksVector2 Position2D { get; }
		float Rotation2D { get; }
		float RotationRadians2D { get; }
		ksVector2 Scale2D { get; }
		ksVector2 Velocity2D { get; }
		float AngularVelocity2D { get; }
		ksPropertyMap Properties { get; }
		ksCollisionFilter CollisionFilter { get; }
	}
}
