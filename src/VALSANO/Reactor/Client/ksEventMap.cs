using System;
using System.Collections.Generic;

namespace VALSANO.Reactor.Client
{
	/// <summary>
	/// Handlers of one delegate type, kept per id: map[id] += handler adds one, map[id] -= handler
	/// removes it.
	/// </summary>
	public class ksEventMap<T> where T : class
	{
		/// <summary>
		/// The handlers registered under one id.
		/// </summary>
		public class Event
		{
			internal ksLinkedList<T> Handlers = new ksLinkedList<T>();

			public static Event operator +(Event e, T handler)
			{
				if (handler != null)
				{
					e.Handlers.Add(handler);
				}
				return e;
			}

			public static Event operator -(Event e, T handler)
			{
				e.Handlers.Remove(handler);
				return e;
			}
		}

		private Dictionary<uint, Event> m_events = new Dictionary<uint, Event>();

		public Event this[uint id]
		{
			get
			{
				Event e;
				if (!m_events.TryGetValue(id, out e))
				{
					e = new Event();
					m_events[id] = e;
				}
				return e;
			}
			set
			{
				m_events[id] = value;
			}
		}

		/// <summary>
		/// The handlers registered under the id, in registration order; empty when there are none.
		/// </summary>
		internal ksLinkedList<T> GetHandlers(uint id)
		{
			return this[id].Handlers;
		}
	}
}
