/*
 * Tells items equal by a key selected from each.
 */
using System;
using System.Collections.Generic;

namespace Obtarel.Collections
{
  public static class ProjectionEqualityComparer<TSource>
  {
    /// <summary>
    /// Lets callers name TSource and have TKey inferred from the selector.
    /// </summary>
    public static ProjectionEqualityComparer<TSource, TKey> Create<TKey>(Func<TSource, TKey> selector) => new ProjectionEqualityComparer<TSource, TKey>(selector);
  }

  public class ProjectionEqualityComparer<TSource, TKey> : IEqualityComparer<TSource>
  {
    private readonly Func<TSource, TKey> _selector;
    /// <summary>
    /// Always the default equality of TKey. Unlike ProjectionComparer, this class takes no custom
    /// key comparer.
    /// </summary>
    private readonly IEqualityComparer<TKey> _comparer = EqualityComparer<TKey>.Default;

    public ProjectionEqualityComparer(Func<TSource, TKey> selector)
    {
      _selector = selector;
    }

    public bool Equals(TSource x, TSource y) => _comparer.Equals(_selector(x), _selector(y));

    /// <summary>
    /// Hashes the same key that Equals compares, so items with equal keys get equal hashes, as
    /// dictionaries and sets need.
    /// </summary>
    public int GetHashCode(TSource obj) => _comparer.GetHashCode(_selector(obj));
  }
}
