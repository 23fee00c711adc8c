/*
 * Feeds a filter with timestamped inputs (in ticks), passing it the seconds since the previous
 * input. The first input has no previous one and sets the filter to it.
 */
using System;

namespace Obtarel.MathExt.Filters
{
  public class FilterHelper
  {
    private readonly IFilter _filter;
    private long? _lastTimestamp;

    public FilterHelper(IFilter filter)
    {
      _filter = filter;
    }

    public double Value => _filter.Value;

    public double Process(double input, long timestamp)
    {
      var secondsElapsed = _lastTimestamp == null
        ? double.PositiveInfinity
        : (timestamp - _lastTimestamp.Value) / (double)TimeSpan.TicksPerSecond;
      _lastTimestamp = timestamp;
      return _filter.Process(input, secondsElapsed);
    }
  }
}
