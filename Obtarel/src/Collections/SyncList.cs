/*
 * List guarded by a lock on every call. Enumeration walks a snapshot taken under the lock, so the
 * list may be changed (for instance an item removed) while a foreach over it is running.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Obtarel.Collections
{
  public class SyncList<T> : IList<T>
  {
    private readonly List<T> _items = new List<T>();

    public T this[int index]
    {
      get { lock (_items) return _items[index]; }
      set { lock (_items) _items[index] = value; }
    }

    public int Count
    {
      get { lock (_items) return _items.Count; }
    }

    public bool IsReadOnly => false;

    public void Add(T item)
    {
      lock (_items) _items.Add(item);
    }

    public void Insert(int index, T item)
    {
      lock (_items) _items.Insert(index, item);
    }

    public bool Remove(T item)
    {
      lock (_items) return _items.Remove(item);
    }

    public void RemoveAt(int index)
    {
      lock (_items) _items.RemoveAt(index);
    }

    public void Clear()
    {
      lock (_items) _items.Clear();
    }

    public bool Contains(T item)
    {
      lock (_items) return _items.Contains(item);
    }

    public int IndexOf(T item)
    {
      lock (_items) return _items.IndexOf(item);
    }

    public void CopyTo(T[] array, int arrayIndex)
    {
      lock (_items) _items.CopyTo(array, arrayIndex);
    }

    public IEnumerator<T> GetEnumerator()
    {
      lock (_items) return _items.ToList().GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }
  }
}
