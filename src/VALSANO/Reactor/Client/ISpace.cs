/*
 * Separates point values from their difference type: subtracting points gives a delta and adding a
 * delta moves a point. Deltas scale, sum and compare, while points interpolate or move toward a
 * target.
 */
using VALSANO.Reactor;
using VALSANO.Reactor.Client;
using UnityEngine;

namespace VALSANO.Reactor.Client {
	interface ISpace<Vector, Delta> {
		Delta Zero { get; }
		Vector Add(Vector lhs, Delta rhs);
		Delta Subtract(Vector lhs, Vector rhs);
		Delta Multiply(Delta lhs, float rhs);
		Delta AddDeltas(Delta lhs, Delta rhs);
		float CompareDeltas(Delta lhs, Delta rhs);
		Vector Interpolate(Vector from, Vector to, float t);
		Vector MoveTowards(Vector start, Vector target, float distance);
	}
}
