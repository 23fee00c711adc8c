/*
 * Shared pools of byte arrays of three fixed sizes, so that buffers are reused instead of being
 * allocated again.
 */
using Obtarel.Collections;

namespace Obtarel.Pooling
{
  public static class BufferPool
  {
    public static readonly ObjectPool<byte[]> Size16k = new ObjectPool<byte[]>(() => new byte[16 * 1024]);

    public static readonly ObjectPool<byte[]> Size32k = new ObjectPool<byte[]>(() => new byte[32 * 1024]);

    public static readonly ObjectPool<byte[]> Size128k = new ObjectPool<byte[]>(() => new byte[128 * 1024]);
  }
}
