/*
 * Physics query contract: raycasts, shape or entity sweeps and overlaps, each returning a list. By
 * default each query uses a group mask with all bits set and a result cap of
 * PhysicsConsts.MAX_RESULTS. Gravity is exposed as a vector.
 */
using System.Collections.Generic;

namespace VALSANO.Reactor {
	/// <summary>
	/// An interface for a physics system.
	/// </summary>
	public interface ksIPhysics {

		List<ksRaycastResult> Raycast(ksVector3 origin, ksVector3 direction, float distance, uint groupMask = uint.MaxValue, uint maxResults = PhysicsConsts.MAX_RESULTS);
		List<ksSweepResult> Sweep(ksShape shape, ksVector3 origin, ksQuaternion rotation, ksVector3 direction, float distance, uint groupMask = uint.MaxValue, uint maxResults = PhysicsConsts.MAX_RESULTS);
		List<ksSweepResult> Sweep(ksIEntity entity, ksVector3 direction, float distance, uint groupMask = uint.MaxValue, uint maxResults = PhysicsConsts.MAX_RESULTS);
		/// <summary>
		/// Entity overloads that take an explicit origin and rotation add an excludeSelf flag, true
		/// by default.
		/// </summary>
		List<ksSweepResult> Sweep(ksIEntity entity, ksVector3 origin, ksQuaternion rotation, ksVector3 direction, float distance, bool excludeSelf = true, uint groupMask = uint.MaxValue, uint maxResults = PhysicsConsts.MAX_RESULTS);
		List<ksOverlapResult> Overlap(ksShape shape, ksVector3 origin, ksQuaternion rotation, uint groupMask = uint.MaxValue, uint maxResults = PhysicsConsts.MAX_RESULTS);
		List<ksOverlapResult> Overlap(ksIEntity entity, ksVector3 origin, ksQuaternion rotation, bool excludeSelf = true, uint groupMask = uint.MaxValue, uint maxResults = PhysicsConsts.MAX_RESULTS);

		ksVector3 Gravity { get; }
	}
}
