using System.Collections.Generic;

namespace VALSANO.Reactor.Client
{
	/// <summary>
	/// An entity in a ksRoom; Type is the server's type id as text. Without the engine there is no
	/// collision world: Sweep reports no hit and ResolvePenetration leaves the target as it is.
	/// </summary>
	public class ksEntity : ksBaseEntity
	{
		private ksBaseRoom m_room;
		private List<ksEntityScript> m_scripts = new List<ksEntityScript>();
		private bool m_visible = true;

		internal ksEntity(uint id, PropertySync propertySync) : base(id, propertySync)
		{
		}

		public ksRoom Room { get { return m_room as ksRoom; } }

		public List<ksEntityScript> Scripts { get { return m_scripts; } }

		/// <summary>
		/// Whether the entity should be shown; a server ghost is hidden while its entity is idle.
		/// </summary>
		public bool Visible { get { return m_visible; } }

		/// <summary>
		/// The ghost showing the server's state of this entity while ShowServerGhost is on, else null.
		/// </summary>
		public ksEntity ServerGhost
		{
			get
			{
				SyncObject syncObject = m_room == null ? null : m_room.GetObject(Id);
				return syncObject == null ? null : syncObject.ServerGhostEntity as ksEntity;
			}
		}

		public void AddScript(ksEntityScript script)
		{
			script.Entity = this;
			m_scripts.Add(script);
		}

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

		internal override ksVector3 ResolvePenetration(ksVector3 from, ksVector3 to, ksQuaternion rotation)
		{
			return to;
		}

		internal override bool Sweep(ksVector3 from, ksVector3 to, ksQuaternion rotation, out ksVector3 position, out ksVector3 normal)
		{
			position = to;
			normal = ksVector3.Zero;
			return false;
		}

		/// <summary>
		/// A ghost has id 0, which is all that sets it apart here.
		/// </summary>
		internal override void BecomeServerGhost()
		{
		}

		internal override void SetVisible(bool visible)
		{
			m_visible = visible;
		}
	}
}
