/*
 * Predicts a player entity by running its controller directly on the rigid body on each client
 * tick, then copying the result into the client state and smoothed properties. Server frames are
 * ignored. On the first Update the rigid body is seeded from the client state; after that the
 * rigid body carries state between ticks.
 */
using System.Collections.Generic;

namespace VALSANO.Reactor.Client
{

/**
 * This predictor is best for physics engines that can report the
 * collision state (position and velocity) at any arbitrary delta time.
 */

class ClientInputPredictor : IPredictor
{
    private ksBaseEntity m_entity;
    private ksRigidBodyData m_rigidBody;

    public bool ForceServerFrames
    {
        get
        {
            return false;
        }
    }

    public bool IsIdle
    {
        get
        {
            return false;
        }
    }

    /// <summary>
    /// Only the ids from AddProperty are kept; each Update copies the controller value for these
    /// ids into clientProperties.
    /// </summary>
    private List<uint> m_smoothedPropertyIds = new List<uint>();

    public ClientInputPredictor(ksBaseEntity entity)
    {
        m_entity = entity;
    }

    public void AddProperty(uint propertyId, ksMultiType value, SmoothingData smoothingData)
    {
        m_smoothedPropertyIds.Add(propertyId);
    }

    // irrelevant for this predictor
    public void OnServerFrame(ServerFrame frame) {}

    public void Update(PhysicsState clientState, Dictionary<uint, ksMultiType> clientProperties, float deltaTime)
    {
        // Seeding happens once; later ticks take position and the rest from the rigid body, not
        // from clientState.
        if (m_rigidBody == null)
        {
            m_rigidBody = (ksRigidBodyData)m_entity.PlayerController.RigidBody;
            m_rigidBody.Position = clientState.Position;
            m_rigidBody.Velocity = clientState.Velocity;
            m_rigidBody.Rotation = clientState.Rotation;
            m_rigidBody.AngularVelocity = clientState.AngularVelocity;
            m_rigidBody.Scale = clientState.Scale;
        }
        // A zero or negative deltaTime leaves clientState and clientProperties as they were.
        if (deltaTime > 0)
        {
            // Controller values are turned on only while the controller updates, then turned off
            // before the results are read back.
            m_entity.Properties.UseControllerValues = true;

            PredictorUtils.UpdateController(m_entity, deltaTime);

            m_entity.Properties.UseControllerValues = false;
            clientState.Position = m_rigidBody.Position;
            clientState.Rotation = m_rigidBody.Rotation;
            clientState.Scale = m_rigidBody.Scale;
            clientState.Velocity = m_rigidBody.Velocity;
            clientState.AngularVelocity = m_rigidBody.AngularVelocity;

            foreach (uint propertyId in m_smoothedPropertyIds)
            {
                clientProperties[propertyId] = m_entity.Properties.GetControllerValue(propertyId);
            }
        }
    }

    // irrelevant for this predictor
    public void Update(Dictionary<uint, ksMultiType> clientProperties, float deltaTime) {}
}}
