/*
 * Keeps the state of buttons and the values of axes, each keyed by a uint id. SetButton runs a
 * four-state machine: going down from up gives PRESSED, staying down gives DOWN, going up from
 * down gives RELEASED, and staying up gives UP. So IsPressed and IsReleased hold only until the
 * next SetButton call for that button. Ids never set read as UP or 0. Clone copies both
 * dictionaries, so later changes to the copy leave the source alone.
 */
using System.Collections.Generic;

namespace VALSANO.Reactor
{
	public class ksInput
	{
		internal enum State
		{
			UP = 0,
			DOWN = 1,
			PRESSED = 2,
			RELEASED = 3
		}

		private Dictionary<uint, State> m_buttonStates = new Dictionary<uint, State>();

		private Dictionary<uint, float> m_axes = new Dictionary<uint, float>();

		public ksInput()
		{
			m_buttonStates = new Dictionary<uint, State>();
			m_axes = new Dictionary<uint, float>();
		}

		/// <summary>
		/// Takes the given dictionaries without copying them; only Clone calls this, and it passes
		/// fresh copies.
		/// </summary>
		private ksInput(Dictionary<uint, State> buttonStates, Dictionary<uint, float> axes)
		{
			m_buttonStates = buttonStates;
			m_axes = axes;
		}

		public bool IsDown(uint button)
		{
			State state = GetState(button);
			return state == State.DOWN || state == State.PRESSED;
		}

		public bool IsPressed(uint button)
		{
			return GetState(button) == State.PRESSED;
		}

		public bool IsReleased(uint button)
		{
			return GetState(button) == State.RELEASED;
		}

		public float GetAxis(uint axis)
		{
			float value = 0f;
			if (!m_axes.TryGetValue(axis, out value))
			{
				return 0f;
			}
			return value;
		}

		internal State GetState(uint button)
		{
			State result;
			if (!m_buttonStates.TryGetValue(button, out result))
			{
				return State.UP;
			}
			return result;
		}

		internal bool SetButton(uint button, bool down)
		{
			// PRESSED counts as down, so a second down report turns PRESSED into DOWN, and an up
			// report turns it into RELEASED.
			State state = GetState(button);
			bool wasDown = state == State.DOWN || state == State.PRESSED;
			if (down)
			{
				m_buttonStates[button] = ((!wasDown) ? State.PRESSED : State.DOWN);
			}
			else
			{
				m_buttonStates[button] = ((!wasDown) ? State.UP : State.RELEASED);
			}
			// Returns true only when the stored state changed; for example DOWN followed by down
			// stays DOWN and returns false, while UP followed by down becomes PRESSED and returns
			// true.
			return state != m_buttonStates[button];
		}

		internal bool SetAxis(uint axis, float value)
		{
			// NaN becomes 0 before clamping to [-1, 1], so for example 1.5 is stored as 1 and -3
			// as -1.
			if (float.IsNaN(value))
			{
				value = 0f;
			}
			value = System.Math.Max(-1f, value);
			value = System.Math.Min(1f, value);
			float previousValue = GetAxis(axis);
			m_axes[axis] = value;
			// Compares against the value read before the write, so true means the clamped value
			// differs from what was stored.
			return previousValue != value;
		}

		/// <summary>
		/// Writes the state directly and skips the transitions in SetButton.
		/// </summary>
		internal void SetState(uint button, State state)
		{
			m_buttonStates[button] = state;
		}

		internal ksInput Clone()
		{
			return new ksInput(new Dictionary<uint, State>(m_buttonStates), new Dictionary<uint, float>(m_axes));
		}
	}
}
