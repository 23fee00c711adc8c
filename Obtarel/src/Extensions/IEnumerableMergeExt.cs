/*
 * Merges sequences that are each sorted into one sorted sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obtarel.Extensions
{
  public static partial class IEnumerableExt
  {
    /// <summary>
    /// Yields the items of all sources in order; inOrder(a, b) tells whether a may come before b.
    /// On a tie the item of the earlier source comes first.
    /// </summary>
    public static IEnumerable<T> Merge<T>(this IEnumerable<IEnumerable<T>> sources, Func<T, T, bool> inOrder)
    {
      var heads = sources.Select(s => s.GetEnumerator()).ToList();
      try
      {
        heads.RemoveAll(e => !e.MoveNext());
        while (heads.Count > 0)
        {
          var best = heads[0];
          foreach (var head in heads)
            if (!inOrder(best.Current, head.Current)) best = head;
          yield return best.Current;
          if (!best.MoveNext())
          {
            best.Dispose();
            heads.Remove(best);
          }
        }
      }
      finally
      {
        foreach (var head in heads) head.Dispose();
      }
    }
  }
}
