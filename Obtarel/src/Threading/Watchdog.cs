/*
 * Polls a condition until it holds or a timeout passes.
 */
using System;
using System.Threading;
using Obtarel.Timers;

namespace Obtarel.Threading
{
  public static class Watchdog
  {
    /// <summary>
    /// Returns true as soon as the condition holds, false once timeoutMs has passed without it.
    /// </summary>
    public static bool Wait(Func<bool> condition, int timeoutMs)
    {
      var elapsed = ElapsedTimer.Create();
      while (!condition())
      {
        if (elapsed.MillisecondsElapsed >= timeoutMs)
          return false;
        Thread.Sleep(10);
      }

      return true;
    }
  }
}
