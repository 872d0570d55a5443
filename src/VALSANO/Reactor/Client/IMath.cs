/*
 * Generic arithmetic contract: a zero, addition, subtraction and scaling by a float.
 */
using VALSANO.Reactor;
using VALSANO.Reactor.Client;
using UnityEngine;

namespace VALSANO.Reactor.Client {
	interface IMath<T> {
		T Zero { get; }
		T Add(T lhs, T rhs);
		T Subtract(T lhs, T rhs);
		T Multiply(T value, float scalar);
	}
}
