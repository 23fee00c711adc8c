/*
 * Named re-entrant lock (a Monitor on this object) whose Acquire returns the lock itself, so it is
 * released by disposing it in a using block. Without a timeout Acquire waits as long as needed;
 * with one it throws LockTimeoutException when the lock is not free in time. While waiting, a
 * given log gets a warning every few seconds naming the caller and the holder, and a given
 * profiler records the wait as a step.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using log4net;
using Obtarel.Diagnostics;
using Obtarel.Log4Net;

namespace Obtarel.Threading
{
  public class TimedLock : IDisposable
  {
    private const int WarningIntervalMs = 10000;

    private string _holder;

    public TimedLock(string name)
    {
      Name = name;
    }

    public TimedLock(Type type)
      : this(type.Name)
    {
    }

    public string Name { get; }

    public TimedLock Acquire()
    {
      return Acquire(Timeout.Infinite);
    }

    public TimedLock Acquire(int timeoutMs, ILog log = null, [CallerMemberName] string callerMember = null)
    {
      return Enter(timeoutMs, null, log == null ? (Action<string>)null : log.Warn, callerMember);
    }

    public TimedLock Acquire(IProfiler profiler, ILog log = null, [CallerMemberName] string callerMember = null)
    {
      return Enter(Timeout.Infinite, profiler, log == null ? (Action<string>)null : log.Warn, callerMember);
    }

    public TimedLock Acquire(GuidLog log, string callerMember)
    {
      return Enter(Timeout.Infinite, null, log == null ? (Action<string>)null : m => log.Warn(m), callerMember);
    }

    private TimedLock Enter(int timeoutMs, IProfiler profiler, Action<string> warn, string callerMember)
    {
      using (profiler?.Step("TimedLock " + Name))
      {
        var waited = Stopwatch.StartNew();
        while (!Monitor.TryEnter(this, timeoutMs < 0 ? WarningIntervalMs : (int)Math.Max(0, Math.Min(WarningIntervalMs, timeoutMs - waited.ElapsedMilliseconds))))
        {
          var message = $"Lock '{Name}' not acquired by {callerMember} after {waited.ElapsedMilliseconds} ms, held by {_holder}";
          warn?.Invoke(message);
          if (timeoutMs >= 0 && waited.ElapsedMilliseconds >= timeoutMs)
            throw new LockTimeoutException(message);
        }
      }

      _holder = $"{callerMember} on thread {Thread.CurrentThread.ManagedThreadId}";
      return this;
    }

    /// <summary>
    /// Releases one acquisition; must run on the thread that acquired.
    /// </summary>
    public void Release()
    {
      Monitor.Exit(this);
    }

    public void Dispose()
    {
      Release();
    }
  }
}
