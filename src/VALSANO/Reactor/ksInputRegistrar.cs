namespace VALSANO.Reactor
{
	/// <summary>
	/// Reference-counts the buttons, axes and controller types in use; each id stays registered
	/// until every registration of it is undone.
	/// </summary>
	public class ksInputRegistrar
	{
		private System.Collections.Generic.Dictionary<uint, int> m_buttonCounts = new System.Collections.Generic.Dictionary<uint, int>();

		private System.Collections.Generic.Dictionary<uint, int> m_axisCounts = new System.Collections.Generic.Dictionary<uint, int>();

		private System.Collections.Generic.Dictionary<uint, int> m_controllerCounts = new System.Collections.Generic.Dictionary<uint, int>();

		private uint[] m_reportedControllers = new uint[0];

		private System.Collections.Generic.List<uint> m_buttons = new System.Collections.Generic.List<uint>();

		private System.Collections.Generic.List<uint> m_axes = new System.Collections.Generic.List<uint>();

		private System.Collections.Generic.List<uint> m_controllers = new System.Collections.Generic.List<uint>();

		/// <summary>
		/// Selects whether RegisterButtons and RegisterAxes add or remove; the controller methods
		/// set it before calling RegisterInputs, so the same call both registers and unregisters.
		/// </summary>
		private bool m_registering = true;

		private bool m_stateDirty;

		private int m_numReportedControllers;

		internal System.Collections.Generic.List<uint> Buttons
		{
			get
			{
				return this.m_buttons;
			}
		}

		internal System.Collections.Generic.List<uint> Axes
		{
			get
			{
				return this.m_axes;
			}
		}

		internal System.Collections.Generic.List<uint> Controllers
		{
			get
			{
				return this.m_controllers;
			}
		}

		internal bool StateDirty
		{
			get
			{
				return this.m_stateDirty;
			}
			set
			{
				this.m_stateDirty = value;
			}
		}

		internal int NumReportedControllers
		{
			get
			{
				return this.m_numReportedControllers;
			}
		}

		internal ksInputRegistrar()
		{
		}

		/// <summary>
		/// While registering, a new id starts at 1 and a known id is incremented; while
		/// unregistering, a known id is decremented and dropped at 0, and an unknown id is ignored.
		/// </summary>
		public void RegisterButtons(params uint[] buttons)
		{
			foreach (uint num in buttons)
			{
				if (this.m_buttonCounts.ContainsKey(num))
				{
					if (this.m_registering)
					{
						this.m_buttonCounts[num]++;
					}
					else
					{
						this.m_buttonCounts[num]--;
						if (this.m_buttonCounts[num] <= 0)
						{
							// RemoveButton removes the count entry again; removing a missing key
							// does nothing.
							this.m_buttonCounts.Remove(num);
							this.RemoveButton(num);
						}
					}
				}
				else if (this.m_registering)
				{
					this.AddButton(num);
				}
			}
		}

		public void RegisterAxes(params uint[] axes)
		{
			foreach (uint num in axes)
			{
				if (this.m_axisCounts.ContainsKey(num))
				{
					if (this.m_registering)
					{
						this.m_axisCounts[num]++;
					}
					else
					{
						this.m_axisCounts[num]--;
						if (this.m_axisCounts[num] <= 0)
						{
							this.RemoveAxis(num);
						}
					}
				}
				else if (this.m_registering)
				{
					this.AddAxis(num);
				}
			}
		}

		/// <summary>
		/// Only the first controller of a type registers its inputs; further ones only raise the
		/// count.
		/// </summary>
		internal void RegisterController(ksPlayerController controller)
		{
			uint type = controller.Type;
			if (this.m_controllerCounts.ContainsKey(type))
			{
				this.m_controllerCounts[type]++;
				return;
			}
			this.m_controllerCounts[type] = 1;
			this.m_controllers.Add(type);
			this.m_registering = true;
			controller.RegisterInputs(this);
		}

		/// <summary>
		/// Inputs are unregistered only when the last controller of the type goes away; an unknown
		/// type is ignored.
		/// </summary>
		internal void UnregisterController(ksPlayerController controller)
		{
			uint type = controller.Type;
			if (!this.m_controllerCounts.ContainsKey(type))
			{
				return;
			}
			this.m_controllerCounts[type]--;
			if (this.m_controllerCounts[type] <= 0)
			{
				this.m_controllerCounts.Remove(type);
				this.m_controllers.Remove(type);
				this.m_registering = false;
				controller.RegisterInputs(this);
			}
		}

		/// <summary>
		/// True when the controller types differ from those last recorded; a length match plus
		/// every recorded type still present means the sets are equal, since neither holds
		/// duplicates.
		/// </summary>
		internal bool CheckControllersDirty()
		{
			if (this.m_reportedControllers.Length != this.m_controllers.Count)
			{
				return true;
			}
			uint[] reportedControllers = this.m_reportedControllers;
			for (int i = 0; i < reportedControllers.Length; i++)
			{
				uint key = reportedControllers[i];
				if (!this.m_controllerCounts.ContainsKey(key))
				{
					return true;
				}
			}
			return false;
		}

		internal void RecordControllers()
		{
			this.m_reportedControllers = this.m_controllers.ToArray();
			this.m_numReportedControllers = this.m_reportedControllers.Length;
		}

		/// <summary>
		/// Also resets the recorded controllers, so CheckControllersDirty then reports dirty only
		/// if controllers exist.
		/// </summary>
		internal void Clear()
		{
			this.m_buttonCounts.Clear();
			this.m_axisCounts.Clear();
			this.m_controllerCounts.Clear();
			this.m_buttons.Clear();
			this.m_axes.Clear();
			this.m_controllers.Clear();
			this.m_reportedControllers = new uint[0];
			this.m_numReportedControllers = 0;
			this.m_stateDirty = false;
		}

		internal bool IsButtonRegistered(uint button)
		{
			return this.m_buttonCounts.ContainsKey(button);
		}

		internal bool IsAxisRegistered(uint axis)
		{
			return this.m_axisCounts.ContainsKey(axis);
		}

		internal bool IsControllerRegistered(uint controller)
		{
			return this.m_controllerCounts.ContainsKey(controller);
		}

		/// <summary>
		/// Inserts in ascending order so Buttons stays sorted, e.g. adding 5 to [2, 7] gives [2, 5,
		/// 7].
		/// </summary>
		private void AddButton(uint button)
		{
			this.m_buttonCounts[button] = 1;
			int i = 0;
			int count = this.m_buttons.Count;
			while (i < count)
			{
				if (button < this.m_buttons[i])
				{
					this.m_buttons.Insert(i, button);
					return;
				}
				i++;
			}
			this.m_buttons.Add(button);
		}

		private void RemoveButton(uint button)
		{
			this.m_buttonCounts.Remove(button);
			this.m_buttons.Remove(button);
		}

		/// <summary>
		/// Keeps Axes sorted ascending, the same way as AddButton.
		/// </summary>
		private void AddAxis(uint axis)
		{
			this.m_axisCounts[axis] = 1;
			int i = 0;
			int count = this.m_axes.Count;
			while (i < count)
			{
				if (axis < this.m_axes[i])
				{
					this.m_axes.Insert(i, axis);
					return;
				}
				i++;
			}
			this.m_axes.Add(axis);
		}

		private void RemoveAxis(uint axis)
		{
			this.m_axisCounts.Remove(axis);
			this.m_axes.Remove(axis);
		}
	}
}
