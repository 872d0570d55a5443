using System;
namespace VALSANO.Reactor
{
	/// <summary>
	/// Describes logic for an entity that can be controlled by
	/// client input.
	/// </summary>
	public abstract class ksPlayerController
	{
		/// <summary>
		/// Types of prediction performed on a <see cref="ksPlayerController"/>.
		/// </summary>
		public enum PredictionTypes
		{
			/// <summary>
			/// Extrapolated by the deltatime since the last state update.
			/// </summary>
			NO_INPUT,
			
			/// <summary>
			/// Predicted but will converge with the server controlled entity.
			/// </summary>
			CONVERGE,
			
			/// <summary>
			/// States are predicted forward from the current state.
			/// </summary>
			FORWARD,
			
			/// <summary>
			/// Uses the playercontroller as the client controlled player.
			/// It inherits from the controller and acts as CONVERGE meanwhile
			/// it overrides some of the behaviors
			/// </summary>
			CLIENT
		}
		
		/// <summary>
		/// The method that is called when the prediction type is changed.
		/// </summary>
		internal delegate void PredictionTypeChangeHandler(PredictionTypes type);

		/// <summary>
		/// The method that is called when the prediction type is changed.
		/// </summary>
		internal event PredictionTypeChangeHandler OnPredictionTypeChange;
		
		/// <summary>
		/// The input associated with the owning entity. Use this to retrieve client 
		/// input information.
		/// </summary>
		public ksInput Input
		{
			get { return m_input; }
			internal set { m_input = value; }
		}
		
		/// <summary>
		/// Gets or sets the type of prediction being performed on the controlled
		/// object.
		/// </summary>
		public PredictionTypes PredictionType
		{
			get { return m_predictionType; }
			set
			{
				// Only a real change raises OnPredictionTypeChange, so setting the same type again
				// notifies nobody.
				if (m_predictionType != value)
				{
					// The field is stored before handlers run, so a handler reading PredictionType
					// sees the new value.
					m_predictionType = value;
					if (OnPredictionTypeChange != null)
					{
						OnPredictionTypeChange(value);
					}
				}
			}
		}
		
		/// <summary>
		/// The transformation used to manipulate the owning entity.
		/// </summary>
		public ksTransform Transform
		{
			get { return m_transform; }
			internal set { m_transform = value; }
		}
		
		/// <summary>
		/// Gets the two dimensional transformation.
		/// </summary>
		public ksTransform2D Transform2D
		{
			get { return m_transform2D; }
			internal set { m_transform2D = value; }
		}

		/// <summary>
		/// The rigid body data used to manipulate the owning entity.
		/// </summary>
		public ksIRigidBody RigidBody
		{
			get { return m_rigidBody; }
			internal set { m_rigidBody = value; }
		}
		
		/// <summary>
		/// Gets the two dimensional rigid body data.
		/// </summary>
		public ksIRigidBody2D RigidBody2D
		{
			get { return m_rigidBody2D; }
			internal set { m_rigidBody2D = value; }
		}
		
		/// <summary>
		/// The entity that this player controller will control.
		/// </summary>
		public ksIEntity Entity
		{
			get { return m_entity; }
			internal set { m_entity = value; }
		}
		
		/// <summary>
		/// Current timestamp of the simulation.
		/// </summary>
		public ksTime Time
		{
			get { return m_time; }
			internal set { m_time = value; }
		}
		
		/// <summary>
		/// Gets the property map for this entity.
		/// </summary>
		/// <value>The property map.</value>
		public ksPropertyMap Properties
		{
			// This reads through m_entity and throws if Entity has not been assigned yet.
			get { return m_entity.Properties; }
		}
		
		/// <summary>
		/// Gets the entity physics interface. 
		/// </summary>
		public ksIPhysics Physics
		{
			get { return m_physics; }
			internal set { m_physics = value; }
		}

		/// <summary>
		/// The input.
		/// </summary>
		private ksInput m_input;

		/// <summary>
		/// The transform.
		/// </summary>
		private ksTransform m_transform;

		/// <summary>
		/// The two dimensional transform.
		/// </summary>
		private ksTransform2D m_transform2D;

		/// <summary>
		/// The rigid body.
		/// </summary>
		private ksIRigidBody m_rigidBody;

		/// <summary>
		/// The two dimensional rigid body.
		/// </summary>
		private ksIRigidBody2D m_rigidBody2D;

		/// <summary>
		/// The controlled entity.
		/// </summary>
		private ksIEntity m_entity;

		/// <summary>
		/// The simulation time.
		/// </summary>
		private ksTime m_time;

		/// <summary>
		/// The physics interface.
		/// </summary>
		private ksIPhysics m_physics;

		/// <summary>
		/// The prediction type.
		/// </summary>
		private PredictionTypes m_predictionType = PredictionTypes.CONVERGE;

		/// <summary>
		/// Initializes a new instance of the <see cref="ksPlayerController"/> class
		/// with rigid body data shared by the transforms and rigid bodies.
		/// </summary>
		public ksPlayerController()
		{
			// One ksRigidBodyData backs the 3D body, the 2D body and both transforms, so a change
			// made through any one of them shows in the others.
			ksRigidBodyData rigidBodyData = new ksRigidBodyData();
			// The shared data object itself serves as the 3D rigid body, with no wrapper around
			// it.
			m_rigidBody = rigidBodyData;
			m_rigidBody2D = new ksRigidBody2D(rigidBodyData);
			m_transform = new ksTransform(rigidBodyData);
			m_transform2D = new ksTransform2D(rigidBodyData);
		}
		
		/// <summary>
		/// The type of this controller.
		/// </summary>
		public abstract uint Type
		{
			get;
		}
		
		/// <summary>
		/// Gets the predictor parameters.
		/// </summary>
		/// <returns>The predictor parameters.</returns>
		public virtual object GetPredictorParams()
		{
			// Returning null means this controller supplies no predictor parameters.
			return null;
		}
		
		/// <summary>
		/// Registers the inputs the player controller needs.
		/// </summary>
		/// <param name="registrar">Registrar.</param>
		public abstract void RegisterInputs(ksInputRegistrar registrar);

		/// <summary>
		/// Invoked when the controller is first initialized.
		/// </summary>
		public abstract void Initialize();
		
		/// <summary>
		/// Update simulation by the deltatime in the time parameter.
		/// </summary>
		public abstract void Update();
	}
}
