/*
 * Maps player controller type ids to controller classes and builds controllers by id.
 * RegisterFromAssembly scans an assembly for ksPlayerController subclasses and passes each to
 * Register. Register creates a throwaway instance through the parameterless constructor to read
 * its Type id. Create later builds a fresh instance of the class stored for an id and hands it the
 * ksInput given to the factory.
 */
namespace VALSANO.Reactor.Client
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    internal class PlayerControllerFactory
    {
        ksInput m_input;
        Dictionary<uint, Type> m_typeMap = new Dictionary<uint, Type>();

        public PlayerControllerFactory(ksInput input)
        {
            m_input = input;
        }

        public void RegisterFromAssembly(Assembly assembly)
        {
            // Only subclasses are found; ksPlayerController itself is skipped, and abstract
            // subclasses are refused in Register with a warning.
            IEnumerable<Type> types = from type in assembly.GetTypes() where type.IsSubclassOf(typeof(ksPlayerController)) select type;

            foreach (Type it in types)
            {
                Register(it);
            }
        }

        public bool Register(Type type)
        {
            // Abstract types and types that are not ksPlayerController yield null here and are
            // refused with a warning; Activator.CreateInstance throws if the type has no public
            // parameterless constructor.
            ksPlayerController controller = type.IsAbstract ? null : Activator.CreateInstance(type) as ksPlayerController;

            if (controller == null)
            {
                ksLog.Warning(this, "Unable to create instance of " + type + " to register");
                return false;
            }

            if (controller.Type == 0)
            {
                ksLog.Warning(this, "Unable to register controller with type 0. Type 0 is reserved.");
                return false;
            }
            else if (m_typeMap.ContainsKey(controller.Type))
            {
                ksLog.Warning(this, "Another controller is already registered with type " + controller.Type + ". The first one will be removed.");
            }

            // A duplicate id replaces the earlier class, so the last type registered for an id
            // wins.
            m_typeMap[controller.Type] = type;

            return true;
        }

        /// <summary>
        /// Each call builds a new controller; id 0 gives null silently, and an unregistered id
        /// gives null with a warning.
        /// </summary>
        public ksPlayerController Create(uint type)
        {
            if (type == 0)
            {
                // That's allowed.  Not all entities have player controllers.
                return null;
            }

            if (!m_typeMap.ContainsKey(type))
            {
                ksLog.Warning(this, "No player controller found with type " + type + ". Did you register your player controllers?");
                return null;
            }

            ksPlayerController controller = Activator.CreateInstance(m_typeMap[type]) as ksPlayerController;

            if (controller == null)
            {
                ksLog.Warning(this, "Unable to create player controller of type " + type);
                return controller;
            }

            // Every controller from this factory receives the ksInput the factory was built with.
            controller.Input = m_input;

            return controller;
        }
    }
}
