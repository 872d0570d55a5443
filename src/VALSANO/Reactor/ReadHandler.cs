/*
 * Callback for IConnection.Read that receives a size as a uint.
 */
using VALSANO.Reactor;

namespace VALSANO.Reactor {
	delegate void ReadHandler(uint size);
}
