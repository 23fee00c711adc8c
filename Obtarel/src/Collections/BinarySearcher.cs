/*
 * Binary search over sorted data exposed either as IIndexable<T> or as IReadOnlyList<T>, comparing
 * either the elements themselves or a key projected from each element. The shorter overloads fill
 * in the whole range and Comparer.Default, then forward to the full overload of the same family. A
 * hit returns the index of a matching element. A miss returns the bitwise complement of the
 * insertion point, so it is always negative. When the range holds duplicates, any one of the
 * matching indices may be returned.
 */
using System;
using System.Collections.Generic;

namespace Obtarel.Collections
{
    public static class BinarySearcher
    {
        #region IIndexable based version

        public static int IndexOf<T>(IIndexable<T> indexable, T value)
        {
            // Searches the whole collection using the type's default ordering.
            return IndexOf(indexable, value, 0, indexable.Length, Comparer<T>.Default);
        }

        public static int IndexOf<T>(IIndexable<T> indexable, T value, int startIndex, int length)
        {
            return IndexOf(indexable, value, startIndex, length, Comparer<T>.Default);
        }

        public static int IndexOf<T>(IIndexable<T> indexable, T value, int startIndex, int length,
                                     IComparer<T> comparer)
        {
            var array = indexable;
            // Negative arguments are rejected first, naming whichever one is negative.
            if (startIndex < 0 || length < 0)
                throw new ArgumentOutOfRangeException(startIndex < 0 ? "startIndex" : "length");
            // The range must fit inside the data: with Length 10, start 8 and length 3, only 2
            // elements remain, so this throws.
            if (array.Length - startIndex < length)
                throw new ArgumentException();

            // this code more or less copied from .NET source
            int lo = startIndex;
            // hi is an inclusive bound. A length of 0 makes hi = lo - 1, so the loop is skipped
            // and the result is ~startIndex.
            int hi = startIndex + length - 1;
            while (lo <= hi)
            {
                // The midpoint is taken as an offset from lo, so lo + hi is never formed and
                // cannot overflow int.
                var i = lo + ((hi - lo) >> 1);
                // A negative order means the probed element sorts before value, so the search
                // continues to the right.
                int order = comparer.Compare(array[i], value);
                if (order == 0)
                {
                    return i;
                }
                if (order < 0)
                {
                    lo = i + 1;
                }
                else
                {
                    hi = i - 1;
                }
            }

            // Trace for [1, 3, 5] and value 4: i = 1 sees 3 < 4, so lo = 2; then i = 2 sees 5 > 4,
            // so hi = 1; the loop ends with lo = 2 and returns -3. The caller recovers the
            // insertion point as ~(-3) = 2.
            return ~lo;
        }

        // projection versions
        public static int IndexOf<T, Tvalue>(IIndexable<T> indexable, Func<T, Tvalue> projection, Tvalue value)
        {
            // The data must be sorted by the projected key, not by the elements themselves.
            return IndexOf(indexable, projection, value, 0, indexable.Length, Comparer<Tvalue>.Default);
        }

        public static int IndexOf<T, Tvalue>(IIndexable<T> indexable, Func<T, Tvalue> projection, Tvalue value,
                                             int startIndex, int length)
        {
            return IndexOf(indexable, projection, value, startIndex, length, Comparer<Tvalue>.Default);
        }

        public static int IndexOf<T, Tvalue>(IIndexable<T> indexable, Func<T, Tvalue> projection, Tvalue value,
                                             int startIndex, int length, IComparer<Tvalue> comparer)
        {
            var array = indexable;
            if (startIndex < 0 || length < 0)
                throw new ArgumentOutOfRangeException(startIndex < 0 ? "startIndex" : "length");
            // Same range rule as the non-projected overload.
            if (array.Length - startIndex < length)
                throw new ArgumentException();

            // this code more or less copied from .NET source
            int lo = startIndex;
            int hi = startIndex + length - 1;
            while (lo <= hi)
            {
                var i =lo + ((hi - lo) >> 1);
                // The projection runs once per probe, so it is called about log2(length) times,
                // not once per element.
                int order = comparer.Compare(projection(array[i]), value);
                if (order == 0)
                {
                    return i;
                }
                if (order < 0)
                {
                    lo = i + 1;
                }
                else
                {
                    hi = i - 1;
                }
            }

            // A miss again encodes the insertion point as ~lo, this time by key order.
            return ~lo;
        }
        #endregion

        #region IReadOnlyList based version
        /// <summary>
        /// The IReadOnlyList&lt;T&gt; family repeats the same algorithm, using Count where the
        /// other family uses Length.
        /// </summary>
        public static int IndexOf<T>(IReadOnlyList<T> indexable, T value)
        {
            return IndexOf(indexable, value, 0, indexable.Count, Comparer<T>.Default);
        }

        public static int IndexOf<T>(IReadOnlyList<T> indexable, T value, int startIndex, int length)
        {
            return IndexOf(indexable, value, startIndex, length, Comparer<T>.Default);
        }

        public static int IndexOf<T>(IReadOnlyList<T> indexable, T value, int startIndex, int length,
                                     IComparer<T> comparer)
        {
            var array = indexable;
            if (startIndex < 0 || length < 0)
                throw new ArgumentOutOfRangeException(startIndex < 0 ? "startIndex" : "length");
            // With Count 5 and startIndex 5, only a length of 0 passes, and it returns ~5.
            if (array.Count - startIndex < length)
                throw new ArgumentException();

            // this code more or less copied from .NET source
            int lo = startIndex;
            int hi = startIndex + length - 1;
            while (lo <= hi)
            {
                var i =lo + ((hi - lo) >> 1);
                int order = comparer.Compare(array[i], value);
                if (order == 0)
                {
                    return i;
                }
                if (order < 0)
                {
                    lo = i + 1;
                }
                else
                {
                    hi = i - 1;
                }
            }

            // Same encoding: a negative result n means the value belongs at index ~n.
            return ~lo;
        }

        // projection versions
        public static int IndexOf<T, Tvalue>(IReadOnlyList<T> indexable, Func<T, Tvalue> projection, Tvalue value)
        {
            return IndexOf(indexable, projection, value, 0, indexable.Count, Comparer<Tvalue>.Default);
        }

        public static int IndexOf<T, Tvalue>(IReadOnlyList<T> indexable, Func<T, Tvalue> projection, Tvalue value,
                                             int startIndex, int length)
        {
            return IndexOf(indexable, projection, value, startIndex, length, Comparer<Tvalue>.Default);
        }

        public static int IndexOf<T, Tvalue>(IReadOnlyList<T> indexable, Func<T, Tvalue> projection, Tvalue value,
                                             int startIndex, int length, IComparer<Tvalue> comparer)
        {
            var array = indexable;
            if (startIndex < 0 || length < 0)
                throw new ArgumentOutOfRangeException(startIndex < 0 ? "startIndex" : "length");
            if (array.Count - startIndex < length)
                throw new ArgumentException();

            // this code more or less copied from .NET source
            int lo = startIndex;
            int hi = startIndex + length - 1;
            while (lo <= hi)
            {
                var i =lo + ((hi - lo) >> 1);
                // Comparisons are between projected keys, using the comparer for Tvalue.
                int order = comparer.Compare(projection(array[i]), value);
                if (order == 0)
                {
                    return i;
                }
                if (order < 0)
                {
                    lo = i + 1;
                }
                else
                {
                    hi = i - 1;
                }
            }

            return ~lo;
        }
        #endregion
    }
}
