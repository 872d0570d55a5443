using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.IO;

namespace VALSANO.Reactor.Client
{
	/// <summary>
	/// Provides facilities for using a client service.
	/// </summary>
	public class ksService
	{
		public delegate void RoomListCallback(List<ksRoomInfo> roomList);

		private string m_address;

		private Dictionary<uint, ksBaseRoom> m_rooms = new Dictionary<uint, ksBaseRoom>();

		private ksInput m_input = new ksInput();
		private InputMarshaller m_inputMarshaller;

		private PlayerControllerFactory m_playerControllerFactory;

		private uint m_nextLocalRoomId = 1;

		private static readonly string APP_DATA_PATH = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
		private static readonly string PRISATO_PATH = APP_DATA_PATH + "/PrisaTo";
		private static readonly string STATIC_MODEL_PATH = PRISATO_PATH + "/StaticModel.bin";
		private static byte[] m_modelChecksum = null;
		private static byte[] m_modelData = null;

		private ksCoroutineManager m_coroutines = new ksCoroutineManager();
		internal ksCoroutineManager Coroutines { get { return m_coroutines; } }
		private ksTime m_coroutineTime = new ksTime();

		internal static byte[] ModelChecksum { get { return m_modelChecksum; } }
		internal InputMarshaller InputMarshaller { get { return m_inputMarshaller; } }
		internal PlayerControllerFactory PlayerControllerFactory { get { return m_playerControllerFactory; } }
		internal bool IsLocalHost { get { return m_address != null && (m_address.Equals("127.0.0.1") || m_address.Equals("localhost")); } }

		/// <summary>
		/// Loads a model cached by an earlier run before any service exists; a read failure is only
		/// logged, leaving the model null.
		/// </summary>
		static ksService()
		{
			try
			{
				if (File.Exists(STATIC_MODEL_PATH))
				{
					using (var file = File.OpenRead(STATIC_MODEL_PATH))
						SetStaticModel(file, false);
				}
			}
			catch (System.Exception exception)
			{
				ksLog.Warning("ksService", "Failed to open static model file.", exception);
			}
		}

		internal ksService()
		{
			m_inputMarshaller = new InputMarshaller(m_input);
			m_playerControllerFactory = new PlayerControllerFactory(m_input);

			m_coroutines.Initialize(m_coroutineTime);
		}

		/// <summary>
		/// Sets the address of this service.
		/// </summary>
		/// <param name="address">IP address or host name of this ksService.</param>
		/// <param name="gameKey"></param>
		public void SetEntryPoint(string address, string gameKey)
		{
			m_address = address;
		}

		/// <summary>
		/// Disconnect from all rooms.
		/// </summary>
		/// <param name="immediate">Should the disconnect be performed immediately?</param>
		public void Disconnect(bool immediate = false) {
			foreach (ksBaseRoom room in m_rooms.Values) {
				room.Disconnect(immediate);
			}
		}
		
		/// <summary>
		/// Connects to the specified mirror or hub mirror server via the specified protocol.
		/// The room is supplied by a ROOM_LIST_INFO object.  
		/// Auth args can be added after the protocol for connecting to a server
		/// that is secured.
		/// </summary>
		/// <param name="room">Room to join.</param>
		/// <param name="protocol">Protocol to use for the connection.</param>
		/// <param name="authArgs">Auth arguments.</param>
		/// <returns>True if connection initiated successfully, else false.</returns>
		public bool JoinRoom(ksBaseRoom room, ksBaseRoom.Protocol protocol = ksBaseRoom.Protocol.TCP, ksBaseRoom.ConnectHandler connectHandler = null, params ksMultiType[] authArgs) {
			if (protocol == ksBaseRoom.Protocol.RUDP) {
				throw new NotImplementedException("RUDP Connections are not available at this time");
			}

			if (room == null) {
				ksLog.Warning(this, "Could not connect.  Room is null.");
				return false;
			}

			if (room.IsConnected || room.IsConnecting) {
				ksLog.Warning(this, "Could not connect to room " + room.Id + " because a connection to this room already exists.");
				return false;
			}

			// Assign an ID for local rooms since they are not currently known to the server
			if (room.Id == 0) {
				room.Info.Id = m_nextLocalRoomId++;
			}

			// Guards against a second live room that compares equal to this one, even if it sits
			// under a different id.
			if (!HasConnection(room)) {
				// Indexing replaces any disconnected room already stored under the same id.
				m_rooms[room.Id] = room;

				room.Connect(m_playerControllerFactory, m_input, OnJoinRoom, protocol, connectHandler, authArgs);

				return true;
			} else {
				ksLog.Warning(this, "Could not connect to room " + room.Id + " because a connection to this room already exists.");
				return false;
			}
		}

		private bool HasConnection(ksBaseRoom room) {
			foreach (var existingRoom in m_rooms.Values) {
				if (existingRoom.Equals(room)) {
					if (existingRoom.IsConnected || existingRoom.IsConnecting) {
						return true;
					}
				}
			}

			return false;
		}

		public void LeaveRoom(ksBaseRoom room, bool immediate = false) {
			if (room != null) {
				if (room.IsConnected || room.IsConnecting) {
					room.Disconnect(immediate);
				}
			}
		}

		/// <summary>
		/// Gets a list of servers from the out-of-bounds port using the Web Server API.
		/// </summary>
		/// <param name="serviceId">Service category of interest.</param>
		/// <param name="accountId">Account category of interest.</param>
		/// <param name="imageName">Image name category of interest.</param>
		/// <param name="imageVersion">Image version category of interest.</param>
		/// <param name="callback">Handler to handle the list of rooms once retrieved.</param>
		
		public void GetRooms(string serviceId, string accountId, string imageName, string imageVersion, RoomListCallback callback) {
			m_coroutines.Start(WebServerAPI.GetServerList(m_address, serviceId, accountId, imageName, imageVersion, callback));
		}

		public void GetServers(string url, string binding, RoomListCallback callback) {
			m_coroutines.Start(WebServerAPI.GetServers(url, binding, callback));
		}

		public void LaunchServer(string serviceId, string accountId, string imageName, string imageVersion, string email, string password) {
			m_coroutines.Start(WebServerAPI.LaunchServer(m_address, serviceId, accountId, imageName, imageVersion, email, password));
		}

		internal void Update(float deltaTime) {
			// Coroutines read the frame delta from the shared time object, so it must be set
			// before they run.
			m_coroutineTime.Delta = deltaTime;
			m_coroutines.UpdateCoroutines();

			// Rooms are collected first and removed after the loop because the dictionary cannot
			// change while it is enumerated.
			var roomsToRemove = new List<ksBaseRoom>();

			foreach (ksBaseRoom room in m_rooms.Values) {
				room.Update(deltaTime);
				
				// A room that is neither connected nor connecting has its connect event resolved
				// once, then leaves the service.
				if (!room.IsConnected && !room.IsConnecting) {
					room.ResolveConnectEvent();
					roomsToRemove.Add(room);
				}
			}

			foreach (ksBaseRoom room in roomsToRemove) {
				// Its input registrar is detached so the marshaller no longer sends input to the
				// departed room.
				m_inputMarshaller.RemoveRegistrar(room.InputRegistrar);
				m_rooms.Remove(room.Id);
			}
		}

		internal void ApplicationQuit() {
			Disconnect(true);
		}

		/// <summary>
		/// Only a successful connection registers the room for input; failed joins are removed on
		/// the next Update.
		/// </summary>
		private void OnJoinRoom(ksBaseRoom room, ksBaseRoom.ConnectStatus status) {
			if (status == ksBaseRoom.ConnectStatus.CONNECTED) {
				m_inputMarshaller.AddRegistrar(room.InputRegistrar);
			}
		}

		/// <summary>
		/// Replaces the shared model and checksum for every service instance. A null stream leaves
		/// both unchanged.
		/// </summary>
		internal static void SetStaticModel(Stream modelStream, bool saveToFile = false) {
			if (modelStream == null)
				return;

			m_modelData = new byte[modelStream.Length];
			// Assumes a seekable stream whose length fits in an int, read in a single call.
			modelStream.Read(m_modelData, 0, (int)modelStream.Length);

			SHA1 sha1 = new SHA1Managed();
			// The SHA1 hash of the whole model is exposed as ModelChecksum so the model in use can
			// be identified.
			m_modelChecksum = sha1.ComputeHash(m_modelData);

			if (saveToFile)
			{
				try
				{
					if (!Directory.Exists(PRISATO_PATH))
						Directory.CreateDirectory(PRISATO_PATH);

					// Create truncates an existing file, so a shorter model leaves no old bytes behind.
					using (var file = File.Open(STATIC_MODEL_PATH, FileMode.Create, FileAccess.Write))
						file.Write(m_modelData, 0, m_modelData.Length);
				}
				catch (System.Exception exception)
				{
					ksLog.Warning("ksService", "Failed to save static model to file.", exception);
				}
			}
		}
	}
}
