/*
 * Holds a player's room and scripts: BaseRoom sets the room, Room gives null when it is not a
 * ksRoom, and the three overrides hand the script list to ksScript's helpers, Destroy also
 * clearing it.
 */
using System.Collections.Generic;

namespace VALSANO.Reactor.Client
{
	/// <summary>
	/// A player in a ksRoom.
	/// </summary>
	public class ksPlayer : ksBasePlayer
	{
		private ksBaseRoom m_room;
		private List<ksPlayerScript> m_scripts = new List<ksPlayerScript>();

		internal ksPlayer(uint id) : base(id)
		{
		}

		public ksRoom Room { get { return m_room as ksRoom; } }

		public List<ksPlayerScript> Scripts { get { return m_scripts; } }

		internal override ksBaseRoom BaseRoom
		{
			get { return m_room; }
			set { m_room = value; }
		}

		internal override void InitializeScripts()
		{
			ksScript.InitializeAll(m_scripts);
		}

		internal override void UpdateScripts()
		{
			ksScript.UpdateAll(m_scripts);
		}

		internal override void Destroy()
		{
			ksScript.DestroyAll(m_scripts);
		}
	}
}
