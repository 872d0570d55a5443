namespace VALSANO.Reactor.Client
{
	/// <summary>
	/// Queues the RPCs the server calls on the room and its entities, from the read thread, until
	/// Fire runs them on the host's thread.
	/// </summary>
	internal class ServerEventHandler
	{
		private struct RPCEvent
		{
			public bool OnRoom;
			public uint EntityId;
			public uint RPCId;
			public ksMultiType[] Arguments;
		}

		private ksBaseRoom m_room;
		private AtomicQueue<RPCEvent> m_events = new AtomicQueue<RPCEvent>();

		public ServerEventHandler(ksBaseRoom room)
		{
			m_room = room;
		}

		public void QueueRoomRPC(uint rpcId, ksMultiType[] arguments)
		{
			m_events.Enqueue(new RPCEvent { OnRoom = true, RPCId = rpcId, Arguments = arguments });
		}

		public void QueueEntityRPC(uint entityId, uint rpcId, ksMultiType[] arguments)
		{
			m_events.Enqueue(new RPCEvent { EntityId = entityId, RPCId = rpcId, Arguments = arguments });
		}

		/// <summary>
		/// Runs the RPCs queued before this call.
		/// </summary>
		public void Fire()
		{
			for (int count = m_events.Count; count > 0; count--)
			{
				RPCEvent e = m_events.Dequeue();
				if (e.OnRoom)
				{
					m_room.ExecuteRoomRPC(e.RPCId, e.Arguments);
				}
				else
				{
					m_room.ExecuteSyncObjectRPC(e.EntityId, e.RPCId, e.Arguments);
				}
			}
		}
	}
}
