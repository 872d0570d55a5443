using System;
using VALSANO.Reactor;
using VALSANO.Reactor.Client;
using UnityEngine;

namespace VALSANO.Reactor.Client {
	/// <summary>
	/// Min and Max default to the full float range when set through PropertySync.
	/// </summary>
	public class SmoothingData {
		public enum Types: int {
			NONE,
			LINEAR_FLOAT,
			LINEAR_VECTOR2,
			LINEAR_VECTOR3,
			LINEAR_COLOR,
			SPHERICAL_FLOAT,
			SPHERICAL_VECTOR2,
			SPHERICAL_VECTOR3,
			QUATERNION,
		}
		
		public float Min;
		public float Max;
		public Types Type;
	}
}
