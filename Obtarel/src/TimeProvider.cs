/*
 * The process-wide clock: UTC time from Current (a DefaultTimeProvider) and a monotonic
 * millisecond tick count that does not wrap. The tick count comes from kernel32's GetTickCount64
 * where that call exists and from the Stopwatch elsewhere (Linux/Mono).
 */
using System;
using System.Diagnostics;

namespace Obtarel
{
  public static class TimeProvider
  {
    private static readonly bool HasTickCount64 = Probe();
    private static readonly double MillisecondsPerTimestamp = 1000.0 / Stopwatch.Frequency;

    public static ITimeProvider Current { get; } = new DefaultTimeProvider();

    public static DateTime UtcNow => Current.UtcNow;

    public static long TickCount64 => HasTickCount64 ? (long)WinApi.GetTickCount64() : (long)(Stopwatch.GetTimestamp() * MillisecondsPerTimestamp);

    private static bool Probe()
    {
      try
      {
        WinApi.GetTickCount64();
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }
  }
}
