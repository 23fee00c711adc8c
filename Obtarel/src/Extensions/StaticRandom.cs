/*
 * One shared random number generator for the whole process, safe to call from any thread.
 */
using System;

namespace Obtarel.Extensions
{
  public static class StaticRandom
  {
    private static readonly Random Random = new Random();

    public static int Next()
    {
      lock (Random)
        return Random.Next();
    }

    public static int Next(int minValue, int maxValue)
    {
      lock (Random)
        return Random.Next(minValue, maxValue);
    }
  }
}
