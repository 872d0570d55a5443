using System;
using System.Collections.Generic;
using App.Streaming;

namespace VALSANO.Reactor.Client
{
    /// <summary>
    /// Represents a game room.
    /// </summary>
    public abstract class ksBaseRoom
    {
        /// <summary>
        /// Represents the result of an attempted room connection.
        /// </summary>
        public enum ConnectStatus : uint
        {
            /// <summary>
            /// No error has occurred.
            /// </summary>
            CONNECTED = 0,

            /// <summary>
            /// No response received from server.
            /// </summary>
            TIMEOUT = 1,

            /// <summary>
            /// Missing authentication message.
            /// </summary>
            ABORTED = 2,

            /// <summary>
            /// Server full.
            /// </summary>
            REFUSED = 3,

            /// <summary>
            /// Invalid authentication message.
            /// </summary>
            RESET = 4,

            /// <summary>
            /// A custom application-specific error has occurred (see @ref customStatus for more information).
            /// </summary>
            AUTH_ERR_USER_DEFINED = 100,

            /// <summary>
            /// An authentication protocol mismatch has occurred.
            /// </summary>
            AUTH_ERR_INVALID_PROTOCOL = 101,

            /// <summary>
            /// The client is already connected.
            /// </summary>
            AUTH_ERR_CONNECTION_LIMIT = 102,

            /// <summary>
            /// An unknown error has occurred.
            /// </summary>
            UNKNOWN_ERROR = uint.MaxValue
        };

        /// <summary>
        /// Represents the result of an attempted room disconnection.
        /// </summary>
        public enum DisconnectStatus : uint
        {
            /// <summary>
            /// No response received from server.
            /// </summary>
            TIMEOUT = 1,

            /// <summary>
            /// Missing authentication message.
            /// </summary>
            ABORTED = 2,

            /// <summary>
            /// Server full.
            /// </summary>
            REFUSED = 3,

            /// <summary>
            /// Invalid authentication message.
            /// </summary>
            RESET = 4,

            /// <summary>
            /// An unknown error has occurred.
            /// </summary>
            UNKNOWN_ERROR = uint.MaxValue
        };

        /// <summary>
        /// Called when the room connection status has changed, in response to calling Connect() or Disconnect().
        /// </summary>
        /// <param name="status">The status of the connection.</param>
        /// <param name="customStatus">Optional custom details about the status.</param>
        public delegate void ConnectHandler(ConnectStatus status, uint customStatus);

        /// <summary>
        /// Called when the server has invoked an RPC and it should be run.
        /// </summary>
        /// <param name="arguments">The arguments of the RPC.</param>
        public delegate void RPCHandler(ksMultiType[] arguments);

        /// <summary>
        /// Event that's passed to the app's connection callback when the connection status changes.
        /// </summary>
        public class ConnectEvent
        {
            /// <summary>
            /// The result of the connection.
            /// </summary>
            public ConnectStatus Status;

            /// <summary>
            /// Optional custom application-specific data for the connection event.
            /// </summary>
            public uint CustomStatus;

            /// <summary>
            /// ConnectEvent constructor.
            /// </summary>
            public ConnectEvent(ConnectStatus status, uint customStatus)
            {
                Status = status;
                CustomStatus = customStatus;
            }
        }

        /// <summary>
        /// Event that's passed to the app when the disconnection status changes.
        /// </summary>
        public class DisconnectEvent
        {
            /// <summary>
            /// The result of the disconnection.
            /// </summary>
            public DisconnectStatus Status;

            public DisconnectEvent(DisconnectStatus status)
            {
                Status = status;
            }
        }

        /// <summary>
        /// Gets the room's ID.
        /// </summary>
        public uint Id
        {
            // When there is no room info yet, for example before connecting, the room ID reads as
            // 0.
            get { return (Info != null ? Info.Id : 0); }
        }

        /// <summary>
        /// Gets information about the room.
        /// </summary>
        public abstract ksRoomInfo Info { get; }

        /// <summary>
        /// Gets the time since the room was created.
        /// </summary>
        public abstract ksTime Time { get; }

        /// <summary>
        /// Gets the interface to the physics simulator, if applicable.
        /// </summary>
        /// <remarks>The physics simulator will be null unless the ksPossessor game logic is being used.</remarks>
        public abstract ksIPhysics Physics { get; }

        /// <summary>
        /// Gets whether the client is attempting to connect.
        /// </summary>
        public abstract bool IsConnecting { get; }

        /// <summary>
        /// Gets whether the client is connected to the room.
        /// </summary>
        public abstract bool IsConnected { get; }

        /// <summary>
        /// Gets whether the client is attempting to disconnect.
        /// </summary>
        public abstract bool IsDisconnecting { get; }

        /// <summary>
        /// If true, the ksReactor layer will not log a warning if an RPC is called when the client is not connected.
        /// </summary>
        public abstract bool SuppressCannotCallRPCWarning { get; set; }

        /// <summary>
        /// Gets the RPC latency.
        /// </summary>
        public abstract int RPCLatency { get; }

        /// <summary>
        /// Gets the latency.
        /// </summary>
        public abstract int Latency { get; }

        protected ksBaseRoom()
        {
        }

        internal AtomicQueue<RoomUpdate> RoomUpdates
        {
            get { return m_roomUpdates; }
        }

        internal ServerEventHandler ServerEvents
        {
            get { return m_serverEvents; }
        }

        internal delegate void ConnectCallback(ksBaseRoom room, ConnectStatus status);
        internal delegate IConnection ConnectionFactory();

        /// <summary>
        /// This registry is static and shared by every room, so registering a factory for a
        /// protocol affects every connection that is created later.
        /// </summary>
        internal static Dictionary<Protocol, ConnectionFactory> m_connectionFactories = new Dictionary<Protocol, ConnectionFactory>();

        internal static void RegisterConnectionFactory(Protocol protocol, ConnectionFactory connectionFactory)
        {
            // Passing a null factory unregisters the protocol rather than storing a null, so a
            // lookup never finds a null factory.
            if (connectionFactory != null)
            {
                // Registering again for the same protocol replaces the previous factory.
                m_connectionFactories[protocol] = connectionFactory;
            }
            else
            {
                m_connectionFactories.Remove(protocol);
            }
        }

        internal abstract uint LocalPlayerId { get; set; }
        internal abstract bool UpdateObjectsEveryServerFrame { get; }
        internal abstract ksDelegates.Factories.Predictor PredictorFactory { get; set; }
        internal abstract ksInputRegistrar InputRegistrar { get; }
        internal abstract PlayerControllerFactory PlayerControllerFactory { get; }
        internal abstract bool InputAcknowledged { get; }
        internal abstract long ClientInputTime { get; }
        internal abstract long ServerInputTime { get; }
        internal abstract PropertySync PropertySync { get; }
        internal abstract ksVector3 Gravity { get; set; }
        internal abstract float SyncDeltaTime { get; }
        internal abstract IFrameChannel PacketIO { get; set; }
        internal abstract IConnection Connection { get; }
        internal abstract ConnectCallback ConnectStatusCallback { get; set; }
        internal abstract void Connect(PlayerControllerFactory playerControllerFactory, ksInput input, ConnectCallback callback, Protocol protocol, ConnectHandler connectHandler, ksMultiType[] authArgs);
        internal abstract void Disconnect(bool immediate);
        internal abstract void ResolveConnectEvent();
        internal abstract void Update(float deltaTime);
        internal abstract void CallEntityRPC(uint entityId, uint rpcId, params ksMultiType[] arguments);
        internal abstract SyncObject GetObject(uint objectId);
        internal abstract void SpawnServerGhost(uint objectId);
        internal abstract void DestroyServerGhost(uint objectId);
        internal abstract void PushTime(ulong uptime, ulong gameTime, ulong frame);
        internal abstract void SetAuthentication(ConnectStatus status, uint authData);
        internal abstract void AcknowledgeInput(int numAcknowledgements);
        internal abstract bool FindOrCreatePlayer(uint playerId, out ksBasePlayer player);
        internal abstract bool FindOrCreateSyncObject(uint syncObjectId, out SyncObject syncObject, bool createNew = true);
        internal abstract void ActivatePlayer(uint playerId);
        internal abstract void InvokePlayerJoin(uint playerId);
        internal abstract bool ActivateSyncObject(SyncObject syncObject);
        internal abstract void DestroyPlayer(uint playerId);
        internal abstract void DestroySyncObject(uint syncObjectId);
        internal abstract void ExecuteRoomRPC(uint rpcId, ksMultiType[] rpcArgs);
        internal abstract void ExecuteSyncObjectRPC(uint syncObjectId, uint rpcId, ksMultiType[] rpcArgs);
        internal abstract void HandlePong(long ticks, bool isRPCPong);
        internal abstract void Authenticate();

        public enum Protocol
        {
            TCP,
            RUDP,
            WEBSOCKETS
        }

        /// <summary>
        /// Room updates go through an atomic queue, so they can be queued from a thread other than
        /// the one that consumes them.
        /// </summary>
        internal AtomicQueue<RoomUpdate> m_roomUpdates = new AtomicQueue<RoomUpdate>();
        internal ServerEventHandler m_serverEvents;

        /// <summary>
        /// Fixed simulation rate in frames per second. At 60, a frame lasts about 0.0167 seconds.
        /// </summary>
        public const UInt32 SIMULATION_RATE = 60;
    }
}
