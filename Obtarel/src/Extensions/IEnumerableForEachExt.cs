/*
 * Runs an action on each item of a sequence.
 */
using System;
using System.Collections.Generic;

namespace Obtarel.Extensions
{
  public static partial class IEnumerableExt
  {
    public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
    {
      foreach (var item in items)
        action(item);
    }
  }
}
