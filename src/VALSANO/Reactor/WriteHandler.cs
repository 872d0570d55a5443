/*
 * Callback for IConnection.Write that receives a size as a uint.
 */
using VALSANO.Reactor;

namespace VALSANO.Reactor {
	delegate void WriteHandler(uint size);
}
