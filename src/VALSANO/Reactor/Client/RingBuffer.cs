namespace VALSANO.Reactor.Client
{
	/// <summary>
	/// Fixed-capacity buffer of the latest values; [0] is the newest, [Count - 1] the oldest.
	/// </summary>
	internal class RingBuffer<T>
	{
		private T[] m_values;
		private int m_newest = -1;
		private int m_count;

		public RingBuffer(int capacity)
		{
			m_values = new T[capacity];
		}

		public int Count
		{
			get { return m_count; }
		}

		public T this[int index]
		{
			get
			{
				if (index < 0 || index >= m_count)
				{
					throw new System.IndexOutOfRangeException("RingBuffer index " + index + " out of range.");
				}
				return m_values[(m_newest - index + m_values.Length) % m_values.Length];
			}
		}

		/// <summary>
		/// Adds the newest value and returns the one it pushed out, or defaultValue while the buffer
		/// is not yet full.
		/// </summary>
		public T Add(T value, T defaultValue)
		{
			m_newest = (m_newest + 1) % m_values.Length;
			T evicted = m_count == m_values.Length ? m_values[m_newest] : defaultValue;
			m_values[m_newest] = value;
			if (m_count < m_values.Length)
			{
				m_count++;
			}
			return evicted;
		}

		public void Clear()
		{
			m_newest = -1;
			m_count = 0;
		}
	}
}
