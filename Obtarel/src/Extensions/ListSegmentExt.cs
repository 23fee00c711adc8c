/*
 * Extension methods on array segments and list ends.
 */
using System;
using System.Collections.Generic;

namespace Obtarel.Extensions
{
  public static partial class ListExt
  {
    /// <summary>
    /// The element at the index counted from the start of the segment.
    /// </summary>
    public static T Get<T>(this ArraySegment<T> segment, int index) => segment.Array[segment.Offset + index];

    public static ArraySegment<T> CreateSegment<T>(this T[] array, int offset, int count) => new ArraySegment<T>(array, offset, count);

    /// <summary>
    /// The segment from start to end, both included.
    /// </summary>
    public static ArraySegment<T> CreateFromRangeInclusive<T>(this T[] array, int start, int end) => new ArraySegment<T>(array, start, end - start + 1);

    /// <summary>
    /// Removes the last item and returns it.
    /// </summary>
    public static T RemoveLast<T>(this List<T> list)
    {
      var last = list[list.Count - 1];
      list.RemoveAt(list.Count - 1);
      return last;
    }

    /// <summary>
    /// Sorts count items from start in place by the selected key.
    /// </summary>
    public static void Sort<T, TKey>(this IList<T> list, Func<T, TKey> keySelector, int start, int count) => Introsort.Sort(list, start, count, keySelector);
  }
}
