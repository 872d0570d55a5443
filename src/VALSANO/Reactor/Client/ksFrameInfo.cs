using System;

namespace VALSANO.Reactor.Client
{
	/// <summary>
	/// Contains information for internal use.
	/// </summary>
	public struct ksFrameInfo
	{
		private int m_size;
		private int m_amountReceived;

		/// <summary>
		/// Get the total size of the room state data when there is a pending frame.
		/// </summary>
		public int Size {
			get { return m_size; }
		}

		/// <summary>
		/// Get the amount of room state data downloaded from the server when there is a pending frame.
		/// </summary>
		public int AmountReceived {
			get { return m_amountReceived; }
		}

		/// <summary>
		/// Get the progress of the download when there is a pending frame.
		/// </summary>
		public float Progress {
			// A size of zero or less reports zero progress, which also avoids dividing by zero.
			// Example: 250 of 1000 bytes gives 0.25.
			get { return m_size <= 0 ? 0.0f : (float)m_amountReceived / (float)m_size; }
		}

		/// <summary>
		/// Initializes a new instance of the ksFrameInfo structure. 
		/// </summary>
		/// <param name="size">Total size of pending data to be received.</param>
		/// <param name="amountReceived">Size of data received so far.</param>
		public ksFrameInfo(int size, int amountReceived)
		{
			m_size = size;
			m_amountReceived = amountReceived;
		}
	}
}
