/*
 * Raycast hit: the entity, the hit point and the normal.
 */
namespace VALSANO.Reactor {
	public struct ksRaycastResult {
		public ksIEntity Entity;
		public ksVector3 Point;
		public ksVector3 Normal;
	}
}
