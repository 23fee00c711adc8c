/*
 * A median of whole numbers, a copy of a dictionary that keeps its key comparer, and items added
 * to a dictionary under keys taken from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obtarel.Extensions
{
  public static partial class IEnumerableExt
  {
    public static double Median(this IEnumerable<int> values) => values.Select(v => (double)v).Median();

    public static Dictionary<TKey, TValue> Clone<TKey, TValue>(this Dictionary<TKey, TValue> dictionary) =>
      new Dictionary<TKey, TValue>(dictionary, dictionary.Comparer);

    public static void AddRange<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, IEnumerable<TValue> items, Func<TValue, TKey> key) =>
      dictionary.AddRange(items, key, v => v);

    /// <summary>
    /// Adds or replaces one entry per item.
    /// </summary>
    public static void AddRange<TKey, TValue, TItem>(this IDictionary<TKey, TValue> dictionary, IEnumerable<TItem> items,
      Func<TItem, TKey> key, Func<TItem, TValue> value)
    {
      foreach (var item in items)
        dictionary[key(item)] = value(item);
    }
  }
}
