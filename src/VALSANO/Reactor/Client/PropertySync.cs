/*
 * Keeps an entity's property values and calls change handlers when one changes. Properties without
 * smoothing go straight through Set. Smoothed ones are routed through an IPredictor: Push records
 * the server values, FinishFrame hands the changes to the predictor once per server frame,
 * SmoothUpdate lets it advance, and Update applies the client values through Set. The smoothing
 * collections exist only after the first SetSmoothingData call, and Push registers a property for
 * smoothing only when a predictor is assigned.
 */
using System;
using System.Collections.Generic;
using VALSANO.Reactor;
using VALSANO.Reactor.Client;
using UnityEngine;

namespace VALSANO.Reactor.Client {
	class PropertySync {
		
		private Dictionary<uint, ksMultiType> m_properties;
		private ksEventMap<ksDelegates.PropertyChangeHandler> m_propertyChangeEventMap = new ksEventMap<ksDelegates.PropertyChangeHandler>();

		/// <summary>
		/// Smoothed values pushed since the last hand-off to the predictor; FinishFrame and
		/// SyncObject.UpdateServerState replace it with a new dictionary after handing it on.
		/// </summary>
		private Dictionary<uint, ksMultiType> m_changedValues;
		public Dictionary<uint, ksMultiType> ChangedValues {
			get { return m_changedValues; }
			set { m_changedValues = value; }
		}

		private Dictionary<uint, ksMultiType> m_clientValues;
		public Dictionary<uint, ksMultiType> ClientValues {
			get { return m_clientValues; }
			set { m_clientValues = value; }
		}

		/// <summary>
		/// Latest server value of each smoothed property, read by CloneWithServerValues and
		/// CopyServerValues.
		/// </summary>
		private Dictionary<uint, ksMultiType> m_serverValues;

		private IPredictor m_predictor;
		public IPredictor Predictor {
			get { return m_predictor; }
			// Each id that is already smoothed is registered with the new predictor, using its
			// currently applied value and its smoothing data.
			set {
				m_predictor = value;
				if (m_smoothedIds != null) {
					// Transfer all smoothed properties to new predictor
					foreach(var id in m_smoothedIds) {
						m_predictor.AddProperty(id, m_properties[id], m_smoothingData[id]);
					}
				}
			}
		}

		private HashSet<uint> m_smoothedIds;
		private Dictionary<uint, SmoothingData> m_smoothingData;
		
		public ksEventMap<ksDelegates.PropertyChangeHandler> OnPropertyChange { get { return m_propertyChangeEventMap; } }

		private ksPropertyMap m_propertyMap = new ksPropertyMap(true);
		public ksPropertyMap Properties { get { return m_propertyMap; } }

		/// <summary>
		/// Builds a PropertySync with no smoothing, predictor or handlers, preferring server
		/// values; e.g. properties {1: a, 2: b} with server values {1: a2} give {1: a2, 2: b}.
		/// </summary>
		public PropertySync CloneWithServerValues() {
			PropertySync sync = new PropertySync();
			
			if (m_properties != null) {
				Dictionary<uint, ksMultiType> clone = new Dictionary<uint, ksMultiType>();
				foreach(KeyValuePair<uint, ksMultiType> pair in m_properties) {
					ksMultiType value;
					if (m_serverValues != null && m_serverValues.TryGetValue(pair.Key, out value)) {
						clone[pair.Key] = value;
					} else {
						clone[pair.Key] = pair.Value;
					}
				}
				sync.m_properties = clone;
				sync.m_propertyMap.Properties = clone;
			}
			
			return sync;
		}
		
		/// <summary>
		/// Returns a new dictionary, not m_serverValues itself, or null when smoothing was never
		/// configured.
		/// </summary>
		public Dictionary<uint, ksMultiType> CopyServerValues() {
			if (m_serverValues == null) {
				return null;
			}

			Dictionary<uint, ksMultiType> values = new Dictionary<uint, ksMultiType>();
			foreach(KeyValuePair<uint, ksMultiType> pair in m_serverValues) {
				values[pair.Key] = pair.Value;
			}
			return values;
		}
		
		/// <summary>
		/// Returns true when the property is smoothed. An id that is already smoothed only updates
		/// the changed and server maps, so its applied value changes later through Update.
		/// Otherwise a predictor plus non-NONE smoothing data registers the id and applies the
		/// first value at once; Set gets a clone rather than the instance kept in the other maps.
		/// Anything else is applied directly, and the method returns false.
		/// </summary>
		public bool Push(uint propertyId, ksMultiType property) {
			if (m_smoothedIds != null && m_smoothedIds.Contains(propertyId)) {
				m_changedValues[propertyId] = property;
				m_serverValues[propertyId] = property;
				return true;
			}

			SmoothingData smoothing;
			if (m_predictor != null && m_smoothingData != null && m_smoothingData.TryGetValue(propertyId, out smoothing) && smoothing.Type != SmoothingData.Types.NONE) {
				m_smoothedIds.Add(propertyId);
				m_predictor.AddProperty(propertyId, property, smoothing);
				m_changedValues[propertyId] = property;
				m_serverValues[propertyId] = property;
				Set(propertyId, property.Clone());
				return true;
			}
			
			Set(propertyId, property);
			
			return false;
		}
		
		public void FinishFrame(float serverDeltaTime) {
			if (m_smoothedIds != null && m_predictor != null && m_smoothedIds.Count > 0) {
				m_predictor.OnServerFrame(new ServerFrame(m_changedValues, serverDeltaTime));
				// A new dictionary is used instead of Clear, so the one inside the frame just sent
				// stays intact.
				m_changedValues = new Dictionary<uint,ksMultiType>();
			}
		}
		
		public void SmoothUpdate(float deltaTime) {
			if (m_smoothedIds != null && m_predictor != null && m_smoothedIds.Count > 0) {
				// The predictor gets the shared client-values dictionary, which Update then reads.
				m_predictor.Update(m_clientValues, deltaTime);
			}
		}

		/// <summary>
		/// Applies the predictor's client values of smoothed properties through Set, so change
		/// handlers fire.
		/// </summary>
		public void Update() {
			if (m_clientValues != null) {
				foreach(KeyValuePair<uint, ksMultiType> pair in m_clientValues) {
					if (m_smoothedIds.Contains(pair.Key))
						Set(pair.Key, pair.Value);
				}
			}
		}

		/// <summary>
		/// With the values gone nothing is smoothed; the smoothing data stays, so each property is
		/// handed to the predictor again at its next push.
		/// </summary>
		public void Clear() {
			if (m_properties != null) {
				m_properties.Clear();
			}
			if (m_smoothedIds != null) {
				m_smoothedIds.Clear();
			}
		}
		
		/// <summary>
		/// The first call creates all the smoothing collections together; the other methods test
		/// only some of them for null. NONE removes existing smoothing data, and the property's
		/// values are applied directly again.
		/// </summary>
		public void SetSmoothingData(uint propertyId, SmoothingData.Types smoothing, float min = float.MinValue, float max = float.MaxValue) {
			if (m_smoothingData == null) {
				m_smoothingData = new Dictionary<uint, SmoothingData>();
				m_smoothedIds = new HashSet<uint>();
				m_clientValues = new Dictionary<uint, ksMultiType>();
				m_changedValues = new Dictionary<uint, ksMultiType>();
				m_serverValues = new Dictionary<uint, ksMultiType>();
			}

			if (smoothing == SmoothingData.Types.NONE) {
				m_smoothingData.Remove(propertyId);
				m_smoothedIds.Remove(propertyId);
				return;
			}

			SmoothingData data = new SmoothingData();
			data.Type = smoothing;
			data.Min = min;
			data.Max = max;
			m_smoothingData[propertyId] = data;

			// Fully push the property, if it already exists
			ksMultiType value;
			// Storing the value in the changed and server maps puts it in the next hand-off;
			// without a predictor or an existing value, registration waits for Push.
			if (m_predictor != null && m_properties != null && m_properties.TryGetValue(propertyId, out value)) {
				value = value.Clone();
				m_smoothedIds.Add(propertyId);
				m_predictor.AddProperty(propertyId, value, data);
				m_changedValues[propertyId] = value;
				m_serverValues[propertyId] = value;
			}
		}

		public SmoothingData GetSmoothingData(uint propertyId) {
			if (m_smoothingData == null) { return null; }
			SmoothingData data = null;
			m_smoothingData.TryGetValue(propertyId, out data);
			return data;
		}

		public void Set(uint propertyId, ksMultiType value) {
			ksMultiType oldValue;
			
			// The first Set creates the store and binds it to the property map, and handlers see a
			// default-constructed old value.
			if (m_properties == null) {
				m_properties = new Dictionary<uint, ksMultiType>();
				m_propertyMap.Properties = m_properties;
				oldValue = new ksMultiType();
			} else if (m_properties.TryGetValue(propertyId, out oldValue) && value.Equals(oldValue)) {
				return;
			}
			
			m_properties[propertyId] = value;
			
			ksLinkedList<ksDelegates.PropertyChangeHandler> handlers = m_propertyChangeEventMap.GetHandlers(propertyId);
			for(int i = 0; i < handlers.Count; ++i) {
				handlers[i](oldValue, value);
			}
		}
	}
}
