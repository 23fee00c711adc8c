/*
 * Detects missed heartbeats with a one-shot System.Threading.Timer. It is created disarmed; Start
 * and Reset arm it for the interval, and each Reset pushes the deadline back. If no Reset arrives
 * in time, the callback logs and raises WatchdogTimeout on a thread-pool thread. Stop disarms the
 * timer, and Dispose stops it and releases it.
 */
using System;
using System.Threading;
using Obtarel.Diagnostics;
using Obtarel.Log4Net;

namespace Obtarel.Timers
{
  /// <summary>
  /// Watchdog timer that raises an event when it is not reset periodically.
  /// </summary>
  public class WatchdogTimer : IDisposable
  {
    private readonly System.Threading.Timer _checkTimer;
    private readonly int _watchdogTimeMs;
    private volatile bool _disposed;

    private static readonly IProfiler Profile = Profiler.GetProfiler(typeof(WatchdogTimer));

    public static WatchdogTimer UsingIntervalMs(int intervalMs)
    {
      return new WatchdogTimer(intervalMs);
    }

    public static WatchdogTimer UsingIntervalSec(int intervalSec)
    {
      // Multiplied in int arithmetic, so for example 30 seconds becomes 30000 ms.
      return new WatchdogTimer(intervalSec * 1000);
    }
    
    //when watchdog expires this event is called
    public event Action<WatchdogTimer> WatchdogTimeout = _ => {};

    private WatchdogTimer(int watchdogTimeInMs)
    {
      _watchdogTimeMs = watchdogTimeInMs;
      // Infinite due time and period mean the timer does not fire until Start or Reset arms it.
      _checkTimer = new System.Threading.Timer(CheckTimer_Elapsed, null, Timeout.Infinite, Timeout.Infinite);
      
      Log.Info("Watchdog timer: created with ", watchdogTimeInMs, " ms timeout");
    }

    public int WatchdogTimeMs
    {
      get { return _watchdogTimeMs; }
    }

    private void CheckTimer_Elapsed(object state)
    {
      Log.Info("Watchdog timer: ", WatchdogTimeMs, " ms expired since last reset!");
      
      // The profiling step wraps all handlers, and the empty default handler keeps Invoke from
      // meeting null.
      using (Profile.Step("WatchdogTimeout")) WatchdogTimeout.Invoke(this);
    }

    public void Reset()
    {
      // The countdown restarts from now. With an Infinite period it fires only once per arming and
      // stays idle until the next Reset.
      _checkTimer.Change(WatchdogTimeMs, Timeout.Infinite);
      Log.Debug("Timer reset to ", WatchdogTimeMs, " ms");
    }

    public void Start()
    {
      Log.Debug("Starting");
      Reset();
    }

    public void Stop()
    {
      try
      {
        Log.Debug("Stopping");
        // Errors are logged and swallowed; for example, calling Change on an already disposed
        // timer throws ObjectDisposedException.
        _checkTimer.Change(Timeout.Infinite, Timeout.Infinite);
      }
      catch (Exception ex)
      {
        Log.Error(ex);
      }
    }

    /// <summary>
    /// Instance field initializers run before the constructor body, so Log is already usable at its
    /// first call in the constructor.
    /// </summary>
    private readonly GuidLog Log = GuidLog.Create(typeof(WatchdogTimer));

    public void Dispose()
    {
      Dispose(true);
    }

    private void Dispose(bool disposing)
    {
      // The flag makes repeated Dispose calls no-ops.
      if (!disposing || _disposed)
      {
        return;
      }

      _disposed = true;
      Stop();
      _checkTimer.Dispose();
      GC.SuppressFinalize(this);
    }
  }
}
