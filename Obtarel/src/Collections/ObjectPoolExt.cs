/*
 * Pool calls for collection pools: AllocateAndClear hands out an empty object and ClearAndFree
 * empties an object before handing it back, so no pooled object keeps old content.
 */
using System.Collections.Generic;
using System.Text;

namespace Obtarel.Collections
{
  public static class ObjectPoolExt
  {
    /// <summary>
    /// StringBuilder.Clear returns the same builder, so the cleared object is what gets returned
    /// here and what gets freed below.
    /// </summary>
    public static StringBuilder AllocateAndClear(this ObjectPool<StringBuilder> pool) => pool.Allocate().Clear();

    public static void ClearAndFree(this ObjectPool<StringBuilder> pool, StringBuilder item) => pool.Free(item.Clear());

    /// <summary>
    /// Clears on allocation as well as on free, so an object is empty even if it went back to the
    /// pool without ClearAndFree.
    /// </summary>
    public static Stack<T> AllocateAndClear<T>(this ObjectPool<Stack<T>> pool)
    {
      var item = pool.Allocate();
      item.Clear();
      return item;
    }

    public static void ClearAndFree<T>(this ObjectPool<Stack<T>> pool, Stack<T> item)
    {
      // Clearing before Free means the pooled stack holds no references to old items while it
      // waits in the pool.
      item.Clear();
      pool.Free(item);
    }

    public static Queue<T> AllocateAndClear<T>(this ObjectPool<Queue<T>> pool)
    {
      var item = pool.Allocate();
      item.Clear();
      return item;
    }

    public static void ClearAndFree<T>(this ObjectPool<Queue<T>> pool, Queue<T> item)
    {
      item.Clear();
      pool.Free(item);
    }

    public static HashSet<T> AllocateAndClear<T>(this ObjectPool<HashSet<T>> pool)
    {
      var item = pool.Allocate();
      item.Clear();
      return item;
    }

    public static void ClearAndFree<T>(this ObjectPool<HashSet<T>> pool, HashSet<T> item)
    {
      item.Clear();
      pool.Free(item);
    }

    /// <summary>
    /// List.Clear keeps the list's capacity, so a reused list need not grow again for similar
    /// contents.
    /// </summary>
    public static List<T> AllocateAndClear<T>(this ObjectPool<List<T>> pool)
    {
      var item = pool.Allocate();
      item.Clear();
      return item;
    }

    public static void ClearAndFree<T>(this ObjectPool<List<T>> pool, List<T> item)
    {
      item.Clear();
      pool.Free(item);
    }
  }
}
