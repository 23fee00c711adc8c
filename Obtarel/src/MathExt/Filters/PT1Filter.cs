/*
 * First-order low-pass filter: each input moves the value towards it by the share
 * 1 - exp(-secondsElapsed / Tau). A NaN value takes the next input as it is.
 */
using System;

namespace Obtarel.MathExt.Filters
{
  public class PT1Filter : IFilter
  {
    public PT1Filter(double tau, double initialValue = double.NaN)
    {
      Tau = tau;
      Value = initialValue;
    }

    /// <summary>
    /// Time constant in seconds.
    /// </summary>
    public double Tau { get; }

    public double Value { get; private set; }

    public double Process(double input, double secondsElapsed)
    {
      Value = double.IsNaN(Value) ? input : Value + (input - Value) * (1 - Math.Exp(-secondsElapsed / Tau));
      return Value;
    }

    /// <summary>
    /// Wraps the filter so that inputs are given with timestamps instead of elapsed seconds.
    /// </summary>
    public FilterHelper UseInternalTimeTracking() => new FilterHelper(this);
  }
}
