using System;
using System.Collections.Generic;

namespace VALSANO.Reactor.Client
{
    /// <summary>
    /// Basic forward-input predictor for physics updates on a server/client/entity.
    /// </summary>
    internal class ForwardInputPredictor : IPredictor
    {
        /// <summary>
        /// If true, always send updates for this predictor even if idle.
        /// </summary>
        public bool ForceServerFrames
        {
            // This always returns true.
            get { return true; }
        }

        /// <summary>
        /// If true, this predictor will no longer generate changes without new updates.
        /// </summary>
        public bool IsIdle
        {
            // This always returns false, so the predictor is never reported idle.
            get { return false; }
        }

        /// <summary>
        /// Initialization.
        /// </summary>
        /// <param name="entity">The entity being predicted</param>
        public ForwardInputPredictor(ksBaseEntity entity)
        {
            m_controller = entity.PlayerController;
            m_entity = entity;

            m_propertyPredictor = new LinearPredictor(false);

            // The client start time is recorded only once input is acknowledged, and the first
            // server frame turns it into a server time offset.
            if (entity.BaseRoom.InputAcknowledged)
            {
                m_clientStartTime = entity.BaseRoom.ClientInputTime;
            }
        }

        /// <summary>
        /// Adds features the entity would like predicted.
        /// </summary>
        /// <param name="propertyId">Functionality-specific ID</param>
        /// <param name="value">Initial property value</param>
        /// <param name="smoothingData">Configuration for predicted error correction</param>
        public void AddProperty(uint propertyId, ksMultiType value, SmoothingData smoothingData)
        {
            m_propertyPredictor.AddProperty(propertyId, value, smoothingData);
        }

        /// <summary>
        /// Called when the entity receives a new state update from the server.
        /// </summary>
        /// <param name="frame">The server state delta</param>
        public void OnServerFrame(ServerFrame frame)
        {
            // Server frames can arrive on another thread, so queueing and the time setup share the
            // lock with Update.
            lock (m_lock)
            {
                // This runs once, since the start time is cleared afterwards; the scale turns the
                // clock difference from microseconds into seconds.
                if (m_clientStartTime > 0)
                {
                    // Initialize server time by the difference between send/receive clock data.
                    m_serverTime = (m_entity.BaseRoom.ServerInputTime - m_clientStartTime) * ksMathConstants.FFROM_MICRO;
                    m_clientStartTime = 0;
                }

                // Frames are queued only after input is acknowledged, so prediction checks start
                // only then.
                if (m_entity.BaseRoom.InputAcknowledged)
                {
                    m_frames.Enqueue(frame);
                }
            }

            m_propertyPredictor.OnServerFrame(frame);
        }

        /// <summary>
        /// Update this predictor for the next client tick.
        /// </summary>
        /// <param name="clientState">Current client state</param>
        /// <param name="clientProperties">Current client properties</param>
        /// <param name="deltaTime">Time elapsed since last update</param>
        public void Update(PhysicsState clientState, Dictionary<uint, ksMultiType> clientProperties, float deltaTime)
        {
            // The whole step runs under the lock so queued frames and the history stay consistent.
            lock (m_lock)
            {
                // On the first update the body copies the client state and the step has zero
                // elapsed time.
                if (m_rigidBody == null)
                {
                    // Initialize directly from client state to start.
                    deltaTime = 0f;
                    m_rigidBody = m_controller.RigidBody as ksRigidBodyData;
                    m_rigidBody.Position = clientState.Position;
                    m_rigidBody.Velocity = clientState.Velocity;
                    m_rigidBody.Rotation = clientState.Rotation;
                    m_rigidBody.AngularVelocity = clientState.AngularVelocity;

                    m_predictedPosition = m_rigidBody.Position;
                    m_predictedRotation = m_rigidBody.Rotation;

                    m_correctingPosition = false;
                    m_correctingRotation = false;
                }

                // Update server frame info first, comparing to our predictions.
                if (m_frames.Count > 0)
                {
                    var lastFrame = m_lastServerFrame;

                    // Every queued frame adds its time, but only the newest is compared, and the
                    // second-newest becomes the previous frame for the velocity estimate.
                    while (m_frames.Count > 0)
                    {
                        m_lastServerFrame = lastFrame;
                        lastFrame = m_frames.Dequeue();
                        m_serverTime += lastFrame.DeltaTime;
                    }

                    // A negative server time means the frames are still older than the first
                    // predicted input, so the comparison waits.
                    if (m_serverTime >= 0f)
                    {
                        UpdateFromHistory();
                        CompareWithPrediction(lastFrame);
                    }
                    
                    m_lastServerFrame = lastFrame;
                }

                // Update time, input, and physics according to stored behavior.
                var fromPosition = m_rigidBody.Position;
                var fromRotation = m_rigidBody.Rotation;

                // The controller moves the body, and the change it makes is what gets recorded.
                PredictorUtils.UpdateController(m_entity, deltaTime);

                // Posit a new re-playable state.
                var input = m_controller.Input.Clone();
                var positionDelta = m_rigidBody.Position - fromPosition;
                var angularDelta = ksQuaternion.AngularDisplacement(fromRotation, m_rigidBody.Rotation);

                // Each tick adds one history entry, which UpdateFromHistory later removes as
                // server time passes it.
                m_history.Enqueue(new FrameDelta(input, positionDelta, angularDelta, deltaTime));

                // Calculate ad hoc stateful corrections and interpolate back to server state (if any).
                UpdatePosition(clientState, positionDelta, deltaTime);
                // Position and rotation corrections run after the body moved, so they ease toward
                // the new predicted state.
                UpdateRotation(clientState, angularDelta, deltaTime);

                clientState.Velocity = m_rigidBody.Velocity;
                clientState.AngularVelocity = m_rigidBody.AngularVelocity;
            }

            // Property prediction runs outside the lock.
            m_propertyPredictor.Update(clientProperties, deltaTime);
        }

        public void Update(Dictionary<uint, ksMultiType> clientProperties, float deltaTime)
        {
            // Not used, since Entity variant functions instead.
        }

        /// <summary>
        /// Progresses the position prediction and interpolation.
        /// </summary>
        /// <param name="clientState">Current client state</param>
        /// <param name="deltaPosition">Displacement since last update</param>
        /// <param name="deltaTime">Elapsed update time</param>
        private void UpdatePosition(PhysicsState clientState, ksVector3 deltaPosition, float deltaTime)
        {
            // While a correction runs, the shown position is a base point plus the cubic offset
            // instead of the body position.
            if (m_correctingPosition)
            {
                if (m_positionCorrectionNeedsInit)
                {
                    // Eliminate any projected parallel components of the adjustment.
                    if (m_linearAdjustment != ksVector3.Zero)
                    {
                        // The server step is kept only as far as it points along the current
                        // error, and never beyond its size; an opposing step is dropped.
                        var currentAdjustment = m_rigidBody.Position - clientState.Position;
                        m_linearAdjustment = ksVector3.Project(m_linearAdjustment, currentAdjustment);

                        if (ksVector3.Dot(m_linearAdjustment, currentAdjustment) < 0f)
                        {
                            m_linearAdjustment = ksVector3.Zero;
                        }
                        else
                        {
                            m_linearAdjustment.Clamp(currentAdjustment.Magnitude());
                            // Dividing by the adjustment time turns it into a per-second rate that
                            // is added over that time below.
                            m_linearAdjustment /= m_linearAdjustmentTime;
                        }
                    }

                    clientState.Position += deltaPosition;
                    m_positionCorrectionNeedsInit = false;

                    // Start interpolation from this frame's position.
                    m_basePosition = clientState.Position;
                    m_positionCorrectionTime = 0;
                    // The curve target is the error left after the linear adjustment, so both
                    // together close the gap.
                    m_curve.Init((m_rigidBody.Position - clientState.Position) - (m_linearAdjustment * m_linearAdjustmentTime), CORRECTION_DURATION);
                }
                else
                {
                    // Store the offset relative to the empirically found correct base position.
                    m_basePosition += deltaPosition;
                }

                if (m_linearAdjustmentTime > 0f)
                {
                    // Min keeps the last partial step from going past the adjustment time.
                    m_basePosition += m_linearAdjustment * Math.Min(m_linearAdjustmentTime, deltaTime);
                    m_linearAdjustmentTime -= deltaTime;
                }

                m_positionCorrectionTime += deltaTime;

                // After the correction duration the position snaps to the body, and Finish stops
                // the next curve from taking this velocity.
                if (m_positionCorrectionTime >= CORRECTION_DURATION)
                {
                    // Interpolation done, update immediately back to predicted state.
                    clientState.Position = m_rigidBody.Position;
                    m_correctingPosition = false;

                    m_curve.Finish();
                }
                else
                {
                    // Interpolate back to server states, for now.
                    clientState.Position = m_basePosition + m_curve.Interpolate(m_positionCorrectionTime);
                }
            }
            else
            {
                clientState.Position = m_rigidBody.Position;
            }
        }

        /// <summary>
        /// Progresses the rotation prediction and interpolation.
        /// </summary>
        /// <param name="clientState">Current client state</param>
        /// <param name="deltaAngular">Displacement since last update</param>
        /// <param name="deltaTime">Elapsed update time</param>
        private void UpdateRotation(PhysicsState clientState, ksVector3 deltaAngular, float deltaTime)
        {
            if (m_correctingRotation)
            {
                // The shown rotation keeps up with local motion and closes on the body at up to
                // 360 degrees a second.
                clientState.Rotation = ksQuaternion.AddAngularDisplacement(clientState.Rotation, deltaAngular);
                clientState.Rotation = ksQuaternion.RotateTowards(
                    clientState.Rotation, m_rigidBody.Rotation, ROTATION_CORRECTION_RATE * deltaTime);

                // The correction ends only once the rotation matches the body exactly.
                m_correctingRotation = (clientState.Rotation != m_rigidBody.Rotation);
            }
            else
            {
                clientState.Rotation = m_rigidBody.Rotation;
            }
        }

        /// <summary>
        /// Progresses the prediction of the current server state up to the current query time.
        /// </summary>
        private void UpdateFromHistory()
        {
            // Find the set of inputs we predicted locally for the frame now rendered from the server.
            while (m_frameDelta == null || m_frameDelta.Time <= m_serverTime)
            {
                if (m_frameDelta != null)
                {
                    // Add the predicted movement this frame -> then move to the next frame-to-simulate.
                    m_serverTime -= m_frameDelta.Time;
                    m_predictedPosition += m_frameDelta.Position;
                    m_predictedRotation = ksQuaternion.AddAngularDisplacement(m_predictedRotation, m_frameDelta.Angular);
                }

                if (m_history.Count > 0)
                {
                    m_frameDelta = m_history.Dequeue();
                    // A history entry with zero time would make these velocities infinite or NaN.
                    m_predictedVelocity = m_frameDelta.Position / m_frameDelta.Time;
                    m_predictedAngularVelocity = m_frameDelta.Angular / m_frameDelta.Time;
                }
                else
                {
                    // No predictions stored, specifically across the move to the client's start time.
                    // Fallback to returning result of any update, as the first.
                    m_frameDelta = null;
                    // With the history empty, prediction stops at the last whole frame.
                    break;
                }
            }

            // We usually need to go a bit further, since ms rounding.
            if (m_serverTime > 0f && m_frameDelta != null)
            {
                // The leftover server time covers part of the current frame; at 0.004 s into a
                // 0.016 s frame a quarter of its motion is applied.
                float scalar = m_serverTime / m_frameDelta.Time;
                FrameDelta partial = m_frameDelta * scalar;

                m_predictedPosition += partial.Position;
                m_predictedRotation = ksQuaternion.AddAngularDisplacement(m_predictedRotation, partial.Angular);

                // NOTE: This is the delta we didn't use due to fractional frame, to concatenate.
                m_frameDelta -= partial;
                m_serverTime = 0f;
            }
        }

        /// <summary>
        /// Compares a server frame to client predictions, and adjusts forward simulation accordingly.
        /// </summary>
        /// <param name="actual">The latest server update</param>
        private void CompareWithPrediction(ServerFrame actual)
        {
            // The predicted pose here is the local prediction at the server frame's time, so these
            // are true errors.
            var positionDisplacement = actual.Position - m_predictedPosition;
            var positionError = positionDisplacement.Magnitude();
            
            var rotationError = ksQuaternion.DeltaDegrees(m_predictedRotation, actual.Rotation);

            var velocity = m_predictedVelocity;
            var angular = m_predictedAngularVelocity;

            // With a previous frame, server velocity is taken from the position change between the
            // two frames.
            if (m_lastServerFrame != null)
            {
                velocity = (actual.Position - m_lastServerFrame.Position) / actual.DeltaTime;
                angular = (ksQuaternion.AngularDisplacement(m_lastServerFrame.Rotation, actual.Rotation) / actual.DeltaTime);
            }
            
            bool replayInput = false;
            bool updatePosition = false;
            bool updateRotation = false;

            if (rotationError > ROTATION_TOLERANCE)
            {
                // A velocity mismatch or a near-zero server velocity calls for an input replay
                // instead of an offset.
                if ((angular - m_predictedAngularVelocity).Magnitude() > ANGULAR_VELOCITY_TOLERANCE || angular.MagnitudeSquared() <= ksMathConstants.NEAR_ZERO)
                {
                    replayInput = true;
                }

                if (!replayInput)
                {
                    // Use the difference here, so we don't incur a position error.
                    m_rigidBody.Rotation = m_rigidBody.Rotation * m_predictedRotation.Inverse() * actual.Rotation;
                    updateRotation = true;
                }

                // Keep predicting forwards with this rotation to smooth out the correction.
                m_predictedRotation = actual.Rotation;
            }

            if (positionError > POSITION_TOLERANCE)
            {
                if ((velocity - m_predictedVelocity).Magnitude() > VELOCITY_TOLERANCE || velocity.MagnitudeSquared() <= ksMathConstants.NEAR_ZERO)
                {
                    replayInput = true;
                }

                if (!replayInput)
                {
                    // Without a replay, the body moves by the error through a sweep so the shift
                    // does not pass through geometry.
                    m_predictedPosition = m_entity.ResolvePenetration(m_predictedPosition, actual.Position, actual.Rotation);
                    m_rigidBody.Position = PredictorUtils.SweepAndSlide(
                        m_entity, m_rigidBody, m_rigidBody.Position, m_rigidBody.Position + positionDisplacement, m_rigidBody.Rotation);

                    updatePosition = true;
                }
            }

            if (replayInput)
            {
                var lastPosition = m_rigidBody.Position;
                var lastRotation = m_rigidBody.Rotation;

                ReplayInputs(actual.Position, velocity, actual.Rotation, angular);

                // A correction is eased in only if the replay actually moved the body.
                updatePosition = lastPosition != m_rigidBody.Position;
                updateRotation = lastRotation != m_rigidBody.Rotation;
            }

            // A teleport suppresses easing, so the body jumps to its new state.
            if (actual.Teleport)
            {
                updatePosition = false;
                updateRotation = false;
            }
            
            if (updatePosition)
            {
                if (m_lastServerFrame != null)
                {
                    // Besides the cubic curve, the server's last step is eased in over at most the
                    // correction duration.
                    m_linearAdjustmentTime = Math.Min(CORRECTION_DURATION, actual.DeltaTime);
                    
                    m_linearAdjustment = actual.Position - m_lastServerFrame.Position;
                }

                m_positionCorrectionNeedsInit = true;
                m_correctingPosition = true;
            }

            if (updateRotation)
            {
                m_correctingRotation = true;
            }
        }

        /// <summary>
        /// If necessary, replays stored input data to continue updating predictions.
        /// </summary>
        /// <param name="position">The actual server position for this state</param>
        /// <param name="velocity">The actual server velocity for this state</param>
        /// <param name="rotation">The actual server rotation for this state</param>
        /// <param name="angularVelocity">The actual server angular velocity for this state</param>
        private void ReplayInputs(ksVector3 position, ksVector3 velocity, ksQuaternion rotation, ksVector3 angularVelocity)
        {
            // Overwrite what we currently have stored with the server values -> current input for now.
            var originalTime =  m_controller.Time.Delta;
            var originalInput = m_controller.Input;
            
            m_predictedPosition = m_entity.ResolvePenetration(m_predictedPosition, position, rotation);

            // The replay starts from the server state at the compared frame's time.
            m_rigidBody.Position = m_predictedPosition;
            m_rigidBody.Velocity = velocity;
            m_rigidBody.Rotation = rotation;
            m_rigidBody.AngularVelocity = angularVelocity;

            // Replay recorded frames to final state -> current queued serverframe process logic.
            if (m_frameDelta != null)
            {
                // The rest of the partly used frame comes first, then the whole queue in order,
                // without removing entries.
                ReplayFrame(m_frameDelta);
            }

            foreach (var history in m_history.ToArray())
            {
                // Replayed frames have their motion rewritten, so later partial steps use the
                // corrected motion.
                ReplayFrame(history);
            }

            m_controller.Time.Delta = originalTime;
            m_controller.Input = originalInput;
        }

        /// <summary>
        /// Updates predicted rigidbody data for a single frame replay.
        /// </summary>
        /// <param name="frameDelta">Input, displacement, and timing to advance</param>
        private void ReplayFrame(FrameDelta frameDelta)
        {
            var position = m_rigidBody.Position;
            var rotation = m_rigidBody.Rotation;

            m_controller.Time.Delta = frameDelta.Time;
            m_controller.Input = frameDelta.Input;

            PredictorUtils.UpdateController(m_entity, frameDelta.Time);

            // The recorded motion is overwritten with what the replay produced.
            frameDelta.Position = (m_rigidBody.Position - position);
            frameDelta.Angular = (ksQuaternion.AngularDisplacement(rotation, m_rigidBody.Rotation));
        }

        /// <summary>
        /// Transient data storage for a single update.
        /// </summary>
        private class FrameDelta
        {
            public ksInput Input;
            public ksVector3 Position;
            public ksVector3 Angular;
            public float Time;

            public FrameDelta(ksInput input, ksVector3 position, ksVector3 angular, float time)
            {
                Input = input;
                Position = position;
                Angular = angular;
                Time = time;
            }

            /// <summary>
            /// Scaling keeps the input and scales motion and time together, so a partial frame
            /// moves at the same speed.
            /// </summary>
            public static FrameDelta operator *(FrameDelta frame, float scalar)
            {
                return new FrameDelta(frame.Input, frame.Position * scalar, frame.Angular * scalar, frame.Time * scalar);
            }

            public static FrameDelta operator *(float scalar, FrameDelta frame)
            {
                return frame * scalar;
            }

            public static FrameDelta operator +(FrameDelta lhs, FrameDelta rhs)
            {
                return new FrameDelta(lhs.Input, lhs.Position + rhs.Position, lhs.Angular + rhs.Angular, lhs.Time + rhs.Time);
            }

            /// <summary>
            /// The input of the left side is kept; only motion and time are subtracted.
            /// </summary>
            public static FrameDelta operator -(FrameDelta lhs, FrameDelta rhs)
            {
                return new FrameDelta(lhs.Input, lhs.Position - rhs.Position, lhs.Angular - rhs.Angular, lhs.Time - rhs.Time);
            }
        }

        // Static server frame data.
        private Queue<ServerFrame> m_frames = new Queue<ServerFrame>();

        // Cached initial component predictions.
        private ksBaseEntity m_entity;
        private IPredictor m_propertyPredictor;

        // Current state predictions.
        private float m_serverTime;
        private ksPlayerController m_controller;
        private ksRigidBodyData m_rigidBody;
        private ServerFrame m_lastServerFrame;

        // Predicted input record.
        private Queue<FrameDelta> m_history = new Queue<FrameDelta>();
        private FrameDelta m_frameDelta;

        // Timing comparison
        private long m_clientStartTime;

        // Frame delta interpolation.
        private CubicInterpolator<ksVector3> m_curve = new CubicInterpolator<ksVector3>(new Vector3Math());
        private ksVector3 m_predictedPosition;
        private ksVector3 m_predictedVelocity;
        private ksQuaternion m_predictedRotation;
        private ksVector3 m_predictedAngularVelocity;
        private ksVector3 m_linearAdjustment = ksVector3.Zero;

        // Position correction parameters.
        private bool m_correctingPosition;
        private bool m_positionCorrectionNeedsInit;
        private ksVector3 m_basePosition;
        private float m_positionCorrectionTime;
        private float m_linearAdjustmentTime;
        private bool m_correctingRotation;

        // Lock to ensure server frames can be pushed from the main (network) thread.
        private object m_lock = new object();

        // When the client's mispredict, the desired position corresponds to the server's actual whereabouts.
        // These thresholds guard against input discrepancies/time drift between the client and server.
        private const float POSITION_TOLERANCE = 0.1f;
        private const float VELOCITY_TOLERANCE = 0.01f;
        private const float ROTATION_TOLERANCE = 2f;
        private const float ANGULAR_VELOCITY_TOLERANCE = 0.02f;

        // We want the client to feel smooth as it corrects - forward input just predicts position.
        private const float CORRECTION_DURATION = 1f / 3; // 333 ms
        private const float POSITION_CORRECTION_RATE = 1f;
        private const float ROTATION_CORRECTION_RATE = 360f;
    }
}
