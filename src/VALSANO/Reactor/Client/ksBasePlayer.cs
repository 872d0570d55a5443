namespace VALSANO.Reactor.Client
{
    /// <summary>
    /// A pseudo-handle representing a user currently in a room.
    /// </summary>
    public abstract class ksBasePlayer
    {
        /// <summary>
        /// Called when the player has left the room.
        /// </summary>
        public delegate void LeaveHandler();

        /// <summary>
        /// Called when the player has left the room.
        /// </summary>
        public event LeaveHandler OnLeave;

        /// <summary>
        /// Gets the player's properties.
        /// </summary>
        public ksPropertyMap Properties
        {
            get { return m_propertySync.Properties; }
        }

        /// <summary>
        /// Gets called when a property on the player changes.
        /// </summary>
        public ksEventMap<ksDelegates.PropertyChangeHandler> OnPropertyChange
        {
            get { return m_propertySync.OnPropertyChange; }
        }

        internal PropertySync PropertySync
        {
            get { return m_propertySync; }
        }

        internal ksBasePlayer(uint id)
        {
            this.m_id = id;
        }

        /// <summary>
        /// Gets whether this player represents the local client.
        /// </summary>
        public bool IsLocal
        {
            get { return m_isLocal; }
            internal set { m_isLocal = value; }
        }

        /// <summary>
        /// Gets the player's ID.
        /// </summary>
        public uint Id
        {
            get { return m_id; }
        }

        /// <summary>
        /// Subscribers are notified in subscription order. If nothing is subscribed, the call does
        /// nothing.
        /// </summary>
        internal void InvokeOnLeave()
        {
            if(OnLeave != null)
            {
                OnLeave();
            }
        }

        /// <summary>
        /// Order matters here. Smoothing first advances the values by the room's sync delta, then
        /// Update applies the pending changes, and only after that are scripts initialized, so they
        /// see the updated properties. BaseRoom must be set before this runs.
        /// </summary>
        internal void SyncProperties()
        {
            m_propertySync.SmoothUpdate(BaseRoom.SyncDeltaTime);
            m_propertySync.Update();
            InitializeScripts();
        }

        /// <summary>
        /// Sets smoothing data for a property.
        /// </summary>
        /// <param name="propertyId">The ID of the property.</param>
        /// <param name="smoothing">Smoothing data for the property.</param>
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

        internal abstract ksBaseRoom BaseRoom { get; set; }
        internal abstract void InitializeScripts();
        internal abstract void UpdateScripts();
        internal abstract void Destroy();

        private bool m_isLocal;
        private uint m_id;
        /// <summary>
        /// Each player owns its own property sync, unlike entities, which receive theirs from the
        /// constructor.
        /// </summary>
        private PropertySync m_propertySync = new PropertySync();
    }
}
