using System;
using System.Collections.Generic;

namespace VALSANO.Reactor.Client
{
	/// <summary>
	/// A room with plain players and entities, the room a game joins through ksReactor.Service.
	/// Without the engine there is no collision world, so Physics is null.
	/// </summary>
	public class ksRoom : ksBaseRoom<ksPlayer, ksEntity>
	{
		private List<ksRoomScript> m_scripts = new List<ksRoomScript>();
		private List<Type> m_playerScripts = new List<Type>();

		public ksRoom(ksRoomInfo roomInfo) : base(roomInfo)
		{
		}

		public override ksIPhysics Physics { get { return null; } }

		internal override ksVector3 Gravity { get; set; }

		/// <summary>
		/// The room's scripts; add one with AddScript.
		/// </summary>
		public List<ksRoomScript> Scripts { get { return m_scripts; } }

		/// <summary>
		/// The ksPlayerScript types that each player who joins gets one instance of.
		/// </summary>
		public List<Type> PlayerScripts { get { return m_playerScripts; } }

		public void AddScript(ksRoomScript script)
		{
			script.Room = this;
			m_scripts.Add(script);
		}

		internal override ksPlayer CreatePlayer(uint id)
		{
			return new ksPlayer(id);
		}

		internal override ksEntity CreateEntity(uint id, uint type, PropertySync propertySync)
		{
			ksEntity entity = new ksEntity(id, propertySync);
			entity.Type = type.ToString();
			return entity;
		}

		internal override void LoadPlayerScripts(ksPlayer player)
		{
			foreach (Type type in m_playerScripts)
			{
				ksPlayerScript script = Activator.CreateInstance(type) as ksPlayerScript;
				if (script == null)
				{
					ksLog.Warning(this, "Unable to create player script of type " + type);
					continue;
				}
				script.Player = player;
				player.Scripts.Add(script);
			}
		}

		internal override void InitializeScripts()
		{
			ksScript.InitializeAll(m_scripts);
		}

		internal override void UpdateScripts()
		{
			ksScript.UpdateAll(m_scripts);
		}
	}
}
