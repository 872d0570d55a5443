/*
 * Byte connection contract: connect with a status callback, reads and writes with size callbacks,
 * plus disconnect, abort and Update.
 */
using VALSANO.Reactor;

namespace VALSANO.Reactor {
	interface IConnection {
		
		// Operations
		void Connect(string server, int port, ConnectionHandler handler);
		bool IsConnected();
		void Disconnect(bool immediate);
		void AbortConnection();
		
		void Read(byte[] destination, int amount, ReadHandler handler);
		void Write(byte[] data, WriteHandler handler);
		
		void Update();
	}
}
