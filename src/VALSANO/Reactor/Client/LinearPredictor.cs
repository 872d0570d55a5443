/*
 * Smooths an entity's transform and registered properties on the client between server updates.
 * OnServerFrame queues incoming frames. A null frame is queued as a marker whose DeltaTime is -1.
 * A TimeKeeper tracks how far client time has drifted from the server time received. Update drains
 * that queue, moving each smoother's target from the previous server value to the newest one over
 * that frame's DeltaTime, and extrapolating along the last velocity when nothing is queued. Each
 * Smoother then brings its client value to the target, directly or at a capped rate when they
 * differ, while the TimeKeeper eases Update's deltaTime longer or shorter once drift stays past
 * its threshold.
 */
namespace VALSANO.Reactor.Client
{
    using System.Collections.Generic;

    internal class LinearPredictor : IPredictor
    {
        /// <summary>
        /// Defaults read when a predictor or property smoother is built. The correction rates are
        /// the per-unit-time step caps passed to Smoother: PositionCorrectionRate for transform
        /// position and the linear property types, RotationCorrectionRate for rotation and the
        /// spherical and quaternion types. DriftThreshold, NumDriftSamples, NumDriftExceeds and
        /// MinAdjustmentDuration go to the TimeKeeper constructor.
        /// </summary>
        public class TuningParameters
        {
            public float MinAdjustmentDuration = 1.0f;
            public float MaxAdjustmentDuration = 4.0f;

            /// <summary>
            /// Drift a sample must reach, in either direction, to count toward NumDriftExceeds.
            /// </summary>
            public float DriftThreshold = 0.05f;
            public int NumDriftSamples = 10;
            public int NumDriftExceeds = 10;

            public float PositionCorrectionRate = 10.0f;
            public float RotationCorrectionRate = 360.0f;
            public float ScaleCorrectionRate = 10.0f;
        }

        /// <summary>
        /// Shared by every LinearPredictor; the values are copied out when a predictor is
        /// constructed or a property is added, so a change affects only predictors and properties
        /// created afterwards.
        /// </summary>
        private static TuningParameters m_tuning = new TuningParameters();

        public static TuningParameters Tuning
        {
            get { return m_tuning; }
        }

        public static IPredictor Create(bool hasTransform)
        {
            return new LinearPredictor(hasTransform);
        }

        /// <summary>
        /// Lets the predictor drive smoothers of different value types through ksMultiType without
        /// knowing their Vector and Delta types.
        /// </summary>
        public interface ISmoother
        {
            bool Correcting { get; }

            ksMultiType GetValue();
            void SetValue(ksMultiType value);

            void StoreValue();
            void Interpolate(float t);
            void FinishInterpolation();
            void Extrapolate(float deltaTime);
            void CheckCorrection();
            bool ApplyCorrection(float deltaTime);
            void Update(float deltaTime);

            void Initialize(ksMultiType serverValue);
            void Teleport();
            void Teleport(ksMultiType nextValue);
            void CalculateVelocity(ksMultiType nextValue, float deltaTime);
            void Idle();
        }

        /// <summary>
        /// Vector is the value type and Delta the type of differences and velocities, both handled
        /// through m_space. Each step the predictor moves m_target by interpolation or
        /// extrapolation, and Update brings m_clientValue along, either exactly or through a capped
        /// correction while the two differ.
        /// </summary>
        public class Smoother<Vector, Delta> : ISmoother
        {
            ISpace<Vector, Delta> m_space;
            /// <summary>
            /// Newest value received from the server; interpolation ends here.
            /// </summary>
            Vector m_serverValue;
            /// <summary>
            /// Value handed to the caller; it equals m_target after Update unless a correction is
            /// running.
            /// </summary>
            Vector m_clientValue;
            /// <summary>
            /// Where prediction says the value should be now, set by Interpolate, Extrapolate and
            /// FinishInterpolation.
            /// </summary>
            Vector m_target;
            /// <summary>
            /// Previous server value, the start of the current interpolation.
            /// </summary>
            Vector m_start;
            /// <summary>
            /// m_target as it stood before the current Advance, so Update can apply only this
            /// step's change in the target.
            /// </summary>
            Vector m_last;
            /// <summary>
            /// Change per unit time between the last two server values, from CalculateVelocity;
            /// Extrapolate moves along it.
            /// </summary>
            Delta m_velocity;
            bool m_correcting;
            /// <summary>
            /// Largest distance per unit time that ApplyCorrection moves m_clientValue toward
            /// m_target.
            /// </summary>
            float m_correctionRate;

            public bool Correcting
            {
                get { return m_correcting; }
            }

            public Smoother(ISpace<Vector, Delta> space, float correctionRate)
            {
                m_space = space;
                m_correctionRate = correctionRate;
            }

            public Vector Value
            {
                get { return m_clientValue; }
                set { m_clientValue = value; }
            }

            public Delta Velocity
            {
                get { return m_velocity; }
            }

            public ksMultiType GetValue()
            {
                return new ksMultiType(m_clientValue, typeof(Vector));
            }

            public void SetValue(ksMultiType value)
            {
                m_clientValue = (Vector)value.GetValue(typeof(Vector));
            }

            /// <summary>
            /// Called for every smoother at the start of each Advance, before the target moves.
            /// </summary>
            public void StoreValue()
            {
                m_last = m_target;
            }

            /// <summary>
            /// t of 0 gives m_start and 1 gives m_serverValue; the path between them is whatever
            /// m_space.Interpolate produces.
            /// </summary>
            public void Interpolate(float t)
            {
                m_target = m_space.Interpolate(m_start, m_serverValue, t);
            }

            public void FinishInterpolation()
            {
                m_target = m_serverValue;
            }

            /// <summary>
            /// Pushes the target past the last server value along m_velocity; with velocity (2,0,0)
            /// and deltaTime 0.5 it moves by (1,0,0).
            /// </summary>
            public void Extrapolate(float deltaTime)
            {
                m_target = m_space.Add(m_target, m_space.Multiply(m_velocity, deltaTime));
            }

            public void CheckCorrection()
            {
                // Uses exact equality, so correction stays on until m_clientValue matches m_target
                // exactly.
                m_correcting = !EqualityComparer<Vector>.Default.Equals(m_target, m_clientValue);
            }

            public bool ApplyCorrection(float deltaTime)
            {
                // The step is capped at rate times deltaTime; with PositionCorrectionRate 10 and
                // deltaTime 0.02 at most 0.2 of the gap is closed in this call.
                m_clientValue = m_space.MoveTowards(m_clientValue, m_target, m_correctionRate * deltaTime);
                CheckCorrection();
                return m_correcting;
            }

            public void Update(float deltaTime)
            {
                // While correcting, the client value first moves by the same change the target
                // made since StoreValue, so it keeps pace with the motion, and only then is the
                // remaining gap closed at the capped rate.
                if (m_correcting)
                {
                    Delta delta = m_space.Subtract(m_target, m_last);
                    m_clientValue = m_space.Add(m_clientValue, delta);
                    ApplyCorrection(deltaTime);
                }
                else
                {
                    // With no pending correction the client value snaps onto the target.
                    m_clientValue = m_target;
                }
            }

            public void Initialize(ksMultiType serverValue)
            {
                Initialize((Vector)serverValue.GetValue(typeof(Vector)));
            }

            /// <summary>
            /// Sets server value, target and previous target to the first server value but leaves
            /// m_clientValue as it was (seeded by SetValue or by the transform Update), so any
            /// difference starts a gradual correction instead of a jump.
            /// </summary>
            public void Initialize(Vector serverValue)
            {
                this.m_serverValue = serverValue;

                m_target = serverValue;
                m_last = serverValue;
                // With a single sample there is nothing to extrapolate from, so velocity starts at
                // zero.
                m_velocity = m_space.Zero;

                CheckCorrection();
            }

            /// <summary>
            /// Snaps everything to the current server value and drops any correction, so the next
            /// Update shows that value directly.
            /// </summary>
            public void Teleport()
            {
                m_target = m_serverValue;
                m_clientValue = m_serverValue;
                this.m_velocity = m_space.Zero;
                m_correcting = false;
            }

            public void Teleport(ksMultiType value)
            {
                Teleport((Vector)value.GetValue(typeof(Vector)));
            }

            public void Teleport(Vector value)
            {
                // The server value is replaced first so the parameterless Teleport snaps to it.
                this.m_serverValue = value;
                Teleport();
            }

            public void CalculateVelocity(ksMultiType nextValue, float deltaTime)
            {
                CalculateVelocity((Vector)nextValue.GetValue(typeof(Vector)), deltaTime);
            }

            public void CalculateVelocity(Vector nextValue, float deltaTime)
            {
                // A zero interval would divide by zero, so in that case the previous velocity is
                // kept.
                if(deltaTime != 0.0f)
                {
                    // Velocity is the server step divided by its interval; going from (0,0,0) to
                    // (1,0,0) over 0.1 gives (10,0,0).
                    m_velocity = m_space.Multiply(m_space.Subtract(nextValue, m_serverValue), 1.0f / deltaTime);
                }

                // Shifts the interval so the old server value becomes the start and the new one
                // the end. m_target is set to the end here, and the predictor's Interpolate call
                // that follows moves it back onto the interval.
                m_start = m_serverValue;
                this.m_serverValue = nextValue;
                m_target = nextValue;
            }

            /// <summary>
            /// Used when a frame lacks this property: zero velocity and a start equal to the server
            /// value make both interpolation and extrapolation hold the value still.
            /// </summary>
            public void Idle()
            {
                this.m_velocity = m_space.Zero;
                m_start = m_serverValue;
            }
        }

        /// <summary>
        /// Tracks drift, which is the client time consumed (added by Update) minus the server time
        /// received (subtracted per frame), and schedules a time correction that AdjustDeltaTime
        /// applies to Update's deltaTime. AddSample keeps a window of drift samples and a net count
        /// of those beyond ±threshold. CheckTimeCorrection turns that count into a correction.
        /// </summary>
        public class TimeKeeper
        {
            public float Drift
            {
                get { return m_drift; }
            }

            public bool AllowIncrements
            {
                get { return m_allowIncrements; }
                set { m_allowIncrements = value; }
            }

            public float Threshold
            {
                get { return m_threshold; }
            }

            public int ExceedCount
            {
                get { return m_exceedCount; }
            }

            public int ExceedThreshold
            {
                get { return m_exceedThreshold; }
            }

            public int SampleCount
            {
                get { return m_samples.Count; }
            }

            public float TimeCorrection
            {
                get { return m_timeCorrection; }
            }

            public float AdjustmentDuration
            {
                get { return m_adjustmentDuration; }
            }

            float MinAdjustmentDuration
            {
                get { return m_minAdjustmentDuration; }
            }

            public float MaxAdjustmentDuration
            {
                get { return m_maxAdjustmentDuration; }
            }

            /// <summary>
            /// Positive when the client has played more time than the frames supplied; negative
            /// when frames arrive faster than they are played.
            /// </summary>
            float m_drift;
            float m_threshold;
            /// <summary>
            /// Net count: +1 for each counted sample at or above m_threshold, -1 for each at or
            /// below -m_threshold.
            /// </summary>
            int m_exceedCount;
            int m_exceedThreshold;
            /// <summary>
            /// Total amount to add to client time over the current adjustment; 0 means no
            /// adjustment is running.
            /// </summary>
            float m_timeCorrection;
            float m_adjustmentDuration;
            float m_minAdjustmentDuration;
            float m_maxAdjustmentDuration;
            RingBuffer<float> m_samples;
            /// <summary>
            /// Time elapsed within the current adjustment.
            /// </summary>
            float m_adjustmentTimer;

            // NOTE: It's necessary to prevent drift from accumulating while a
            // predictor is idle.  allowIncrements controls whether delta time
            // is accumulated.
            bool m_allowIncrements = true;

            // NOTE: While this class isn't thread safe in it's entirety, this
            // lock helps ensure that drift values are added/subtracted
            // atomically.
            object m_lock = new object();

            public TimeKeeper(
                int numSamples = 10,
                int exceedThreshold = 10,
                float threshold = 0.05f,
                float minAdjustmentDuration = 1.0f,
                float maxAdjustmentDuration = 4.0f)
            {
                m_samples = new RingBuffer<float>(numSamples);
                m_exceedThreshold = exceedThreshold;
                m_threshold = threshold;
                m_minAdjustmentDuration = minAdjustmentDuration;
                m_maxAdjustmentDuration = maxAdjustmentDuration;
            }

            /// <summary>
            /// Negative deltas (server frames) always apply, but positive ones (client time) are
            /// dropped while increments are disallowed, so an idle or not yet initialized predictor
            /// builds no drift. Returns the drift after the change.
            /// </summary>
            public float AddDrift(float delta)
            {
                lock (m_lock)
                {
                    if (m_allowIncrements || delta < 0.0f)
                    {
                        m_drift += delta;
                    }

                    return m_drift;
                }
            }

            /// <summary>
            /// Clears drift state and disallows increments; the predictor's Initialize, Teleport,
            /// or consuming the last idle marker in AdvanceFrame turns increments back on.
            /// </summary>
            public void Reset()
            {
                lock (m_lock)
                {
                    m_drift = 0.0f;
                    m_allowIncrements = false;
                }

                m_samples.Clear();
                m_exceedCount = 0;
                m_timeCorrection = 0.0f;
            }

            /// <summary>
            /// Duration is twice the correction's size, clamped between min and max. With min 1.0
            /// and max 4.0, a correction of -0.2 gives 0.4, which is raised to 1.0, and a
            /// correction of 3 gives 6, which is cut to 4.0.
            /// </summary>
            public void InitTimeCorrection(float timeCorrection)
            {
                m_adjustmentTimer = 0.0f;
                m_timeCorrection = timeCorrection;
                m_adjustmentDuration = System.Math.Max(m_minAdjustmentDuration, System.Math.Abs(timeCorrection) * 2.0f);
                m_adjustmentDuration = System.Math.Min(m_maxAdjustmentDuration, m_adjustmentDuration);
            }

            /// <summary>
            /// Cosine ease from 0 at time 0 to the full correction at m_adjustmentDuration, so the
            /// change starts and ends gently; halfway through, (1 - cos(π/2))/2 gives 0.5 of the
            /// correction.
            /// </summary>
            public float GetAdjustment(float time)
            {
                if (time >= m_adjustmentDuration)
                {
                    return m_timeCorrection;
                }
                else
                {
                    return ((float)(1.0f - System.Math.Cos(time * System.Math.PI / m_adjustmentDuration)) / 2.0f) * m_timeCorrection;
                }
            }

            /// <summary>
            /// Adds the growth of the eased curve over this step, so the adjustments summed over
            /// the whole duration equal m_timeCorrection. For a correction of -0.2 over 1.0, a
            /// first step of 0.5 returns 0.5 + (-0.1 - 0) = 0.4.
            /// </summary>
            public float AdjustDeltaTime(float deltaTime)
            {
                if (m_timeCorrection == 0.0f)
                {
                    return deltaTime;
                }
                else
                {
                    float adjustment = GetAdjustment(m_adjustmentTimer + deltaTime) - GetAdjustment(m_adjustmentTimer);

                    m_adjustmentTimer += deltaTime;

                    // The step that reaches the end has taken GetAdjustment up to the full
                    // correction, so the correction is cleared with nothing left over.
                    if (m_adjustmentTimer >= m_adjustmentDuration)
                    {
                        m_adjustmentTimer = 0.0f;
                        m_timeCorrection = 0.0f;
                    }

                    return deltaTime + adjustment;
                }
            }

            public void AddSample(float timeDrift)
            {
                if (timeDrift >= m_threshold)
                {
                    m_exceedCount++;
                }
                else if (timeDrift <= -m_threshold)
                {
                    m_exceedCount--;
                }

                // The value m_samples.Add returns is un-counted below with the signs reversed, so
                // a value counted on entry and later returned here nets to zero in m_exceedCount.
                float oldDrift = m_samples.Add(timeDrift, 0.0f);

                if (oldDrift >= m_threshold)
                {
                    m_exceedCount--;
                }
                else if (oldDrift <= -m_threshold)
                {
                    m_exceedCount++;
                }
            }

            /// <summary>
            /// Starts a correction only when several conditions all hold: at least two samples
            /// exist, and the net count has reached ±m_exceedThreshold. Sample 0 must also lie
            /// further out than sample 1 on that side, and either those two differ by at most
            /// tolerance or increments are disallowed. No correction starts while one is running.
            /// The correction is minus sample 0: a drift of 0.2 gives -0.2, which shortens later
            /// deltaTimes. Returns whether a correction started.
            /// </summary>
            public bool CheckTimeCorrection(float tolerance)
            {
                if (m_samples.Count > 1)
                {
                    if ((m_exceedCount >= m_exceedThreshold && m_samples[0] > m_samples[1]) ||
                        (m_exceedCount <= -m_exceedThreshold && m_samples[0] < m_samples[1]))
                    {
                        if ((System.Math.Abs(m_samples[0] - m_samples[1]) <= tolerance) || !m_allowIncrements)
                        {
                            if (m_timeCorrection == 0.0f)
                            {
                                InitTimeCorrection(-m_samples[0]);
                                return true;
                            }
                        }
                    }
                }

                return false;
            }
        }

        TimeKeeper m_timeKeeper;
        bool m_initialized;
        /// <summary>
        /// True while targets move between the last two server values; false while extrapolating or
        /// waiting.
        /// </summary>
        bool m_interpolating;
        /// <summary>
        /// True after Initialize, Teleport or an idle marker: targets hold still until the next
        /// frame instead of extrapolating.
        /// </summary>
        bool m_waiting;
        /// <summary>
        /// Set when an idle marker leaves smoothers still correcting; Update then only applies
        /// corrections until all have finished.
        /// </summary>
        bool m_idleCorrecting;
        /// <summary>
        /// Idle markers queued but not yet consumed; drift increments resume only when the last one
        /// is consumed.
        /// </summary>
        int m_numIdleFrames;
        /// <summary>
        /// DeltaTime of the frame currently being interpolated to.
        /// </summary>
        float m_interpolationTime;
        /// <summary>
        /// Time spent in the current interpolation, or, once it has finished, time extrapolated
        /// past the last server value.
        /// </summary>
        float m_timer;

        /// <summary>
        /// Filled by OnServerFrame and drained by AdvanceFrame; a null from Dequeue is treated as
        /// nothing queued.
        /// </summary>
        AtomicQueue<ServerFrame> m_frames = new AtomicQueue<ServerFrame>();

        Smoother<ksVector3, ksVector3> m_positionSmoother;
        Smoother<ksQuaternion, ksVector3> m_rotationSmoother;
        Smoother<ksVector3, ksVector3> m_scaleSmoother;

        bool m_idle = true;

        public bool ForceServerFrames
        {
            get { return false; }
        }

        public bool IsIdle
        {
            get { return m_idle; }
        }

        /// <summary>
        /// Every smoother, transform ones first and then properties in the order added;
        /// m_propertySmoothers holds only the property ones, keyed by property id.
        /// </summary>
        List<ISmoother> m_smoothers = new List<ISmoother>();
        List<KeyValuePair<uint, ISmoother>> m_propertySmoothers = new List<KeyValuePair<uint, ISmoother>>();

        public LinearPredictor(bool hasTransform)
        {
            m_timeKeeper = new TimeKeeper(
                m_tuning.NumDriftSamples, m_tuning.NumDriftExceeds, m_tuning.DriftThreshold,
                m_tuning.MinAdjustmentDuration, 4.0f);

            // Starts disallowed so no drift gathers before the first frame initializes the
            // smoothers.
            m_timeKeeper.AllowIncrements = false;

            // Without a transform, the three transform smoothers stay null and only properties are
            // smoothed.
            if (hasTransform == true)
            {
                m_positionSmoother = new Smoother<ksVector3, ksVector3>(new ThreeSpace(), m_tuning.PositionCorrectionRate);
                m_smoothers.Add(m_positionSmoother);

                m_rotationSmoother = new Smoother<ksQuaternion, ksVector3>(new RotationSpace(), m_tuning.RotationCorrectionRate);
                m_smoothers.Add(m_rotationSmoother);

                m_scaleSmoother = new Smoother<ksVector3, ksVector3>(new ThreeSpace(), m_tuning.ScaleCorrectionRate);
                m_smoothers.Add(m_scaleSmoother);
            }
        }

        /// <summary>
        /// Property types not listed in the switch get no smoother, so their values are never
        /// written by this predictor. Ids are not checked for duplicates: a repeated id gets a
        /// second smoother, and the later one's value is written last.
        /// </summary>
        public void AddProperty(uint propertyId, ksMultiType value, SmoothingData smoothingData)
        {
            ISmoother smoother = null;

            switch (smoothingData.Type)
            {
                case SmoothingData.Types.LINEAR_FLOAT:
                    smoother = new Smoother<float, float>(new OneSpace(), m_tuning.PositionCorrectionRate);
                    break;
                case SmoothingData.Types.LINEAR_VECTOR2:
                    smoother = new Smoother<ksVector2, ksVector2>(new TwoSpace(), m_tuning.PositionCorrectionRate);
                    break;
                case SmoothingData.Types.LINEAR_VECTOR3:
                    smoother = new Smoother<ksVector3, ksVector3>(new ThreeSpace(), m_tuning.PositionCorrectionRate);
                    break;
                case SmoothingData.Types.LINEAR_COLOR:
                    smoother = new Smoother<ksColor, ksColor>(new ColorSpace(), m_tuning.PositionCorrectionRate);
                    break;
                case SmoothingData.Types.SPHERICAL_FLOAT:
                    // A range property's correction rate is its span per unit time; Min 0 and Max
                    // 360 give 360.
                    smoother = new Smoother<float, float>(new RangeSpace(smoothingData.Min, smoothingData.Max), smoothingData.Max - smoothingData.Min);
                    break;
                case SmoothingData.Types.SPHERICAL_VECTOR2:
                    smoother = new Smoother<ksVector2, ksVector2>(new CircleSpace(), m_tuning.RotationCorrectionRate);
                    break;
                case SmoothingData.Types.SPHERICAL_VECTOR3:
                    smoother = new Smoother<ksVector3, SphereSpace.Delta>(new SphereSpace(), m_tuning.RotationCorrectionRate);
                    break;
                case SmoothingData.Types.QUATERNION:
                    smoother = new Smoother<ksQuaternion, ksVector3>(new RotationSpace(), m_tuning.RotationCorrectionRate);
                    break;
            }

            if (smoother != null)
            {
                m_propertySmoothers.Add(new KeyValuePair<uint, ISmoother>(propertyId, smoother));
                m_smoothers.Add(smoother);

                // Once frames have been processed, a new property snaps to its value; before that,
                // the value only seeds the client value so Initialize can blend from it.
                if (m_initialized == true)
                {
                    smoother.Teleport(value);
                }
                else
                {
                    smoother.SetValue(value);
                }
            }
        }

        public void OnServerFrame(ServerFrame frame)
        {
            // A null frame means the server sent nothing. Drift and samples reset, and an idle
            // marker with DeltaTime -1 is queued so AdvanceFrame handles the idle period in order
            // with real frames.
            if (frame == null)
            {
                m_timeKeeper.Reset();
                m_numIdleFrames++;
                frame = new ServerFrame(null, -1.0f);
                m_frames.Enqueue(frame);
                return;
            }

            // Any real frame ends idleness and cancels an idle correction in progress, so the next
            // Update advances prediction again.
            m_idle = false;
            m_idleCorrecting = false;

            if (frame.Teleport)
            {
                // NOTE: When we receive a teleport frame, we clear the queue because any
                // frames queued before the teleport are invalid after it.
                m_frames.Clear();
                // Drift restarts from zero with increments off until AdvanceFrame reaches the
                // teleport frame.
                m_timeKeeper.Reset();
            }
            else if (m_initialized || m_frames.Count > 0)
            {
                // The very first frame is not counted because nothing has been played yet. Each
                // later frame subtracts its DeltaTime from drift, and the result becomes a sample.
                // A correction can start only while consecutive samples differ by at most 90% of
                // this frame's DeltaTime, or while increments are off.
                float drift = m_timeKeeper.AddDrift(-frame.DeltaTime);

                m_timeKeeper.AddSample(drift);
                m_timeKeeper.CheckTimeCorrection(frame.DeltaTime * 0.9f);
            }

            m_frames.Enqueue(frame);
        }

        public void Update(Dictionary<uint, ksMultiType> clientProperties, float deltaTime)
        {
            // During idle correction no time passes for prediction: only smoothers still
            // correcting step toward their fixed targets, and the predictor becomes idle once none
            // remains.
            if (m_idleCorrecting)
            {
                m_idleCorrecting = false;

                foreach (ISmoother it in m_smoothers)
                {
                    if (it.Correcting)
                    {
                        if (it.ApplyCorrection(deltaTime))
                        {
                            m_idleCorrecting = true;
                        }
                    }
                }

                m_idle = !m_idleCorrecting;
            }
            else
            {
                // The time correction is applied first, and the adjusted time is what counts as
                // client time in the drift.
                deltaTime = m_timeKeeper.AdjustDeltaTime(deltaTime);
                m_timeKeeper.AddDrift(deltaTime);

                Advance(deltaTime, true);

                // AdvanceFrame may just have entered idle correction; then the normal smoother
                // update is skipped and the next Update starts correcting.
                if (m_idleCorrecting == false)
                {
                    foreach (ISmoother it in m_smoothers)
                        it.Update(deltaTime);
                }
            }

            foreach (KeyValuePair<uint, ISmoother> it in m_propertySmoothers)
            {
                clientProperties[it.Key] = it.Value.GetValue();
            }
        }

        /// <summary>
        /// Uses the transform smoothers, so it needs a predictor created with hasTransform true.
        /// </summary>
        public void Update(PhysicsState clientState, Dictionary<uint, ksMultiType> clientProperties, float deltaTime)
        {
            // Until the first frame arrives, the transform client values follow the caller's
            // state, so Initialize later blends from where the entity actually is.
            if (!m_initialized)
            {
                m_positionSmoother.Value = clientState.Position;
                m_rotationSmoother.Value = clientState.Rotation;
                m_scaleSmoother.Value = clientState.Scale;
            }

            Update(clientProperties, deltaTime);

            clientState.Position = m_positionSmoother.Value;
            // Velocity and angular velocity come from the last server interval, not from the
            // smoothed motion.
            clientState.Velocity = m_positionSmoother.Velocity;
            clientState.Rotation = m_rotationSmoother.Value;
            clientState.AngularVelocity = m_rotationSmoother.Velocity;
            clientState.Scale = m_scaleSmoother.Value;
        }

        /// <summary>
        /// Copies property values without advancing time.
        /// </summary>
        public void UpdateProperties(Dictionary<uint, ksMultiType> clientProperties)
        {
            foreach (KeyValuePair<uint, ISmoother> it in m_propertySmoothers)
            {
                clientProperties[it.Key] = it.Value.GetValue();
            }
        }

        /// <summary>
        /// StoreValue records each target before it moves, which Smoother.Update needs to apply
        /// only this step's target change.
        /// </summary>
        void Advance(float deltaTime, bool checkCorrection)
        {
            foreach (ISmoother it in m_smoothers)
            {
                it.StoreValue();
            }

            if (m_interpolating)
            {
                Interpolate(deltaTime);
            }
            else
            {
                Extrapolate(deltaTime, checkCorrection);
            }
        }

        /// <summary>
        /// Properties absent from the first frame are teleported to their current client value,
        /// which becomes their server value with no correction.
        /// </summary>
        void Initialize(ServerFrame frame)
        {
            if (m_positionSmoother != null)
            {
                m_positionSmoother.Initialize(frame.Position);
                m_rotationSmoother.Initialize(frame.Rotation);
                m_scaleSmoother.Initialize(frame.Scale);
            }

            foreach (KeyValuePair<uint, ISmoother> it in m_propertySmoothers)
            {
                ksMultiType value;
                if (frame.Properties != null && frame.Properties.TryGetValue(it.Key, out value))
                {
                    it.Value.Initialize(value);
                }
                else
                {
                    it.Value.Teleport(it.Value.GetValue());
                }
            }

            m_timer = 0.0f;
            // Waiting holds targets until the next frame provides an interval to interpolate;
            // client time starts counting toward drift from here.
            m_waiting = true;
            m_initialized = true;
            m_timeKeeper.AllowIncrements = true;
        }

        /// <summary>
        /// Like Initialize, but every value snaps; properties missing from the frame snap to their
        /// existing server value.
        /// </summary>
        void Teleport(ServerFrame frame)
        {
            if (m_positionSmoother != null)
            {
                m_positionSmoother.Teleport(frame.Position);
                m_rotationSmoother.Teleport(frame.Rotation);
                m_scaleSmoother.Teleport(frame.Scale);
            }

            foreach (KeyValuePair<uint, ISmoother> it in m_propertySmoothers)
            {
                ksMultiType value;
                if (frame.Properties != null && frame.Properties.TryGetValue(it.Key, out value))
                {
                    it.Value.Teleport(value);
                }
                else
                {
                    it.Value.Teleport();
                }
            }

            m_timer = 0.0f;
            m_waiting = true;
            m_initialized = true;
            m_timeKeeper.AllowIncrements = true;
        }

        /// <summary>
        /// With an interpolation time of 0.1, a timer of 0.04 gives t 0.4; a timer of 0.12 ends the
        /// interval and leaves 0.02 for Extrapolate.
        /// </summary>
        void Interpolate(float deltaTime)
        {
            m_timer += deltaTime;

            if (m_timer > m_interpolationTime)
            {
                foreach (ISmoother it in m_smoothers)
                {
                    it.FinishInterpolation();
                }

                // extrapolate the remaining time
                float delta = m_timer - m_interpolationTime;

                // With the timer reset, the Extrapolate call below either counts the leftover as
                // extrapolated time or, if a frame is queued, lets AdvanceFrame see an overflow of
                // 0 and interpolate the leftover directly, since checkCorrection is false.
                m_timer = 0.0f;
                m_interpolating = false;

                //advance any frames that might be queued
                Extrapolate(delta, false);
            }
            else
            {
                float t = m_timer / m_interpolationTime;

                foreach (ISmoother it in m_smoothers)
                {
                    it.Interpolate(t);
                }
            }
        }

        /// <summary>
        /// A queued frame takes priority; only with nothing queued and not waiting do targets run
        /// ahead along velocity, with m_timer counting how far past the last server value they
        /// went.
        /// </summary>
        void Extrapolate(float deltaTime, bool checkCorrection)
        {
            if (AdvanceFrame(deltaTime, checkCorrection) == false)
            {
                if (m_waiting == false)
                {
                    m_timer += deltaTime;

                    foreach (ISmoother it in m_smoothers)
                    {
                        it.Extrapolate(deltaTime);
                    }
                }
            }
        }

        /// <summary>
        /// Returns false only when nothing is queued; otherwise it consumes one frame, or an idle
        /// marker plus whatever follows it.
        /// </summary>
        bool AdvanceFrame(float deltaTime, bool checkCorrection)
        {
            ServerFrame frame = m_frames.Dequeue();

            if (frame == null)
            {
                return false;
            }

            if (frame.DeltaTime == -1.0f)
            {
                // Whether time passed since the last frame is read before the timer is reset.
                bool extrapolated = m_timer > 0.0f;
                // Floors at 0; only the last marker re-enables drift increments and clears the
                // timer.
                m_numIdleFrames = System.Math.Max(m_numIdleFrames - 1, 0);

                if (m_numIdleFrames == 0)
                {
                    m_timeKeeper.AllowIncrements = true;
                    m_timer = 0.0f;
                }

                // Anything queued after the marker is handled at once in its place.
                if (m_frames.Count > 0)
                {
                    return AdvanceFrame(deltaTime, checkCorrection);
                }

                m_waiting = true;

                // If targets had run past the last server value, they are pulled back to it and a
                // correction is flagged, so client values glide back instead of jumping.
                checkCorrection = checkCorrection && extrapolated;

                foreach (ISmoother it in m_smoothers)
                {
                    if (checkCorrection)
                    {
                        it.FinishInterpolation();
                        it.CheckCorrection();
                    }

                    // Any smoother correcting, whether from this check or an earlier one, puts the
                    // predictor into idle correction.
                    if (it.Correcting)
                    {
                        m_idleCorrecting = true;
                    }
                }

                m_idle = !m_idleCorrecting;
            }
            else
            {
                if (frame.Teleport)
                {
                    Teleport(frame);
                }
                else
                {
                    if (!m_initialized)
                    {
                        Initialize(frame);
                    }
                    else
                    {
                        if (m_positionSmoother != null)
                        {
                            m_positionSmoother.CalculateVelocity(frame.Position, frame.DeltaTime);
                            m_rotationSmoother.CalculateVelocity(frame.Rotation, frame.DeltaTime);
                            m_scaleSmoother.CalculateVelocity(frame.Scale, frame.DeltaTime);
                        }

                        foreach (KeyValuePair<uint, ISmoother> it in m_propertySmoothers)
                        {
                            ksMultiType value;
                            if (frame.Properties != null && frame.Properties.TryGetValue(it.Key, out value))
                            {
                                it.Value.CalculateVelocity(value, frame.DeltaTime);
                            }
                            else
                            {
                                it.Value.Idle();
                            }
                        }

                        // The new interval lasts the frame's DeltaTime.
                        m_interpolationTime = frame.DeltaTime;

                        // Time already extrapolated past the previous server value; a frame that
                        // arrives 0.03 late leaves 0.03 here.
                        float overflow = m_timer;
                        m_timer = 0.0f;
                        m_waiting = false;
                        m_interpolating = true;

                        // Targets are first placed where interpolation would be after the
                        // overflow, and CheckCorrection flags any gap from the extrapolated client
                        // values. Advance then stores the targets again, so Smoother.Update moves
                        // client values only by this step's target change and closes the gap at
                        // the capped rate.
                        if (overflow > 0.0f && checkCorrection)
                        {
                            Interpolate(overflow);

                            foreach (ISmoother it in m_smoothers)
                            {
                                it.CheckCorrection();
                            }

                            Advance(deltaTime, false);
                        }
                        else
                        {
                            // Without a correction pass, the overflow is added to this step's
                            // interpolation time.
                            Interpolate(deltaTime + overflow);
                        }
                    }
                }
            }

            return true;
        }
    }
}
