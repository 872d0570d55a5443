/*
 * Plain holder of an entity's transform and motion, defaulting to the origin, identity rotation,
 * unit scale and no motion; Clone returns a new instance with the same five field values.
 */
namespace VALSANO.Reactor.Client
{
    internal class PhysicsState
    {
        public PhysicsState Clone()
        {
            return new PhysicsState() { Position = this.Position, Rotation = this.Rotation, Scale = this.Scale, Velocity = this.Velocity, AngularVelocity = this.AngularVelocity };
        }

        public ksVector3 Position = ksVector3.Zero;
        public ksQuaternion Rotation = ksQuaternion.Identity;
        public ksVector3 Scale = ksVector3.One;
        public ksVector3 Velocity = ksVector3.Zero;
        public ksVector3 AngularVelocity = ksVector3.Zero;
    }
}
