/*
 * Gives a window into another 64-bit sequence that starts at an offset, so index i reads
 * source[offset + i]. The window's length is fixed when it is built. The indexer adds the offset
 * and forwards the call without its own bounds check, so range errors come from the source.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Obtarel.Collections
{
    public class OffsetLargeIndexable<T> : ILargeIndexable<T>
    {
        private readonly ILargeIndexable<T> _src;
        private readonly long _offset;
        private readonly long _length;

        public OffsetLargeIndexable(ILargeIndexable<T> source, long offset)
        {
            ObjectExt.ThrowIfNull(source, nameof(source));
            if (offset < 0) throw new ArgumentOutOfRangeException(nameof(offset), "offset cannot be negative");

            // Nested offset views are flattened to read the innermost source directly. For
            // example, a view at offset 5 over a view at offset 3 reads the source at 8 with one
            // indirection. The length still uses the wrapped view's length: a source of 20 gives
            // an inner length of 17 and an outer length of 12.
            if (source is OffsetLargeIndexable<T> other)
            {
                _src = other._src;
                _offset = offset + other._offset;
            }
            else
            {
                _src = source;
                _offset = offset;
            }

            _length = source.Length - offset;
            if (_length < 0) throw new ArgumentOutOfRangeException("length", "length cannot be negative");
        }

        /// <summary>
        /// Offset and length are stored as given, with no flattening and no comparison against the
        /// source's length. Only a negative length is rejected.
        /// </summary>
        public OffsetLargeIndexable(ILargeIndexable<T> source, long offset, long length)
        {
            ObjectExt.ThrowIfNull(source, nameof(source));
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length), "length cannot be negative");

            _src = source;
            _offset = offset;
            _length = length;
        }


        public T this[long index] => _src[_offset + index];
        public long Length => _length;

        public IEnumerator<T> GetEnumerator() => new LargeIndexableEnumerator<T>(this);
        IEnumerator IEnumerable.GetEnumerator() => new LargeIndexableEnumerator<T>(this);
    }
}
