/*
 * Pairs a byte array and an amount with a WriteHandler callback.
 */
using VALSANO.Reactor;

namespace VALSANO.Reactor {
	struct SendBuffer {
		public byte[] data;
		public WriteHandler callback;
		public int amount;
	}
}
