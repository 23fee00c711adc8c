/*
 * Shared pools of string builders by starting capacity (256, 1k, 2k, 4k characters). Each call
 * rents a cleared builder in a disposable wrapper; disposing it gives the builder back. The owner
 * names the caller for a reader of the code only.
 */
using System.Text;

namespace Obtarel.Collections
{
  public static class StringBuilderPool
  {
    private static readonly ObjectPool<StringBuilder> _pool256 = new ObjectPool<StringBuilder>(() => new StringBuilder(256));
    private static readonly ObjectPool<StringBuilder> _pool1k = new ObjectPool<StringBuilder>(() => new StringBuilder(1024));
    private static readonly ObjectPool<StringBuilder> _pool2k = new ObjectPool<StringBuilder>(() => new StringBuilder(2048));
    private static readonly ObjectPool<StringBuilder> _pool4k = new ObjectPool<StringBuilder>(() => new StringBuilder(4096));

    /// <summary>
    /// Rents from the smallest pool whose builders hold the given capacity.
    /// </summary>
    public static PooledObject<StringBuilder> GetPooledObject(string owner = null, int capacity = 256)
    {
      if (capacity <= 256) return GetPooledObject256(owner);
      if (capacity <= 1024) return GetPooledObject1k(owner);
      if (capacity <= 2048) return GetPooledObject2k(owner);
      return GetPooledObject4k(owner);
    }

    public static PooledObject<StringBuilder> GetPooledObject256(string owner = null) => PooledObject<StringBuilder>.Create(_pool256);

    public static PooledObject<StringBuilder> GetPooledObject1k(string owner = null) => PooledObject<StringBuilder>.Create(_pool1k);

    public static PooledObject<StringBuilder> GetPooledObject2k(string owner = null) => PooledObject<StringBuilder>.Create(_pool2k);

    public static PooledObject<StringBuilder> GetPooledObject4k(string owner = null) => PooledObject<StringBuilder>.Create(_pool4k);
  }
}
