/*
 * Extension methods on lists.
 */
using System;
using System.Collections.Generic;

namespace Obtarel.Extensions
{
  public static partial class ListExt
  {
    /// <summary>
    /// Sorts the list in place by the selected key.
    /// </summary>
    public static void Sort<T, TKey>(this IList<T> list, Func<T, TKey> keySelector) => Introsort.Sort(list, keySelector);

    /// <summary>
    /// Stable in-place sort, quick on lists that are nearly sorted.
    /// </summary>
    public static void InsertionSort<T>(this IList<T> list, IComparer<T> comparer = null)
    {
      comparer = comparer ?? Comparer<T>.Default;
      for (int i = 1; i < list.Count; i++)
      {
        var item = list[i];
        int j = i - 1;
        for (; j >= 0 && comparer.Compare(list[j], item) > 0; j--)
        {
          list[j + 1] = list[j];
        }
        list[j + 1] = item;
      }
    }

    public static void InsertionSort<T, TKey>(this IList<T> list, Func<T, TKey> keySelector)
    {
      var keyComparer = Comparer<TKey>.Default;
      InsertionSort(list, Comparer<T>.Create((a, b) => keyComparer.Compare(keySelector(a), keySelector(b))));
    }
  }
}
