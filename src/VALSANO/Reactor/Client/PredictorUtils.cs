/*
 * Moves a player-controlled entity's rigid body one step on the client. UpdateController runs the
 * controller first. For an entity that is not kinematic and has physics on, it then integrates
 * angular velocity, gravity and velocity. The resulting move goes to SweepAndSlide, which calls
 * entity.Sweep along it and slides any remainder along the surface hit, for up to
 * MAX_SLIDE_ITERATIONS sweeps.
 */
namespace VALSANO.Reactor.Client
{
    internal class PredictorUtils
    {
        public static void UpdateController(ksBaseEntity entity, float deltaTime)
        {
            ksPlayerController controller = entity.PlayerController;
            ksRigidBodyData rigidBody = (ksRigidBodyData)controller.RigidBody;
            // Captured before controller.Update, so a position change the controller makes is also
            // swept for collisions.
            ksVector3 prePosition = rigidBody.Position;

            controller.Update();
            
            // Kinematic or non-physics entities keep whatever the controller set, with no
            // integration or collision.
            if (entity.IsKinematic || !entity.PhysicsEnabled)
            {
                return;
            }

            // Apply rotation and position update
            rigidBody.Rotation = ksQuaternion.AddAngularDisplacement(rigidBody.Rotation, rigidBody.AngularVelocity * deltaTime);
            
            if (!entity.IgnoreGravity)
            {
                rigidBody.Velocity += entity.BaseRoom.Gravity * deltaTime;
            }
            
            // Velocity already includes this step's gravity, so gravity affects this step's
            // movement.
            rigidBody.Position += rigidBody.Velocity * deltaTime;
            rigidBody.Position = SweepAndSlide(entity, rigidBody, prePosition, rigidBody.Position, rigidBody.Rotation);
        }

        const int MAX_SLIDE_ITERATIONS = 4;

        /// <summary>
        /// The whole intended move serves as the reference direction for the 90-degree check in
        /// every slide.
        /// </summary>
        public static ksVector3 SweepAndSlide(ksBaseEntity entity, ksRigidBodyData rigidBody, ksVector3 from, ksVector3 to, ksQuaternion rotation)
        {
            return SweepAndSlide(entity, rigidBody, from, to, rotation, to - from, MAX_SLIDE_ITERATIONS);
        }

        static ksVector3 SweepAndSlide(ksBaseEntity entity, ksRigidBodyData rigidBody, ksVector3 from, ksVector3 to, ksQuaternion rotation, ksVector3 originalDirection, int maxIterations)
        {            
            if (to == from)
            {
                return from;
            }

            ksVector3 movedTo;
            ksVector3 normal;

            if (!entity.Sweep(from, to, rotation, out movedTo, out normal))
            {
                return to;
            }

            // What the hit left undone, minus its part along the normal, is the slide along the
            // surface. A move of (1,0,1) that stops halfway against a wall with normal (-1,0,0)
            // leaves (0.5,0,0.5), which becomes (0,0,0.5).
            ksVector3 deflectVector = to - movedTo;
            deflectVector -= ksVector3.Project(deflectVector, normal);

            // Rigid body velocity in the direction of the collision normal should be removed to prevent it from gaining velocity when sliding.
            rigidBody.Velocity -= ksVector3.Project(rigidBody.Velocity, normal);

            // If there's no deflection or we're turning more than 90 degrees then we'll be conservative.
            if (deflectVector == ksVector3.Zero || ksVector3.DeltaRadians(originalDirection, deflectVector) >= System.Math.PI / 2)
            {
                // Returns the start of the current sweep, not the contact point; velocity changes
                // from this and earlier hits remain.
                return from;
            }

            // Out of iterations: stop at the point of contact.
            if (maxIterations <= 1)
            {
                return movedTo;
            }

            ksVector3 newTo = movedTo + deflectVector;
            
            // Each recursion spends one iteration and starts at the contact point, so with
            // MAX_SLIDE_ITERATIONS 4 at most four sweeps run.
            return SweepAndSlide(entity, rigidBody, movedTo, newTo, rotation, originalDirection, maxIterations - 1);
        }
    }
}
