using System.Linq;
using System.Collections;
using System.Collections.Generic;
namespace VALSANO.Reactor
{
	/// <summary>
	/// Handles retrieving and setting properties on an entity. This includes
	/// handling when a property changes and is read-only.
	/// </summary>
	public class ksPropertyMap : IEnumerable<KeyValuePair<uint, ksMultiType>>
	{
		/// <summary>
		/// The method that is called when a property value changes.
		/// </summary>
		internal delegate void OnSetHandler(uint propertyId, ksMultiType value);
	
		/// <summary>
		/// Called when the value of a property is changed.
		/// </summary>
		internal OnSetHandler OnSet
		{
			get { return m_onSet; }
			set { m_onSet = value; }
		}
		
		/// <summary>
		/// Determines whether the properties are read-only.
		/// </summary>
		internal bool ReadOnly
		{
			get { return m_readOnly; }
			set { m_readOnly = value; }
		}
		
		/// <summary>
		/// Whether the map is to return controller values. Controller
		/// values are set independently of authoratative values and can be
		/// used to cache a client's imprecise updates.
		/// </summary>
		internal bool UseControllerValues
		{
			get { return m_useControllerValues; }
			set
			{
				if (value == m_useControllerValues)
				{
					return;
				}
				
				m_useControllerValues = value;
				// The controller map is created lazily the first time it is enabled, and turning
				// it off keeps its contents.
				if (value && m_controllerValues == null)
				{
					m_controllerValues = new Dictionary<uint, ksMultiType>();
				}
			}
		}
		
		/// <summary>
		/// Gets the controller values.
		/// </summary>
		/// <value>The controller values.</value>
		internal Dictionary<uint, ksMultiType> ControllerValues
		{
			get { return m_controllerValues; }
		}

		/// <summary>
		/// Gets or sets the properties.
		/// </summary>
		internal Dictionary<uint, ksMultiType> Properties
		{
			get
			{
				return m_properties;
			}
			set
			{
				m_properties = value;
			}
		}

		/// <summary>
		/// Called when the value of a property is changed.
		/// </summary>
		private OnSetHandler m_onSet;
		
		/// <summary>
		/// Whether the map can be modified.
		/// </summary>
		private bool m_readOnly;

		/// <summary>
		/// Whether to use the controller value map.
		/// </summary>
		private bool m_useControllerValues;
		
		/// <summary>
		/// The map of controller values.
		/// </summary>
		private Dictionary<uint, ksMultiType> m_controllerValues;

		/// <summary>
		/// The map of properties that this object holds.
		/// </summary>
		private Dictionary<uint, ksMultiType> m_properties;

		/// <summary>
		/// Initializes a new instance of the <see cref="ksPropertyMap" /> class.
		/// </summary>
		/// <param name="readOnly">If set to <c>true</c> read only.</param>
		internal ksPropertyMap(bool readOnly = false)
		{
			m_readOnly = readOnly;
		}

		/// <summary>
		/// Gets or sets the <see cref="ksPropertyMap"/> with the specified propertyId.
		/// </summary>
		/// <param name="propertyId">Property identifier.</param>
		public ksMultiType this[uint propertyId]
		{
			get
			{
				ksMultiType value = null;
				// Controller values are checked first, and only while enabled, so they shadow the
				// authoritative map.
				if (m_useControllerValues && m_controllerValues.TryGetValue(propertyId, out value))
				{
					return value;
				}
				else if (m_properties == null || !m_properties.TryGetValue(propertyId, out value))
				{
					// A missing id yields a fresh detached value, not null; its callback stores it
					// in the map only when the caller later modifies it.
					value = new ksMultiType();
					value.OnSet = CreateSetCallback(propertyId);
				}

				return value;
			}

			set
			{
				// Controller values are written whenever the map exists, even when disabled or
				// read-only, and null is stored as given.
				if (m_controllerValues != null)
				{
					m_controllerValues[propertyId] = value;
				}
					
				// In a read-only map only the controller copy changes, and no OnSet is raised.
				if (!m_readOnly)
				{
					if (value == null)
					{
						// A null assignment is stored as an empty ksMultiType, so the
						// authoritative map never holds null.
						value = new ksMultiType();
					}

					// When the value is set, try to keep the value set.
					Set(propertyId, value);
					OnSetProperty(propertyId, value);
				}
			}
		}

		/// <summary>
		/// Determines if the property map contains the specified property id.
		/// </summary>
		/// <param name="propertyId">Property id to search for.</param>
		public bool Contains(uint propertyId)
		{
			// Only authoritative properties count; values held just in the controller map are not
			// reported.
			return m_properties != null && m_properties.ContainsKey(propertyId);
		}
		
		/// <summary>
		/// Gets an enumerator that can be used to visit every
		/// property in the property map. 
		/// </summary>
		public IEnumerator<KeyValuePair<uint, ksMultiType>> GetEnumerator()
		{
			if (m_properties == null)
			{
				return Enumerable.Empty<KeyValuePair<uint, ksMultiType>>().GetEnumerator();
			}
			
			return m_properties.GetEnumerator();
		}
		
		/// <summary>
		/// Gets an <see cref="System.Collections.IEnumerator" /> for visiting every
		/// property in the property map. 
		/// </summary>
		/// <returns>The enumerator.</returns>
		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		/// <summary>
		/// Gets the property value from controller values if controller values is enabled.
		/// If controller values are disabled, then this returns the authorative value.
		/// </summary>
		/// <returns>The controller value.</returns>
		/// <param name="propertyId">Property identifier.</param>
		internal ksMultiType GetControllerValue(uint propertyId)
		{
			ksMultiType value = null;
			// This ignores UseControllerValues and consults the controller map whenever it exists.
			if (m_controllerValues != null && m_controllerValues.TryGetValue(propertyId, out value))
			{
				return value;
			}
			
			value = Get(propertyId);
			if (value != null)
			{
				return value;
			}
			
			// A missing property yields an unattached empty value, so callers never get null.
			return new ksMultiType();
		}

		/// <summary>
		/// Gets the property.
		/// </summary>
		/// <param name="propertyId">Property id.</param>
		/// <return>The property or null if it doesn't exist.</return>
		internal ksMultiType Get(uint propertyId)
		{
			ksMultiType value;
			if (m_properties != null && m_properties.TryGetValue(propertyId, out value))
			{
				return value;
			}

			return null;
		}

		/// <summary>
		/// Updates a property by specifying the new value.
		/// </summary>
		/// <param name="propertyId">Uint.</param>
		/// <param name="value">Value.</param>
		internal void Set(uint propertyId, ksMultiType value)
		{
			if (m_properties == null)
			{
				m_properties = new Dictionary<uint, ksMultiType>();
			}

			// Clean up old callback.
			if (m_properties.ContainsKey(propertyId))
			{
				// The replaced value's callback is cleared so later edits to it no longer write
				// into this map or raise OnSet.
				m_properties[propertyId].OnSet = null;
			}

			// The callback is attached before storing, so edits made through the value after this
			// call report under propertyId.
			value.OnSet = CreateSetCallback(propertyId);
			m_properties[propertyId] = value;
		}

		/// <summary>
		/// Creates the set callback.
		/// </summary>
		/// <returns>The set callback.</returns>
		private ksMultiType.OnSetHandler CreateSetCallback(uint propertyId)
		{
			return (ksMultiType multiType) =>
			{
				// If we don't have a dictionary, then create one.
				if (m_properties == null)
				{
					m_properties = new Dictionary<uint, ksMultiType>();
					m_properties[propertyId] = multiType;
				}
				else
				{
					ksMultiType currentMultiType;
					// A detached value from the indexer adds itself on its first change.
					if (!m_properties.TryGetValue(propertyId, out currentMultiType))
					{
						m_properties[propertyId] = multiType;
					}
					else if (!ReferenceEquals(currentMultiType, multiType))
					{
						return;
					}
				}
				
				OnSetProperty(propertyId, multiType);
			};
		}

		/// <summary>
		/// Raises the on set property event.
		/// </summary>
		/// <param name="propertyId">Property identifier.</param>
		/// <param name="value">The multitype that was set in the parent map.</param>
		private void OnSetProperty(uint propertyId, ksMultiType value)
		{
			if (OnSet != null)
			{
				OnSet(propertyId, value);
			}
		}
	}
}
