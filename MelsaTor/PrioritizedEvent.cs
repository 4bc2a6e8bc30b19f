/*
 * An event whose handlers run in priority order: higher priorities first, equal priorities in the
 * order they were added.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaTor
{
	public class PrioritizedEvent<T> where T : class
	{
		private List<Pair<int, T>> handlers = new List<Pair<int, T>>();

		public void AddDelegate(T handler, int priority)
		{
			handlers.Add(new Pair<int, T>(priority, handler));
		}

		public void Fire(object[] args)
		{
			foreach (Pair<int, T> handler in handlers.OrderByDescending(h => h.a).ToList())
			{
				((Delegate)(object)handler.b).DynamicInvoke(args);
			}
		}
	}
}
