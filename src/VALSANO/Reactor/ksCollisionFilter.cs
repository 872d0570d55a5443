namespace VALSANO.Reactor {
	/// <summary>
	/// Which collision groups an entity belongs to and interacts with. This client has no
	/// collision world, so nothing reads it.
	/// </summary>
	public class ksCollisionFilter {
	}
}
