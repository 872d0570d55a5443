/*
 * Reference-counts the button ids, axis ids and controller types in use. RegisterController counts
 * each controller type. On the first registration of a type it sets m_registering to true and
 * calls the controller's RegisterInputs with this registrar. Any RegisterButtons or RegisterAxes
 * calls made during that callback add or increment entries. UnregisterController sets the flag to
 * false and calls RegisterInputs again when the last registration of a type goes. The same calls
 * then decrement entries and drop any that reach zero. Buttons and Axes stay sorted ascending, and
 * RecordControllers takes the snapshot that CheckControllersDirty compares against.
 */
using System.Collections.Generic;

namespace VALSANO.Reactor
{
	public class ksInputRegistrar
	{
		private Dictionary<uint, int> m_buttonCounts = new Dictionary<uint, int>();

		private Dictionary<uint, int> m_axisCounts = new Dictionary<uint, int>();

		private Dictionary<uint, int> m_controllerCounts = new Dictionary<uint, int>();

		/// <summary>
		/// The controller types as they were at the last RecordControllers call.
		/// </summary>
		private uint[] m_reportedControllers = new uint[0];

		private List<uint> m_buttons = new List<uint>();

		private List<uint> m_axes = new List<uint>();

		private List<uint> m_controllers = new List<uint>();

		/// <summary>
		/// Decides whether RegisterButtons and RegisterAxes add or remove entries. It starts as
		/// true, and only the two controller methods change it.
		/// </summary>
		private bool m_registering = true;

		private bool m_stateDirty;

		private int m_numReportedControllers;

		internal List<uint> Buttons
		{
			get
			{
				return m_buttons;
			}
		}

		internal List<uint> Axes
		{
			get
			{
				return m_axes;
			}
		}

		internal List<uint> Controllers
		{
			get
			{
				return m_controllers;
			}
		}

		internal bool StateDirty
		{
			get
			{
				return m_stateDirty;
			}
			set
			{
				m_stateDirty = value;
			}
		}

		internal int NumReportedControllers
		{
			get
			{
				return m_numReportedControllers;
			}
		}

		internal ksInputRegistrar()
		{
		}

		/// <summary>
		/// While registering, a new button is added with count 1 and a known button is incremented.
		/// While unregistering, a known button is decremented and removed at zero, and an unknown
		/// button is ignored.
		/// </summary>
		public void RegisterButtons(params uint[] buttons)
		{
			foreach (uint button in buttons)
			{
				if (m_buttonCounts.ContainsKey(button))
				{
					if (m_registering)
					{
						m_buttonCounts[button]++;
					}
					else
					{
						m_buttonCounts[button]--;
						if (m_buttonCounts[button] <= 0)
						{
							m_buttonCounts.Remove(button);
							RemoveButton(button);
						}
					}
				}
				else if (m_registering)
				{
					AddButton(button);
				}
			}
		}

		/// <summary>
		/// Same counting as RegisterButtons. RemoveAxis drops both the count and the list entry.
		/// </summary>
		public void RegisterAxes(params uint[] axes)
		{
			foreach (uint axis in axes)
			{
				if (m_axisCounts.ContainsKey(axis))
				{
					if (m_registering)
					{
						m_axisCounts[axis]++;
					}
					else
					{
						m_axisCounts[axis]--;
						if (m_axisCounts[axis] <= 0)
						{
							RemoveAxis(axis);
						}
					}
				}
				else if (m_registering)
				{
					AddAxis(axis);
				}
			}
		}

		internal void RegisterController(ksPlayerController controller)
		{
			uint type = controller.Type;
			// A repeat registration of a type only raises its count; RegisterInputs runs once per
			// type.
			if (m_controllerCounts.ContainsKey(type))
			{
				m_controllerCounts[type]++;
				return;
			}
			m_controllerCounts[type] = 1;
			m_controllers.Add(type);
			m_registering = true;
			controller.RegisterInputs(this);
		}

		internal void UnregisterController(ksPlayerController controller)
		{
			uint type = controller.Type;
			if (!m_controllerCounts.ContainsKey(type))
			{
				return;
			}
			m_controllerCounts[type]--;
			if (m_controllerCounts[type] <= 0)
			{
				m_controllerCounts.Remove(type);
				// The type is taken out of the list before the callback, so Controllers no longer
				// holds it while its inputs are unregistered.
				m_controllers.Remove(type);
				m_registering = false;
				controller.RegisterInputs(this);
			}
		}

		/// <summary>
		/// m_controllers never holds a type twice, so equal lengths plus every recorded type still
		/// being registered means the same set. Order is ignored. Example: recorded {3, 5} against
		/// current {3, 7} has equal lengths, but 5 is missing, so the result is true.
		/// </summary>
		internal bool CheckControllersDirty()
		{
			if (m_reportedControllers.Length != m_controllers.Count)
			{
				return true;
			}
			uint[] reportedControllers = m_reportedControllers;
			for (int i = 0; i < reportedControllers.Length; i++)
			{
				uint key = reportedControllers[i];
				if (!m_controllerCounts.ContainsKey(key))
				{
					return true;
				}
			}
			return false;
		}

		internal void RecordControllers()
		{
			m_reportedControllers = m_controllers.ToArray();
			m_numReportedControllers = m_reportedControllers.Length;
		}

		/// <summary>
		/// Resets all counts, lists and the snapshot but leaves m_registering as it was.
		/// </summary>
		internal void Clear()
		{
			m_buttonCounts.Clear();
			m_axisCounts.Clear();
			m_controllerCounts.Clear();
			m_buttons.Clear();
			m_axes.Clear();
			m_controllers.Clear();
			m_reportedControllers = new uint[0];
			m_numReportedControllers = 0;
			m_stateDirty = false;
		}

		internal bool IsButtonRegistered(uint button)
		{
			return m_buttonCounts.ContainsKey(button);
		}

		internal bool IsAxisRegistered(uint axis)
		{
			return m_axisCounts.ContainsKey(axis);
		}

		internal bool IsControllerRegistered(uint controller)
		{
			return m_controllerCounts.ContainsKey(controller);
		}

		/// <summary>
		/// Insertion keeps ascending order. For example, adding 6 to [2, 5, 9] stops at index 2,
		/// where 6 &lt; 9, giving [2, 5, 6, 9]; a value larger than all entries is appended.
		/// </summary>
		private void AddButton(uint button)
		{
			m_buttonCounts[button] = 1;
			int i = 0;
			int count = m_buttons.Count;
			while (i < count)
			{
				if (button < m_buttons[i])
				{
					m_buttons.Insert(i, button);
					return;
				}
				i++;
			}
			m_buttons.Add(button);
		}

		private void RemoveButton(uint button)
		{
			m_buttonCounts.Remove(button);
			m_buttons.Remove(button);
		}

		private void AddAxis(uint axis)
		{
			m_axisCounts[axis] = 1;
			int i = 0;
			int count = m_axes.Count;
			while (i < count)
			{
				if (axis < m_axes[i])
				{
					m_axes.Insert(i, axis);
					return;
				}
				i++;
			}
			m_axes.Add(axis);
		}

		private void RemoveAxis(uint axis)
		{
			m_axisCounts.Remove(axis);
			m_axes.Remove(axis);
		}
	}
}
