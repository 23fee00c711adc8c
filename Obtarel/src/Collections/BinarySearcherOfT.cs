using System;
using System.Collections.Generic;

namespace Obtarel.Collections
{
	/// <summary>
	/// Performs binary searches against an indexable collection. This class is implemented using the
	/// same algorithm as <c>Array.BinarySearch</c>, except that it's strongly typed.
	/// </summary>
	public class BinarySearcher<T>
	{
		private readonly IIndexable<T> _indexable;

		public BinarySearcher(IIndexable<T> indexable)
		{
			_indexable = indexable;
		}

		public int IndexOf(T value)
		{
			return IndexOf(value, 0, _indexable.Length, Comparer<T>.Default);
		}

		public int IndexOf(T value, int startIndex, int length)
		{
			return IndexOf(value, startIndex, length, Comparer<T>.Default);
		}

		public int IndexOf(T value, int startIndex, int length, IComparer<T> comparer)
		{
			var array = _indexable;
			if (startIndex < 0 || length < 0)
			{
				throw new ArgumentOutOfRangeException(startIndex < 0 ? "startIndex" : "length");
			}
			if (array.Length - startIndex < length)
			{
				throw new ArgumentException();
			}
			int lo = startIndex;
			int hi = startIndex + length - 1;
			while (lo <= hi)
			{
				int i = lo + ((hi - lo) >> 1);
				int c = comparer.Compare(array[i], value);

				if (c == 0)
					return i;

				if (c < 0)
					lo = i + 1;
				else
					hi = i - 1;
			}

			// Return the bitwise complement of the index in the list
			// where the value we searched for would be if it was there. The caller
			// must use the bitwise complement operation to get back to a useful index.
			return ~lo;
		}
	}
}
