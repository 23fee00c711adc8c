/*
 * A read-only view of part of a byte array that copies nothing: the struct stores the array, an
 * offset and a length, and the indexer adds the offset to each index. The enumerator is a class
 * that walks the view from 0 to Length - 1 through that indexer, and it holds its own copy of the
 * struct.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.CompilerServices;

namespace Obtarel.Collections
{
    public struct BufferSegment : IIndexable<byte>
    {
        private readonly byte[] _src;
        private readonly int _offset;
        private readonly int _length;

        public BufferSegment(byte[] source, int offset, int length)
        {
            // Only negativity is checked here. offset + length is not compared with source.Length,
            // so a range past the end of the array fails only when a byte is read.
            source.ThrowIfNull("source");
            if (offset < 0)
                throw new ArgumentOutOfRangeException("offset", "offset cannot be negative");
            if (length < 0)
                throw new ArgumentOutOfRangeException("length", "length cannot be negative");

            _src = source;
            _offset = offset;
            _length = length;
        }

        public byte this[int index]
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _src[_offset + index]; }
        }

        public int Length
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return _length; }
        }

        public IEnumerator<byte> GetEnumerator()
        {
            return new BufferSegmentEnumerator(this);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return new BufferSegmentEnumerator(this);
        }
    }

    public class BufferSegmentEnumerator : IEnumerator<byte>
    {
        /// <summary>
        /// Because BufferSegment is a struct, this is a copy of the array reference, offset and
        /// length taken at construction.
        /// </summary>
        private readonly BufferSegment _indexable;
        private readonly int _initialLength;

        /// <summary>
        /// -1 is the position before the first element, so the first MoveNext lands on index 0.
        /// </summary>
        private int _index = -1;

        public BufferSegmentEnumerator(BufferSegment segment)
        {
            _indexable = segment;
            _initialLength = segment.Length;
        }

        public byte Current
        {
            get { return _indexable[_index]; }
        }

        object IEnumerator.Current
        {
            get { return _indexable[_index]; }
        }

        public bool MoveNext()
        {
            if (_indexable.Length != _initialLength)
                throw new InvalidOperationException("The collection was modified after the enumerator was created.");

            // With Length 3, MoveNext returns true for indices 0, 1 and 2, then false when the
            // index reaches 3.
            ++_index;
            return _index < _indexable.Length;
        }

        public void Reset()
        {
            if (_indexable.Length != _initialLength)
                throw new InvalidOperationException("The collection was modified after the enumerator was created.");

            // Resetting goes back to before the first element, so the next MoveNext starts again
            // at index 0.
            _index = -1;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            GC.SuppressFinalize(this);
        }
    }
}
