namespace VALSANO.Reactor.Client
{
	/// <summary>
	/// Fills in what the server leaves out of an entity's state: it records which position axes and
	/// whether the orientation were sent this server frame, and moves the rest forward by the
	/// state's velocities.
	/// </summary>
	internal class StateCompressor
	{
		private bool[] m_positionSynced = new bool[3];
		private bool m_orientationSynced;

		public void SyncPosition(int axis)
		{
			m_positionSynced[axis] = true;
		}

		public void SyncOrientation()
		{
			m_orientationSynced = true;
		}

		/// <summary>
		/// Extrapolation needs a state every server frame, sent or not.
		/// </summary>
		public bool PackPerServerUpdate()
		{
			return true;
		}

		/// <summary>
		/// Moves each axis and the orientation that the server did not send by deltaTime, then
		/// clears the record for the next frame.
		/// </summary>
		public void CalculateExtrapolate(ref PhysicsState state, float deltaTime)
		{
			for (int axis = 0; axis < 3; axis++)
			{
				if (!m_positionSynced[axis])
				{
					state.Position[axis] += state.Velocity[axis] * deltaTime;
				}
				m_positionSynced[axis] = false;
			}
			if (!m_orientationSynced)
			{
				state.Rotation = ksQuaternion.AddAngularDisplacement(state.Rotation, state.AngularVelocity * deltaTime);
			}
			m_orientationSynced = false;
		}
	}
}
