/*
 * A fixed-length array addressed by ulong and stored as a jagged array of blocks, so no single
 * allocation holds more than one block. The indexer splits an element number into a block and an
 * offset with a shift and a mask, which only works because the block size is a power of two.
 * AsIndexable wraps the same storage behind the int-based IIndexable<T> interface without copying.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace Obtarel.Collections
{
    /// <summary>
    /// Warning: Do not use if you potentially need more than 2,147,411,936 elements, ulong support
    /// is limited! Can easily be fixed if you need all the ulongs, but this should
    /// cover huge majority of cases. :)
    /// </summary>
    [CLSCompliant(false)]
	public class BigArray<T> : IEnumerable<T>
	{
		/// <summary>
		/// 1 &lt;&lt; 18 is 262,144 elements per block. Changing BLOCK_SIZE_LOG2 changes both the
		/// shift and the mask together.
		/// </summary>
		internal const int BLOCK_SIZE = 1 << BLOCK_SIZE_LOG2;
		internal const int BLOCK_SIZE_LOG2 = 18;

		private T[][] _elements;
		private ulong _length;

		public BigArray(ulong size)
		{
            // Example: size 600,000 gives 2 full blocks, which hold 524,288 elements, plus a
            // remainder of 75,712, so there are 3 blocks. Size 0 gives no blocks at all.
            var blocks = (int)(size / BLOCK_SIZE);
            var remainder = size % BLOCK_SIZE;
            if (remainder > 0)
                blocks++;

            _length = size;

			_elements = new T[blocks][];
			for(int i = 0; i < blocks-1; i++)
			{
				_elements[i] = new T[BLOCK_SIZE];
			}

            // The last block is sized to the remainder, or to a full block when size is an exact
            // multiple of BLOCK_SIZE.
            if (blocks > 0)
                _elements[blocks - 1] = new T[remainder > 0 ? remainder : BLOCK_SIZE];
		}

		public ulong Length
		{
			get { return _length; }
		}

		public T this[ulong elementNumber]
		{
			get
			{
                // Example: element 300,000 is in block 1 at index 300,000 - 262,144 = 37,856.
                // Numbers at or beyond Length fail through the inner array's own bounds check, not
                // through a check here.
                var block = (int)(elementNumber >> BLOCK_SIZE_LOG2);
                var index = (int)(elementNumber & (BLOCK_SIZE - 1));

                return _elements[block][index];
			}
			set
			{
                var block = (int)(elementNumber >> BLOCK_SIZE_LOG2);
                var index = (int)(elementNumber & (BLOCK_SIZE - 1));

                _elements[block][index] = value;
			}
		}

		public IEnumerator<T> GetEnumerator()
		{
			// Each element is read through the indexer, so every step repeats the shift and mask.
			for (ulong i = 0; i < _length; i++)
			{
				yield return this[i];
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

        private class BigArrayIndexableWrapper : IIndexable<T>
        {
            private readonly BigArray<T> _array;

            public BigArray<T> Array
            {
                get { return _array; }
            }

            public BigArrayIndexableWrapper(BigArray<T> array)
            {
                _array = array;
            }

            public T this[int index]
            {
                get { return _array[(ulong) index]; }
            }

            public int Length
            {
                // An unchecked cast, so a length above int.MaxValue does not survive the
                // conversion.
                get { return (int) _array.Length; }
            }

            public IEnumerator<T> GetEnumerator()
            {
                return _array.GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return _array.GetEnumerator();
            }
        }

        public IIndexable<T> AsIndexable()
        {
            return new BigArrayIndexableWrapper(this);
        }
    }
}
