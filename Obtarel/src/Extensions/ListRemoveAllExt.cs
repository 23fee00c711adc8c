/*
 * List operations for any IList, not only List: remove every match, and find-or-add.
 */
using System;
using System.Collections.Generic;

namespace Obtarel.Extensions
{
  public static partial class ListExt
  {
    /// <summary>
    /// Removes every item that matches and returns how many were removed.
    /// </summary>
    public static int RemoveAll<T>(this IList<T> list, Predicate<T> match)
    {
      var removed = 0;
      for (var i = list.Count - 1; i >= 0; i--)
      {
        if (!match(list[i]))
          continue;
        list.RemoveAt(i);
        removed++;
      }
      return removed;
    }

    /// <summary>
    /// The first item that matches, or a new one from create, added at the end.
    /// </summary>
    public static T GetOrCreate<T>(this IList<T> list, Func<T, bool> match, Func<T> create)
    {
      foreach (var item in list)
        if (match(item))
          return item;
      var created = create();
      list.Add(created);
      return created;
    }
  }
}
