/*
 * Carries four long counters to timer event handlers. The values are set once in the constructor,
 * and the private setters keep handlers from changing them.
 */
using System;

namespace Obtarel.Timers
{
  public class MicroTimerEventArgs : EventArgs
  {
    public long TimerCount
    {
      get;
      private set;
    }

    public long ElapsedMicroseconds
    {
      get;
      private set;
    }

    public long TimerLateBy
    {
      get;
      private set;
    }

    public long CallbackFunctionExecutionTime
    {
      get;
      private set;
    }


    public MicroTimerEventArgs(long timerCount, long elapsedMicroseconds, long timerLateBy, long callbackFunctionExecutionTime)
    {
      TimerCount = timerCount;
      ElapsedMicroseconds = elapsedMicroseconds;
      TimerLateBy = timerLateBy;
      CallbackFunctionExecutionTime = callbackFunctionExecutionTime;
    }
  }
}
