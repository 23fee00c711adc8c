using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Obtarel.Timers
{
  public class ElapsedTimer : IElapsedTimerView
  {
    /// <summary>
    /// Create a new instance of timer.
    /// </summary>
    public static ElapsedTimer Create(bool shouldResetImmediately = true)
    {
      return new ElapsedTimer(shouldResetImmediately);
    }

    private ElapsedTimer()
      : this(true)
    { }

    private long _lastResetTimeRaw = -1;

    private ElapsedTimer(bool shouldResetImmediately)
    {
      if (shouldResetImmediately)
        Reset();
    }

    /// <summary>
    /// Reset the timer. After calling this function elapsed time function will return 0.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Reset()
    {
      Volatile.Write(ref _lastResetTimeRaw, TimeProvider.TickCount64);
    }

    //we can assume that changes will be rare and atomicity is not required in getting these fields
    //volatile read
    private long LastResetTimeRaw
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return Volatile.Read(ref _lastResetTimeRaw); }
    }

    /// <summary>
    /// Returns how many milliseconds have elapsed since timer was last reset.
    /// Equivalent to reading SecondsElapsed*1000.
    /// </summary>
    public long MillisecondsElapsed
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get
      {
        var last = LastResetTimeRaw;
        if (last < 0)
          return 10000000000000L; //so that it never overflows

        return TimeProvider.TickCount64 - last;
      }
    }

    /// <summary>
    /// Returns how many seconds have elapsed since last timer reset.
    /// Equivalent o reading MillisecondsElapsed*0.001 or MillisecondsElapsed/1000. 
    /// Cannot be assigned, use Reset() instead.
    /// </summary>
    public double SecondsElapsed
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get
      {
        var last = LastResetTimeRaw;
        if (last < 0)
          return 1e10; //so that it never overflows
        var millis = TimeProvider.TickCount64 - last;
        //here we jumped from int64 to double
        const double milliToSecInv = 1.0/1000.0;
        return millis*milliToSecInv;
      }
    }

    /// <summary>
    /// Returns how many seconds have elapsed since last timer reset.
    /// Floored to next integer.
    /// </summary>
    public long SecondsElapsed64
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get
      {
        var last = LastResetTimeRaw;
        if (last < 0)
          return 10000000000L; //so that it never overflows

        var millis = TimeProvider.TickCount64 - last;

        return millis / 1000;
      }
    }

    /// <summary>
    /// Returns true if timer was reset at least once
    /// </summary>
    public bool WasResetAtLeastOnce
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get
      {
        var last = LastResetTimeRaw;
        return last >= 0;
      }
    }

    /// <summary>
    /// How many minutes passed since last reset.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public double MinutesElapsed()
    {
      return SecondsElapsed/60;
    }

    /// <summary>
    /// How many hours passed since last reset.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public double HoursElapsed()
    {
      return SecondsElapsed/3600;
    }

    /// <summary>
    /// Returns to which date this timer was last reset.
    /// If timer was not reset yet, returns DateTime.MinValue
    /// </summary>
    public DateTime LastTimeReset()
    {
      if (!WasResetAtLeastOnce)
        return DateTime.MinValue;

      return TimeProvider.UtcNow.AddSeconds(-SecondsElapsed);
    }
  }
}
