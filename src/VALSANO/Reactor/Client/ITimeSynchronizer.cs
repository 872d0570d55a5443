/*
 * Contract that takes server step times and returns adjusted client step times.
 */
using VALSANO.Reactor;
using VALSANO.Reactor.Client;
using UnityEngine;

namespace VALSANO.Reactor.Client {
	interface ITimeSynchronizer {
		void Initialize();
		void OnServerUpdate(float deltaTime);
		float OnClientUpdate(float deltaTime);
	}
}
