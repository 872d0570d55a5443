// Stand-in for the game's room server. The real server is not rebuilt: this speaks the server side
// of the client's protocol on a loopback port (upgrade, model check, authentication, a frame 60
// times a second, pongs) and keeps a plain room: a player with a name and an RPC count property and
// an avatar per client, two entities moving along a path, one counting the units it has travelled,
// a player count property, and every RPC called back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using App.Streaming;
using VALSANO.Reactor;
using VALSANO.Reactor.Client;

namespace ReactorServer
{
	public class RoomServer
	{
		/// <summary>
		/// One connected client.
		/// </summary>
		private class Client
		{
			public Socket Socket;
			public bool Authenticated;
			public uint PlayerId;
			public string Name = "";
			public float Axis;
			public int RPCCount;
			public List<long> RPCPings = new List<long>();
			public List<Action<ksBitOStream>> Sections = new List<Action<ksBitOStream>>();
			public Dictionary<uint, int> KnownPlayers = new Dictionary<uint, int>();
			public HashSet<uint> KnownEntities = new HashSet<uint>();
			public Dictionary<uint, ksMultiType> KnownRoomProperties = new Dictionary<uint, ksMultiType>();
		}

		/// <summary>
		/// An entity as the server holds it; Axes, Changed and ChangedProperties say what changed this frame.
		/// </summary>
		private class Entity
		{
			public uint Id;
			public uint Type;
			public uint ControllerType;
			public ksVector3 Position;
			public ksVector3 Velocity;
			public bool Extrapolate;
			public bool Teleported;
			public bool Changed;
			public uint Axes;
			public Dictionary<uint, ksMultiType> Properties = new Dictionary<uint, ksMultiType>();
			public HashSet<uint> ChangedProperties = new HashSet<uint>();
		}

		public const uint PLAYER_COUNT_PROPERTY = 0;
		public const uint STEP_PROPERTY = 1;
		public const uint NAME_PROPERTY = 0;
		public const uint RPC_COUNT_PROPERTY = 1;
		public const uint TRAVELLED_PROPERTY = 0;
		public const uint AVATAR_TYPE = 1;
		public const uint AXIS_ENTITY = 1;
		public const uint EXTRAPOLATED_ENTITY = 2;
		public const uint AVATAR_ID_BASE = 100;
		public const float PATH_LENGTH = 10f;
		private const float AXIS_SPEED = 3f;
		public const float AVATAR_SPEED = 2f;
		private const float EXTRAPOLATED_SPEED = 2f;
		private const int EXTRAPOLATED_SYNC_FRAMES = 4;
		private const float DELTA_TIME = 1f / 60f;

		private Dictionary<uint, Entity> m_entities = new Dictionary<uint, Entity>();
		private Dictionary<uint, ksMultiType> m_roomProperties = new Dictionary<uint, ksMultiType>();

		private const long FRAME_MICROSECONDS = 1000000 / 60;
		private static readonly ProtocolVersion VERSION = PacketEncoder.GetProtocolVersion();

		private TcpListener m_listener;
		private byte[] m_modelChecksum;
		private int m_connectionLimit;
		private uint m_controllerType;
		private List<Client> m_clients = new List<Client>();
		private uint m_nextPlayerId = 1;
		private ulong m_frame;
		private volatile bool m_running;

		/// <summary>
		/// Port 0 takes a free port; Port tells which. A model file makes the server accept only its
		/// checksum; a connection limit above 0 refuses authentication past that many clients. Each
		/// avatar gets the controller type given.
		/// </summary>
		public RoomServer(int port, string modelFile = null, int connectionLimit = 0, uint controllerType = 1)
		{
			m_controllerType = controllerType;
			m_listener = new TcpListener(IPAddress.Loopback, port);
			m_connectionLimit = connectionLimit;
			if (modelFile != null)
			{
				m_modelChecksum = new SHA1Managed().ComputeHash(File.ReadAllBytes(modelFile));
			}
		}

		public int Port { get { return ((IPEndPoint)m_listener.LocalEndpoint).Port; } }

		public void Start()
		{
			m_entities[AXIS_ENTITY] = new Entity { Id = AXIS_ENTITY, Type = 2, Velocity = new ksVector3(AXIS_SPEED, 0f, 0f), Position = new ksVector3(0f, 1f, 2f) };
			m_entities[AXIS_ENTITY].Properties[TRAVELLED_PROPERTY] = 0;
			m_entities[EXTRAPOLATED_ENTITY] = new Entity { Id = EXTRAPOLATED_ENTITY, Type = 3, Velocity = new ksVector3(0f, 0f, EXTRAPOLATED_SPEED), Extrapolate = true };
			m_roomProperties[PLAYER_COUNT_PROPERTY] = 0;
			m_roomProperties[STEP_PROPERTY] = 0f;
			m_running = true;
			m_listener.Start();
			StartThread(AcceptLoop);
			StartThread(FrameLoop);
		}

		/// <summary>
		/// Stops listening and closes every client's connection.
		/// </summary>
		public void Stop()
		{
			m_running = false;
			m_listener.Stop();
			lock (m_clients)
			{
				foreach (Client client in m_clients)
				{
					client.Socket.Close();
				}
				m_clients.Clear();
			}
		}

		private static void StartThread(ThreadStart loop)
		{
			Thread thread = new Thread(loop);
			thread.IsBackground = true;
			thread.Start();
		}

		private void AcceptLoop()
		{
			while (m_running)
			{
				try
				{
					Client client = new Client { Socket = m_listener.AcceptSocket() };
					StartThread(() => Serve(client));
				}
				catch (Exception)
				{
					return;
				}
			}
		}

		private void Serve(Client client)
		{
			lock (m_clients)
			{
				m_clients.Add(client);
			}
			try
			{
				ReadUpgrade(client.Socket);
				client.Socket.Send(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nConnection: Upgrade\r\nUpgrade: KSReactor\r\n\r\n"));
				byte[] header = new byte[PacketChannel.HEADER_SIZE];
				while (m_running && ReadFully(client.Socket, header))
				{
					byte[] payload = new byte[BitConverter.ToUInt32(header, 0)];
					if (!ReadFully(client.Socket, payload) || !Handle(client, (StreamId)header[4], new ksBitIStream(payload)))
					{
						break;
					}
				}
			}
			catch (Exception)
			{
			}
			lock (m_clients)
			{
				m_clients.Remove(client);
				if (client.Authenticated)
				{
					m_entities.Remove(AVATAR_ID_BASE + client.PlayerId);
					m_roomProperties[PLAYER_COUNT_PROPERTY] = m_clients.Count(c => c.Authenticated);
				}
			}
			client.Socket.Close();
		}

		/// <summary>
		/// Returns false to end the client's connection.
		/// </summary>
		private bool Handle(Client client, StreamId streamId, ksBitIStream stream)
		{
			switch (streamId)
			{
				case StreamId.MODEL_CHECKSUM:
					byte[] checksum = null;
					if (stream.ReadBits(1) == 1)
					{
						checksum = new byte[stream.ReadEncodedUInt()];
						for (int i = 0; i < checksum.Length; i++)
						{
							checksum[i] = (byte)stream.ReadBits(8);
						}
					}
					bool accepted = m_modelChecksum == null || (checksum != null && checksum.SequenceEqual(m_modelChecksum));
					Send(client, StreamId.MODEL_REPLY, s => s.WriteBits(accepted ? 1u : 0u, 1));
					return accepted || Refused();
				case StreamId.AUTHENTICATE:
					return Authenticate(client, stream);
				case StreamId.PING:
					long ticks = stream.ReadEncodedLong();
					Send(client, StreamId.PONG, s => s.WriteEncodedValue(ticks));
					return true;
				case StreamId.RPC:
					client.RPCCount++;
					CallBack(stream);
					return true;
				case StreamId.INPUT_STATE:
					ReadInputState(client, stream);
					return true;
				case StreamId.INPUT:
					for (uint count = stream.ReadEncodedUInt(); count > 0; count--)
					{
						stream.ReadEncodedUInt();
					}
					ReadInputState(client, stream);
					lock (client.Sections)
					{
						client.Sections.Add(s => {
							s.WriteBits((uint)FrameSection.INPUT_ACK, 8);
							s.WriteEncodedValue(1u);
						});
					}
					return true;
				case StreamId.RPC_PING:
					lock (client.RPCPings)
					{
						client.RPCPings.Add(stream.ReadEncodedLong());
					}
					return true;
				default:
					return true;
			}
		}

		/// <summary>
		/// Keeps the value of axis 0, which moves the client's avatar.
		/// </summary>
		private static void ReadInputState(Client client, ksBitIStream stream)
		{
			for (uint count = stream.ReadEncodedUInt(); count > 0; count--)
			{
				stream.ReadEncodedUInt();
				stream.ReadBits(8);
			}
			for (uint count = stream.ReadEncodedUInt(); count > 0; count--)
			{
				uint axis = stream.ReadEncodedUInt();
				float value = PacketDecoder.ReadFloat(stream);
				if (axis == 0)
				{
					client.Axis = value;
				}
			}
		}

		private bool Authenticate(Client client, ksBitIStream stream)
		{
			bool sameLine = false;
			for (uint count = stream.ReadEncodedUInt(); count > 0; count--)
			{
				ProtocolVersion version = new ProtocolVersion(stream.ReadEncodedUInt(), (ushort)stream.ReadEncodedUInt(), (ushort)stream.ReadEncodedUInt());
				sameLine |= version.IsSameLine(VERSION);
			}
			ksMultiType[] authArgs = PacketDecoder.ReadArguments(stream);

			ksBaseRoom.ConnectStatus status = ksBaseRoom.ConnectStatus.CONNECTED;
			uint customStatus = 0;
			lock (m_clients)
			{
				if (!sameLine)
				{
					status = ksBaseRoom.ConnectStatus.AUTH_ERR_INVALID_PROTOCOL;
				}
				else if (m_connectionLimit > 0 && m_clients.Count(c => c.Authenticated) >= m_connectionLimit)
				{
					status = ksBaseRoom.ConnectStatus.AUTH_ERR_CONNECTION_LIMIT;
					customStatus = (uint)m_connectionLimit;
				}
				else
				{
					client.Authenticated = true;
					client.PlayerId = m_nextPlayerId++;
					client.Name = authArgs.Length > 0 ? authArgs[0].String : "";
					uint avatarId = AVATAR_ID_BASE + client.PlayerId;
					m_entities[avatarId] = new Entity { Id = avatarId, Type = AVATAR_TYPE, ControllerType = m_controllerType, Position = new ksVector3(client.PlayerId, 0f, 0f) };
					m_roomProperties[PLAYER_COUNT_PROPERTY] = m_clients.Count(c => c.Authenticated);
				}
			}
			Send(client, StreamId.AUTH_REPLY, s => {
				s.WriteEncodedValue((uint)status);
				s.WriteEncodedValue(customStatus);
				s.WriteEncodedValue(client.PlayerId);
				WriteVector3(s, new ksVector3(0f, -9.81f, 0f));
			});
			return client.Authenticated || Refused();
		}

		/// <summary>
		/// A refused client is given a moment to read the answer before its connection closes.
		/// </summary>
		private static bool Refused()
		{
			Thread.Sleep(250);
			return false;
		}

		private void FrameLoop()
		{
			DateTime start = DateTime.UtcNow;
			while (m_running)
			{
				Thread.Sleep(16);
				ulong frame = ++m_frame;
				ulong uptime = (ulong)((DateTime.UtcNow - start).Ticks / 10);
				lock (m_clients)
				{
					Step(frame);
					foreach (Client client in m_clients.Where(c => c.Authenticated))
					{
						List<Action<ksBitOStream>> sections = Sections(client);
						Send(client, StreamId.FRAME, s => {
							s.WriteEncodedValue(uptime);
							s.WriteEncodedValue(frame * (ulong)FRAME_MICROSECONDS);
							s.WriteEncodedValue(frame);
							foreach (Action<ksBitOStream> section in sections)
							{
								section(s);
							}
							s.WriteBits((uint)FrameSection.END, 8);
						});
					}
				}
			}
		}

		/// <summary>
		/// Moves the path entities: one along X, sending only that axis, and one along Z, sending
		/// its position every few frames for the client to extrapolate between. Each jumps back to
		/// the start of its path at the end. The step property counts half seconds; the first entity's
		/// travelled property is its X rounded down.
		/// </summary>
		private void Step(ulong frame)
		{
			foreach (Entity entity in m_entities.Values)
			{
				entity.Changed = false;
				entity.Teleported = false;
				entity.Axes = 0;
				entity.ChangedProperties.Clear();
			}
			Entity axisEntity = m_entities[AXIS_ENTITY];
			Move(axisEntity, 0, true);
			ksMultiType travelled = (int)Math.Floor(axisEntity.Position.X);
			if (!axisEntity.Properties[TRAVELLED_PROPERTY].Equals(travelled))
			{
				axisEntity.Properties[TRAVELLED_PROPERTY] = travelled;
				axisEntity.ChangedProperties.Add(TRAVELLED_PROPERTY);
			}
			Move(m_entities[EXTRAPOLATED_ENTITY], 2, frame % EXTRAPOLATED_SYNC_FRAMES == 0);
			foreach (Client client in m_clients.Where(c => c.Authenticated))
			{
				// The axis value times a speed is the avatar's velocity along X.
				Entity avatar = m_entities[AVATAR_ID_BASE + client.PlayerId];
				ksVector3 velocity = new ksVector3(client.Axis * AVATAR_SPEED, 0f, 0f);
				avatar.Changed = velocity != avatar.Velocity || client.Axis != 0f;
				avatar.Velocity = velocity;
				avatar.Position += velocity * DELTA_TIME;
				avatar.Axes = client.Axis != 0f ? 1u : 0u;
			}
			m_roomProperties[STEP_PROPERTY] = (float)(frame / 30);
		}

		private static void Move(Entity entity, int axis, bool send)
		{
			ksVector3 position = entity.Position + entity.Velocity * DELTA_TIME;
			entity.Teleported = position[axis] > PATH_LENGTH;
			if (entity.Teleported)
			{
				position[axis] = 0f;
			}
			entity.Position = position;
			entity.Changed = true;
			entity.Axes = entity.Teleported ? 7u : send ? 1u << axis : 0u;
		}

		/// <summary>
		/// What a client has not seen yet: changed room properties, players who joined, changed or left,
		/// new, changed and removed entities, then the queued RPCs and pongs.
		/// </summary>
		private List<Action<ksBitOStream>> Sections(Client client)
		{
			List<Action<ksBitOStream>> sections = new List<Action<ksBitOStream>>();
			foreach (KeyValuePair<uint, ksMultiType> property in m_roomProperties)
			{
				ksMultiType known;
				if (!client.KnownRoomProperties.TryGetValue(property.Key, out known) || !known.Equals(property.Value))
				{
					client.KnownRoomProperties[property.Key] = property.Value;
					sections.Add(s => {
						s.WriteBits((uint)FrameSection.ROOM_PROPERTY, 8);
						s.WriteEncodedValue(property.Key);
						s.WriteMultiType(property.Value);
					});
				}
			}
			HashSet<uint> players = new HashSet<uint>(m_clients.Where(c => c.Authenticated).Select(c => c.PlayerId));
			foreach (Client other in m_clients.Where(c => c.Authenticated))
			{
				int knownCount;
				bool joined = !client.KnownPlayers.TryGetValue(other.PlayerId, out knownCount);
				int count = other.RPCCount;
				if (joined || knownCount != count)
				{
					// A joining player comes with every property, a known one with the changed count.
					client.KnownPlayers[other.PlayerId] = count;
					sections.Add(s => {
						s.WriteBits((uint)FrameSection.PLAYER, 8);
						s.WriteEncodedValue(other.PlayerId);
						s.WriteEncodedValue(joined ? 2u : 1u);
						if (joined)
						{
							s.WriteEncodedValue(NAME_PROPERTY);
							s.WriteMultiType(other.Name);
						}
						s.WriteEncodedValue(RPC_COUNT_PROPERTY);
						s.WriteMultiType(count);
					});
				}
			}
			foreach (uint left in client.KnownPlayers.Keys.Where(id => !players.Contains(id)).ToArray())
			{
				client.KnownPlayers.Remove(left);
				sections.Add(s => {
					s.WriteBits((uint)FrameSection.PLAYER_LEAVE, 8);
					s.WriteEncodedValue(left);
				});
			}
			foreach (Entity entity in m_entities.Values)
			{
				bool known = client.KnownEntities.Contains(entity.Id);
				if (!known || entity.Changed || entity.ChangedProperties.Count > 0)
				{
					client.KnownEntities.Add(entity.Id);
					uint axes = known ? entity.Axes : 7u;
					ksVector3 position = entity.Position;
					EntityFlags flags = (entity.Teleported ? EntityFlags.TELEPORTED : EntityFlags.NONE) | (entity.Extrapolate ? EntityFlags.EXTRAPOLATE : EntityFlags.NONE)
						| (entity.Type == AVATAR_TYPE ? EntityFlags.PHYSICS | EntityFlags.IGNORE_GRAVITY : EntityFlags.NONE);
					KeyValuePair<uint, ksMultiType>[] properties = entity.Properties.Where(p => !known || entity.ChangedProperties.Contains(p.Key)).ToArray();
					sections.Add(s => WriteEntity(s, entity, flags, axes, position, properties));
				}
			}
			foreach (uint removed in client.KnownEntities.Where(id => !m_entities.ContainsKey(id)).ToArray())
			{
				client.KnownEntities.Remove(removed);
				sections.Add(s => {
					s.WriteBits((uint)FrameSection.ENTITY_DESTROY, 8);
					s.WriteEncodedValue(removed);
				});
			}
			lock (client.Sections)
			{
				sections.AddRange(client.Sections);
				client.Sections.Clear();
			}
			lock (client.RPCPings)
			{
				foreach (long ticks in client.RPCPings)
				{
					sections.Add(s => {
						s.WriteBits((uint)FrameSection.RPC_PONG, 8);
						s.WriteEncodedValue(ticks);
					});
				}
				client.RPCPings.Clear();
			}
			return sections;
		}

		private static void WriteEntity(ksBitOStream s, Entity entity, EntityFlags flags, uint axes, ksVector3 position, KeyValuePair<uint, ksMultiType>[] properties)
		{
			s.WriteBits((uint)FrameSection.ENTITY, 8);
			s.WriteEncodedValue(entity.Id);
			s.WriteEncodedValue(entity.Type);
			s.WriteEncodedValue(entity.ControllerType);
			s.WriteBits((uint)flags, 8);
			s.WriteBits(axes, 3);
			for (int axis = 0; axis < 3; axis++)
			{
				if ((axes & (1u << axis)) != 0)
				{
					PacketEncoder.WriteFloat(s, position[axis]);
				}
			}
			WriteVector3(s, entity.Velocity);
			WriteVector3(s, ksVector3.Zero);
			s.WriteEncodedValue((uint)properties.Length);
			foreach (KeyValuePair<uint, ksMultiType> property in properties)
			{
				s.WriteEncodedValue(property.Key);
				s.WriteMultiType(property.Value);
			}
		}

		private static void WriteVector3(ksBitOStream s, ksVector3 vector)
		{
			for (int axis = 0; axis < 3; axis++)
			{
				PacketEncoder.WriteFloat(s, vector[axis]);
			}
		}

		/// <summary>
		/// Calls the RPC back, with the same id and arguments, on the room or entities it was called
		/// on, for every client.
		/// </summary>
		private void CallBack(ksBitIStream stream)
		{
			RPCTarget target = (RPCTarget)stream.ReadBits(8);
			uint[] entityIds = new uint[target == RPCTarget.ENTITIES ? stream.ReadEncodedUInt() : target == RPCTarget.ENTITY ? 1u : 0u];
			for (int i = 0; i < entityIds.Length; i++)
			{
				entityIds[i] = stream.ReadEncodedUInt();
			}
			uint rpcId = stream.ReadEncodedUInt();
			ksMultiType[] arguments = PacketDecoder.ReadArguments(stream);
			lock (m_clients)
			{
				foreach (Client client in m_clients.Where(c => c.Authenticated))
				{
					lock (client.Sections)
					{
						if (target == RPCTarget.ROOM)
						{
							client.Sections.Add(s => {
								s.WriteBits((uint)FrameSection.ROOM_RPC, 8);
								s.WriteEncodedValue(rpcId);
								PacketEncoder.WriteArguments(s, arguments);
							});
						}
						foreach (uint entityId in entityIds)
						{
							client.Sections.Add(s => {
								s.WriteBits((uint)FrameSection.ENTITY_RPC, 8);
								s.WriteEncodedValue(entityId);
								s.WriteEncodedValue(rpcId);
								PacketEncoder.WriteArguments(s, arguments);
							});
						}
					}
				}
			}
		}

		private void Send(Client client, StreamId streamId, Action<ksBitOStream> write)
		{
			List<byte> payload = new List<byte>();
			write(new ksBitOStream(payload));
			List<byte> message = new List<byte>();
			PacketChannel.AppendMessage(message, streamId, payload);
			try
			{
				lock (client)
				{
					client.Socket.Send(message.ToArray());
				}
			}
			catch (Exception)
			{
			}
		}

		private static void ReadUpgrade(Socket socket)
		{
			StringBuilder request = new StringBuilder();
			byte[] one = new byte[1];
			while (!request.ToString().EndsWith("\r\n\r\n") && socket.Receive(one) == 1)
			{
				request.Append((char)one[0]);
			}
		}

		private static bool ReadFully(Socket socket, byte[] buffer)
		{
			int total = 0;
			while (total < buffer.Length)
			{
				int count = socket.Receive(buffer, total, buffer.Length - total, SocketFlags.None);
				if (count == 0)
				{
					return false;
				}
				total += count;
			}
			return true;
		}
	}
}
