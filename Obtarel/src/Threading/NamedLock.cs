/*
 * Hands out one Monitor lock object per key, shared by every instance because the dictionary is
 * static. Acquire blocks until the key's lock is free, and Dispose on the returned token releases
 * it. Lock objects stay in the dictionary once created.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Obtarel.Threading
{
	public class NamedLock<Tkey>
	{
		private static readonly ConcurrentDictionary<Tkey, object> _locks = new ConcurrentDictionary<Tkey, object>();
	
		public LockToken Acquire(Tkey key)
		{
			object lckobj = _locks.GetOrAdd(key, (i) => new object());
			Monitor.Enter(lckobj);
			return new LockToken(lckobj, this);
		}

		private void Release(object lockObj)
		{
			// unlock ASAP
			Monitor.Exit(lockObj);
		}

		public struct LockToken : IDisposable
		{
			private readonly object _lckobj;
			private readonly NamedLock<Tkey> _parent;

			internal LockToken(object lckobj, NamedLock<Tkey> parent)
			{
				_lckobj = lckobj;
				_parent = parent;
			}

			public void Dispose()
			{
				_parent.Release(_lckobj);
			}
		}
	}
}
