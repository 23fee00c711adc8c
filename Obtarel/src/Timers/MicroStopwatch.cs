using System.Diagnostics;

namespace Obtarel.Timers
{
  /// <summary>
  /// Stopwatch that reports elapsed time in microseconds.
  /// </summary>
  public class MicroStopwatch : Stopwatch
  {
    public long ElapsedMicroseconds
    {
      get { return (long)(ElapsedTicks * _microSecPerTick); }
    }

    private readonly double _microSecPerTick = 1000000D / Frequency;

    public MicroStopwatch()
    {}
  }
}
