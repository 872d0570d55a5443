using System.Collections;
using System.Collections.Generic;

namespace VALSANO.Reactor {
	/// <summary>
	/// Read-only view over a dictionary; changes to the dictionary show through it.
	/// </summary>
	public class ksConstMap<K, V> : IEnumerable<KeyValuePair<K, V>> {
		private Dictionary<K, V> m_map;

		public ksConstMap(Dictionary<K, V> map) {
			m_map = map;
		}

		public int Count { get { return m_map.Count; } }

		public V this[K key] { get { return m_map[key]; } }

		public IEnumerator<KeyValuePair<K, V>> GetEnumerator() {
			return m_map.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return m_map.GetEnumerator();
		}
	}
}
