/*
 * Extension methods on sequences and dictionaries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Obtarel.Extensions
{
  public static partial class IEnumerableExt
  {
    public static IEnumerable<T> CreateFrom<T>(params T[] items) => items;

    /// <summary>
    /// The items in consecutive lists of the given size; the last list may be shorter.
    /// </summary>
    public static IEnumerable<List<T>> Partition<T>(this IEnumerable<T> items, int size)
    {
      var part = new List<T>(size);
      foreach (var item in items)
      {
        part.Add(item);
        if (part.Count < size) continue;
        yield return part;
        part = new List<T>(size);
      }
      if (part.Count > 0) yield return part;
    }

    /// <summary>
    /// True when both sequences hold the same items as often, in any order.
    /// </summary>
    public static bool ContainsSameItemsAs<T>(this IEnumerable<T> items, IEnumerable<T> other, IEqualityComparer<T> comparer = null)
    {
      var remaining = new List<T>(other);
      foreach (var item in items)
      {
        var index = remaining.FindIndex(o => (comparer ?? EqualityComparer<T>.Default).Equals(item, o));
        if (index < 0) return false;
        remaining.RemoveAt(index);
      }
      return remaining.Count == 0;
    }

    public static bool IsNotEmpty<T>(this IEnumerable<T> items) => items.Any();

    /// <summary>
    /// Every n-th item, starting with the first.
    /// </summary>
    public static IEnumerable<T> PickEvery<T>(this IEnumerable<T> items, int n) => items.Where((item, index) => index % Math.Max(1, n) == 0);

    /// <summary>
    /// The index of the item with the smallest key; -1 when empty.
    /// </summary>
    public static int IndexOfMin<T>(this IEnumerable<T> items, Func<T, double> keySelector)
    {
      int index = 0, best = -1;
      double bestKey = double.MaxValue;
      foreach (var item in items)
      {
        var key = keySelector(item);
        if (best < 0 || key < bestKey)
        {
          best = index;
          bestKey = key;
        }
        index++;
      }
      return best;
    }

    public static T MinBy<T, TKey>(this IEnumerable<T> items, Func<T, TKey> keySelector) => ExtremeBy(items, keySelector, -1);

    public static T MaxBy<T, TKey>(this IEnumerable<T> items, Func<T, TKey> keySelector) => ExtremeBy(items, keySelector, 1);

    /// <summary>
    /// The first item whose key compares to all others with the given sign; default when empty.
    /// </summary>
    private static T ExtremeBy<T, TKey>(IEnumerable<T> items, Func<T, TKey> keySelector, int sign)
    {
      var comparer = Comparer<TKey>.Default;
      T best = default;
      TKey bestKey = default;
      bool any = false;
      foreach (var item in items)
      {
        var key = keySelector(item);
        if (any && comparer.Compare(key, bestKey) * sign <= 0) continue;
        best = item;
        bestKey = key;
        any = true;
      }
      return best;
    }

    public static TValue GetOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue = default) =>
      dictionary.TryGetValue(key, out var value) ? value : defaultValue;

    /// <summary>
    /// The value held for the key, or a new one made and added; not thread-safe.
    /// </summary>
    public static TValue GetOrCreate<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TValue> create)
    {
      if (!dictionary.TryGetValue(key, out var value))
      {
        value = create();
        dictionary.Add(key, value);
      }
      return value;
    }

    public static bool TryRemove<TKey, TValue>(this ConcurrentDictionary<TKey, TValue> dictionary, TKey key) => dictionary.TryRemove(key, out _);

    /// <summary>
    /// The value held for the key, or a new one made and added under the given lock.
    /// </summary>
    public static TValue GetOrAddSafe<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, object syncLock, TKey key, Func<TKey, TValue> create)
    {
      lock (syncLock)
      {
        if (!dictionary.TryGetValue(key, out var value))
        {
          value = create(key);
          dictionary[key] = value;
        }
        return value;
      }
    }

    public static TValue GetOrAddSafe<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, object syncLock, TKey key, Func<TValue> create) =>
      GetOrAddSafe(dictionary, syncLock, key, k => create());
  }
}
