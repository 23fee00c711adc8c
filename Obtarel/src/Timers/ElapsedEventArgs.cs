using System;

namespace Obtarel.Timers
{
  public class ElapsedEventArgs : EventArgs
  {
    private readonly DateTime _signalTime;

    /// <summary>
    /// Gets the date/time when the Elapsed event was raised, in UTC.
    /// </summary>
    /// <value>The time the Elapsed event was raised. The time is expressed in UTC.</value>
    public DateTime SignalTime
    {
      get { return _signalTime; }
    }

    public ElapsedEventArgs() : this(TimeProvider.UtcNow)
    {
    }

    public ElapsedEventArgs(DateTime signalTimeUTC)
    {
      _signalTime = signalTimeUTC;
    }
  }
}
