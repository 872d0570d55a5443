/*
 * Ties one networked entity to its server and client physics state. Server updates write transform
 * parts into the server state. UpdateServerState then extrapolates it, gives the predictor a
 * ServerFrame with the changed properties and stores the transform for an optional ghost entity.
 * On each client tick, UpdateClientState rebuilds the controller and predictor when the controller
 * type changes and advances the predictor into the client state. UpdateClientTransform then copies
 * the result to the entity and the ghost. PropertySync shares the same predictor, and ServerState
 * and ClientState must be assigned before the methods that write into them.
 */
using System;
using System.Collections.Generic;
using VALSANO.Reactor;
using VALSANO.Reactor.Client;
using UnityEngine;
using App.Streaming;

namespace VALSANO.Reactor.Client {
	class SyncObject {
		
		private uint m_id = uint.MaxValue;
		private uint m_type = uint.MaxValue;
		
		/// <summary>
		/// Frame number of the object's last server update; UpdateServerState treats a later frame
		/// as idle.
		/// </summary>
		private ulong m_lastUpdateFrame = 0;
		private uint m_controllerType;

		private PhysicsState m_serverState;
		private PhysicsState m_clientState;
		
		private ksBaseEntity m_entity;
		private bool m_teleported;
		
		private PropertySync m_propertySync = new PropertySync();

		private StateCompressor m_compressorUtility;
		private IPredictor m_predictor;
		private ksPlayerController.PredictionTypes m_predictionType;
		private ksDelegates.Factories.Predictor m_predictorFactory;
		private PlayerControllerFactory m_playerControllerFactory;

		private bool m_serverIdle = false;
		private ksBaseEntity m_serverGhostEntity;
		/// <summary>
		/// UpdateServerState writes the ghost transform here and UpdateClientTransform reads it,
		/// both through Atomic wrappers.
		/// </summary>
		private Atomic<ksVector3> m_serverPositionSync = new Atomic<ksVector3>(ksVector3.Zero);
		private Atomic<ksQuaternion> m_serverRotationSync = new Atomic<ksQuaternion>(ksQuaternion.Identity);
		private Atomic<ksVector3> m_serverScaleSync = new Atomic<ksVector3>(ksVector3.One);
		/// <summary>
		/// Set by each UpdateServerState and cleared by UpdateClientTransform, so the ghost moves
		/// only after a new server update.
		/// </summary>
		private bool m_serverUpdated;
		
		public ulong LastUpdateFrame {
			get { return m_lastUpdateFrame; }
			set { m_lastUpdateFrame = value; }
		}
		
		public uint Id {
			get { return m_id; }
			set { m_id = value; }
		}
		
		public uint Type {
			get { return m_type; }
			set { m_type = value; }
		}
		
		public uint ControllerType {
			get { return m_controllerType; }
			set { m_controllerType = value; }
		}

		public PhysicsState ServerState {
			get { return m_serverState; }
			set { m_serverState = value; }
		}
		
		public PhysicsState ClientState {
			get { return m_clientState; }
			set { m_clientState = value; }
		}
		
		public ksBaseEntity Entity {
			get { return m_entity; }
			set { m_entity = value; }
		}
		
		public bool Teleported {
			get { return m_teleported; }
			set { m_teleported = value; }
		}

		public PropertySync PropertySync { get { return m_propertySync; } }

		public StateCompressor CompressorUtility {
			get { return m_compressorUtility; }
			set { m_compressorUtility = value; }
		}

		public bool IsIdle {
			get { return m_serverIdle; }
		}

		public ksBaseEntity ServerGhostEntity {
			get { return m_serverGhostEntity; }
			set { m_serverGhostEntity = value; }
		}

		public SyncObject(PlayerControllerFactory playerControllerFactory, ksDelegates.Factories.Predictor predictorFactory) {
			m_playerControllerFactory = playerControllerFactory;
			m_predictorFactory = predictorFactory;
			// NO_INPUT falls to the factory branch; m_entity is still null at this point.
			InitializePredictor(ksPlayerController.PredictionTypes.NO_INPUT);
		}

		/// <summary>
		/// ClientState must be assigned first; PhysicsState is a reference type, as the null test
		/// in InitializePredictor shows.
		/// </summary>
		public void Init() {
			m_clientState.Velocity = ksVector3.Zero;
			m_clientState.AngularVelocity = ksVector3.Zero;
		}
		
		public void SetServerPosition(int index, float value) {
			m_serverState.Position[index] = value;
			if (m_compressorUtility != null) {
				m_compressorUtility.SyncPosition(index);
			}
		}

		public void SetServerScale(ksVector3 scale) {
			m_serverState.Scale = scale;
		}
		
		public void SetServerRotation(ksQuaternion rotation) {
			m_serverState.Rotation = rotation;
			if (m_compressorUtility != null) {
				m_compressorUtility.SyncOrientation();
			}
		}
		
		public void UpdateServerState(float serverDeltaTime, ulong frameNum) {
			m_serverUpdated = true;
			bool wasIdle = m_serverIdle; 
			// E.g. LastUpdateFrame 10 with frameNum 12 is idle, but frameNum 10 is not; a
			// predictor that forces server frames is never idle.
			m_serverIdle = frameNum > m_lastUpdateFrame && (m_predictor == null || !m_predictor.ForceServerFrames);
			// The first idle frame still runs, so the predictor gets a null frame and the ghost is
			// hidden; later idle frames skip all of it.
			if (wasIdle && m_serverIdle) {
				// Was idle last frame, no need to update it again.
				return;
			}

			if (m_compressorUtility != null) {
				m_compressorUtility.CalculateExtrapolate(ref m_serverState, serverDeltaTime);
			}
			
			if (m_predictor != null) {
				// Update the predictor with any properties that have changed
				Dictionary<uint, ksMultiType> properties = null;
				if (m_propertySync.ChangedValues != null && m_propertySync.ChangedValues.Count > 0) {
					properties = m_propertySync.ChangedValues;
					// The changed map is swapped for a new one so the frame keeps what it
					// received; properties stay null when nothing changed.
					m_propertySync.ChangedValues = new Dictionary<uint, ksMultiType>();
				}
				ServerFrame frame = m_serverIdle ? null : new ServerFrame(m_serverState.Position, m_serverState.Rotation, m_serverState.Scale, properties, serverDeltaTime, m_teleported);
				m_predictor.OnServerFrame(frame);
			}
			
			if (m_serverGhostEntity != null) {
				// While teleported, the ghost keeps its previous transform.
				if (!m_teleported) {
					m_serverPositionSync.Value = m_serverState.Position;
					m_serverRotationSync.Value = m_serverState.Rotation;
					m_serverScaleSync.Value = m_serverState.Scale;
				}
				m_serverGhostEntity.SetVisible(!m_serverIdle);
			}
		}

		public void UpdateClientState(float deltaTime) {
			// A zero or negative step does nothing, not even the controller check.
			if (deltaTime <= 0) {
				return;
			}

			SyncController();
			
			if (m_predictor != null) {
				// An idle predictor also skips UpdateClientTransform, so neither entity nor ghost
				// moves and the server-updated flag stays set.
				if (m_predictor.IsIdle) {
					return;
				}

				m_predictor.Update(m_clientState, m_propertySync.ClientValues, deltaTime);
			}

			UpdateClientTransform();
		}
		
		public void UpdateClientTransform() {
			if (m_serverGhostEntity != null && m_serverUpdated) {
				m_serverGhostEntity.Position = m_serverPositionSync.Value;
				m_serverGhostEntity.Rotation = m_serverRotationSync.Value;
				m_serverGhostEntity.Scale = m_serverScaleSync.Value;
			}
			m_serverUpdated = false;

			if (m_entity != null) {
				// Without a predictor, the entity follows the server state directly.
				PhysicsState state = m_predictor == null ? m_serverState : m_clientState;
				m_entity.Position = state.Position;
				m_entity.Rotation = state.Rotation;
				m_entity.Scale = state.Scale;
				m_entity.Velocity = state.Velocity;
				m_entity.AngularVelocity = state.AngularVelocity;
			}
		}

		public bool PushProperty(uint propertyId, ksMultiType value) {
			// The ghost gets the raw server value, never the smoothed one.
			bool smoothed = m_propertySync.Push(propertyId, value);
			if (m_serverGhostEntity != null) {
				m_serverGhostEntity.PropertySync.Set(propertyId, value);
			}
			return smoothed;
		}

		public void PredictProperties() {
			m_propertySync.Update();
		}
		
		public void InitializeScripts() {
			if (m_entity != null) {
				m_entity.InitializeScripts();
			}
			if (m_serverGhostEntity != null) {
				m_serverGhostEntity.InitializeScripts();
			}
		}
		
		public void UpdateScripts() {
			if (m_entity != null) {
				m_entity.UpdateScripts();
			}
		}
		
		public void Destroy() {
			if (m_entity != null) {
				// The references are cleared, so later calls on this object skip the destroyed
				// entities.
				m_entity.IsDestroyed = true;
				m_entity.Destroy();
				m_entity = null;
			}
			if (m_serverGhostEntity != null) {
				m_serverGhostEntity.Destroy();
				m_serverGhostEntity = null;
			}
		}

		private void SyncController() {
			if (m_entity == null) { return; }
			// A missing controller counts as type 0 and is compared with the type last given to
			// ControllerType.
			if ((m_entity.PlayerController == null ? 0 : m_entity.PlayerController.Type) != m_controllerType) {
				if (m_entity.PlayerController != null) {
					// Unsubscribing stops the replaced controller from rebuilding this object's
					// predictor.
					m_entity.PlayerController.OnPredictionTypeChange -= InitializePredictor;
				}

				ksPlayerController controller = m_playerControllerFactory.Create(m_controllerType);
				ksPlayerController.PredictionTypes predictionType;
				if (controller == null) {
					// Controller not a known type, just reset it to 0 and don't apply controller-based prediction type.
					m_controllerType = 0;
					m_entity.PlayerController = controller;
					predictionType = ksPlayerController.PredictionTypes.NO_INPUT;
				} else {
					// Controller type change!
					m_entity.PlayerController = controller;
					controller.Initialize();
					predictionType = controller.PredictionType;
					controller.OnPredictionTypeChange += InitializePredictor;
				}
				if (m_predictionType != predictionType) {
					// We might have to initialize the predictor here, since that doesn't get called in the above case
					InitializePredictor(predictionType);
				}
			}
		}
		
		private void InitializePredictor(ksPlayerController.PredictionTypes predictionType) {
			m_predictionType = predictionType;
			switch(predictionType) {
				case ksPlayerController.PredictionTypes.CONVERGE:
					m_predictor = new ConvergingInputPredictor(m_entity);
					break;
				case ksPlayerController.PredictionTypes.FORWARD:
					m_predictor = new ForwardInputPredictor(m_entity);
					break;
				case ksPlayerController.PredictionTypes.CLIENT:
					m_predictor = new ClientInputPredictor(m_entity);
					break;
				default:
					// Every other type, NO_INPUT included, comes from the factory; with no factory
					// there is no predictor.
					m_predictor = m_predictorFactory == null ? null : m_predictorFactory(true);
					break;
			}
			// PropertySync re-registers its smoothed properties with the new predictor.
			m_propertySync.Predictor = m_predictor;

			// Force the sync object to be treated as not idle.  Otherwise the server state might not properly
			// set the object's position on the client.
			m_serverIdle = false;
			// The primed frame has zero delta time, and its property values are copied from
			// PropertySync, null when smoothing was never configured.
			if (m_predictor != null && m_serverState != null) {
				// If there's already a server state, give it to the predictor immediately.
				m_predictor.OnServerFrame(new ServerFrame(m_serverState.Position, m_serverState.Rotation, m_serverState.Scale, m_propertySync.CopyServerValues(), 0.0f, m_teleported));
			}
		}
	}
}
