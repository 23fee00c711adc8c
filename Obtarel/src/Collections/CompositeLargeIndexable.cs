/*
 * Joins several 64-bit sequences end to end into one. Lookup walks the parts in order, and Length
 * sums them on every call, so both cost time linear in the number of parts. The parts enumerable
 * is kept as passed and enumerated again on each access, so a lazy or changing source is
 * re-evaluated every time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Obtarel.Extensions;

namespace Obtarel.Collections
{
    public class CompositeLargeIndexable<T> : ILargeIndexable<T>
    {
        private readonly IEnumerable<ILargeIndexable<T>> _items;

        public CompositeLargeIndexable(IEnumerable<ILargeIndexable<T>> items)
        {
            _items = items;
        }

        public CompositeLargeIndexable(params ILargeIndexable<T>[] items) : this((IEnumerable<ILargeIndexable<T>>)items)
        {
        }

        public T this[long index]
        {
            get
            {
                var start = 0L;
                foreach (var viewChunk in _items)
                {
                    // The index is made relative to each part's start. With parts of length 4 and
                    // 6, index 7 fails the first part (7 is not below 4), start becomes 4, and the
                    // call returns second[3].
                    if (index - start < viewChunk.Length)
                        return viewChunk[index - start];

                    start += viewChunk.Length;
                }
                
                // This is reached only when the index is at or past the total length. The message
                // lists every part's length to show where the bound lies.
                var sizes = _items.Select(s => ObjectExt.FormatWith("(len={0})", s.Length)).StringJoin(',');
                throw new ArgumentOutOfRangeException(nameof(index), ObjectExt.FormatWith("Index ({0}) must be lower than total length ({1}). " +
                                                                     "There are {2} items in this composite collection: {3}. ", index, Length, _items.Count(), sizes));
            }
        }

        public long Length => _items.Sum(i => i.Length);

        public IEnumerator<T> GetEnumerator() => new LargeIndexableEnumerator<T>(this);
        IEnumerator IEnumerable.GetEnumerator() => new LargeIndexableEnumerator<T>(this);
    }
}
