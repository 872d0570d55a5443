/*
 * Callback that receives the outcome of an IConnection.Connect attempt.
 */
using VALSANO.Reactor;

namespace VALSANO.Reactor {
	delegate void ConnectionHandler(ConnectionStatus status);
}
