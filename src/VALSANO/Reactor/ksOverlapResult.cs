/*
 * Result of an overlap query: the entity that was found.
 */
namespace VALSANO.Reactor {
	public struct ksOverlapResult {
		public ksIEntity Entity;
	}
}
