/*
 * Read-only indexable view over a list or array, without copying it.
 */
using System.Collections;
using System.Collections.Generic;

namespace Obtarel.Collections
{
  public class ListIndexable<T> : IIndexable<T>
  {
    /// <summary>
    /// The list is held, not copied, so later changes to it show through the indexer and Length.
    /// </summary>
    private readonly IList<T> _list;

    /// <summary>
    /// A shared zero-length instance for each T.
    /// </summary>
    public static ListIndexable<T> Empty { get; } = new ListIndexable<T>(new T[0]);

    public ListIndexable(IList<T> list)
    {
      _list = list;
    }

    /// <summary>
    /// Wraps the passed array itself. The cast picks the IList constructor rather than this one.
    /// </summary>
    public ListIndexable(params T[] items)
      : this((IList<T>)items)
    {
    }

    public T this[int index] => _list[index];

    public int Length => _list.Count;

    public IEnumerator<T> GetEnumerator() => _list.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => _list.GetEnumerator();
  }
}
