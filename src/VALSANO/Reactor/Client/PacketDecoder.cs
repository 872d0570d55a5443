/*
 * Decodes each whole message the frame channel delivers and acts on the room. Handshake replies
 * (model check and authentication) and pongs change the room at once. A FRAME message is instead
 * parsed in full into a RoomUpdate of deferred changes and only enqueued on the room's
 * RoomUpdates. Each section's fields are read from the stream immediately, in wire order, into
 * locals that the queued closures capture, so applying the update later never touches the stream.
 */
using System;
using App.Streaming;

namespace VALSANO.Reactor.Client
{
	/// <summary>
	/// Reads the server's messages on the connection's read thread and hands them to the room:
	/// handshake replies and pongs at once, server frames as RoomUpdates queued for the room's
	/// Update.
	/// </summary>
	internal class PacketDecoder
	{
		private IFrameChannel m_channel;
		private ksBaseRoom m_room;

		public PacketDecoder(IFrameChannel channel, ksBaseRoom room)
		{
			m_channel = channel;
			m_room = room;
		}

		/// <summary>
		/// Binds the channel to the connection and starts reading.
		/// </summary>
		public void Initialize(IConnection connection)
		{
			ChannelOptions options = new ChannelOptions();
			// BindConnection starts reading straight away, so the handler has to be set in the
			// options before binding or the first message would have no handler.
			options.FrameHandler = HandleMessage;
			m_channel.BindConnection(connection, options);
		}

		private void HandleMessage(StreamId streamId, byte[] payload)
		{
			ksBitIStream stream = new ksBitIStream(payload);
			switch (streamId)
			{
				case StreamId.MODEL_REPLY:
					// A single bit: 1 means the server accepted the model, so the room goes on to
					// authenticate; 0 refuses the connection with custom status 0.
					if (stream.ReadBits(1) == 1)
					{
						m_room.Authenticate();
					}
					else
					{
						m_room.SetAuthentication(ksBaseRoom.ConnectStatus.REFUSED, 0);
					}
					break;
				case StreamId.AUTH_REPLY:
					// Fields are read in wire order: status, custom status, local player id,
					// gravity. The player id and gravity are stored before SetAuthentication is
					// called, so they are in place when it runs.
					ksBaseRoom.ConnectStatus status = (ksBaseRoom.ConnectStatus)stream.ReadEncodedUInt();
					uint customStatus = stream.ReadEncodedUInt();
					m_room.LocalPlayerId = stream.ReadEncodedUInt();
					m_room.Gravity = ReadVector3(stream);
					m_room.SetAuthentication(status, customStatus);
					break;
				case StreamId.FRAME:
					// Nothing in the room changes here; the frame's changes wait in the queue
					// until the update is applied.
					m_room.RoomUpdates.Enqueue(ReadFrame(stream));
					break;
				case StreamId.PONG:
					// The false flag marks a pong for a plain ping; RPC_PONG sections inside
					// frames pass true instead.
					m_room.HandlePong(stream.ReadEncodedLong(), false);
					break;
				default:
					ksLog.Warning(this, "Unknown message " + streamId);
					break;
			}
		}

		/// <summary>
		/// The frame's times come first, in microseconds, then its tagged sections up to END.
		/// </summary>
		private RoomUpdate ReadFrame(ksBitIStream stream)
		{
			RoomUpdate update = new RoomUpdate();
			ulong uptime = stream.ReadEncodedULong();
			ulong gameTime = stream.ReadEncodedULong();
			ulong frame = stream.ReadEncodedULong();
			// Added first, so the frame's times are pushed before any of its sections is applied.
			update.Add(() => m_room.PushTime(uptime, gameTime, frame));
			FrameSection section;
			// Each tag is 8 bits. An unknown tag throws here, so the partly read update is never
			// enqueued; PacketChannel's Deliver catches and logs the exception, then reads the
			// next message.
			while ((section = (FrameSection)stream.ReadBits(8)) != FrameSection.END)
			{
				switch (section)
				{
					case FrameSection.RPC_PONG:
						// Locals declared inside the loop body are fresh on each pass, so every
						// closure keeps its own section's values even when a tag repeats within
						// one frame.
						long ticks = stream.ReadEncodedLong();
						update.Add(() => m_room.HandlePong(ticks, true));
						break;
					case FrameSection.ROOM_PROPERTY:
						uint propertyId = stream.ReadEncodedUInt();
						ksMultiType value = stream.ReadMultiType();
						update.Add(() => m_room.PropertySync.Push(propertyId, value));
						break;
					case FrameSection.PLAYER:
						update.Add(ReadPlayer(stream));
						break;
					case FrameSection.PLAYER_LEAVE:
						uint playerId = stream.ReadEncodedUInt();
						update.Add(() => m_room.DestroyPlayer(playerId));
						break;
					case FrameSection.ENTITY:
						// The frame number goes along so the entity records which server frame
						// last changed it.
						update.Add(ReadEntity(stream, frame));
						break;
					case FrameSection.ENTITY_DESTROY:
						uint entityId = stream.ReadEncodedUInt();
						update.Add(() => m_room.DestroySyncObject(entityId));
						break;
					case FrameSection.ROOM_RPC:
						uint roomRPCId = stream.ReadEncodedUInt();
						ksMultiType[] roomArguments = ReadArguments(stream);
						update.Add(() => m_room.ServerEvents.QueueRoomRPC(roomRPCId, roomArguments));
						break;
					case FrameSection.ENTITY_RPC:
						uint rpcEntityId = stream.ReadEncodedUInt();
						uint entityRPCId = stream.ReadEncodedUInt();
						ksMultiType[] entityArguments = ReadArguments(stream);
						update.Add(() => m_room.ServerEvents.QueueEntityRPC(rpcEntityId, entityRPCId, entityArguments));
						break;
					case FrameSection.INPUT_ACK:
						int acknowledgements = (int)stream.ReadEncodedUInt();
						update.Add(() => m_room.AcknowledgeInput(acknowledgements));
						break;
					default:
						throw new FormatException("Unknown frame section " + section);
				}
			}
			return update;
		}

		/// <summary>
		/// A player's id and properties; a player new to the room joins once they are set.
		/// </summary>
		private Action ReadPlayer(ksBitIStream stream)
		{
			// Properties are applied before ActivatePlayer and the join event, so join handlers
			// already see the new player's properties.
			uint id = stream.ReadEncodedUInt();
			ksMultiType[] properties = ReadProperties(stream);
			return () => {
				ksBasePlayer player;
				bool created = m_room.FindOrCreatePlayer(id, out player);
				for (int i = 0; i < properties.Length; i += 2)
				{
					player.PropertySync.Push(properties[i].UInt, properties[i + 1]);
				}
				m_room.ActivatePlayer(id);
				if (created)
				{
					m_room.InvokePlayerJoin(id);
				}
			};
		}

		/// <summary>
		/// An entity's state as far as the server changed it this frame. A new entity spawns at the
		/// server's state.
		/// </summary>
		private Action ReadEntity(ksBitIStream stream, ulong frame)
		{
			uint id = stream.ReadEncodedUInt();
			uint type = stream.ReadEncodedUInt();
			uint controllerType = stream.ReadEncodedUInt();
			// Wire order: id, type, controller type, 8 flag bits, a 3-bit axis mask, a float for
			// each set axis, rotation and scale only when flagged, velocity, angular velocity,
			// properties. For example, mask 5 (binary 101) reads X and Z; Y stays 0 and is not
			// applied.
			EntityFlags flags = (EntityFlags)stream.ReadBits(8);
			uint axes = stream.ReadBits(3);
			float[] position = new float[3];
			for (int axis = 0; axis < 3; axis++)
			{
				if ((axes & (1u << axis)) != 0)
				{
					position[axis] = ReadFloat(stream);
				}
			}
			// C# evaluates arguments left to right, so the four floats go to the constructor in
			// wire order.
			ksQuaternion rotation = (flags & EntityFlags.ROTATION) != 0
				? new ksQuaternion(ReadFloat(stream), ReadFloat(stream), ReadFloat(stream), ReadFloat(stream)) : ksQuaternion.Identity;
			ksVector3 scale = (flags & EntityFlags.SCALE) != 0 ? ReadVector3(stream) : ksVector3.One;
			ksVector3 velocity = ReadVector3(stream);
			ksVector3 angularVelocity = ReadVector3(stream);
			ksMultiType[] properties = ReadProperties(stream);
			return () => {
				SyncObject syncObject;
				m_room.FindOrCreateSyncObject(id, out syncObject);
				// A null ServerState marks a new object; its type is set only then.
				bool spawning = syncObject.ServerState == null;
				if (spawning)
				{
					syncObject.Type = type;
					syncObject.ServerState = new PhysicsState();
				}
				syncObject.ControllerType = controllerType;
				// The compressor is created the first time the flag appears and is kept even if
				// later frames drop the flag.
				if ((flags & EntityFlags.EXTRAPOLATE) != 0 && syncObject.CompressorUtility == null)
				{
					syncObject.CompressorUtility = new StateCompressor();
				}
				for (int axis = 0; axis < 3; axis++)
				{
					if ((axes & (1u << axis)) != 0)
					{
						syncObject.SetServerPosition(axis, position[axis]);
					}
				}
				if ((flags & EntityFlags.ROTATION) != 0)
				{
					syncObject.SetServerRotation(rotation);
				}
				if ((flags & EntityFlags.SCALE) != 0)
				{
					syncObject.SetServerScale(scale);
				}
				syncObject.ServerState.Velocity = velocity;
				syncObject.ServerState.AngularVelocity = angularVelocity;
				syncObject.Teleported = (flags & EntityFlags.TELEPORTED) != 0;
				syncObject.LastUpdateFrame = frame;
				for (int i = 0; i < properties.Length; i += 2)
				{
					syncObject.PushProperty(properties[i].UInt, properties[i + 1]);
				}
				if (spawning)
				{
					// The client state is cloned only after every server value has been applied,
					// so a new entity starts on the client exactly at the server's state.
					syncObject.ClientState = syncObject.ServerState.Clone();
					syncObject.Init();
				}
				m_room.ActivateSyncObject(syncObject);
				// The object may have no entity; the physics flags are set only when it has one.
				if (syncObject.Entity != null)
				{
					// Prediction integrates the controller's velocity only for physics entities.
					syncObject.Entity.PhysicsEnabled = (flags & EntityFlags.PHYSICS) != 0;
					syncObject.Entity.IgnoreGravity = (flags & EntityFlags.IGNORE_GRAVITY) != 0;
				}
			};
		}

		/// <summary>
		/// Property ids and values, alternating.
		/// </summary>
		private static ksMultiType[] ReadProperties(ksBitIStream stream)
		{
			// The count is a number of pairs. For example, 2 gives four slots: id, value, id,
			// value.
			ksMultiType[] properties = new ksMultiType[stream.ReadEncodedUInt() * 2];
			for (int i = 0; i < properties.Length; i += 2)
			{
				properties[i] = new ksMultiType(stream.ReadEncodedUInt());
				properties[i + 1] = stream.ReadMultiType();
			}
			return properties;
		}

		internal static float ReadFloat(ksBitIStream stream)
		{
			// The 32 bits are reinterpreted as a float, not converted numerically; this mirrors
			// PacketEncoder.WriteFloat.
			return BitConverter.ToSingle(BitConverter.GetBytes(stream.ReadBits(32)), 0);
		}

		internal static ksVector3 ReadVector3(ksBitIStream stream)
		{
			// Left-to-right evaluation reads x, y, then z.
			return new ksVector3(ReadFloat(stream), ReadFloat(stream), ReadFloat(stream));
		}

		internal static ksMultiType[] ReadArguments(ksBitIStream stream)
		{
			ksMultiType[] arguments = new ksMultiType[stream.ReadEncodedUInt()];
			for (int i = 0; i < arguments.Length; i++)
			{
				arguments[i] = stream.ReadMultiType();
			}
			return arguments;
		}
	}
}
