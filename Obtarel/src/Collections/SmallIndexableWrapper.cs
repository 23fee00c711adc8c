/*
 * Exposes a window of a 64-bit sequence through the 32-bit IIndexable interface. Index i reads
 * source[offset + i], and the long offset lets the window begin beyond int range even though its
 * own indices and length are ints.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Obtarel.Collections
{
    public class SmallIndexableWrapper<T> : IIndexable<T>
    {
        private readonly ILargeIndexable<T> _src;
        private readonly long _offset;
        private readonly int _length;

        public SmallIndexableWrapper(ILargeIndexable<T> source, long offset)
        {
            ObjectExt.ThrowIfNull(source, nameof(source));
            if (offset < 0) throw new ArgumentOutOfRangeException(nameof(offset), "offset cannot be negative");

            _src = source;
            _offset = offset;
            var trueLength = source.Length - offset;
            if (trueLength < 0) throw new ArgumentOutOfRangeException("length", "length cannot be negative");
            // Length must fit an int because IIndexable reports it as one. For example, a source
            // of 5,000,000,000 items at offset 1,000,000,000 leaves 4,000,000,000 items, which is
            // above int.MaxValue, so the constructor throws.
            if (int.MaxValue < trueLength) throw new ArgumentOutOfRangeException("length", "length must fit into a 32-bit integer");
            _length = (int)trueLength;
        }

        /// <summary>
        /// Offset and length are taken as given. Only a negative length is checked, and nothing is
        /// compared with the source's length.
        /// </summary>
        public SmallIndexableWrapper(ILargeIndexable<T> source, long offset, int length)
        {
            ObjectExt.ThrowIfNull(source, nameof(source));
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length), "length cannot be negative");

            _src = source;
            _offset = offset;
            _length = length;
        }


        public T this[int index] => _src[_offset + index];
        public int Length => _length;

        public IEnumerator<T> GetEnumerator() => new IndexableEnumerator<T>(this);
        IEnumerator IEnumerable.GetEnumerator() => new IndexableEnumerator<T>(this);
    }
}
