using System.Collections;
using System.Collections.Generic;

namespace VALSANO.Reactor {
	/// <summary>
	/// Read-only view over a list; changes to the list show through it.
	/// </summary>
	public class ksConstList<T> : IEnumerable<T> {
		private List<T> m_list;

		public ksConstList(List<T> list) {
			m_list = list;
		}

		public int Count { get { return m_list.Count; } }

		public T this[int index] { get { return m_list[index]; } }

		public IEnumerator<T> GetEnumerator() {
			return m_list.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return m_list.GetEnumerator();
		}
	}
}
