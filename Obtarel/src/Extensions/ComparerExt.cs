/*
 * Extension methods on comparers.
 */
using System.Collections.Generic;

namespace Obtarel.Extensions
{
  public static partial class ComparerExt
  {
    /// <summary>
    /// A comparer that orders the other way round.
    /// </summary>
    public static IComparer<T> Reverse<T>(this IComparer<T> comparer) => Comparer<T>.Create((x, y) => comparer.Compare(y, x));
  }
}
