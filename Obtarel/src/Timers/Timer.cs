/*
 * Named periodic timer raising Elapsed on thread-pool threads every Interval milliseconds while
 * enabled. The ConcurrencyMode decides what happens to a tick while a handler still runs: Queue
 * runs every tick, one after another; Skip drops the tick (with a warning unless
 * NoWarningForSkippedEvents is set); Fire (and Undefined) runs it at once, concurrently. Handler
 * exceptions go to ExceptionInHandler, or to the log when nobody listens.
 */
using System;
using System.Threading;
using log4net;

namespace Obtarel.Timers
{
  public class Timer : ITimer
  {
    private static readonly ILog Log = LogManager.GetLogger(typeof(Timer));

    private readonly System.Threading.Timer _timer;
    private readonly ConcurrencyMode _mode;
    private readonly object _stateLock = new object();
    private double _interval;
    private volatile bool _enabled;
    private int _busy;
    private int _pendingTicks;

    public Timer(string name, double intervalMs, ConcurrencyMode mode)
    {
      Name = name;
      _interval = intervalMs;
      _mode = mode;
      _timer = new System.Threading.Timer(OnTick, null, Timeout.Infinite, Timeout.Infinite);
    }

    public Timer(string name, TimeSpan interval, ConcurrencyMode mode)
      : this(name, interval.TotalMilliseconds, mode)
    {
    }

    public event EventHandler<ElapsedEventArgs> Elapsed;

    public event EventHandler Disposed;

    public event EventHandler<EventArgs<Exception>> ExceptionInHandler;

    public string Name { get; }

    public double Interval
    {
      get { return _interval; }
      set
      {
        lock (_stateLock)
        {
          _interval = value;
          if (_enabled)
            Change();
        }
      }
    }

    public bool Enabled
    {
      get { return _enabled; }
      set
      {
        lock (_stateLock)
        {
          _enabled = value;
          Change();
        }
      }
    }

    public bool IsDisposed { get; private set; }

    public void Start()
    {
      Enabled = true;
    }

    public void Stop()
    {
      Enabled = false;
    }

    private void Change()
    {
      var period = _enabled ? (long)Math.Max(1, _interval) : Timeout.Infinite;
      _timer.Change(period, period);
    }

    private void OnTick(object state)
    {
      if ((_mode & ConcurrencyMode.Queue) != 0)
      {
        // The first tick drains the queue; later ticks only count themselves in.
        if (Interlocked.Increment(ref _pendingTicks) > 1)
          return;
        do
          Raise();
        while (Interlocked.Decrement(ref _pendingTicks) > 0);
      }
      else if ((_mode & ConcurrencyMode.Skip) != 0)
      {
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
        {
          if ((_mode & ConcurrencyMode.NoWarningForSkippedEvents) == 0)
            Log.Warn("Timer " + Name + ": tick skipped, the previous one is still running");
          return;
        }

        try
        {
          Raise();
        }
        finally
        {
          _busy = 0;
        }
      }
      else
      {
        Raise();
      }
    }

    private void Raise()
    {
      if (!_enabled || IsDisposed)
        return;
      try
      {
        Elapsed?.Invoke(this, new ElapsedEventArgs());
      }
      catch (Exception ex)
      {
        var handler = ExceptionInHandler;
        if (handler == null)
          Log.Error("Timer " + Name + ": exception in Elapsed handler", ex);
        else
          handler(this, new EventArgs<Exception>(ex));
      }
    }

    public void Dispose()
    {
      lock (_stateLock)
      {
        if (IsDisposed)
          return;
        IsDisposed = true;
        _enabled = false;
        _timer.Dispose();
      }

      Disposed?.Invoke(this, EventArgs.Empty);
    }

    public override string ToString()
    {
      return "Timer " + Name;
    }
  }
}
