using System;
using System.Collections.Generic;

namespace VALSANO.Reactor.Client
{
	/// <summary>
	/// One server frame, read on the connection's read thread and applied to the room by Apply on
	/// the host's thread, in the order its changes were read.
	/// </summary>
	internal class RoomUpdate
	{
		private List<Action> m_changes = new List<Action>();

		public void Add(Action change)
		{
			m_changes.Add(change);
		}

		public void Apply()
		{
			foreach (Action change in m_changes)
			{
				change();
			}
		}
	}
}
