/*
 * Adds items to a list: a sequence at the end, or items next to an item already in the list.
 */
using System;
using System.Collections.Generic;

namespace Obtarel.Extensions
{
    public static partial class ListExt
    {
        public static void AddRange<T>(this IList<T> list, IEnumerable<T> items)
        {
            foreach (var item in items)
                list.Add(item);
        }

        public static void InsertBefore<T>(this List<T> list, T existing, params T[] items)
        {
            list.InsertRange(IndexOfExisting(list, existing), items);
        }

        public static void InsertAfter<T>(this List<T> list, T existing, params T[] items)
        {
            list.InsertRange(IndexOfExisting(list, existing) + 1, items);
        }

        private static int IndexOfExisting<T>(List<T> list, T existing)
        {
            var idx = list.IndexOf(existing);
            if (idx < 0)
                throw new ArgumentException("Item to insert next to is not in the list", nameof(existing));
            return idx;
        }
    }
}
