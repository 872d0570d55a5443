using System.Collections.Generic;
using VALSANO.Reactor;
using VALSANO.Reactor.Client;
using UnityEngine;

namespace VALSANO.Reactor.Client {
	interface IPredictor {
		
		// Predictors can choose whether or not to have up-to-date server frames on hand every tick.
		// If ForceServerFrames is true, then it is guaranteed that OnServerFrame will be called before
		// Update every time Update is called.  If this property is false, then Update will be called
		// with the last valid server frame or and idle frame if no server frame exists.  This flag
		// has no impact on whether Update will be called if the predictor is idle, as it always will be.
		bool ForceServerFrames { get; }
		
		// If true, this predictor is not predicting anything.
		bool IsIdle { get; }
		
		void AddProperty(uint propertyId, ksMultiType value, SmoothingData smoothingData);
		void OnServerFrame(ServerFrame frame);
		void Update(Dictionary<uint, ksMultiType> clientProperties, float deltaTime);
		void Update(PhysicsState clientState, Dictionary<uint, ksMultiType> clientProperties, float deltaTime);
	}
}
