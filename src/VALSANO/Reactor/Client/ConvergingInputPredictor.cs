/*
 * Predicts a player entity on the client by recording each tick's input. It runs the controller
 * from the predicted server state and moves the shown client state step by step toward that
 * prediction. Update records an InputFrame, puts each smoother's predicted server value on the
 * rigid body and properties, runs the controller, and blends the result through Interpolate.
 * OnServerFrame drops input frames older than the latency and compares server change rates with
 * predicted ones. It then replays every remaining input from the server state, or rebuilds
 * predictions from the remaining deltas. Each smoother's history must stay as long as
 * m_inputFrames, one delta per recorded input.
 */
using System;
using System.Collections.Generic;
namespace VALSANO.Reactor.Client
{

/**
 * This predictor is best for physics engines that are integrated into the game
 * loop, and cannot report the collision state (position and velocity) at any
 * desired delta time.
 *
 * This predictor dead reckons input until it receives a server frame. Upon
 * receiving a server frame, it snaps to the server position, then replays any
 * inputs that have not yet been acknowledged by the server.
 */
class ConvergingInputPredictor : IPredictor
{
    private struct InputFrame
    {
        public ksInput Input;
        public float DeltaTime;

        public InputFrame(ksInput input, float deltaTime)
        {
            Input = input;
            DeltaTime = deltaTime;
        }
    }

    /// <summary>
    /// Tracks one value in an ISpace: the last server value, a predicted server value, the server
    /// change rate, and one frame of delta and change rate per unacknowledged input. Vector is the
    /// value type and Delta its difference type, so a quaternion can use a vector delta.
    /// </summary>
    private class Smoother<Vector, Delta> : ISmoother
    {
        private ISpace<Vector, Delta> m_space;
        private Vector m_serverValue;
        private Vector m_predictedServerValue;
        private Delta m_serverChangeRate;

        public Vector ServerValue
        {
            get
            {
                return m_serverValue;
            }
            set
            {
                m_serverValue = value;
            }
        }

        public Delta ServerChangeRate
        {
            get
            {
                return m_serverChangeRate;
            }
        }

        public Vector PredictedServerValue
        {
            get
            {
                return m_predictedServerValue;
            }
            set
            {
                m_predictedServerValue = value;
            }
        }

        private struct Frame
        {
            public Delta Delta;
            public Delta ChangeRate;

            public Frame(Delta delta, Delta changeRate)
            {
                this.Delta = delta;
                this.ChangeRate = changeRate;
            }
        }

        private ksLinkedList<Frame> m_history = new ksLinkedList<Frame>();

        public Smoother(ISpace<Vector, Delta> space)
        {
            m_space = space;
        }

        /// <summary>
        /// Drops the oldest frame once the server has fully covered its input.
        /// </summary>
        public void Advance()
        {
            m_history.RemoveAt(0);
        }

        /// <summary>
        /// Scales the oldest delta by 1 - t to remove the share the server has already covered;
        /// with t = 0.25, 75% of the delta remains. Its ChangeRate is left as it was.
        /// </summary>
        public void Advance(float t)
        {
            Frame first = m_history[0];
            first.Delta = m_space.Multiply(first.Delta, 1 - t);
            m_history[0] = first;
        }

        /// <summary>
        /// With no history left, the predicted value falls back to the server value.
        /// </summary>
        public void ClearHistory()
        {
            m_history.Clear();
            m_predictedServerValue = m_serverValue;
        }

        public ksMultiType GetServerChangeRate()
        {
            return new ksMultiType(m_serverChangeRate, typeof(Delta));
        }

        public ksMultiType GetServerValue()
        {
            return new ksMultiType(m_serverValue, typeof(Vector));
        }

        public void SetServerValue(ksMultiType value)
        {
            m_serverValue = (Vector)value.GetValue(typeof(Vector));
        }

        /// <summary>
        /// Predicted value is the server value plus all remaining deltas; with a server value of 10
        /// and deltas 1 and 2, treating values as plain numbers, it is 13.
        /// </summary>
        public void PredictServerValue()
        {
            m_predictedServerValue = m_serverValue;

            foreach (Frame frame in m_history)
            {
                m_predictedServerValue = m_space.Add(m_predictedServerValue, frame.Delta);
            }
        }

        public ksMultiType GetPredictedServerValue()
        {
            return new ksMultiType(m_predictedServerValue, typeof(Vector));
        }

        public void Idle()
        {
            m_serverChangeRate = m_space.Zero;
        }

        public void CalculateChangeRate(ksMultiType nextValue, float deltaTime)
        {
            CalculateChangeRate((Vector)nextValue.GetValue(typeof(Vector)), deltaTime);
        }

        /// <summary>
        /// Uses the current m_serverValue as the previous sample, so it must run before ServerValue
        /// is replaced by nextValue. For example, 10 to 12 over 0.1 s gives 20 per second.
        /// </summary>
        public void CalculateChangeRate(Vector nextValue, float deltaTime)
        {
            m_serverChangeRate = m_space.Multiply(m_space.Subtract(nextValue, m_serverValue), 1 / deltaTime);
        }

        public float CompareChangeRates()
        {
            // Compares the server rate against the rate of the oldest unconfirmed prediction,
            // which is assumed to line up in time with this server frame. Before the first
            // prediction there is nothing to differ from.
            return m_history.Count == 0 ? 0 : m_space.CompareDeltas(m_serverChangeRate, m_history[0].ChangeRate);
        }

        public void AddPrediction(ksMultiType value, float deltaTime)
        {
            AddPrediction((Vector)value.GetValue(typeof(Vector)), deltaTime);
        }

        public void AddPrediction(Vector value, float deltaTime)
        {
            // The delta is taken against the previous predicted value, so the deltas added during
            // a replay chain from the server value.
            Delta delta = m_space.Subtract(value, m_predictedServerValue);
            m_predictedServerValue = value;
            m_history.Add(new Frame(delta, m_space.Multiply(delta, 1 / deltaTime)));
        }

        public ksMultiType Interpolate(ksMultiType clientValue, ksMultiType startValue, ksMultiType controllerValue, float deltaTime, float latency)
        {
            Vector clientValueCasted = (Vector)clientValue.GetValue(typeof(Vector));
            Vector startValueCasted = (Vector)startValue.GetValue(typeof(Vector));
            Vector controllerValueCasted = (Vector)controllerValue.GetValue(typeof(Vector));
            return new ksMultiType(Interpolate(clientValueCasted, startValueCasted, controllerValueCasted, deltaTime, latency), typeof(Vector));
        }

        /// <summary>
        /// Advances the predicted server value by the controller's step, then moves the client
        /// value part way toward the predicted value at the tick's start, with a small overshoot.
        /// With plain numbers: client 0, server 10, history deltas summing to 2, new rate 5,
        /// latency 0.1, dt 0.02. Converge is 12 + 5·0.005 = 12.025, scaled by 0.02/0.105 ≈ 0.19 to
        /// give 2.29. A tick longer than 1.05 times the latency gives a factor above 1.
        /// </summary>
        public Vector Interpolate(Vector clientValue, Vector startValue, Vector controllerValue, float deltaTime, float latency)
        {
            Delta newDelta = m_space.Subtract(controllerValue, startValue);
            Delta newChangeRate = m_space.Multiply(newDelta, 1 / deltaTime);
            m_predictedServerValue = m_space.Add(m_predictedServerValue, newDelta);

            // find the delta between the current client value and the predicted server value
            Delta converge = m_space.Subtract(m_serverValue, clientValue);
            foreach (Frame frame in m_history)
            {
                converge = m_space.AddDeltas(converge, frame.Delta);
            }

            // add change rate * latency * CONVERGE_MULTIPLIER - this is attempting to predict where the entity in the past will be
            converge = m_space.AddDeltas(converge, m_space.Multiply(newChangeRate, latency * CONVERGE_MULTIPLIER));
            
            // based on the delta time/latency, scale the current delta to the amount that is applicable this frame
            converge = m_space.Multiply(converge, deltaTime / (latency * (1 + CONVERGE_MULTIPLIER)));

            // The frame is appended after the loop, so this tick's delta does not enter its own
            // converge sum.
            m_history.Add(new Frame(newDelta, newChangeRate));

            return m_space.Add(clientValue, converge);
        }

        /// <summary>
        /// A property added mid-stream gets zero frames so its history matches the current input
        /// frame count.
        /// </summary>
        public void ZeroFillHistory(int count)
        {
            Frame zero = new Frame(m_space.Zero, m_space.Zero);
            for (int i = 0; i < count; i++)
            {
                m_history.Add(zero);
            }
        }
    }

    private interface ISmoother
    {
        void Advance();
        void Advance(float t);
        void ClearHistory();
        ksMultiType GetServerChangeRate();
        ksMultiType GetServerValue();
        void SetServerValue(ksMultiType value);
        void PredictServerValue();
        ksMultiType GetPredictedServerValue();
        void Idle();
        void CalculateChangeRate(ksMultiType nextValue, float deltaTime);
        float CompareChangeRates();
        void AddPrediction(ksMultiType value, float deltaTime);
        ksMultiType Interpolate(ksMultiType clientValue, ksMultiType startValue, ksMultiType controllerValue, float deltaTime, float latency);
        void ZeroFillHistory(int count);
    }

    private const float CONVERGE_MULTIPLIER = 0.05f; // how much soft reset overshoots server position by
    /// <summary>
    /// Update caps each tick at 0.1 s, so a long stall is predicted as a single 0.1 s step.
    /// </summary>
    private const float MAX_DELTA_TIME = 0.1f;
    /// <summary>
    /// Used when the room reports no latency, which also keeps Interpolate's division by latency
    /// away from zero.
    /// </summary>
    private const float DEFAULT_LATENCY = 0.08f;

    private ksBaseEntity m_entity;
    private ksRigidBodyData m_rigidBody;
    private ksPlayerController m_controller;

    /// <summary>
    /// Null when the controller's params are not ksConvergePredictorParams; CompareChangeRates then
    /// never asks for a hard reset, so ReplayInputs never runs.
    /// </summary>
    ksConvergePredictorParams m_params;

    private ksLinkedList<InputFrame> m_inputFrames = new ksLinkedList<InputFrame>();
    /// <summary>
    /// Sum of the DeltaTime of the frames in m_inputFrames; Update adds to it and OnServerFrame
    /// removes what it trims.
    /// </summary>
    private float m_historyTime = 0;

    private float m_latency;

    private Smoother<ksVector3, ksVector3> m_positionSmoother;
    private Smoother<ksQuaternion, ksVector3> m_rotationSmoother;
    private Smoother<ksVector3, ksVector3> m_scaleSmoother;
    /// <summary>
    /// Holds every smoother, including properties, so OnServerFrame can advance them all together
    /// and keep their histories in step.
    /// </summary>
    private List<ISmoother> m_smoothers = new List<ISmoother>();
    private List<KeyValuePair<uint, ISmoother>> m_propertySmoothers = new List<KeyValuePair<uint, ISmoother>>();
    /// <summary>
    /// Each tick's predicted server value of every smoothed property before the controller runs,
    /// used as the start value for that property's Interpolate.
    /// </summary>
    private Dictionary<uint, ksMultiType> m_predictedServerProperties = new Dictionary<uint, ksMultiType>();

    public bool ForceServerFrames
    {
        get
        {
            return true;
        }
    }

    public bool IsIdle
    {
        get
        {
            return false;
        }
    }

    public ConvergingInputPredictor(ksBaseEntity entity)
    {
        m_entity = entity;
        m_controller = entity.PlayerController;
        m_params = m_controller.GetPredictorParams() as ksConvergePredictorParams;

        m_positionSmoother = new Smoother<ksVector3, ksVector3>(new ThreeSpace());
        m_positionSmoother.ServerValue = entity.Position;
        // With an empty history this just sets the predicted value to the entity's current value.
        m_positionSmoother.PredictServerValue();
        m_smoothers.Add(m_positionSmoother);

        m_rotationSmoother = new Smoother<ksQuaternion, ksVector3>(new RotationSpace());
        m_rotationSmoother.ServerValue = entity.Rotation;
        m_rotationSmoother.PredictServerValue();

        m_scaleSmoother = new Smoother<ksVector3, ksVector3>(new ThreeSpace());
        m_scaleSmoother.ServerValue = entity.Scale;
        m_scaleSmoother.PredictServerValue();
        m_smoothers.Add(m_scaleSmoother);

        m_smoothers.Add(m_rotationSmoother);
    }

    public void AddProperty(uint propertyId, ksMultiType value, SmoothingData smoothingData)
    {
        ISmoother smoother = null;

        // Smoothing types not listed leave smoother null, so the property is neither predicted nor
        // interpolated here.
        switch (smoothingData.Type)
        {
        case SmoothingData.Types.LINEAR_FLOAT:
            smoother = new Smoother<float, float>(new OneSpace());
            break;

        case SmoothingData.Types.LINEAR_VECTOR2:
            smoother = new Smoother<ksVector2, ksVector2>(new TwoSpace());
            break;

        case SmoothingData.Types.LINEAR_VECTOR3:
            smoother = new Smoother<ksVector3, ksVector3>(new ThreeSpace());
            break;

        case SmoothingData.Types.LINEAR_COLOR:
            smoother = new Smoother<ksColor, ksColor>(new ColorSpace());
            break;

        case SmoothingData.Types.SPHERICAL_FLOAT:
            smoother = new Smoother<float, float>(new RangeSpace(smoothingData.Min, smoothingData.Max));
            break;

        case SmoothingData.Types.SPHERICAL_VECTOR2:
            smoother = new Smoother<ksVector2, ksVector2>(new CircleSpace());
            break;

        case SmoothingData.Types.SPHERICAL_VECTOR3:
            smoother = new Smoother<ksVector3, SphereSpace.Delta>(new SphereSpace());
            break;

        case SmoothingData.Types.QUATERNION:
            smoother = new Smoother<ksQuaternion, ksVector3>(new RotationSpace());
            break;
        }

        if (smoother != null)
        {
            m_propertySmoothers.Add(new KeyValuePair<uint, ISmoother>(propertyId, smoother));
            m_smoothers.Add(smoother);

            // this will add a filler with value 0 to the history to make sure
            // it's the right length
            smoother.SetServerValue(value);
            smoother.PredictServerValue();
            // Must come after PredictServerValue: zero deltas leave the predicted value unchanged
            // while the history length catches up with m_inputFrames.
            smoother.ZeroFillHistory(m_inputFrames.Count);
        }
    }

    public void OnServerFrame(ServerFrame frame)
    {
        bool hardReset;

        // Input older than one latency is taken as processed by the server. With six 0.02 s frames
        // (0.12 s) and latency 0.08, delta is 0.04 and two frames are removed. With delta 0.05,
        // two are removed and the third gets t = 0.5, leaving 0.01 s.
        if (frame.DeltaTime > 0 && m_entity.BaseRoom.InputAcknowledged)
        {
            float delta = System.Math.Max(0, m_historyTime - m_latency);
            m_historyTime -= delta;

            // every frame is the right amount of time
            while (m_inputFrames.Count > 0 && delta > 0)
            {
                if (delta >= m_inputFrames.First.DeltaTime)
                {
                    // once we reach the new server position, remove the frames
                    // from the list and advance the smoothers.
                    delta -= m_inputFrames.First.DeltaTime;
                    m_inputFrames.RemoveAt(0);
                    foreach (ISmoother smoother in m_smoothers)
                    {
                        smoother.Advance();
                    }
                }
                else
                {
                    // if some frames have passed that are still greater
                    // than the accumulated delta time, we need to advance
                    // each ISmoother by a portion of its values.
                    float t = delta / m_inputFrames[0].DeltaTime;
                    foreach (ISmoother smoother in m_smoothers)
                    {
                        smoother.Advance(t);
                    }
                    InputFrame frameAux = m_inputFrames[0];
                    frameAux.DeltaTime -= delta;
                    m_inputFrames[0] = frameAux;
                    break;
                }
            }
        }

        // Runs before the server values are replaced, because CalculateChangeRate needs the
        // previous server value.
        hardReset = CompareChangeRates(frame);

        m_positionSmoother.ServerValue = frame.Position;
        m_rotationSmoother.ServerValue = frame.Rotation;
        m_scaleSmoother.ServerValue = frame.Scale;
        foreach(KeyValuePair<uint, ISmoother> kvp in m_propertySmoothers)
        {
            ksMultiType propertyServerValue;
            if (frame.Properties != null && frame.Properties.TryGetValue(kvp.Key, out propertyServerValue))
            {
                kvp.Value.SetServerValue(propertyServerValue);
            }

            // On a hard reset ReplayInputs clears and rebuilds property predictions, so
            // re-predicting here is skipped.
            if (!hardReset)
            {
                kvp.Value.PredictServerValue();
            }
        }

        if (hardReset)
        {
            ReplayInputs();
        }
        else
        {
            // if there is no hard reset, predict the server value as a dead reckon along
            // the predicted collision. this allows the client to dead reckon through
            // server frames seamlessly while converging.
            m_positionSmoother.PredictServerValue();
            m_rotationSmoother.PredictServerValue();
            m_scaleSmoother.PredictServerValue();

            // m_rigidBody is null until the first Update, so no sweep happens before then;
            // afterwards the sweep's result replaces the predicted position.
            if (m_rigidBody != null)
            {
                m_positionSmoother.PredictedServerValue = PredictorUtils.SweepAndSlide(
                    m_entity,
                    m_rigidBody,
                    frame.Position,
                    m_positionSmoother.PredictedServerValue,
                    m_rotationSmoother.PredictedServerValue
                );
            }
        }
    }

    public void Update(Dictionary<uint, ksMultiType> clientProperties, float deltaTime) {}

    public void Update(PhysicsState clientState, Dictionary<uint, ksMultiType> clientProperties, float deltaTime)
    {
        m_latency = m_entity.BaseRoom.RPCLatency / 1000f;
        // A zero or negative reported latency falls back to DEFAULT_LATENCY.
        if (m_latency <= 0)
        {
            m_latency = DEFAULT_LATENCY;
        }

        deltaTime = Math.Min(MAX_DELTA_TIME, deltaTime);

        if (m_rigidBody == null)
        {
            m_rigidBody = (ksRigidBodyData)m_controller.RigidBody;
            m_rigidBody.Position = clientState.Position;
            m_rigidBody.Velocity = clientState.Velocity;
            m_rigidBody.Rotation = clientState.Rotation;
            m_rigidBody.AngularVelocity = clientState.AngularVelocity;
        }

        // A zero-length tick records nothing, so input frames and smoother histories stay the same
        // length.
        if (deltaTime > 0)
        {
            // add a history entry
            m_inputFrames.Add(new InputFrame(m_controller.Input.Clone(), deltaTime));
            m_historyTime += deltaTime;

            m_entity.Properties.UseControllerValues = true;

            // The controller runs from the predicted server state, not from the shown client
            // state; the client state only moves toward the result through Interpolate.
            ksVector3 startPosition = m_positionSmoother.PredictedServerValue;
            m_rigidBody.Position = startPosition;

            ksQuaternion startRotation = m_rotationSmoother.PredictedServerValue;
            m_rigidBody.Rotation = startRotation;

            ksVector3 startScale = m_scaleSmoother.PredictedServerValue;
            m_rigidBody.Scale = startScale;
            foreach(var kvp in m_propertySmoothers)
            {
                ksMultiType property = kvp.Value.GetPredictedServerValue();
                m_predictedServerProperties[kvp.Key] = property;
                // Properties are set to their predicted server values so the controller starts
                // from them, matching the rigid body.
                m_entity.Properties[kvp.Key] = property;
            }

            PredictorUtils.UpdateController(m_entity, deltaTime);

            m_entity.Properties.UseControllerValues = false;

            // Each Interpolate call appends one history frame, matching the input frame added
            // above.
            clientState.Position = m_positionSmoother.Interpolate(clientState.Position, startPosition, m_rigidBody.Position, deltaTime, m_latency);
            clientState.Rotation = m_rotationSmoother.Interpolate(clientState.Rotation, startRotation, m_rigidBody.Rotation, deltaTime, m_latency);
            clientState.Scale = m_scaleSmoother.Interpolate(clientState.Scale, startScale, m_rigidBody.Scale, deltaTime, m_latency);
            clientState.Velocity = m_rigidBody.Velocity;
            clientState.AngularVelocity = m_rigidBody.AngularVelocity;

            foreach (var kvp in m_propertySmoothers)
            {
                ksMultiType clientValue = m_entity.Properties[kvp.Key];
                ksMultiType lastValue = m_predictedServerProperties[kvp.Key];
                ksMultiType controllerValue = m_entity.Properties.GetControllerValue(kvp.Key);

                clientProperties[kvp.Key] = kvp.Value.Interpolate(clientValue, lastValue, controllerValue, deltaTime, m_latency);
            }

            // Cleared so controller values from this tick do not carry into the next one.
            m_entity.Properties.ControllerValues.Clear();
        }
    }

    /// <summary>
    /// Returns true when any checked quantity's server change rate differs from its oldest
    /// predicted rate by more than its tolerance; a tolerance of zero or less skips that check. A
    /// property missing from the frame is given a server rate of zero through Idle.
    /// </summary>
    private bool CompareChangeRates(ServerFrame frame)
    {
        if (frame.DeltaTime <= 0 || m_params == null)
        {
            return false;
        }

        bool hardReset = false;
        if (m_params.VelocityTolerance > 0)
        {
            m_positionSmoother.CalculateChangeRate(frame.Position, frame.DeltaTime);
            // The change rate is computed before the || check, so every enabled rate is updated
            // even after an earlier check has already asked for a reset.
            hardReset = hardReset || m_positionSmoother.CompareChangeRates() > m_params.VelocityTolerance;
        }
        if (m_params.AngularVelocityTolerance > 0)
        {
            m_rotationSmoother.CalculateChangeRate(frame.Rotation, frame.DeltaTime);
            hardReset = hardReset || m_rotationSmoother.CompareChangeRates() > m_params.AngularVelocityTolerance;
        }
        foreach(KeyValuePair<uint, ISmoother> kvp in m_propertySmoothers)
        {
            float tolerance = m_params.GetPropertyChangeTolerance(kvp.Key);
            if (tolerance > 0)
            {
                ksMultiType propertyServerValue;
                if (frame.Properties != null && frame.Properties.TryGetValue(kvp.Key, out propertyServerValue))
                {
                    kvp.Value.CalculateChangeRate(propertyServerValue, frame.DeltaTime);
                }
                else
                {
                    kvp.Value.Idle();
                }
                hardReset = hardReset || kvp.Value.CompareChangeRates() > tolerance;
            }
        }

        return hardReset;
    }

    /// <summary>
    /// Resets the rigid body to the server state and clears the histories, then reruns every
    /// recorded input so each smoother history is rebuilt with one frame per input. The
    /// controller's Time.Delta and Input are saved first and restored at the end. Only reached
    /// after a hard reset, so m_params is not null here.
    /// </summary>
    private void ReplayInputs()
    {
        float delta = m_controller.Time.Delta;
        ksInput original = m_controller.Input;

        // reset position, velocity
        m_rigidBody.Position = m_positionSmoother.ServerValue;
        // ServerChangeRate holds whatever CalculateChangeRate last computed; CompareChangeRates
        // runs it for this frame only when the matching tolerance is positive.
        m_rigidBody.Velocity = m_positionSmoother.ServerChangeRate;
        m_rigidBody.Rotation = m_rotationSmoother.ServerValue;
        m_rigidBody.AngularVelocity = m_rotationSmoother.ServerChangeRate;
        m_rigidBody.Scale = m_scaleSmoother.ServerValue;
        m_entity.Properties.ControllerValues.Clear();

        m_positionSmoother.ClearHistory();
        m_rotationSmoother.ClearHistory();
        m_scaleSmoother.ClearHistory();
        
        // invoke reset callback
        if (m_params.PositionResetCallback != null)
        {
            m_params.PositionResetCallback(m_rigidBody.Position, m_rigidBody.Velocity);
        }
        if (m_params.RotationResetCallback != null)
        {
            m_params.RotationResetCallback(m_rigidBody.Rotation, m_rigidBody.AngularVelocity);
        }
        foreach(KeyValuePair<uint, ISmoother> kvp in m_propertySmoothers)
        {
            m_params.CallResetPropertyCallback(kvp.Key, kvp.Value.GetServerValue(), kvp.Value.GetServerChangeRate());
            // After the reset callback has the server value and rate, clearing makes the
            // property's predicted value equal its server value, the start point for the replay.
            kvp.Value.ClearHistory();
        }

        m_entity.Properties.UseControllerValues = true;

        foreach (InputFrame frame in m_inputFrames)
        {
            m_controller.Time.Delta = frame.DeltaTime;
            m_controller.Input = frame.Input;
            // Replays under each frame's own recorded delta and input, so the rebuilt path matches
            // how those frames were first predicted.
            PredictorUtils.UpdateController(m_entity, frame.DeltaTime);


            // don't think about prediction for these frames. the correction happens later.
            m_positionSmoother.AddPrediction(m_rigidBody.Position, frame.DeltaTime);
            m_rotationSmoother.AddPrediction(m_rigidBody.Rotation, frame.DeltaTime);
            m_scaleSmoother.AddPrediction(m_rigidBody.Scale, frame.DeltaTime);

            foreach (KeyValuePair<uint, ISmoother> kvp in m_propertySmoothers)
            {
                kvp.Value.AddPrediction(m_entity.Properties.GetControllerValue(kvp.Key), frame.DeltaTime);
            }
        }

        m_entity.Properties.UseControllerValues = false;

        // Restoring the live delta and input keeps the replay from leaking into the next Update.
        m_controller.Time.Delta = delta;
        m_controller.Input = original;
    }
}}
