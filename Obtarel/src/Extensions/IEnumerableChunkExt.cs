/*
 * Sequence helpers under the names the data layer calls them by.
 */
using System.Collections.Generic;
using System.Linq;

namespace Obtarel.Extensions
{
  public static partial class IEnumerableExt
  {
    public static IEnumerable<List<T>> SplitIntoChunks<T>(this IEnumerable<T> items, int size) => items.Partition(size);

    public static IEnumerable<T> Ordered<T>(this IEnumerable<T> items) => items.OrderBy(item => item);
  }
}
