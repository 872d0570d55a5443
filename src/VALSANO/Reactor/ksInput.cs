namespace VALSANO.Reactor
{
	/// <summary>
	/// Holds one frame of button states and axis values, keyed by id; ids never set read as UP and
	/// 0.
	/// </summary>
	public class ksInput
	{
		internal enum State
		{
			UP = 0,
			DOWN = 1,
			PRESSED = 2,
			RELEASED = 3
		}

		private System.Collections.Generic.Dictionary<uint, ksInput.State> m_buttonStates = new System.Collections.Generic.Dictionary<uint, ksInput.State>();

		private System.Collections.Generic.Dictionary<uint, float> m_axes = new System.Collections.Generic.Dictionary<uint, float>();

		public ksInput()
		{
			this.m_buttonStates = new System.Collections.Generic.Dictionary<uint, ksInput.State>();
			this.m_axes = new System.Collections.Generic.Dictionary<uint, float>();
		}

		/// <summary>
		/// Takes ownership of the given dictionaries without copying; only Clone passes fresh
		/// copies.
		/// </summary>
		private ksInput(System.Collections.Generic.Dictionary<uint, ksInput.State> buttonStates, System.Collections.Generic.Dictionary<uint, float> axes)
		{
			this.m_buttonStates = buttonStates;
			this.m_axes = axes;
		}

		public bool IsDown(uint button)
		{
			ksInput.State state = this.GetState(button);
			return state == ksInput.State.DOWN || state == ksInput.State.PRESSED;
		}

		public bool IsPressed(uint button)
		{
			return this.GetState(button) == ksInput.State.PRESSED;
		}

		public bool IsReleased(uint button)
		{
			return this.GetState(button) == ksInput.State.RELEASED;
		}

		public float GetAxis(uint axis)
		{
			float num = 0f;
			if (!this.m_axes.TryGetValue(axis, out num))
			{
				return 0f;
			}
			return num;
		}

		/// <summary>
		/// A button with no entry reads as UP, so an unused id needs no entry.
		/// </summary>
		internal ksInput.State GetState(uint button)
		{
			ksInput.State result;
			if (!this.m_buttonStates.TryGetValue(button, out result))
			{
				return ksInput.State.UP;
			}
			return result;
		}

		/// <summary>
		/// Moves a button one step: a press on a held button becomes DOWN, a fresh press PRESSED, a
		/// release of a held button RELEASED, otherwise UP. Returns true when the stored state
		/// changed.
		/// </summary>
		internal bool SetButton(uint button, bool down)
		{
			ksInput.State state = this.GetState(button);
			bool flag = state == ksInput.State.DOWN || state == ksInput.State.PRESSED;
			if (down)
			{
				this.m_buttonStates[button] = ((!flag) ? ksInput.State.PRESSED : ksInput.State.DOWN);
			}
			else
			{
				this.m_buttonStates[button] = ((!flag) ? ksInput.State.UP : ksInput.State.RELEASED);
			}
			return state != this.m_buttonStates[button];
		}

		/// <summary>
		/// NaN becomes 0 and the value is clamped to [-1, 1] before storing, e.g. 1.7 stores 1.
		/// Returns true when the stored value changed.
		/// </summary>
		internal bool SetAxis(uint axis, float value)
		{
			if (float.IsNaN(value))
			{
				value = 0f;
			}
			value = System.Math.Max(-1f, value);
			value = System.Math.Min(1f, value);
			float axis2 = this.GetAxis(axis);
			this.m_axes[axis] = value;
			return axis2 != value;
		}

		internal void SetState(uint button, ksInput.State state)
		{
			this.m_buttonStates[button] = state;
		}

		/// <summary>
		/// Copies both dictionaries so later changes to the clone do not reach this instance.
		/// </summary>
		internal ksInput Clone()
		{
			return new ksInput(new System.Collections.Generic.Dictionary<uint, ksInput.State>(this.m_buttonStates), new System.Collections.Generic.Dictionary<uint, float>(this.m_axes));
		}
	}
}
