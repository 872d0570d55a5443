namespace VALSANO.Reactor {
	/// <summary>
	/// A collision shape for physics queries. This client has no collision world, so nothing reads
	/// it.
	/// </summary>
	public class ksShape {
	}
}
