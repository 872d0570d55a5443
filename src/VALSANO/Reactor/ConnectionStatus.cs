/*
 * Connection outcomes: zero means connected, and unknown errors take uint.MaxValue.
 */
using VALSANO.Reactor;

namespace VALSANO.Reactor {
	enum ConnectionStatus: uint {
		CONNECTED = 0,
		TIMEOUT = 1,
		ABORTED = 2,
		REFUSED = 3,
		RESET = 4,
		UNKNOWN_ERROR = uint.MaxValue
	}
}
