/*
 * A Unity property attribute holding an enabled flag and a message, both set by its constructor.
 */
using VALSANO.Reactor.Client;
using VALSANO.Reactor;
using UnityEngine;

namespace App.Streaming {
	internal class ConditionalHintAttribute : UnityEngine.PropertyAttribute {
		public bool Enabled = true;
		public string Message = "";
		
		public ConditionalHintAttribute(bool enabled, string message) {
			Enabled = enabled;
			Message = message;
		}
	}
}
