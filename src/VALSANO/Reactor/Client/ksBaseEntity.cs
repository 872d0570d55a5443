using System;

namespace VALSANO.Reactor.Client
{
    /// <summary>
    /// A generic entity.
    /// </summary>
    public abstract class ksBaseEntity : ksIEntity
    {
        /// <summary>
        /// Called when the entity's controller changes.
        /// </summary>
        public delegate void ControllerChangeHandler(ksPlayerController oldController, ksPlayerController newController);

        /// <summary>
        /// Called when the entity is destroyed.
        /// </summary>
        public delegate void DestroyHandler();

        /// <summary>
        /// Called when the entity has an RPC and the RPC should be handled.
        /// </summary>
        /// <param name="arguments">The RPC arguments.</param>
        public delegate void RPCHandler(ksMultiType[] arguments);

        /// <summary>
        /// Called when the entity's controller changes.
        /// </summary>
        public event ControllerChangeHandler OnControllerChange;

        /// <summary>
        /// Called when the entity is destroyed.
        /// </summary>
        public event DestroyHandler OnDestroy;

        /// <summary>
        /// Gets the entity's ID.
        /// </summary>
        public uint Id
        {
            get { return m_id; }
        }

        /// <summary>
        /// Gets the entity's type.
        /// </summary>
        public string Type
        {
            get { return m_type; }
            internal set { m_type = value; }
        }

        /// <summary>
        /// Gets the entity's current position.
        /// </summary>
        public virtual ksVector3 Position
        {
            get { return m_position; }
            internal set { m_position = value; }
        }

        /// <summary>
        /// Gets the entity's current rotation.
        /// </summary>
        public virtual ksQuaternion Rotation
        {
            get { return m_rotation; }
            internal set
            {
                // The cached 2D angle is invalidated only when the value actually differs, so
                // setting the same rotation again does not force a recompute.
                if (m_rotation != value)
                {
                    m_rotation = value;
                    // Both the stale flag and the cached angle start at their defaults, so a 2D
                    // read before any rotation change returns 0 without computing from m_rotation.
                    m_rotation2DStale = true;
                }
            }
        }

        /// <summary>
        /// Gets the entity's scale.
        /// </summary>
        /// <remarks>The scale will not change unless the entity has un-synchronized state (i.e. is owned by a client).</remarks>
        public virtual ksVector3 Scale
        {
            get { return m_scale; }
            internal set { m_scale = value; }
        }

        /// <summary>
        /// Gets the entity's speed.
        /// </summary>
        /// <remarks>This is zero unless the entity has a rigidbody and is being simulated.</remarks>
        public ksVector3 Velocity
        {
            get { return m_velocity; }
            internal set { m_velocity = value; }
        }

        /// <summary>
        /// Gets the entity's angular speed.
        /// </summary>
        /// <remarks>This is zero unless the entity has a rigidbody and is being simulated.</remarks>
        public ksVector3 AngularVelocity
        {
            get { return m_angularVelocity; }
            internal set { m_angularVelocity = value; }
        }

        /// <summary>
        /// Gets the entity's current position in 2D space.
        /// </summary>
        public ksVector2 Position2D
        {
            // The 2D views keep X and Y and discard Z.
            get { return new ksVector2(m_position.X, m_position.Y); }
        }

        /// <summary>
        /// Gets the entity's current rotation in 2D space, in degrees.
        /// </summary>
        public float Rotation2D
        {
            // 57.29578 is 180/pi, so a rotation of pi/2 radians is returned as about 90 degrees.
            get { return RotationRadians2D * 57.29578f; }
        }

        /// <summary>
        /// Gets the entity's current rotation in 2D space, in radians.
        /// </summary>
        public float RotationRadians2D
        {
            // The 2D angle is computed lazily and cached, and the cache is refreshed only when the
            // Rotation setter has flagged it stale.
            get
            {
                if (m_rotation2DStale)
                {
                    m_rotation2DStale = false;
                    // The 2D angle is taken from where the rotation sends the right axis,
                    // projected onto the XY plane. A quarter turn about Z maps Right to (0,1),
                    // which gives pi/2.
                    ksVector3 rotatedRight = ksVector3.Right * m_rotation;
                    m_rotationRadians2D = new ksVector2(rotatedRight.X, rotatedRight.Y).ToRadians();
                }
                return m_rotationRadians2D;
            }
        }

        /// <summary>
        /// Gets the entity's scale in 2D space.
        /// </summary>
        /// <remarks>The entity's scale will not change unless it has un-synchronized state (i.e. is owned by a client).</remarks>
        public ksVector2 Scale2D
        {
            get { return new ksVector2(m_scale.X, m_scale.Y); }
        }

        /// <summary>
        /// Gets the entity's speed in 2D space.
        /// </summary>
        /// <remarks>This is zero unless the entity has a rigidbody and is being simulated.</remarks>
        public ksVector2 Velocity2D
        {
            get { return new ksVector2(m_velocity.X, m_velocity.Y); }
        }

        /// <summary>
        /// Gets the entity's angular speed in 2D space, in radians per second.
        /// </summary>
        /// <remarks>This is zero unless the entity has a rigidbody and is being simulated.</remarks>
        public float AngularVelocity2D
        {
            // In 2D, spin is rotation about the Z axis.
            get { return m_angularVelocity.Z; }
        }

        /// <summary>
        /// Gets the entity's properties.
        /// </summary>
        public ksPropertyMap Properties
        {
            get { return m_propertySync.Properties; }
        }

        /// <summary>
        /// Gets called when a property on the entity changes.
        /// </summary>
        public ksEventMap<ksDelegates.PropertyChangeHandler> OnPropertyChange
        {
            get { return m_propertySync.OnPropertyChange; }
        }

        /// <summary>
        /// Gets the entity's RPC event map.
        /// </summary>
        public ksEventMap<RPCHandler> OnRPC
        {
            get { return m_rpcEventMap; }
        }

        /// <summary>
        /// Gets the entity's player controller.
        /// </summary>
        public ksPlayerController PlayerController
        {
            get { return m_playerController; }
            internal set
            {
                // Without a room there is no input registrar, time or physics to wire, so the
                // change is dropped and OnControllerChange is not raised.
                if (BaseRoom == null)
                {
                    return;
                }
                // The old controller is captured before it is detached so the change event can
                // report both old and new values.
                ksPlayerController oldController = m_playerController;
                if (m_playerController != null)
                {
                    // The old controller is unregistered and all of its references are cleared
                    // before the new one is attached, so a detached controller holds no links to
                    // this entity or room.
                    BaseRoom.InputRegistrar.UnregisterController(m_playerController);
                    m_playerController.Input = null;
                    m_playerController.Transform = null;
                    m_playerController.RigidBody = null;
                    m_playerController.Time = null;
                    m_playerController.Physics = null;
                    m_playerController.Entity = null;
                }
                m_playerController = value;
                if (m_playerController != null)
                {
                    // Only Entity, Time and Physics are assigned here. Input, Transform and
                    // RigidBody stay null until something else sets them.
                    m_playerController.Entity = this;
                    m_playerController.Time = BaseRoom.Time;
                    m_playerController.Physics = BaseRoom.Physics;
                    BaseRoom.InputRegistrar.RegisterController(m_playerController);
                }
                // This event fires even when the new controller is the same as the old one or both
                // are null.
                if (OnControllerChange != null)
                {
                    OnControllerChange.Invoke(oldController, value);
                }
            }
        }

        /// <summary>
        /// Gets the ksCollisionFilter for the entity.  A value of null indicates that the entity should
        /// use default physics settings.
        /// </summary>
        public ksCollisionFilter CollisionFilter
        {
            get { return m_collisionFilter; }
            internal set { m_collisionFilter = value; }
        }

        internal PropertySync PropertySync
        {
            get { return m_propertySync; }
        }

        /// <summary>
        /// Gets whether the entity has been destroyed.
        /// </summary>
        public bool IsDestroyed
        {
            get { return m_isDestroyed; }
            internal set { m_isDestroyed = value; }
        }

        /// <summary>
        /// Gets whether the entity is the server's ghost copy of another entity.
        /// </summary>
        public bool IsServerGhost
        {
            // An ID of zero is reserved for the server ghost copy, so a real entity must never be
            // given ID 0.
            get { return (m_id == 0); }
        }

        /// <summary>
        /// Gets whether the server is displaying its ghost copy of another entity.
        /// </summary>
        public bool HasServerGhost
        {
            get { return m_showServerGhost; }
            internal set { m_showServerGhost = value; }
        }

        internal bool IgnoreGravity
        {
            get { return m_ignoreGravity; }
            set { m_ignoreGravity = value; }
        }

        internal bool IsKinematic
        {
            get { return m_isKinematic; }
            set { m_isKinematic = value; }
        }

        internal bool PhysicsEnabled
        {
            get { return m_physicsEnabled; }
            set { m_physicsEnabled = value; }
        }

        /// <summary>
        /// The property sync is supplied by the creator rather than built here, so the creator
        /// decides whether it is shared or owned.
        /// </summary>
        internal ksBaseEntity(uint id, PropertySync propertySync)
        {
            m_id = id;
            m_propertySync = propertySync;
        }

        /// <summary>
        /// Calls a remote procedure on the server and clients.
        /// </summary>
        /// <param name="rpcId">The ID of the RPC to invoke.</param>
        /// <param name="arguments">The RPC's arguments.</param>
        public void CallRPC(uint rpcId, params ksMultiType[] arguments)
        {
            // Ghost copies cannot issue RPCs, and the call is skipped silently. BaseRoom must be
            // non-null for other entities.
            if (!IsServerGhost)
            {
                BaseRoom.CallEntityRPC(Id, rpcId, arguments);
            }
        }

        internal void InvokeDestroy()
        {
            if (OnDestroy != null)
            {
                OnDestroy();
            }
        }

        internal void InvokeRPC(uint rpcId, ksMultiType[] arguments)
        {
            // An RPC ID with no registered handlers is logged as a warning and dropped. No handler
            // is invoked for it.
            ksLinkedList<RPCHandler> handlers = m_rpcEventMap.GetHandlers(rpcId);
            if (handlers.Count <= 0)
            {
                ksLog.Warning(this, "Server tried to call RPC with id " + rpcId + " on entity " + Id + ", but no event handlers are registered with that id.");
                return;
            }
            // Handlers are called in registration order with the same argument array, so a handler
            // that mutates the array affects the handlers that follow it.
            foreach (RPCHandler handler in handlers)
            {
                handler(arguments);
            }
        }

        /// <summary>
        /// Registers an RPC handler.
        /// </summary>
        /// <param name="rpcId">The ID of the RPC.</param>
        /// <param name="rpcHandler">The event handler.</param>
        public void RegisterRPC(uint rpcId, RPCHandler rpcHandler)
        {
            // Null handlers are ignored, so the event map never stores a null entry.
            if (rpcHandler != null)
            {
                OnRPC[rpcId] += rpcHandler;
            }
        }

        /// <summary>
        /// Unregisters an RPC handler.
        /// </summary>
        /// <param name="rpcId">The ID of the RPC.</param>
        /// <param name="rpcHandler">The event handler.</param>
        public void UnregisterRPC(uint rpcId, RPCHandler rpcHandler)
        {
            if (rpcHandler != null)
            {
                OnRPC[rpcId] -= rpcHandler;
            }
        }

        /// <summary>
        /// Sets smoothing data for a property.
        /// </summary>
        /// <param name="propertyId">The ID of the property.</param>
        /// <param name="smoothing">Smoothing data for the property.</param>
        /// <param name="min">Minimum clamping value (if applicable).</param>
        /// <param name="max">Maximum clamping value (if applicable).</param>
        public void SetSmoothingData(uint propertyId, SmoothingData.Types smoothing, float min = float.MinValue, float max = float.MaxValue)
        {
            m_propertySync.SetSmoothingData(propertyId, smoothing, min, max);
        }

        /// <summary>
        /// Sets smoothing data for a property.
        /// </summary>
        /// <param name="propertyId">The ID of the property.</param>
        /// <param name="smoothing">Smoothing data for the property.</param>
        /// <param name="range">Range of clamping values (if applicable).</param>
        public void SetSmoothingData(uint propertyId, SmoothingData.Types smoothing, ksRange range)
        {
            m_propertySync.SetSmoothingData(propertyId, smoothing, range.Min, range.Max);
        }

        /// <summary>
        /// Gets smoothing data for a property.
        /// </summary>
        /// <param name="propertyId">The ID of the property.</param>
        /// <returns>The property's smoothing data.</returns>
        public SmoothingData GetSmoothingData(uint propertyId)
        {
            return m_propertySync.GetSmoothingData(propertyId);
        }

        /// <summary>
        /// Shows or hides the server's ghost copy of this entity.
        /// </summary>
        /// <param name="show">Whether to show the server's ghost.</param>
        public void ShowServerGhost(bool show)
        {
            // Calls that would not change the flag, or that arrive without a room, do nothing.
            // This keeps spawn and destroy requests from repeating.
            if (show == m_showServerGhost || BaseRoom == null)
            {
                return;
            }
            // The flag is recorded before the room call, so it already reflects the request while
            // the spawn or destroy runs.
            m_showServerGhost = show;
            if (show)
            {
                BaseRoom.SpawnServerGhost(m_id);
            }
            else
            {
                BaseRoom.DestroyServerGhost(m_id);
            }
        }

        internal abstract ksBaseRoom BaseRoom { get; set; }
        internal abstract void InitializeScripts();
        internal abstract void UpdateScripts();
        internal abstract void Destroy();
        internal abstract ksVector3 ResolvePenetration(ksVector3 from, ksVector3 to, ksQuaternion rotation);
        internal abstract bool Sweep(ksVector3 from, ksVector3 to, ksQuaternion rotation, out ksVector3 position, out ksVector3 normal);
        internal abstract void BecomeServerGhost();
        internal abstract void SetVisible(bool visible);

        private uint m_id;

        private string m_type;

        private ksVector3 m_position;
        private ksQuaternion m_rotation;
        private ksVector3 m_scale;
        
        private ksVector3 m_velocity;
        private ksVector3 m_angularVelocity;

        private float m_rotationRadians2D;
        private bool m_rotation2DStale;

        private ksPlayerController m_playerController;
        private ksCollisionFilter m_collisionFilter;

        private ksEventMap<RPCHandler> m_rpcEventMap = new ksEventMap<RPCHandler>();
        private PropertySync m_propertySync;

        private bool m_isDestroyed;
        private bool m_showServerGhost;
        private bool m_ignoreGravity;
        private bool m_isKinematic;
        private bool m_physicsEnabled;
    }
}
