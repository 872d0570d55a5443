/*
 * Writes button and axis changes into one shared ksInput and flags each registered
 * ksInputRegistrar that listens to the changed control. Registrars are added once and start with
 * StateDirty cleared; this class sets the flag but never clears it after registration.
 */
using System.Collections.Generic;

namespace VALSANO.Reactor.Client
{
    /// <summary>
    /// Class which manages a state change broadcast system for input,
    /// allowing us to funnel input through an interpreter.
    /// </summary>
    internal class InputMarshaller
    {
        public InputMarshaller(ksInput input)
        {
            m_input = input;
        }

        public void AddRegistrar(ksInputRegistrar registrar)
        {
            if (!m_registrars.Contains(registrar))
            {
                // Clearing on add keeps earlier input changes from showing as pending for a new
                // registrar.
                registrar.StateDirty = false;
                m_registrars.Add(registrar);
            }
        }

        public void RemoveRegistrar(ksInputRegistrar registrar)
        {
            m_registrars.Remove(registrar);
        }

        public void SetButton(uint button, bool down)
        {
            // When ksInput.SetButton returns false, no registrar is flagged.
            if (!m_input.SetButton(button, down))
            {
                return;
            }

            for (int i = 0; i < m_registrars.Count; i++)
            {
                if (m_registrars[i].IsButtonRegistered(button))
                {
                    m_registrars[i].StateDirty = true;
                }
            }
        }

        public void SetAxis(uint axis, float value)
        {
            if (!m_input.SetAxis(axis, value))
            {
                return;
            }

            for (int i = 0; i < m_registrars.Count; i++)
            {
                // Only registrars that registered this axis are flagged; the rest keep whatever
                // flag they already had.
                if (m_registrars[i].IsAxisRegistered(axis))
                {
                    m_registrars[i].StateDirty = true;
                }
            }
        }

        private ksInput m_input;
        private List<ksInputRegistrar> m_registrars = new List<ksInputRegistrar>();
    }
}
