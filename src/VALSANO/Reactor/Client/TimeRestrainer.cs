/*
 * Limits how far the client runs ahead of the server. OnServerUpdate sets the extrapolation to
 * minus the server step, and each client step adds to it. Past slowTime the returned step shrinks,
 * and past maxTime it is zero; the defaults are 0.5 and 1.5.
 */
using System;
using VALSANO.Reactor;
using VALSANO.Reactor.Client;
using UnityEngine;

namespace VALSANO.Reactor.Client {
	class TimeRestrainer : ITimeSynchronizer {
		private float m_extrapolationTime;
		private float m_slowTime;
		private float m_maxTime;
		public float ExtrapolationTime { get { return m_extrapolationTime; } }
		private object m_lock = new object();
		
		public TimeRestrainer(float slowTime, float maxTime) {
			m_slowTime = slowTime;
			m_maxTime = maxTime;
		}
		
		public TimeRestrainer() : this(0.5f, 1.5f) {}
		
		public void Initialize() {
			m_extrapolationTime = 0.0f;
		}
		
		public void OnServerUpdate(float deltaTime) {
			lock(m_lock) {
				m_extrapolationTime = -deltaTime; // Anomalies never stack
			}
		}
		
		public float OnClientUpdate(float deltaTime) {
			if (m_extrapolationTime > m_maxTime) {
				// Symptomatic of overcrowding.  Don't go crazy trying to update the client.
				return 0.0f;
			}

			float extrapolation;
			// ExtrapolationTime might vary across multiple threads
			lock(m_lock) {
				m_extrapolationTime += deltaTime;
			}
			extrapolation = m_extrapolationTime;
			if (extrapolation > m_slowTime) {
				// Slow time drift such that MaxExtrapolation is never exceeded
				deltaTime = AdjustTime(extrapolation) - AdjustTime(extrapolation - deltaTime);
			}
			return deltaTime;
		}
		
		/// <summary>
		/// Maps time past slowTime through s - s²/2 on the normalized range, so the rate falls from
		/// 1 to 0 at maxTime; with the defaults, 0.9 maps to 0.82 and 1.0 to 0.875, so a 0.1 step
		/// becomes 0.055.
		/// </summary>
		private float AdjustTime(float time) {
			if (time < m_slowTime) {
				return time;
			}
			time = Math.Min(time, m_maxTime);
			float slowTimeRange = m_maxTime - m_slowTime;
			float slowTime = (time - m_slowTime) / slowTimeRange;
			slowTime -= 0.5f * slowTime * slowTime;
			return m_slowTime + slowTime * slowTimeRange;
		}
	}
}
