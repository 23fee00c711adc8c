/*
 * Finds the last item of a list that matches a predicate.
 */
using System;
using System.Collections.Generic;

namespace Obtarel.Extensions
{
  public static partial class ListExt
  {
    public static int LastIndexOf<T>(this IList<T> list, Func<T, bool> predicate)
    {
      for (var i = list.Count - 1; i >= 0; i--)
      {
        if (predicate(list[i]))
        {
          return i;
        }
      }
      return -1;
    }
  }
}
