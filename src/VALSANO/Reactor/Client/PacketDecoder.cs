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
			options.FrameHandler = HandleMessage;
			m_channel.BindConnection(connection, options);
		}

		private void HandleMessage(StreamId streamId, byte[] payload)
		{
			ksBitIStream stream = new ksBitIStream(payload);
			switch (streamId)
			{
				case StreamId.MODEL_REPLY:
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
					ksBaseRoom.ConnectStatus status = (ksBaseRoom.ConnectStatus)stream.ReadEncodedUInt();
					uint customStatus = stream.ReadEncodedUInt();
					m_room.LocalPlayerId = stream.ReadEncodedUInt();
					m_room.Gravity = ReadVector3(stream);
					m_room.SetAuthentication(status, customStatus);
					break;
				case StreamId.FRAME:
					m_room.RoomUpdates.Enqueue(ReadFrame(stream));
					break;
				case StreamId.PONG:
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
			update.Add(() => m_room.PushTime(uptime, gameTime, frame));
			FrameSection section;
			while ((section = (FrameSection)stream.ReadBits(8)) != FrameSection.END)
			{
				switch (section)
				{
					case FrameSection.RPC_PONG:
						long ticks = stream.ReadEncodedLong();
						update.Add(() => m_room.HandlePong(ticks, true));
						break;
					default:
						throw new FormatException("Unknown frame section " + section);
				}
			}
			return update;
		}

		internal static float ReadFloat(ksBitIStream stream)
		{
			return BitConverter.ToSingle(BitConverter.GetBytes(stream.ReadBits(32)), 0);
		}

		internal static ksVector3 ReadVector3(ksBitIStream stream)
		{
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
