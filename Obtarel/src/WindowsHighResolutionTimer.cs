/*
 * Precise UTC time from kernel32's GetSystemTimePreciseAsFileTime. Where that call does not exist
 * (older Windows, Linux/Mono) it falls back to DateTime.UtcNow.
 */
using System;

namespace Obtarel
{
  public static class WindowsHighResolutionTimer
  {
    private static readonly bool IsAvailable = Probe();

    public static DateTime UtcNowPrecise
    {
      get
      {
        if (!IsAvailable)
          return DateTime.UtcNow;
        WinApi.GetSystemTimePreciseAsFileTime(out var fileTime);
        return DateTime.FromFileTimeUtc(fileTime);
      }
    }

    private static bool Probe()
    {
      try
      {
        WinApi.GetSystemTimePreciseAsFileTime(out _);
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }
  }
}
