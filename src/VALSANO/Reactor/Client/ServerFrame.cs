using System.Collections.Generic;
using VALSANO.Reactor;
using VALSANO.Reactor.Client;
using UnityEngine;

namespace VALSANO.Reactor.Client {
	/// <summary>
	/// One server update handed to a predictor. Teleport tells it to jump rather than blend.
	/// </summary>
	class ServerFrame {
		public ksVector3 Position;
		public ksQuaternion Rotation;
		public ksVector3 Scale;
		public float DeltaTime;
		public bool Teleport;
		public Dictionary<uint, ksMultiType> Properties;
		
		public ServerFrame(ksVector3 position, ksQuaternion rotation, ksVector3 scale, Dictionary<uint, ksMultiType> properties, float deltaTime, bool teleport) {
			Position = position;
			Rotation = rotation;
			Scale = scale;
			Properties = properties;
			DeltaTime = deltaTime;
			Teleport = teleport;
		}
		
		/// <summary>
		/// Property-only frame. Position, rotation and scale keep their default values.
		/// </summary>
		public ServerFrame(Dictionary<uint, ksMultiType> properties, float deltaTime) {
			Properties = properties;
			DeltaTime = deltaTime;
			Teleport = false;
		}
	}
}
