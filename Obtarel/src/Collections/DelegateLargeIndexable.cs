/*
 * Presents a 64-bit-indexed sequence whose elements and length come from caller-supplied
 * delegates, so nothing is stored and every indexer or Length read calls a delegate again.
 * Enumeration walks this same object through LargeIndexableEnumerator.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Obtarel.Collections
{
    public class DelegateLargeIndexable<T> : ILargeIndexable<T>
    {
        private readonly Func<long> _lengthFunc;
        private readonly Func<long, T> _valueFunc;

        public DelegateLargeIndexable(Func<long, T> valueFunc, Func<long> lengthFunc)
        {
            _lengthFunc = lengthFunc;
            _valueFunc = valueFunc;
        }
        
        /// <summary>
        /// The fixed length is captured in a closure. The negative check runs only after the
        /// chained constructor has stored both delegates.
        /// </summary>
        public DelegateLargeIndexable(Func<long, T> valueFunc, long length) : this(valueFunc, () => length)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length), "length cannot be negative");
        }
        
        public T this[long index] => _valueFunc(index);
        public long Length => _lengthFunc();

        public IEnumerator<T> GetEnumerator() => new LargeIndexableEnumerator<T>(this);
        IEnumerator IEnumerable.GetEnumerator() => new LargeIndexableEnumerator<T>(this);
    }
}
