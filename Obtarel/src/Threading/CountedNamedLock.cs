using System;
using System.Collections.Concurrent;
using System.Threading;
using Obtarel.Extensions;

namespace Obtarel.Threading
{
	/// <summary>
	/// Hands out one monitor per key and drops a key's entry once no thread holds or waits for it,
	/// so the dictionary does not grow with every key ever used.
	/// </summary>
	public class CountedNamedLock<Tkey>
	{
		/// <summary>
		/// Static, so every instance with the same Tkey shares these locks; two instances lock each
		/// other out on equal keys.
		/// </summary>
		private static readonly ConcurrentDictionary<Tkey, CountedLock> _locks = new ConcurrentDictionary<Tkey, CountedLock>();

		public LockToken Acquire(Tkey key)
		{
			CountedLock countedLock;
			SpinWait spinWait = new SpinWait();

			do
			{
				countedLock = _locks.GetOrAdd(key, (i) => new CountedLock(i));
				// The count is raised before the dictionary check so a releasing thread that sees
				// zero cannot remove an entry this thread is about to use.
				bool live = countedLock.Increment() > 0;

				// check/wait to ensure lock is same as in _locks (so we are sure lock is same as in dictionary)
				// eg number of locks is maximized by compilator, process is interrupted and thread is waiting to run (so nobody has control) and countedLock is still in '_locks'
				// meanwhil other thread releases countedLock and removes it from '_locks'
				// this 'mid' thread wakes up, increment countedLock (but countedLock is already released). 
				// countedLock is unlocked at this point and someone else getsOrAdds the (CountedLock) into '_locks'.
				// by double checking/waiting for correct (CountedLock) will eliminate deadlocks this way.

				// also.
				// http://stackoverflow.com/questions/21411185/why-is-interlocked-increment-in-c-sharp-faster-than-eg-i
				if (live && countedLock == _locks.GetOrDefault(key))
				{
					break;
				}
				else // some other thread is changing _locks (removing/adding) that is why '_locks' does not contain this instance
				{    // so we are in a loop until lock is free and not removed from '_locks', so we can use it safely.
					// Undo the increment on an instance that was removed, then retry until the one
					// in the dictionary is pinned.
					countedLock.Decrement();
					spinWait.SpinOnce();
				}
				// this whole block works as multithread-safe way to get lock for requested 'key'
			} while (true);

			// Entered only after the count is raised, so the count covers waiting threads as well
			// as the holder.
			Monitor.Enter(countedLock);
			return new LockToken(countedLock, this);
		}

		private void Release(CountedLock countedLock)
		{
			// unlock ASAP
			Monitor.Exit(countedLock);

			// if no thread waits for that lock, remove it
			if (countedLock.Decrement() <= 0 && countedLock.TryRetire())
			{
				// Removes by key only; the entry is retired first, so no thread can take it
				// any more and no later entry exists under the same key yet.
				_locks.TryRemove(countedLock.Key, out countedLock);
			}
		}

		internal class CountedLock
		{
			private int _count;
			private readonly Tkey _key;
			public Tkey Key { get { return _key; } }

			public CountedLock(Tkey key)
			{
				_key = key;
			}

			public int Increment()
			{
				return Interlocked.Increment(ref _count);
			}

			public int Decrement()
			{
				return Interlocked.Decrement(ref _count);
			}

			public bool TryRetire()
			{
				return Interlocked.CompareExchange(ref _count, int.MinValue, 0) == 0;
			}
		}

		public class LockToken : IDisposable
		{
			private readonly CountedLock _lock;
			private readonly CountedNamedLock<Tkey> _parent;
			private volatile bool _disposed;

			internal LockToken(CountedLock lck, CountedNamedLock<Tkey> parent)
			{
				_lock = lck;
				_parent = parent;
			}

			/// <summary>
			/// Second and later calls do nothing, so the count is decremented once per token.
			/// </summary>
			public void Dispose()
			{
				if (_disposed)
				{
					return;
				}

				_parent.Release(_lock);
				_disposed = true;
				GC.SuppressFinalize(this);
			}
		}
	}
}
