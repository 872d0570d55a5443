/*
 * Sweep hit: the entity, the point, the normal and the distance.
 */
namespace VALSANO.Reactor {
	public struct ksSweepResult {
		public ksIEntity Entity;
		public ksVector3 Point;
		public ksVector3 Normal;
		public float Distance;
	}
}
