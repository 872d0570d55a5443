namespace VALSANO.Reactor {
	/// <summary>
	/// Timing of the current frame: Delta in seconds since the last one, Uptime and GameTime in
	/// seconds, and the server frame number.
	/// </summary>
	public class ksTime {
		public float Delta;
		public double Uptime;
		public double GameTime;
		public ulong Frame;
	}
}
