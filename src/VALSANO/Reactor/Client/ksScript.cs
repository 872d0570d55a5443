using System.Collections.Generic;

namespace VALSANO.Reactor.Client
{
	/// <summary>
	/// Game logic attached to a room, a player or an entity. Initialize runs once before the first
	/// Update; Update runs every frame; Destroy runs when the owner goes away.
	/// </summary>
	public abstract class ksScript
	{
		private bool m_initialized;

		public virtual void Initialize() { }
		public virtual void Update() { }
		public virtual void Destroy() { }

		internal static void InitializeAll<T>(List<T> scripts) where T : ksScript
		{
			foreach (T script in scripts.ToArray())
			{
				if (!script.m_initialized)
				{
					script.m_initialized = true;
					script.Initialize();
				}
			}
		}

		internal static void UpdateAll<T>(List<T> scripts) where T : ksScript
		{
			foreach (T script in scripts.ToArray())
			{
				script.Update();
			}
		}

		internal static void DestroyAll<T>(List<T> scripts) where T : ksScript
		{
			foreach (T script in scripts.ToArray())
			{
				script.Destroy();
			}
			scripts.Clear();
		}
	}

	/// <summary>
	/// Game logic attached to a room.
	/// </summary>
	public abstract class ksRoomScript : ksScript
	{
		public ksRoom Room { get; internal set; }
	}

	/// <summary>
	/// Game logic attached to a player; ksRoom.PlayerScripts lists the types each player gets.
	/// </summary>
	public abstract class ksPlayerScript : ksScript
	{
		public ksPlayer Player { get; internal set; }
	}

	/// <summary>
	/// Game logic attached to an entity.
	/// </summary>
	public abstract class ksEntityScript : ksScript
	{
		public ksEntity Entity { get; internal set; }
	}
}
