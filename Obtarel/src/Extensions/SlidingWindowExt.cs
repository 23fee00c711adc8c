/*
 * Sliding windows over a sequence.
 */
using System.Collections.Generic;

namespace Obtarel.Extensions
{
  public static partial class IEnumerableExt
  {
    /// <summary>
    /// Each run of windowSize consecutive items, moving by one item: 1,2,3,4 with size 3 gives
    /// [1,2,3] and [2,3,4]. Each window is a new array.
    /// </summary>
    public static IEnumerable<T[]> SlidingWindowList<T>(this IEnumerable<T> items, int windowSize)
    {
      var window = new Queue<T>(windowSize);
      foreach (var item in items)
      {
        window.Enqueue(item);
        if (window.Count > windowSize)
          window.Dequeue();
        if (window.Count == windowSize)
          yield return window.ToArray();
      }
    }
  }
}
