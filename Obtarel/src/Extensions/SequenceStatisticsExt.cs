/*
 * Median, min/max range and grouping of sequences.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obtarel.Collections;

namespace Obtarel.Extensions
{
  public static partial class IEnumerableExt
  {
    /// <summary>
    /// The middle value of the sorted values; the mean of the two middle ones for an even count,
    /// NaN for none.
    /// </summary>
    public static double Median(this IEnumerable<double> values)
    {
      var sorted = values.OrderBy(v => v).ToArray();
      if (sorted.Length == 0)
        return double.NaN;
      var middle = sorted.Length / 2;
      return sorted.Length % 2 == 1 ? sorted[middle] : (sorted[middle - 1] + sorted[middle]) / 2;
    }

    /// <summary>
    /// The range from the smallest to the largest selected value.
    /// </summary>
    public static Range<double> MinMaxRange<T>(this IEnumerable<T> items, Func<T, double> selector)
    {
      var values = items.Select(selector).ToArray();
      return new Range<double>(values.Min(), values.Max());
    }

    /// <summary>
    /// Groups the items by key into lists that can still be changed, keeping the order of first
    /// appearance.
    /// </summary>
    public static Dictionary<TKey, List<T>> ToMutableLookup<T, TKey>(this IEnumerable<T> items, Func<T, TKey> keySelector)
    {
      var lookup = new Dictionary<TKey, List<T>>();
      foreach (var item in items)
        lookup.GetOrCreate(keySelector(item), () => new List<T>()).Add(item);
      return lookup;
    }

    /// <summary>
    /// The first item of each key, in order.
    /// </summary>
    public static IEnumerable<T> Distinct<T, TKey>(this IEnumerable<T> items, Func<T, TKey> keySelector)
    {
      var seen = new HashSet<TKey>();
      return items.Where(item => seen.Add(keySelector(item)));
    }

    /// <summary>
    /// The index of the first item that matches, or -1.
    /// </summary>
    public static int IndexOf<T>(this IEnumerable<T> items, Func<T, bool> predicate)
    {
      var index = 0;
      foreach (var item in items)
      {
        if (predicate(item))
          return index;
        index++;
      }
      return -1;
    }

    public static void AddRange<T>(this ISet<T> set, IEnumerable<T> items)
    {
      foreach (var item in items)
        set.Add(item);
    }

    public static TValue GetOrCreate<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key) where TValue : new() =>
      dictionary.GetOrCreate(key, () => new TValue());
  }

  public static partial class DoubleExt
  {
    public static double Round(this double value, int decimals) => Math.Round(value, decimals);
  }
}

namespace Obtarel
{
  public static partial class ObjectExt
  {
    /// <summary>
    /// The items separated by commas.
    /// </summary>
    public static string StringJoin<T>(this System.Collections.Generic.IEnumerable<T> items) => items.StringJoin(",");
  }
}
