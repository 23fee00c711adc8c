/*
 * Arrays compared item by item, and sequences without their null items.
 */
using System.Collections.Generic;
using System.Linq;

namespace Obtarel.Extensions
{
  public static partial class IEnumerableExt
  {
    public static IEnumerable<T> NonNull<T>(this IEnumerable<T> items) where T : class => items.Where(i => i != null);

    /// <summary>
    /// True when both arrays hold equal items in the same order; two nulls count as equal.
    /// </summary>
    public static bool IsShallowCopyOf<T>(this T[] items, T[] other)
    {
      if (items == null || other == null)
        return items == other;
      return items.SequenceEqual(other);
    }

    /// <summary>
    /// Splits a sequence into runs of neighbours for which belongTogether(previous, next) holds,
    /// each given as its first and last item.
    /// </summary>
    public static IEnumerable<AdjacentGroup<T>> GroupAdjacentValues<T>(this IEnumerable<T> items, System.Func<T, T, bool> belongTogether)
    {
      bool any = false;
      T start = default(T), last = default(T);
      foreach (var item in items)
      {
        if (any && !belongTogether(last, item))
        {
          yield return new AdjacentGroup<T>(start, last);
          start = item;
        }
        else if (!any)
        {
          start = item;
          any = true;
        }
        last = item;
      }
      if (any)
        yield return new AdjacentGroup<T>(start, last);
    }
  }

  public struct AdjacentGroup<T>
  {
    public AdjacentGroup(T start, T end)
    {
      Start = start;
      End = end;
    }

    public T Start { get; }

    public T End { get; }
  }
}
