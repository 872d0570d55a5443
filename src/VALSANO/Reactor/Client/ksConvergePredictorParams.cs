using System.Collections.Generic;

namespace VALSANO.Reactor.Client
{
	/// <summary>
	/// Tuning for the converging input predictor, returned by a player controller's
	/// GetPredictorParams. When the server's rate of change differs from the predicted one by more
	/// than a tolerance, the prediction is reset to the server state and the reset callbacks run. A
	/// tolerance of zero or less turns its check off.
	/// </summary>
	public class ksConvergePredictorParams
	{
		public delegate void PositionResetHandler(ksVector3 position, ksVector3 velocity);
		public delegate void RotationResetHandler(ksQuaternion rotation, ksVector3 angularVelocity);
		public delegate void PropertyResetHandler(ksMultiType value, ksMultiType changeRate);

		public float VelocityTolerance;
		public float AngularVelocityTolerance;
		public PositionResetHandler PositionResetCallback;
		public RotationResetHandler RotationResetCallback;

		private Dictionary<uint, float> m_propertyTolerances = new Dictionary<uint, float>();
		private Dictionary<uint, PropertyResetHandler> m_propertyResetCallbacks = new Dictionary<uint, PropertyResetHandler>();

		/// <summary>
		/// Sets the tolerance for a property's rate of change, and the callback run when it resets.
		/// </summary>
		public void SetPropertyChangeTolerance(uint propertyId, float tolerance, PropertyResetHandler resetCallback = null)
		{
			m_propertyTolerances[propertyId] = tolerance;
			m_propertyResetCallbacks[propertyId] = resetCallback;
		}

		public float GetPropertyChangeTolerance(uint propertyId)
		{
			float tolerance;
			return m_propertyTolerances.TryGetValue(propertyId, out tolerance) ? tolerance : 0.0f;
		}

		internal void CallResetPropertyCallback(uint propertyId, ksMultiType value, ksMultiType changeRate)
		{
			PropertyResetHandler callback;
			if (m_propertyResetCallbacks.TryGetValue(propertyId, out callback) && callback != null)
			{
				callback(value, changeRate);
			}
		}
	}
}
