/*
 * Compares items by a key selected from each, with a comparer of the keys.
 */
using System;
using System.Collections.Generic;

namespace Obtarel.Collections
{
  public static class ProjectionComparer<TSource>
  {
    /// <summary>
    /// Lets callers name TSource and have TKey inferred from the selector. The comparer built this
    /// way uses the default key order.
    /// </summary>
    public static ProjectionComparer<TSource, TKey> Create<TKey>(Func<TSource, TKey> selector) => new ProjectionComparer<TSource, TKey>(selector);
  }

  public class ProjectionComparer<TSource, TKey> : IComparer<TSource>
  {
    private readonly Func<TSource, TKey> _selector;
    private readonly IComparer<TKey> _comparer;

    public ProjectionComparer(Func<TSource, TKey> selector, IComparer<TKey> comparer = null)
    {
      _selector = selector;
      // A null comparer falls back to the default order for TKey.
      _comparer = comparer ?? Comparer<TKey>.Default;
    }

    /// <summary>
    /// The selector runs on both items at every comparison, so a sort calls it many times per item.
    /// </summary>
    public int Compare(TSource x, TSource y) => _comparer.Compare(_selector(x), _selector(y));
  }
}
