/*
 * Builds each client message in a new byte list through a bit stream and passes it, with its
 * stream id, to the channel's SendBytes. RPC messages share one layout: a target byte, any ids the
 * target needs, the RPC id, then the arguments. Input messages list each registered button and
 * axis with its current state. WriteFloat and WriteArguments write the same layouts that
 * PacketDecoder's ReadFloat and ReadArguments read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Streaming;

namespace VALSANO.Reactor.Client
{
	/// <summary>
	/// Writes the client's messages to the server on a frame channel.
	/// </summary>
	internal class PacketEncoder
	{
		private IFrameChannel m_channel;

		public PacketEncoder(IFrameChannel channel)
		{
			m_channel = channel;
		}

		public static ProtocolVersion GetProtocolVersion()
		{
			return new ProtocolVersion(ProtocolVersion.CurrentVersion, 1, 0);
		}

		/// <summary>
		/// A null checksum says the client holds no model.
		/// </summary>
		public void EncodeModelChecksum(byte[] checksum)
		{
			List<byte> buffer = new List<byte>();
			ksBitOStream stream = new ksBitOStream(buffer);
			// A null checksum writes only the 0 bit; otherwise a 1 bit, the length, then 8 bits
			// per byte.
			stream.WriteBits(checksum == null ? 0u : 1u, 1);
			if (checksum != null)
			{
				stream.WriteEncodedValue((uint)checksum.Length);
				foreach (byte b in checksum)
				{
					stream.WriteBits(b, 8);
				}
			}
			m_channel.SendBytes(StreamId.MODEL_CHECKSUM, buffer);
		}

		public void EncodeAuthentication(List<ProtocolVersion> versions, ksMultiType[] authArgs)
		{
			List<byte> buffer = new List<byte>();
			ksBitOStream stream = new ksBitOStream(buffer);
			// Each offered version is written as id, major, minor, followed by the authentication
			// arguments.
			stream.WriteEncodedValue((uint)versions.Count);
			foreach (ProtocolVersion version in versions)
			{
				stream.WriteEncodedValue(version.Id);
				stream.WriteEncodedValue((uint)version.Major);
				stream.WriteEncodedValue((uint)version.Minor);
			}
			WriteArguments(stream, authArgs);
			m_channel.SendBytes(StreamId.AUTHENTICATE, buffer);
		}

		public void EncodeRoomRPC(uint rpcId, ksMultiType[] arguments)
		{
			ksBitOStream stream;
			List<byte> buffer = StartRPC(RPCTarget.ROOM, out stream);
			FinishRPC(buffer, stream, rpcId, arguments);
		}

		public void EncodeEntityRPC(uint entityId, uint rpcId, ksMultiType[] arguments)
		{
			ksBitOStream stream;
			List<byte> buffer = StartRPC(RPCTarget.ENTITY, out stream);
			stream.WriteEncodedValue(entityId);
			FinishRPC(buffer, stream, rpcId, arguments);
		}

		public void EncodeEntityRPC(IEnumerable<ksIEntity> entities, uint rpcId, ksMultiType[] arguments)
		{
			ksBitOStream stream;
			List<byte> buffer = StartRPC(RPCTarget.ENTITIES, out stream);
			// The ids are gathered into a list first, so their count can be written ahead of them.
			WriteIds(stream, entities.Select(entity => entity.Id).ToList());
			FinishRPC(buffer, stream, rpcId, arguments);
		}

		/// <summary>
		/// Sends the registered controller types with the input state.
		/// </summary>
		public void EncodeInput(ksInputRegistrar registrar, ksInput input)
		{
			List<byte> buffer = new List<byte>();
			ksBitOStream stream = new ksBitOStream(buffer);
			// INPUT puts the controller type list before the state; INPUT_STATE sends the state
			// alone.
			WriteIds(stream, registrar.Controllers);
			WriteInputState(stream, registrar, input);
			m_channel.SendBytes(StreamId.INPUT, buffer);
		}

		public void EncodeInputState(ksInputRegistrar registrar, ksInput input)
		{
			List<byte> buffer = new List<byte>();
			WriteInputState(new ksBitOStream(buffer), registrar, input);
			m_channel.SendBytes(StreamId.INPUT_STATE, buffer);
		}

		public void NCCPing()
		{
			EncodeTicks(StreamId.PING);
		}

		public void RPCPing()
		{
			EncodeTicks(StreamId.RPC_PING);
		}

		private void EncodeTicks(StreamId streamId)
		{
			List<byte> buffer = new List<byte>();
			// The local clock's ticks, written as an encoded long.
			new ksBitOStream(buffer).WriteEncodedValue(DateTime.Now.Ticks);
			m_channel.SendBytes(streamId, buffer);
		}

		private List<byte> StartRPC(RPCTarget target, out ksBitOStream stream)
		{
			List<byte> buffer = new List<byte>();
			stream = new ksBitOStream(buffer);
			// The target goes first, in 8 bits, because it decides which ids follow.
			stream.WriteBits((uint)target, 8);
			return buffer;
		}

		private void FinishRPC(List<byte> buffer, ksBitOStream stream, uint rpcId, ksMultiType[] arguments)
		{
			stream.WriteEncodedValue(rpcId);
			WriteArguments(stream, arguments);
			m_channel.SendBytes(StreamId.RPC, buffer);
		}

		internal static void WriteArguments(ksBitOStream stream, ksMultiType[] arguments)
		{
			// Null arguments are written as a count of 0, and null entries become a default
			// ksMultiType, so the count always matches the values written.
			stream.WriteEncodedValue(arguments == null ? 0u : (uint)arguments.Length);
			if (arguments != null)
			{
				foreach (ksMultiType argument in arguments)
				{
					stream.WriteMultiType(argument ?? new ksMultiType());
				}
			}
		}

		internal static void WriteFloat(ksBitOStream stream, float value)
		{
			// Writes the float's raw 32 bits so they read back unchanged.
			stream.WriteBits(BitConverter.ToUInt32(BitConverter.GetBytes(value), 0), 32);
		}

		private static void WriteIds(ksBitOStream stream, List<uint> ids)
		{
			stream.WriteEncodedValue((uint)ids.Count);
			foreach (uint id in ids)
			{
				stream.WriteEncodedValue(id);
			}
		}

		/// <summary>
		/// Each registered button with its state and each registered axis with its value.
		/// </summary>
		private static void WriteInputState(ksBitOStream stream, ksInputRegistrar registrar, ksInput input)
		{
			stream.WriteEncodedValue((uint)registrar.Buttons.Count);
			foreach (uint button in registrar.Buttons)
			{
				stream.WriteEncodedValue(button);
				// A button's state is written in 8 bits after its id; each axis follows as its id
				// and a 32-bit float.
				stream.WriteBits((uint)input.GetState(button), 8);
			}
			stream.WriteEncodedValue((uint)registrar.Axes.Count);
			foreach (uint axis in registrar.Axes)
			{
				stream.WriteEncodedValue(axis);
				WriteFloat(stream, input.GetAxis(axis));
			}
		}
	}
}
