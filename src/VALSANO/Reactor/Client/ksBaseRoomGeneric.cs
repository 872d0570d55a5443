using System;
using System.Collections.Generic;
using System.Linq;
using App.Streaming;

namespace VALSANO.Reactor.Client {

	/// <summary>
	/// Represents a room (and all of its functions) on the client side.  Create instances by
	/// deriving and implementing all abstract methods.
	/// </summary>
	/// <typeparam name="Player">The derived ksBasePlayer to use on this room</typeparam>
	/// <typeparam name="Entity">The derived ksBaseEntity to use on this room</typeparam>
	public abstract class ksBaseRoom<Player, Entity> : ksBaseRoom where Player : ksBasePlayer where Entity : ksBaseEntity {

		
		ksEventMap<RPCHandler> m_rpcEventMap = new ksEventMap<RPCHandler>();
		#region RPCs

		public delegate void DisconnectHandler( DisconnectStatus status );
		public event DisconnectHandler OnDisconnect;

		public ksEventMap<ksDelegates.PropertyChangeHandler> OnPropertyChange {
			get { return PropertySync.OnPropertyChange; }
		}

		public ksEventMap<RPCHandler> OnRPC {
			get { return m_rpcEventMap; }
		}

		#endregion

		internal abstract Player CreatePlayer( uint id );
		internal abstract Entity CreateEntity( uint id, uint type, PropertySync propertySync );
		internal abstract void LoadPlayerScripts( Player player );
		internal abstract void InitializeScripts();
		internal abstract void UpdateScripts();

		ConnectHandler m_onConnect;
		ksRoomInfo m_roomInfo;

		ksTime m_time = new ksTime();

		bool m_connecting = false, m_suppressCannotCallRPCWarning = false;

		public sealed override ksRoomInfo Info { get { return m_roomInfo; } }
		public sealed override ksTime Time { get { return m_time; } }
		
		PropertySync m_propertySync = new PropertySync();
		public ksPropertyMap Properties { get { return m_propertySync.Properties; } }
		public sealed override bool IsConnecting { get { return m_connecting; } }
		public sealed override bool IsConnected { get { return m_authenticated && m_connection != null && m_connection.IsConnected(); } }
		public sealed override bool IsDisconnecting { get { return IsConnected && m_packetIO != null && !m_packetIO.Enabled; } }
		public sealed override bool SuppressCannotCallRPCWarning { get { return m_suppressCannotCallRPCWarning; } set { m_suppressCannotCallRPCWarning = value; } }

		Player m_localPlayer;
		/// <summary>
		/// Access the player connected to this room under your control.  Not valid
		/// until after OnStart() has been called.
		/// </summary>
		public Player LocalPlayer { get { return m_localPlayer; } }

		List<Player> m_players = new List<Player>();
		AtomicDictionary<uint, Player> m_playerMap = new AtomicDictionary<uint, Player>();

		AtomicDictionary<uint, Player> m_newPlayerMap = new AtomicDictionary<uint, Player>();

		AtomicQueue<KeyValuePair<SyncObject, bool>> m_objectUpdates = new AtomicQueue<KeyValuePair<SyncObject, bool>>();
		AtomicQueue<KeyValuePair<Player, bool>> m_playerUpdates = new AtomicQueue<KeyValuePair<Player, bool>>();
		AtomicQueue<KeyValuePair<uint, ksMultiType[]>> m_rpcEvents = new AtomicQueue<KeyValuePair<uint, ksMultiType[]>>();

		ksConstList<Player> m_constPlayers;

		/// <summary>
		/// Get a list of the players in this room
		/// </summary>
		public ksConstList<Player> Players {
			get {
				if (m_constPlayers == null) {
					m_constPlayers = new ksConstList<Player>(m_players);
				}

				return m_constPlayers;
			}
		}

		/// <summary>
		/// Find a player by their player id or get null if not found.
		/// </summary>
		/// <param name="id">id of the player being retrieved</param>
		/// <returns>The player with the given id</returns>
		public Player GetPlayer(uint id) {
			if (m_playerMap.ContainsKey(id)) {
				return m_playerMap[id];
			}
			return null;
		}

		internal sealed override uint LocalPlayerId { get { return m_localPlayerId; } set { m_localPlayerId = value; } }
		internal sealed override bool UpdateObjectsEveryServerFrame { get { return m_updateObjectsEveryServerFrame; } }
		internal sealed override PropertySync PropertySync { get { return m_propertySync; } }
		internal sealed override ksInputRegistrar InputRegistrar { get { return m_inputRegistrar; } }
		internal sealed override PlayerControllerFactory PlayerControllerFactory {
			get {
				return m_playerControllerFactory;
			}
		}

		AtomicDictionary<uint, SyncObject> m_objectMap = new AtomicDictionary<uint, SyncObject>();

		AtomicDictionary<uint, SyncObject> m_newObjectMap = new AtomicDictionary<uint, SyncObject>();

		AtomicList<SyncObject> m_syncObjects = new AtomicList<SyncObject>();
		List<SyncObject> m_objectsToInitialize = new List<SyncObject>();

		List<Entity> m_entities = new List<Entity>();

		ksConstList<Entity> m_constEntities;
		/// <summary>
		/// Get a list of all the entity instances of the type being managed by this room
		/// </summary>
		public ksConstList<Entity> Entities {
			get {
				if (m_constEntities == null) {
					m_constEntities = new ksConstList<Entity>(m_entities);
				}
				return m_constEntities;
			}
		}

		/// <summary>
		/// Get an entity instance by its network id
		/// </summary>
		/// <param name="entityId">Network id of the entity</param>
		/// <returns>the entity that corresponds to the network id requested</returns>
		public Entity GetEntity(uint entityId) {
			SyncObject syncObject = m_objectMap.Get(entityId);
			return (Entity)(syncObject == null ? null : syncObject.Entity);
		}

		List<ITimeSynchronizer> m_timeSynchronizers = new List<ITimeSynchronizer>();

		uint m_localPlayerId;
		bool m_authenticated = false;
		bool m_authenticating = false;
		bool m_validatingModel = false;
		bool m_updateObjectsEveryServerFrame = false;

		PlayerControllerFactory m_playerControllerFactory;

		#region Input Processing

		int m_pendingInputAcknowledgements = 0;
		long m_clientInputTime;
		long m_serverInputTime;

		ksInput m_input;

		ksInputRegistrar m_inputRegistrar = new ksInputRegistrar();
		object m_inputAcknowledgementLock = new object();

		/// <summary>
		/// Has the server acknowledged the state of input controllers?
		/// </summary>
		internal sealed override bool InputAcknowledged { get { return m_pendingInputAcknowledgements == 0 && m_inputRegistrar.NumReportedControllers > 0; } }
		internal sealed override long ClientInputTime { get { return m_clientInputTime; } }
		internal sealed override long ServerInputTime { get { return m_serverInputTime; } }

		#endregion

		ksDelegates.Factories.Predictor m_predictorFactory = new ksDelegates.Factories.Predictor(LinearPredictor.Create);

		internal sealed override ksDelegates.Factories.Predictor PredictorFactory { get { return m_predictorFactory; } set { m_predictorFactory = value; } }

		ulong m_serverUptime, m_serverGameTime, m_serverFrame, m_serverDeltaTime;

		ksMultiType[] m_authenticationArgs;

		float m_syncDeltaTime = 0.0f;

		internal sealed override float SyncDeltaTime { get { return m_syncDeltaTime; } }

		const float UPDATE_SERVER_INTERVAL = 1.0f / 60.0f;
		float m_updateServerTimer = 0.0f;

		#region Pings

		long[] m_rpcPings = new long[100];
		long[] m_pings = new long[100];

		int m_pingDelay;
		int m_rpcLatency, m_rpcPing;
		long m_lastPong;
		bool m_waitRpcPing;
		int m_latency, m_ping;

		#region Ping Properties

		const int PING_RATE = 20;

		/// <summary>
		/// Roundtrip time of the RPC requests based on the frequency that packets are sent to the room.  Useful
		/// for debug display.
		/// </summary>
		public sealed override int RPCLatency { get { return IsConnected ? m_rpcLatency : -1; } }
		/// <summary>
		/// Roundtrip network tiem of a packet bounced from client to server and back.  Useful for debug display.
		/// </summary>
		public sealed override int Latency { get { return IsConnected ? m_latency : -1; } }

		#endregion
		
		#endregion

		#region Networking Members

		PacketDecoder m_decoder;
		PacketEncoder m_encoder;

		IConnection m_connection;
		internal sealed override IConnection Connection { get { return m_connection; } }

		IFrameChannel m_packetIO = new PacketChannel();

		ksBaseRoom.ConnectCallback m_connectStatusCallback;
		ksBaseRoom.ConnectEvent m_connectEvent;
		ksBaseRoom.DisconnectEvent m_disconnectEvent;

		internal sealed override IFrameChannel PacketIO {
			get { return m_packetIO;}
			set { m_packetIO = value; }
		}

		internal sealed override ConnectCallback ConnectStatusCallback {
			get { return m_connectStatusCallback;}
			set { m_connectStatusCallback = value; }
		}

		string DescriptiveName {
			get { return "(" + Id + ":" + Info.Scene + ":" + Info.Type + ")"; }
		}

		#endregion

		#region Events

		public delegate void PlayerJoinHandler( Player player );
		public delegate void PlayerLeaveHandler( Player player );
		public delegate void SpawnEntityHandler( Entity entity );
		public delegate void DestroyEntityHandler( Entity entity );

		/// <summary>
		/// Called once for every player in the room (including you) after OnConnect.
		/// Useful for initializing information about a player (loading graphics, connecting events, initializing values...)
		/// </summary>
		public event PlayerJoinHandler OnPlayerJoin;

		/// <summary>
		/// Called when a player leaves the room
		/// </summary>
		public event PlayerLeaveHandler OnPlayerLeave;

		/// <summary>
		/// Called when an entity is spawned on the server and its state
		/// is in sync with our instance of the room.
		/// </summary>
		public event SpawnEntityHandler OnSpawnEntity;

		/// <summary>
		/// Called when an entity is destroyed or goes out of range.
		/// </summary>
		public event DestroyEntityHandler OnDestroyEntity;
		#endregion

		public ksBaseRoom() : this( new ksRoomInfo() ) { }
		public ksBaseRoom( ksRoomInfo roomInfo ) {
			m_roomInfo = roomInfo == null ? new ksRoomInfo() : roomInfo;
			// A TimeRestrainer is always installed first. It adjusts the client delta in SyncTime
			// before any other synchronizer sees it.
			m_timeSynchronizers.Add( new TimeRestrainer() );
		}

		#region Public Members

		/// <summary>
		/// Call an RPC to be executed by the server of this room.
		/// </summary>
		/// <param name="rpcId">ID of the RPC to call on the server</param>
		/// <param name="arguments">Parameter list of arguments to send to the server for invocation of the corresponding RPC</param>
		public void CallRPC( uint rpcId, params ksMultiType[] arguments ) {
			if	( CanCallRPC() == false ) {
				return;
			}
			m_encoder.EncodeRoomRPC( rpcId, arguments );
		}

		/// <summary>
		/// Get the current frame / time information associated with the server.  This represents
		/// the last packet received.
		/// </summary>
		/// <returns>ksFrameInfo representing the current frame of the server and the difference in frame counts between the server and this client</returns>
		public ksFrameInfo GetFrameInfo() {
			if( m_packetIO == null )
				return new ksFrameInfo( 0, 0 );
			return m_packetIO.GetFrameInfo();
		}

		/// <summary>
		/// Destroy all players and entities. Cannot be called while the room is connected or connecting.
		/// </summary>
		public void CleanUp() {
			if	( IsConnected || IsConnecting ) {
				ksLog.Warning( this, "Cannot clean up while the room is connected. Call Disconnect() before calling CleanUp()" );
				return;
			}

			foreach	( Player player in m_players ) {
				player.Destroy();
			}

			AtomicIterator<SyncObject> itr = m_syncObjects.Iterate();

			while ( m_syncObjects.Next( itr ) ) {
				itr.Value.Destroy();
			}

			m_roomUpdates.Clear();
			m_syncObjects.Clear();
			m_entities.Clear();
			m_objectMap.Clear();
			lock ( m_players ) {
				m_players.Clear();
			}
			m_playerMap.Clear();
			m_propertySync.Clear();
			m_playerUpdates.Clear();
			m_objectUpdates.Clear();
			m_newPlayerMap.Clear();
			m_newObjectMap.Clear();
			m_objectsToInitialize.Clear();
			m_inputRegistrar.Clear();
			m_rpcEvents.Clear();

			m_serverDeltaTime = 0;
			m_serverFrame = 0;
			m_serverGameTime = 0;
			m_serverUptime = 0;
			m_syncDeltaTime = 0;
			m_pendingInputAcknowledgements = 0;
			m_time = new ksTime();
			Gravity = ksVector3.Zero;
		}

		/// <summary>
		/// Rooms are treated as equal when their ids match or when they share a host and port, even
		/// if their ids differ.
		/// </summary>
		public bool Equals( ksBaseRoom otherRoom ) {
			return	Id == otherRoom.Id ||
					( Info.Host == otherRoom.Info.Host &&
					Info.Port == otherRoom.Info.Port );
		}

		#endregion

		#region Internal Members

		internal sealed override void Connect( PlayerControllerFactory playerControllerFactory, ksInput input, ConnectCallback callback, Protocol protocol, ConnectHandler connectHandler, ksMultiType[] authArgs ) {
			
			// Just clean everything up to absolutely ensure there's no stale data
			CleanUp();

			m_validatingModel = false;
			m_authenticated = false;
			m_authenticating = false;
			m_connecting = true;
			m_playerControllerFactory = playerControllerFactory;
			m_input = input;
			m_connectStatusCallback = callback;

			if ( PredictorFactory != null ) {
				m_propertySync.Predictor = PredictorFactory( false );
			}
			foreach ( ITimeSynchronizer synchronizer in m_timeSynchronizers ) {
				synchronizer.Initialize();
			}

			// A registered factory for the protocol takes precedence over the built-in
			// connections. For WEBSOCKETS without a factory, m_connection stays as it was, and the
			// null check below aborts only if it is null.
			if ( m_connectionFactories.ContainsKey( protocol ) ) {
				m_connection = m_connectionFactories[protocol]();
			} else {
				switch( protocol ) {
					case Protocol.WEBSOCKETS:
						ksLog.Warning( "Websocket connections are not supported in this build. Aborting connection attempt." );
						break;
					default:
						m_connection = new TcpConnection();
						break;
				}
			}

			if ( m_connection == null ) {
				ksLog.Error( "Error creating connection. Aborting connection attempt." );
				connectHandler( ConnectStatus.ABORTED, 0 );
				m_connecting = false;
				return;
			} else {
				ksLog.Debug( this, "Connecting to room " + DescriptiveName + " via " + protocol + " at " + m_roomInfo.Host + ":" + m_roomInfo.Port );
			}

			if ( m_packetIO == null ) {
				m_packetIO = new PacketChannel();
			}

			m_onConnect = connectHandler;
			m_authenticationArgs = authArgs;
			m_serverEvents = new ServerEventHandler( this );
			m_decoder = new PacketDecoder( m_packetIO, this );
			m_encoder = new PacketEncoder( m_packetIO );

			// Events from the connection arrive through HandleConnectionEvent. The decoder and
			// encoder must exist before this call, because a CONNECTED event uses them
			// immediately.
			m_connection.Connect( m_roomInfo.Host, m_roomInfo.Port, new ConnectionHandler( HandleConnectionEvent ) );
		}

		internal sealed override void Disconnect( bool immediate ) {

			if ( m_connecting ) {
				ksLog.Debug( this, "Aborting connection attempt for room " + DescriptiveName );
			} else {
				ksLog.Debug( this, "Disconnecting from room " + DescriptiveName );
			}
			
			// Before authentication this reports ABORTED to the connect handler. After
			// authentication it records an ABORTED disconnect event, unless another event was
			// already recorded.
			HandleConnectionEvent( ConnectionStatus.ABORTED );

			// Disposal is deferred while Update is running, because Update may call Disconnect.
			// The channel is disabled instead, and Update's finally block disposes it afterwards.
			if ( !m_updating || immediate ) {
				DisposeConnection( immediate );
			} else if ( m_packetIO != null ) {
				m_packetIO.Enabled = false;
			}
		}

		void DisposeConnection( bool immediate ) {
			
			if ( m_connection != null ) {
				if ( m_connection.IsConnected() ) {
					// A live connection is ended through the packet channel, which stops sending
					// first. An unconnected attempt is aborted outright.
					m_packetIO.SetPaused( immediate );
				} else {
					m_connection.AbortConnection();
				}
			}

			// OnDisconnect fires once per recorded event, and the event is cleared afterwards, so
			// a second dispose does not repeat the notification.
			if ( m_disconnectEvent != null ) {
				if ( OnDisconnect != null ) {
					OnDisconnect( m_disconnectEvent.Status );
				}
				m_disconnectEvent = null;
			}

			m_validatingModel = false;
			m_authenticated = false;
			m_authenticating = false;
			m_connecting = false;
			m_connection = null;
			m_packetIO = null;
		}

		internal sealed override void ResolveConnectEvent() {
			if ( m_connectEvent != null && m_onConnect != null ) {

				// The event is cleared before the handler runs, so a handler that reconnects or
				// disconnects does not see it again.
				ConnectEvent ce = m_connectEvent;
				m_connectEvent = null;

				m_onConnect( ce.Status, ce.CustomStatus );
			}
		}

		volatile bool m_updating = false;

		internal sealed override void Update( float deltaTime ) {

			// Implementation Note:  Sometimes room.Update() will call room.Disconnect(), so set a
			//	flag during the update period to avoid destroying the Room in the middle of the Update.
			m_updating = true;

			try {

				if ( m_connection != null && m_connection.IsConnected() ) {
					m_connection.Update();
				}

				ResolveConnectEvent();

				if ( m_connection == null ) {
					return;
				}

				if ( m_authenticated ) {

					#region Ping Work

					Ping();
					HandleRPCPong();

					#endregion

					#region Process Frame Updates

					// The count is taken once so that frames queued while these are applied wait
					// for the next Update. Each frame is applied before ProcessServerFrame, which
					// uses the time it pushed.
					int numServerFrames = m_roomUpdates.Count;

					for ( int ii = 0; ii < numServerFrames; ++ii ) {
						m_roomUpdates.Dequeue().Apply();
						ProcessServerFrame();
					}

					#endregion

					#region Update Properties

					SyncTime( deltaTime );

					// SyncTime can run after the connection has dropped during this Update, so the
					// rest of the frame is skipped in that case.
					if ( IsConnected == false )
						return;

					// Frame zero means no server frame has been applied yet, so there is no state
					// to sync or run scripts against.
					if ( Time.Frame == 0 ) {
						return;
					}

					SyncProperties();

					foreach ( Player player in m_players ) {
						player.SyncProperties();
					}

					#endregion

					#region Update Entities

					// With a predictor, every object updates its client state and predicts each
					// Update, and script initialization is retried for all of them. Without one,
					// only newly activated objects are initialized, once.
					if ( PredictorFactory != null ) {
						AtomicIterator<SyncObject> itr = m_syncObjects.Iterate();

						while ( m_syncObjects.Next( itr ) ) {
							itr.Value.UpdateClientState( m_syncDeltaTime );
							itr.Value.PredictProperties();
							itr.Value.InitializeScripts();
						}

					} else {
						foreach ( SyncObject syncObject in m_objectsToInitialize ) {
							syncObject.InitializeScripts();
						}
						m_objectsToInitialize.Clear();
					}

					#endregion

					#region Update Scripts

					m_serverEvents.Fire();

					UpdateScripts();

					foreach ( Player player in m_players ) {
						player.UpdateScripts();
					}

					AtomicIterator<SyncObject> objItr = m_syncObjects.Iterate();
					while ( m_syncObjects.Next( objItr ) ) {
						objItr.Value.UpdateScripts();
					}

					#endregion

					#region Send Input
					// When the controller set changes from having no reported controllers, a
					// pending acknowledgement is counted and both input clocks restart from zero.
					// InputAcknowledged stays false until the server confirms.
					if ( m_inputRegistrar.CheckControllersDirty() ) {
						if ( m_inputRegistrar.NumReportedControllers == 0 ) {
							lock ( m_inputAcknowledgementLock ) {
								++m_pendingInputAcknowledgements;
							}
							m_clientInputTime = 0;
							m_serverInputTime = 0;
						}

						m_encoder.EncodeInput( m_inputRegistrar, m_input );

						m_inputRegistrar.RecordControllers();
						// The full controller packet already carries the state, so the dirty state
						// flag is cleared to avoid sending it again as a separate state update.
						m_inputRegistrar.StateDirty = false;
					} else if ( m_inputRegistrar.StateDirty ) {
						m_encoder.EncodeInputState( m_inputRegistrar, m_input );
						m_inputRegistrar.StateDirty = false;
					}

					#endregion
				}

				#region Send Events

				//	Packet IO can be disconnected at any time, so check it
				if ( m_connection != null && m_connection.IsConnected() ) {
					m_updateServerTimer += deltaTime;
					// Outgoing packets are flushed at most about 60 times a second. The remainder
					// is kept so that the timing does not drift. Example: a timer at 0.02 flushes
					// and keeps 0.02 % 0.01667, about 0.0033.
					if ( m_updateServerTimer >= UPDATE_SERVER_INTERVAL ) {
						m_packetIO.Reset();
						m_updateServerTimer %= UPDATE_SERVER_INTERVAL;
					}
				}

				#endregion

			} finally {
				m_updating = false;

				// A connection that dropped without an event while validating or authenticating,
				// or after authenticating, is turned into an UNKNOWN_ERROR here. Only an
				// authenticated room records a disconnect event.
				if ( m_disconnectEvent == null ) {
					if ( m_validatingModel || m_authenticating || m_authenticated ) {
						if ( m_connection != null && !m_connection.IsConnected() ) {
							HandleConnectionEvent( ConnectionStatus.UNKNOWN_ERROR );
						}
					}
				}
				if ( m_disconnectEvent != null ) {
					// An aborted disconnect disposes without immediate pausing. Any other status
					// pauses the packet channel immediately.
					DisposeConnection( m_disconnectEvent.Status != DisconnectStatus.ABORTED );
				}
			}
		}

		void ProcessServerFrame() {
			AtomicIterator<SyncObject> itr = m_syncObjects.Iterate();

			// Server times are in microseconds, so the factor converts them to seconds. Example: a
			// server delta of 16667 gives about 0.0167 s.
			float deltaTime = m_serverDeltaTime * ksMathConstants.FFROM_MICRO;

			if ( PredictorFactory != null || m_updateObjectsEveryServerFrame == true ) {
				while ( m_syncObjects.Next( itr ) ) {

					itr.Value.UpdateServerState( deltaTime, m_serverFrame );

					if ( PredictorFactory == null ) {
						itr.Value.UpdateClientTransform();
					}
				}
			}

			m_propertySync.FinishFrame( deltaTime );
			lock ( m_players ) {
				foreach ( Player player in m_players ) {
					player.PropertySync.FinishFrame( deltaTime );
				}
			}

			lock ( m_inputAcknowledgementLock ) {
				if ( InputAcknowledged ) {
					// Server input time advances by the server frame delta only while no
					// acknowledgement is pending and controllers are reported. It stays in
					// microseconds so it can be compared with ClientInputTime.
					m_serverInputTime += (long)m_serverDeltaTime;
				}
			}
		}

		internal sealed override void AcknowledgeInput( int numAcknowledgements ) {
			lock ( m_inputAcknowledgementLock ) {
				// Clamped at zero so that extra or duplicate acknowledgements can never leave a
				// negative count, which would keep InputAcknowledged false forever.
				m_pendingInputAcknowledgements = Math.Max( 0, m_pendingInputAcknowledgements - numAcknowledgements );
			}
		}

		internal sealed override void CallEntityRPC( uint entityId, uint rpcId, params ksMultiType[] arguments ) {
			if ( CanCallRPC() == false ) {
				return;
			}
			m_encoder.EncodeEntityRPC( entityId, rpcId, arguments );
		}

		internal void CallBatchRPC( IEnumerable<Entity> entities, uint rpcId, params ksMultiType[] arguments ) {
			if ( CanCallRPC() == false ) {
				return;
			}
			m_encoder.EncodeEntityRPC( entities.Cast<ksIEntity>(), rpcId, arguments );
		}

		internal sealed override SyncObject GetObject( uint objectId ) {
			return m_objectMap.Get( objectId );
		}

		internal sealed override void PushTime( ulong uptime, ulong gameTime, ulong frame ) {
			// The first PushTime after CleanUp only records the game time, because
			// m_serverGameTime is still zero. No delta is computed and the synchronizers are not
			// advanced until a second frame arrives.
			if ( m_serverGameTime > 0 ) {
				m_serverDeltaTime = gameTime - m_serverGameTime;
			}

			m_serverUptime = uptime;
			m_serverGameTime = gameTime;
			m_serverFrame = frame;

			// m_serverDeltaTime is unsigned, so if gameTime were ever lower than the previous
			// value the subtraction would wrap to a huge delta rather than a negative one.
			if ( m_serverDeltaTime > 0 ) {
				float deltaTime = m_serverDeltaTime * ksMathConstants.FFROM_MICRO;
				foreach ( ITimeSynchronizer synchronizer in m_timeSynchronizers ) {
					synchronizer.OnServerUpdate( deltaTime );
				}
			}
		}

		internal sealed override void SetAuthentication( ConnectStatus status, uint authData ) {
			// Any status other than CONNECTED leaves the room unauthenticated, and the connect
			// handler still receives the status.
			m_authenticated = status == ConnectStatus.CONNECTED;
			m_authenticating = false;
			InvokeConnectHandler( status, authData );
		}

		#endregion

		#region Private Members

		bool CanCallRPC() {
			if ( IsConnected == false ) {
				if ( !m_suppressCannotCallRPCWarning ) {
					ksLog.Warning( this, "Cannot call RPC on disconnected room." );
				}
				return false;
			}
			if ( IsDisconnecting ) {
				if ( !m_suppressCannotCallRPCWarning ) {
					ksLog.Warning( this, "Cannot call RPC on disconnecting room." );
				}
				return false;
			}
			return true;
		}

		void SyncProperties() {
			m_propertySync.SmoothUpdate( m_syncDeltaTime );
			m_propertySync.Update();
			InitializeScripts();
		}

		void SyncTime( float deltaTime ) {

			Time.Delta = deltaTime;
			Time.Uptime = m_serverUptime * ksMathConstants.FROM_MICRO;
			Time.GameTime = m_serverGameTime * ksMathConstants.FROM_MICRO;
			Time.Frame = m_serverFrame;

			foreach ( ITimeSynchronizer synchronizer in m_timeSynchronizers ) {
				deltaTime = synchronizer.OnClientUpdate( deltaTime );
			}

			m_syncDeltaTime = deltaTime;

			if ( m_inputRegistrar.NumReportedControllers > 0 ) {
				// Client input time advances in microseconds only once the server has reported
				// controllers. This keeps it on the same unit as m_serverInputTime, which is
				// advanced in ProcessServerFrame.
				m_clientInputTime += (long)( deltaTime * ksMathConstants.TO_MICRO );
			}
		}

		void SpawnEntity( SyncObject syncObject ) {

			PhysicsState clientState = syncObject.ClientState;
			Entity entity = CreateEntity( syncObject.Id, syncObject.Type, syncObject.PropertySync );
			entity.Position = clientState.Position;
			entity.Rotation = clientState.Rotation;
			entity.Scale = clientState.Scale;
			entity.BaseRoom = this;

			syncObject.Entity = entity;

			if ( syncObject.Entity.HasServerGhost ) {
				SpawnServerGhost( syncObject );
			}
		}

		void SpawnServerGhost( SyncObject syncObject ) {

			PhysicsState serverState = syncObject.ServerState;
			// The ghost gets id 0 and a copy of the properties holding the server values, so it
			// shows the raw server state apart from the predicted entity.
			Entity entity = CreateEntity( 0, syncObject.Type, syncObject.PropertySync.CloneWithServerValues() );
			entity.Position = serverState.Position;
			entity.Rotation = serverState.Rotation;
			entity.Scale = serverState.Scale;
			entity.BaseRoom = this;
			entity.BecomeServerGhost();

			// The ghost is hidden while its object is idle.
			entity.SetVisible( !syncObject.IsIdle );

			syncObject.ServerGhostEntity = entity;
		}

		internal sealed override void SpawnServerGhost( uint objectId ) {
			SyncObject syncObject = GetObject( objectId );
			if ( syncObject != null ) {
				SpawnServerGhost( syncObject );
			}
		}

		internal sealed override void DestroyServerGhost( uint objectId ) {
			SyncObject syncObject = GetObject( objectId );
			if ( syncObject != null && syncObject.ServerGhostEntity != null ) {
				syncObject.ServerGhostEntity.Destroy();
				syncObject.ServerGhostEntity = null;
			}
		}

		void HandleConnectionEvent( ConnectionStatus status ) {
			if ( m_authenticated == false ) {
				if ( status == ConnectionStatus.CONNECTED ) {
					m_decoder.Initialize( m_connection );
					ValidateModel();
				} else {
					// A non-CONNECTED connection status is cast straight to ConnectStatus, so the
					// two enums must keep matching values.
					InvokeConnectHandler( (ConnectStatus)status, 0 );
				}
			} else {
				// After authentication, every connection event, including CONNECTED, is recorded
				// as a disconnect status by the same value cast.
				SetDisconnectEvent( (DisconnectStatus)status );
			}
		}

		private void InvokeConnectHandler( ConnectStatus status, uint customStatusCode ) {
			switch ( status ) {
				case ConnectStatus.CONNECTED:
					ksLog.Debug( this, "Connected to room. " + DescriptiveName );
					break;
				case ConnectStatus.TIMEOUT:
					ksLog.Debug( this, "Connection attempt timed out. " + DescriptiveName );
					break;
				case ConnectStatus.ABORTED:
					ksLog.Debug( this, "Connection attempt aborted. " + DescriptiveName );
					break;
				case ConnectStatus.AUTH_ERR_USER_DEFINED:
				case ConnectStatus.AUTH_ERR_INVALID_PROTOCOL:
					ksLog.Debug( this, "Authentication with the remote host failed. " + DescriptiveName );
					break;
				case ConnectStatus.AUTH_ERR_CONNECTION_LIMIT:
					ksLog.Warning( this, "Connection Limit Reached (" + customStatusCode + " connecitons).  " + DescriptiveName );
					break;	
				default:
					ksLog.Debug( this, "Connection Failed. " + DescriptiveName );
					break;
			}

			m_connectEvent = new ConnectEvent( status, customStatusCode );
			m_connecting = false;

			if( m_connectStatusCallback != null ) {
				m_connectStatusCallback( this, status );
			}
		}

		private void SetDisconnectEvent( DisconnectStatus status ) {
			// Only the first disconnect reason is kept. Later events are ignored until
			// DisposeConnection clears it.
			if ( m_authenticated && m_disconnectEvent == null ) {
				m_disconnectEvent = new DisconnectEvent( status );
			}
		}
		
		void ValidateModel() {
			// The model checksum must be accepted before Authenticate sends credentials.
			// m_validatingModel makes a silent drop in Update be reported as an error.
			if ( m_connection.IsConnected() == false ) // There's an edge case when a RUDP connection is connecting that the connection may terminate without sending a notification
				return;

			ksLog.Debug( this, "Validating model..." );
			m_encoder.EncodeModelChecksum( ksService.ModelChecksum );
			m_packetIO.Reset();
			m_validatingModel = true;
		}

		internal override void Authenticate() {
			if ( m_connection.IsConnected() == false ) // There's an edge case when a RUDP connection is connecting that the connection may terminate without sending a notification
				return;

			ksLog.Debug( this, "Authenticating with server..." );

			List<ProtocolVersion> versions = new List<ProtocolVersion>();
			versions.Add( PacketEncoder.GetProtocolVersion() );
			// The protocol version is sent along with the caller's authentication arguments. The
			// timer is reset so that the next periodic flush is timed from this send.
			m_encoder.EncodeAuthentication( versions, m_authenticationArgs );
			m_packetIO.Reset();

			m_updateServerTimer = 0;

			m_authenticating = true;
		}

		internal sealed override bool FindOrCreatePlayer( uint playerId, out ksBasePlayer player ) {
			// Players still waiting for activation are looked up first, then active ones. False
			// means the player already existed, and the out value then holds that player.
			player = m_newPlayerMap.Get( playerId );
			if ( player != null ) {
				return false;
			}

			player = m_playerMap.Get( playerId );
			if ( player != null ) {
				return false;
			}

			player = CreatePlayer( playerId );
			player.IsLocal = playerId == m_localPlayerId;

			if ( PredictorFactory != null ) {
				player.PropertySync.Predictor = PredictorFactory( false );
			}

			m_newPlayerMap[playerId] = (Player)player;

			return true;
		}

		internal sealed override bool FindOrCreateSyncObject( uint syncObjectId, out SyncObject syncObject, bool createNew = true ) {

			syncObject = m_newObjectMap.Get( syncObjectId );
			if ( syncObject != null ) {
				return false;
			}

			syncObject = m_objectMap.Get( syncObjectId );
			if ( syncObject != null ) {
				return false;
			}

			// With createNew false a missing object yields null and false, so callers can look up
			// an id without registering a new pending object.
			if ( createNew ) {
				syncObject = new SyncObject( PlayerControllerFactory, PredictorFactory );
				syncObject.Id = syncObjectId;

				m_newObjectMap[syncObjectId] = syncObject;

				return true;
			} else {
				syncObject = null;

				return false;
			}
		}

		internal sealed override void ActivatePlayer( uint playerId ) {

			if ( m_newPlayerMap.ContainsKey( playerId ) ) {

				Player player = m_newPlayerMap[playerId];
				// Pending players move to the active map and list. The local player is captured
				// here, so LocalPlayer stays null until the server activates it.
				m_newPlayerMap.Remove( player.Id, player );

				player.BaseRoom = this;
				if ( player.IsLocal ) {
					m_localPlayer = player;
				}

				m_playerMap[player.Id] = player;
				lock ( m_players ) {
					m_players.Add( player );
				}

				LoadPlayerScripts( player );

				player.SyncProperties();
			}
		}

		internal sealed override void InvokePlayerJoin( uint playerId ) {
			if ( OnPlayerJoin != null ) {
				Player player = GetPlayer( playerId );
				if ( player != null ) {
					OnPlayerJoin( player );
				}
			}
		}

		internal sealed override bool ActivateSyncObject( SyncObject syncObject ) {

			// Returns false when the object has no server state yet or has already spawned. True
			// does not mean that it spawned, because an id missing from the pending map also
			// returns true.
			if ( syncObject.ServerState == null ||
				 syncObject.Entity != null ) {
				return false;
			}

			if ( m_newObjectMap.ContainsKey( syncObject.Id ) ) {
				// The server state is applied with zero delta at the current frame, so the entity
				// spawns at the server's current transform.
				syncObject.UpdateServerState( 0, m_serverFrame );
				SpawnEntity( syncObject );
				m_objectMap[syncObject.Id] = syncObject;
				m_syncObjects.Add( syncObject );
				m_entities.Add( (Entity)syncObject.Entity );
				m_newObjectMap.Remove( syncObject.Id );

				if ( PredictorFactory == null ) {
					m_objectsToInitialize.Add( syncObject );
				}

				if ( syncObject.CompressorUtility != null &&
					syncObject.CompressorUtility.PackPerServerUpdate() ) {
					// Once any object needs to be packed on every server update, this flag stays
					// set until CleanUp or Connect.
					m_updateObjectsEveryServerFrame = true;
				}
				if ( OnSpawnEntity != null ) {
					OnSpawnEntity( (Entity)syncObject.Entity );
				}
			}
			return true;
		}

		internal sealed override void DestroyPlayer( uint playerId ) {
			Player player = null;

			// A pending player is destroyed without OnPlayerLeave, because it was never announced
			// as joined.
			if ( m_newPlayerMap.ContainsKey( playerId ) ) {
				player = m_newPlayerMap[playerId];
				m_newPlayerMap.Remove( playerId );
				player.Destroy();
				player.BaseRoom = null;
			} else if ( m_playerMap.ContainsKey( playerId ) ) {
				player = m_playerMap[playerId];
				m_playerMap.Remove( player.Id );

				if ( OnPlayerLeave != null ) {
					OnPlayerLeave( player );
				}

				player.InvokeOnLeave();
				player.Destroy();
				player.BaseRoom = null;
				lock ( m_players ) {
					m_players.Remove( player );
				}
			}
		}

		internal sealed override void DestroySyncObject( uint syncObjectId ) {
			SyncObject syncObject = null;
			Entity entity = null;
			if ( m_newObjectMap.ContainsKey( syncObjectId ) ) {
				syncObject = m_newObjectMap[syncObjectId];
				m_newObjectMap.Remove( syncObjectId );
				syncObject.Destroy();
			} else if ( m_objectMap.ContainsKey( syncObjectId ) ) {
				syncObject = m_objectMap[syncObjectId];
				entity = (Entity)syncObject.Entity;

				if ( entity != null ) {
					// IsDestroyed is set before OnDestroyEntity fires, so handlers see the entity
					// as already destroyed.
					entity.IsDestroyed = true;

					if ( OnDestroyEntity != null ) {
						OnDestroyEntity( entity );
					}

					entity.InvokeDestroy();
					m_entities.Remove( entity );
				}

				m_syncObjects.Remove( syncObject );
				m_objectMap.Remove( syncObject.Id );
				syncObject.Destroy();
			}
		}

		internal sealed override void ExecuteRoomRPC( uint rpcId, ksMultiType[] rpcArgs ) {
			ksLinkedList<RPCHandler> handlers = m_rpcEventMap.GetHandlers( rpcId );

			// The warning is only logged, so an unhandled server RPC is dropped rather than
			// raising an error.
			if ( handlers.Count <= 0 ) {
				ksLog.Warning( this, "Server tried to call RPC with id " + rpcId + " on room " + Id + " (" + m_roomInfo.Type + "), but no event handlers are registered with that id." );
				return;
			}

			foreach ( RPCHandler deleg in handlers ) {
				deleg( rpcArgs );
			}
		}

		internal sealed override void ExecuteSyncObjectRPC( uint syncObjectId, uint rpcId, ksMultiType[] rpcArgs ) {
			SyncObject syncObject = GetObject( syncObjectId );
			if ( syncObject != null && syncObject.Entity != null ) {
				syncObject.Entity.InvokeRPC( rpcId, rpcArgs );
			}
		}

		/// <summary>
		/// See ksBaseEntity.RegisterRPC for details
		/// </summary>
		public void RegisterRPC( uint rpcId, RPCHandler rpcHandler ) {
			if ( rpcHandler != null ) {
				OnRPC[rpcId] += rpcHandler;
			}
		}

		/// <summary>
		/// See ksBaseEntity.UnregisterRPC for details
		/// </summary>
		public void UnregisterRPC( uint rpcId, RPCHandler rpcHandler ) {
			if ( rpcHandler != null ) {
				OnRPC[rpcId] -= rpcHandler;
			}
		}

		void Ping() {
			// Counts Update calls, not time. A ping goes out on the first call and then every
			// PING_RATE + 1 calls, because the counter is reset to 20 and decremented past zero.
			// Only one RPC ping is in flight at a time.
			if ( m_pingDelay-- <= 0 ) {
				m_encoder.NCCPing();

				if ( !m_waitRpcPing ) {
					m_waitRpcPing = true;
					m_encoder.RPCPing();
				}

				m_pingDelay = PING_RATE;
			}
		}

		void HandleRPCPong() {
			// A zero m_lastPong means no RPC pong has arrived since the last one was consumed.
			// Clearing it below, together with m_waitRpcPing, lets Ping send the next RPC ping.
			if ( m_lastPong != 0 ) {
				// Advances a ring index over the 100 slots before writing, so the newest sample
				// overwrites the oldest once the buffer has wrapped.
				m_rpcPing = ( m_rpcPing + 1 ) % m_rpcPings.Length;
				m_rpcPings[m_rpcPing] = DateTime.Now.Ticks - m_lastPong;

				long rpcLatency = 0;
				long validSamples = 0;

				// Slots never written still hold zero and are skipped, so until the ring of 100
				// fills the average covers only the samples taken so far.
				foreach ( long t in m_rpcPings ) {
					if ( t > 0 ) {
						rpcLatency += t;
						validSamples += 1;
					}
				}

				if ( validSamples > 0 ) {
					// Ticks are 100 ns units, so dividing by validSamples * 10000 turns the summed
					// samples into an average in milliseconds. Example: samples of 500000 and
					// 300000 ticks give 800000 / (2 * 10000) = 40 ms.
					m_rpcLatency = (int)( rpcLatency / ( validSamples * TimeSpan.TicksPerMillisecond ) );
				} else {
					m_rpcLatency = 0;
				}

				m_lastPong = 0;
				m_waitRpcPing = false;
			}
		}

		internal sealed override void HandlePong( long ticks, bool isRPCPong ) {
			if ( isRPCPong ) {
				// RPC pongs are only stored here and measured on the next Update in HandleRPCPong.
				// That way the RPC latency includes the wait until the room is next updated.
				m_lastPong = ticks;
			} else {
				m_ping = ( m_ping + 1 ) % m_pings.Length;
				m_pings[m_ping] = DateTime.Now.Ticks - ticks;

				long latency = 0;
				long validSamples = 0;

				foreach ( long t in m_pings ) {
					if ( t > 0 ) {
						latency += t;
						validSamples += 1;
					}
				}

				if ( validSamples > 0 ) {
					// Same tick to millisecond average as the RPC latency. Example: one sample of
					// 250000 ticks gives 250000 / 10000 = 25 ms.
					m_latency = (int)( latency / ( validSamples * TimeSpan.TicksPerMillisecond ) );
				} else {
					m_latency = 0;
				}
			}
		}

		/// <summary>
		/// Control how a given property is smoothed over time.  The min and max property describe the known range of
		/// values a given dynamic property. Outside this range, predicted properties will be constrained and smoothing
		/// offsets will be halted, which allows room shutdowns to not contaminate the state of a property.
		/// </summary>
		/// <param name="propertyId">Property to provide smoothing parameters for</param>
		/// <param name="smoothing">The type of smoothing to perform</param>
		/// <param name="min">Minimum value of the property</param>
		/// <param name="max">Maximum value of the property</param>
		public void SetSmoothingData( uint propertyId, SmoothingData.Types smoothing, float min = Single.MinValue, float max = Single.MaxValue ) {
			m_propertySync.SetSmoothingData( propertyId, smoothing, min, max );
		}

		/// <summary>
		/// Control how a given property is smoothed over time.  The range property describes the known range of
		/// a given dynamic property. Outside this range, predicted properties will be constrained and smoothing
		/// offsets will be halted, which allows room shutdowns to not contaminate the state of a property.
		/// </summary>
		/// <param name="propertyId">Property to provide smoothing parameters for</param>
		/// <param name="smoothing">The type of smoothing to perform</param>
		/// <param name="range">The min value and the max value of the property grouped in a ksRange</param>
		public void SetSmoothingData( uint propertyId, SmoothingData.Types smoothing, ksRange range ) {
			m_propertySync.SetSmoothingData( propertyId, smoothing, range.Min, range.Max );
		}

		public SmoothingData GetSmoothingData( uint propertyId ) {
			return m_propertySync.GetSmoothingData( propertyId );
		}

		#endregion

	}

}
