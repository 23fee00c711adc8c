using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Obtarel.Extensions;
using Obtarel.Pooling;

namespace Obtarel.Connections.Ports.TcpServer
{
    /// <summary> Pool of SocketAsyncEventArgs, backed by a BufferSegmentPool </summary>
    internal class SAEAPool : IDisposable
	{
        /// <summary> Pools by buffer size </summary>
        private static readonly ConcurrentDictionary<int, SAEAPool> _pools = new ConcurrentDictionary<int, SAEAPool>();

        /// <summary> Get (or create) an pool for a given buffer size </summary>
        public static SAEAPool GetInstance(int bufferSize)
        {
            // One pool per buffer size, shared process-wide; the keep limit is fixed at 200 for
            // every size.
            return _pools.GetOrAddSafe(_pools, bufferSize, i => new SAEAPool(bufferSize, 200));
        }
	    
		private readonly ConcurrentBag<SocketAsyncEventArgs> _items = new ConcurrentBag<SocketAsyncEventArgs>();
		private readonly BufferSegmentPool _buffers;
        private readonly object          _fullLock = new object();
        private readonly int _itemsToKeep;
        private volatile bool _disposed;

        public SAEAPool(int bufferSize, int itemsToKeep)
		{
		    _buffers = BufferSegmentPool.GetInstance(bufferSize);
		    _itemsToKeep = itemsToKeep;
		}

	    /// <summary> Pop an item out of the pool. </summary>
	    [MethodImpl(MethodImplOptions.AggressiveInlining)]
	    public SocketAsyncEventArgs Pop()
	    {
            if (_disposed) throw new ObjectDisposedException("SAEAPool");
            SocketAsyncEventArgs args;
	        // A pooled args already owns a buffer segment; only an empty bag leads to a new
	        // segment being taken from the shared buffer pool.
	        if (_items.TryTake(out args)) return args;
            return CreateNewArgs();
	    }

        private SocketAsyncEventArgs CreateNewArgs()
        {
            var seg = _buffers.Pop();
            // Each args holds exactly one segment as its buffer (Mono cannot receive into a
            // BufferList); ThrowAway relies on that layout.
            var args = new SocketAsyncEventArgs();
            args.SetBuffer(seg.Array, seg.Offset, seg.Count);
            return args;
        }

        /// <summary> Push an item back into the pool </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Push(SocketAsyncEventArgs item)
        {
            // check if pool is full:
            if (!_disposed && _items.Count < _itemsToKeep)
            {
                _items.Add(item); // return to the pool
            }
            else
            {
                ThrowAway(item); // kill this arg
            }
        }

        private void ThrowAway(SocketAsyncEventArgs item)
        {
            // Detach the segment before returning it, so a discarded args no longer refers to a
            // buffer another user may now hold.
            var seg = new ArraySegment<byte>(item.Buffer, item.Offset, item.Count);
            item.SetBuffer(null, 0, 0);
            _buffers.Push(seg);
        }

        /// <summary> Destroy the pool, allocating any leftover buffer segments back into the master pool </summary>
        public void Dispose()
        {
            if (_disposed) return;
            // Set first so that concurrent Push calls discard their items instead of adding them
            // to a bag being drained.
            _disposed = true;

            // Leaves the shared cache, so the next GetInstance for this size builds a new pool.
            foreach (var pair in _pools)
            {
                SAEAPool removed;
                if (pair.Value == this) _pools.TryRemove(pair.Key, out removed);
            }

            while (!_items.IsEmpty)
            {
                SocketAsyncEventArgs item;
                // A failed take means another thread emptied the bag, so nothing is left to
                // release.
                if (!_items.TryTake(out item)) return;
			    ThrowAway(item);
			}
		}
	}
}
