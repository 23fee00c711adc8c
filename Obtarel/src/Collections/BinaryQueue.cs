/*
 * Stores a FIFO of bytes in a list of fixed-size chunks, writing at offset _head of the last chunk
 * and reading at offset _tail of the first. Enqueue fills the last chunk and appends a new one
 * when it is full. Dequeue and Skip read forward and release a chunk only once it has been fully
 * read and more data is wanted. Released slots are set to null, and the list is compacted now and
 * then so chunk indices stay small. Public members that touch several fields take _lock, while the
 * nested view reads the same fields without it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Obtarel.Pooling;

namespace Obtarel.Collections {
    /// <summary>
    /// Simple bytes-only implementation of queue.
    /// An alternative implementation of List&lt;byte&gt; or Queue&lt;byte&gt;, which is more performant for this special case,
    /// because it uses underling arrays of bytes internally, and avoids items boxing: bytes are stored right into
    /// underlying arrays. The implementation uses a set of fix-sized arrays (chunks) which are reused / polled by BufferPool.
    /// This way we can reduce amount of relatively expensive memory allocations to minimum.
    /// </summary>
    [CLSCompliant(false)]
    public class BinaryQueue : IIndexable<byte> {
        private readonly object _lock = new object();

        /// <summary>
        /// Used by the second trim rule in UnsafeSkipFirstChunk: past this list size, compaction
        /// waits until over half the slots are released.
        /// </summary>
        private const int MinNumChunksTrimThreshold = 256;
        private const int DefaultBlockSize = 16 * 1024;

        private readonly int _blockSize;

        /// <summary>
        /// Index into _chunks of the chunk being read; slots below it are null once released.
        /// </summary>
        private volatile int _firstChunkIdx; // dequeue goes from this block

        /// <summary>
        /// Write offset inside the last chunk; always equals _blockSize minus _remainingCapacity
        /// once a chunk exists.
        /// </summary>
        private volatile int _head;
        /// <summary>
        /// Read offset inside the first chunk; reaching _blockSize means that chunk is fully
        /// consumed but not yet released.
        /// </summary>
        private volatile int _tail;
        private volatile int _count;
        /// <summary>
        /// Free bytes left in the last chunk; starts at 0 so the first enqueue allocates a chunk.
        /// </summary>
        private volatile int _remainingCapacity;

        private readonly Func<int, byte[]> _allocateChunk;
        private readonly Action<byte[]> _releaseChunk;

        private List<byte[]> _chunks = new List<byte[]>();
        /// <summary>
        /// Starts at -1 so the first UnsafeAllocateNextChunk makes it 0, matching the first list
        /// slot.
        /// </summary>
        private volatile int _lastChunkIdx = -1; // enqueue goes to this block

        private readonly BinaryQueueIndexableView _nonLockingIndexableView;

        /// <summary>
        /// Chunks for 128k, 32k and 16k block sizes come from and return to the matching
        /// BufferPool; any other size gets plain new arrays, and releasing them does nothing.
        /// </summary>
        public BinaryQueue(int blockSize = DefaultBlockSize) {
            if ( blockSize < 8 ) {
                throw new ArgumentOutOfRangeException("block size cannot be smaller than 32 (default is 16384)");
            }
            _blockSize = blockSize;
            _nonLockingIndexableView = new BinaryQueueIndexableView(this);

            if ( blockSize == 128 * 1024 ) {
                _allocateChunk = _ => BufferPool.Size128k.Allocate();
                _releaseChunk = BufferPool.Size128k.Free;
            } else if ( blockSize == 32 * 1024 ) {
                _allocateChunk = _ => BufferPool.Size32k.Allocate();
                _releaseChunk = BufferPool.Size32k.Free;
            } else if ( blockSize == DefaultBlockSize ) {
                _allocateChunk = _ => BufferPool.Size16k.Allocate();
                _releaseChunk = BufferPool.Size16k.Free;
            } else {
                _allocateChunk = DummyAllocate;
                _releaseChunk = DummyRelease;
            }
        }

        #region Size

        public int RemainingCapacity {
            get { return _remainingCapacity; }
        }

        public int Count {
            get { return _count; }
        }

        public int Length {
            get { return Count; }
        }

        public int BlockSize {
            get { return _blockSize; }
        }

        /// <summary>
        /// Counts from the first unreleased chunk to the write chunk, so a new or cleared queue
        /// reports 0.
        /// </summary>
        public int NumberOfChunksInUse {
            get {
                lock ( _lock ) {
                    return _lastChunkIdx - _firstChunkIdx + 1;
                }
            }
        }
        /// <summary>
        /// Includes null slots of released chunks that have not yet been trimmed away.
        /// </summary>
        public int NumberOfChunksAllocated {
            get {
                lock ( _lock ) {
                    return _chunks.Count;
                }
            }
        }

        #endregion

        #region Enqueue

        /// <summary>
        /// A full or missing write chunk is replaced before the byte is stored, so UnsafeEnqueue
        /// can assume there is space.
        /// </summary>
        public void Enqueue(byte b) {
            lock ( _lock ) {
                if ( _remainingCapacity == 0 ) {
                    UnsafeAllocateNextChunk();
                }
                UnsafeEnqueue(b);
            }
        }

        public void Enqueue(byte[] items) {
            Enqueue(items, 0, items.Length);
        }
        /// <summary>
        /// Copies in pieces no larger than the space left in the current chunk. Example with block
        /// size 16384 and 100 bytes free: adding 300 bytes copies 100, allocates a chunk, then
        /// copies 200, leaving _head at 200.
        /// </summary>
        public void Enqueue(byte[] items, int startIdx, int itemsToAdd) {
            lock ( _lock ) {
                while ( itemsToAdd > 0 ) {
                    if ( _remainingCapacity == 0 ) {
                        UnsafeAllocateNextChunk();
                    }
                    int copyLength = Min(itemsToAdd, _remainingCapacity);

                    Array.Copy(items, startIdx, _chunks[_lastChunkIdx], _head, copyLength);

                    startIdx += copyLength;
                    itemsToAdd -= copyLength;

                    _head += copyLength;
                    _count += copyLength;
                    _remainingCapacity -= copyLength;
                }
            }
        }

        private static int Min(int a, int b) {
            return a < b ? a : b;
        }

        /// <summary>
        /// Only called when the current chunk is full or none exists, so moving to a fresh chunk
        /// resets the write offset and capacity.
        /// </summary>
        private void UnsafeAllocateNextChunk() {
            var newChunk = _allocateChunk(_blockSize);
            _chunks.Add(newChunk);

            _head = 0;
            _lastChunkIdx++;
            _remainingCapacity = _blockSize;
        }

        /// <summary>
        /// Releases the fully read first chunk, nulls its slot so Clear will not release it a
        /// second time, and resets the read offset for the next chunk.
        /// </summary>
        private void UnsafeSkipFirstChunk() {
            var firstChunk = _chunks[_firstChunkIdx];

            _chunks[_firstChunkIdx] = null;
            _releaseChunk(firstChunk);

            _firstChunkIdx++;
            _tail = 0;

            // trim list if number of elements gone over threshold (optimization)
            var shouldTrim =
                ( _chunks.Count >= 10 && _firstChunkIdx > 3 * 0.25 * _chunks.Count ) ||
                ( _chunks.Count > MinNumChunksTrimThreshold && _firstChunkIdx > 0.5 * _chunks.Count );

            // Example: with 10 slots the first rule fires once _firstChunkIdx reaches 8 (above
            // 7.5); with 300 slots the second rule fires at 151.
            if ( shouldTrim ) {
                UnsafeTrimExcess();
            }
        }

        /// <summary>
        /// Moves the live chunks to the front of the list and shifts both indices down by
        /// _firstChunkIdx, so the indexer's chunk arithmetic still holds. A new list sized
        /// numUsedChunks + 2 is built when the old capacity is either far larger than needed or
        /// nearly all used; otherwise entries are moved in place and the leftover slots removed.
        /// </summary>
        private void UnsafeTrimExcess() {
            int numUsedChunks = _lastChunkIdx - _firstChunkIdx + 1;
            bool shouldReallocateList =
                ( _chunks.Capacity > 32 && numUsedChunks < 16 ) ||
                ( numUsedChunks + 2 >= _chunks.Capacity );

            if ( shouldReallocateList ) {
                var newChunks = new List<byte[]>(numUsedChunks + 2);
                for ( int i = 0; i < numUsedChunks; i++ ) {
                    newChunks.Add(_chunks[i + _firstChunkIdx]);
                }
                _chunks = newChunks;
            } else {
                for ( int i = 0; i < numUsedChunks; i++ ) {
                    _chunks[i] = _chunks[i + _firstChunkIdx];
                }
                _chunks.RemoveRange(numUsedChunks, _chunks.Count - numUsedChunks);
            }

            _lastChunkIdx -= _firstChunkIdx;
            _firstChunkIdx = 0;
        }

        /// <summary>
        /// Caller must have ensured _remainingCapacity is above 0.
        /// </summary>
        private void UnsafeEnqueue(byte b) {
            _chunks[_lastChunkIdx][_head] = b;

            _head++;
            _count++;
            _remainingCapacity--;
        }

        #endregion

        #region Dequeue

        /// <summary>
        /// Caller must have checked _count and moved past a fully read chunk; _remainingCapacity is
        /// untouched because reads never free space in the write chunk.
        /// </summary>
        private byte UnsafeDequeue() {
            var b = _chunks[_firstChunkIdx][_tail];

            _tail++;
            _count--;

            return b;
        }

        /// <summary>
        /// The first chunk is released lazily here, only when its last byte has been read and
        /// another byte is wanted.
        /// </summary>
        public byte Dequeue() {
            lock ( _lock ) {
                if ( _count == 0 ) {
                    throw new ArgumentOutOfRangeException("Trying to dequeue single byte, but count is 0");
                }
                if ( _tail == _blockSize ) {
                    UnsafeSkipFirstChunk();
                }

                return UnsafeDequeue();
            }
        }

        /// <summary>
        /// Copies chunk by chunk; a request of 0 returns an empty array. The count check up front
        /// means a next chunk exists whenever the read chunk runs out, so the continue after
        /// UnsafeSkipFirstChunk always finds data.
        /// </summary>
        public byte[] Dequeue(int numItemsToReturn) {
            lock ( _lock ) {
                if ( _count < numItemsToReturn ) {
                    throw new ArgumentOutOfRangeException("Tried to dequeue " + numItemsToReturn + " items, but count is " + _count);
                }

                byte[] res = new byte[numItemsToReturn];
                int resIdx = 0;
                while ( numItemsToReturn > 0 ) {
                    int itemsLeftInTail = _blockSize - _tail;

                    if ( itemsLeftInTail == 0 ) {
                        UnsafeSkipFirstChunk();
                        continue;
                    }

                    int copyLength = Min(numItemsToReturn, itemsLeftInTail);

                    Array.Copy(_chunks[_firstChunkIdx], _tail, res, resIdx, copyLength);

                    numItemsToReturn -= copyLength;
                    resIdx += copyLength;

                    _tail += copyLength;
                    _count -= copyLength;
                }
                return res;
            }
        }

        /// <summary>
        /// The lock is reentrant, so Dequeue taking it again does not block, and Count cannot
        /// change between being read and being dequeued.
        /// </summary>
        public byte[] DequeueAll() {
            lock ( _lock ) {
                return Dequeue(Count);
            }
        }

        /// <summary>
        /// Same walk as Dequeue(int) but only advances _tail and _count, releasing chunks it moves
        /// past without copying anything.
        /// </summary>
        public void Skip(int numItemsToSkip) {
            lock ( _lock ) {
                if ( _count < numItemsToSkip ) {
                    throw new ArgumentOutOfRangeException("Tried to skip " + numItemsToSkip + " items, but count is " + _count);
                }

                while ( numItemsToSkip > 0 ) {
                    int itemsLeftInTail = _blockSize - _tail;
                    if ( itemsLeftInTail == 0 ) {
                        UnsafeSkipFirstChunk();
                        continue;
                    }

                    int copyLength = Min(numItemsToSkip, itemsLeftInTail);

                    numItemsToSkip -= copyLength;

                    _tail += copyLength;
                    _count -= copyLength;
                }
            }
        }

        #endregion

        #region Get

        /// <summary>
        /// Maps a logical index to a chunk by first adding _tail. Example with block size 16384:
        /// _tail 16000 and index 500 give 16500, that is chunk _firstChunkIdx + 1 at offset 116.
        /// </summary>
        public byte this[int index] {
            get {
                lock ( _lock ) {
                    if ( index >= _count ) {
                        throw new ArgumentOutOfRangeException("Tried to get the item at index " + index + ", but current count is " + _count);
                    }
                    index += _tail;
                    int chunkIdx = ( index / _blockSize ) + _firstChunkIdx;
                    int idxWithinChunk = index % _blockSize;
                    return _chunks[chunkIdx][idxWithinChunk];
                }
            }
        }

        #endregion

        #region Other methods

        /// <summary>
        /// Skips null slots, which hold chunks already released by UnsafeSkipFirstChunk, then
        /// resets every index to the state of a new queue.
        /// </summary>
        public void Clear() {
            lock ( _lock ) {
                foreach ( var c in _chunks ) {
                    if ( c != null ) {
                        _releaseChunk(c);
                    }
                }

                _chunks.Clear();
                _firstChunkIdx = 0;
                _lastChunkIdx = -1;

                _count = _remainingCapacity = _tail = _head = 0;
            }
        }

        public IEnumerator<byte> GetEnumerator() {
            return new IndexableEnumerator<byte>(this);
        }
        IEnumerator IEnumerable.GetEnumerator() {
            return new IndexableEnumerator<byte>(this);
        }

        /// <summary>
        /// Returns the single view created in the constructor, not a new one per call.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public BinaryQueueIndexableView GetNonLockingIndexableView() {
            return _nonLockingIndexableView;
        }

        /// <summary>
        /// Used for block sizes that have no matching pool.
        /// </summary>
        private static Func<int, byte[]> DummyAllocate = capacity => new byte[capacity];
        private static Action<byte[]> DummyRelease = chunk => { };

        #endregion


        #region Nested class

        /// <summary>
        /// Uses the same index arithmetic as the outer indexer but takes no lock and checks no
        /// bounds, so its reads are only consistent while nothing else changes the queue.
        /// </summary>
        public class BinaryQueueIndexableView : IIndexable<byte> {
            private readonly BinaryQueue _parent;

            public BinaryQueueIndexableView(BinaryQueue parent) {
                _parent = parent;
            }

            public byte this[int index] {
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                get {
                    index += _parent._tail;
                    int chunkIdx = ( index / _parent._blockSize ) + _parent._firstChunkIdx;
                    int idxWithinChunk = index % _parent._blockSize;
                    return _parent._chunks[chunkIdx][idxWithinChunk];
                }
            }

            public int Length {
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                get { return _parent.Count; }
            }

            public IEnumerator<byte> GetEnumerator() {
                return new IndexableEnumerator<byte>(this);
            }
            IEnumerator IEnumerable.GetEnumerator() {
                return new IndexableEnumerator<byte>(this);
            }
        }

        #endregion
    }
}
