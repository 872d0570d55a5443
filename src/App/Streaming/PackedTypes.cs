/*
 * Fixed binary layouts for frame, header and address records, byte-sized message kind and delivery
 * enums, and a transmitter contract that takes a byte array, an explicit size and a room. Pack = 1
 * removes all padding, so each struct's size is the plain sum of its fields.
 */
using System.Runtime.InteropServices;
using VALSANO.Reactor.Client;
using VALSANO.Reactor;
using UnityEngine;

namespace App.Streaming {
	/// <summary>
	/// PackedFrame packs 11 uints, 3 floats and a ushort into 58 bytes, and PackedHeader packs 10
	/// uints and a ushort into 42 bytes.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal struct PackedFrame {
		public uint OwnerId;
		public uint SequenceNumber;
		public uint TickIndex;
		public uint InputFlags;
		public uint StateFlags;
		public uint ActorId;
		public uint TargetId;
		public uint SpawnId;
		public uint ParentId;
		public uint ChannelId;
		public uint PayloadLength;
		public float PositionX;
		public float PositionY;
		public float PositionZ;
		public ushort Checksum;
	}
	
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal struct PackedHeader {
		public uint HeaderId;
		public uint HeaderSequence;
		public uint HeaderTick;
		public uint HeaderFlagsA;
		public uint HeaderFlagsB;
		public uint HeaderOwner;
		public uint HeaderTarget;
		public uint HeaderSpawn;
		public uint HeaderParent;
		public uint HeaderChannel;
		public ushort HeaderSize;
	}
	
	internal enum MessageKindA : byte {
		Ping = 1,
	}
	
	internal enum MessageKindB : byte {
		Join = 2,
		Leave = 3,
		Spawn = 4,
		Despawn = 5,
		Move = 6,
		Rotate = 7,
		Scale = 8,
		Attach = 9,
		Detach = 10,
		Enable = 11,
		Disable = 12,
		Sync = 13,
		Reset = 14,
	}
	
	internal enum MessageKindC : byte {
		None = 0,
		Reliable = 1,
		Unreliable = 2,
	}
	
	internal enum DeliveryMode : byte {
		Immediate = 0,
		Queued = 1,
		Batched = 2,
		Dropped = 3,
	}

	internal interface ITransmitter {
		void Transmit(byte[] data, uint size, ksBaseRoom room);
	}
	
	/// <summary>
	/// Address sits at offset 2 right after Port, giving 6 bytes; default alignment would place it
	/// at offset 4 and give 8.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal struct PackedAddress {
		public ushort Port;
		public uint Address;
	}
}
