using System;
using System.Collections;
using System.Collections.Generic;

namespace VALSANO.Reactor.Client
{
	/// <summary>
	/// Runs coroutines one step per UpdateCoroutines call. A coroutine that yields an IEnumerator
	/// runs it as a nested coroutine and resumes when it ends; any other yielded value waits for
	/// the next update.
	/// </summary>
	internal class ksCoroutineManager
	{
		private ksTime m_time;
		private List<Stack<IEnumerator>> m_coroutines = new List<Stack<IEnumerator>>();

		public void Initialize(ksTime time)
		{
			m_time = time;
		}

		public void Start(IEnumerator coroutine)
		{
			if (coroutine != null)
			{
				Stack<IEnumerator> stack = new Stack<IEnumerator>();
				stack.Push(coroutine);
				m_coroutines.Add(stack);
			}
		}

		public void UpdateCoroutines()
		{
			// Coroutines started during this update wait for the next one.
			int count = m_coroutines.Count;
			for (int i = 0; i < count; i++)
			{
				Stack<IEnumerator> stack = m_coroutines[i];
				try
				{
					while (stack.Count > 0)
					{
						IEnumerator top = stack.Peek();
						if (!top.MoveNext())
						{
							stack.Pop();
							continue;
						}
						IEnumerator nested = top.Current as IEnumerator;
						if (nested == null)
						{
							break;
						}
						stack.Push(nested);
					}
				}
				catch (Exception e)
				{
					ksLog.Error(this, "Coroutine failed", e);
					stack.Clear();
				}
			}
			m_coroutines.RemoveAll(stack => stack.Count == 0);
		}
	}
}
