/*
 * A growable list that keeps its items in fixed-size blocks. Add appends to an open List<T>; when
 * that list reaches the block size it is copied to an array, stored in _chunks, and replaced with
 * an empty list. The indexer treats a block number equal to _chunks.Count as the open list. The
 * default block size is picked so that each sealed block holds about 131,072 bytes of elements.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Collections;
using System.Linq;

namespace Obtarel.Collections
{
    public class BigList<T> : IIndexable<T>
    {
        private readonly List<T[]> _chunks = new List<T[]>();
        /// <summary>
        /// Open, partly filled block; between calls it always holds fewer than _blockSize items.
        /// </summary>
        private List<T> _lastChunk = new List<T>();

        private readonly int _blockSize;
        /// <summary>
        /// Total count across the sealed blocks and the open list. It is the only bound the indexer
        /// checks.
        /// </summary>
        private volatile int _length;

        public BigList(int blockSize)
        {
            // The indexer divides by this value, so a block size of 0 makes every index access
            // throw DivideByZeroException.
            _blockSize = blockSize;
        }

        public BigList()
            : this(GetLargeHeapSizeForT())
        {

        }

        private static int GetLargeHeapSizeForT()
        {
            var LOH_THRESHOLD = 131072;
            // A reference type counts as one reference (IntPtr.Size); a value type uses its
            // marshalled size. For int this gives 131072 / 4 = 32,768 elements per block.
            var sizeOfT = typeof (T).IsClass ? IntPtr.Size : Marshal.SizeOf(typeof (T));
            return (int) Math.Ceiling((double) LOH_THRESHOLD/(double) sizeOfT);
        }

        public T this[int index]
        {
            get
            {
                if (index < 0 || index >= _length)
                    throw new ArgumentOutOfRangeException("index out of bounds (requested {0}, but length was {1} items in {2} blocks)".FormatWith(index, _length, _chunks.Count));

                // Example with block size 4 and two sealed blocks: index 9 is block 2, element 1,
                // and block 2 equals _chunks.Count, so it is read from _lastChunk.
                var block = index/_blockSize;
                var element = index%_blockSize;
                if (block == _chunks.Count)
                    return _lastChunk[element];

                return _chunks[block][element];
            }
            set
            {
                if (index < 0 || index >= _length)
                    throw new ArgumentOutOfRangeException("index out of bounds (requested {0}, but length was {1} items in {2} blocks)".FormatWith(index, _length, _chunks.Count));

                var block = index/_blockSize;
                var element = index%_blockSize;
                if (block == _chunks.Count)
                {
                    _lastChunk[element] = value;
                    return;
                }
                _chunks[block][element] = value;
            }
        }

        public int Length
        {
            get { return _length; }
        }

        public void Add(T item)
        {
            // The count rises before the item is stored.
            _length++;
            _lastChunk.Add(item);

            // With block size 4, the fourth Add seals the block, so _lastChunk never stays full.
            if (_lastChunk.Count == _blockSize)
            {
                _chunks.Add(_lastChunk.ToArray());
                _lastChunk = new List<T>();
            }
        }

        public void Clear()
        {
            _chunks.Clear();
            // A new list is allocated instead of clearing the old one.
            _lastChunk = new List<T>();
            _length = 0;
        }

        #region IEnumerable<T> Members

        public IEnumerator<T> GetEnumerator()
        {
            // Items come out in insertion order: first the sealed blocks, then the open list.
            for (int chunkId = 0; chunkId < _chunks.Count; chunkId++)
            {
                var chunk = _chunks[chunkId];
                for (int i = 0; i < chunk.Length; i++)
                {
                    yield return chunk[i];
                }
            }
            for (int i = 0; i < _lastChunk.Count; i++)
            {
                yield return _lastChunk[i];
            }
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion
    }
}
