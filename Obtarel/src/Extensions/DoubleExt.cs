/*
 * Extension methods on doubles.
 */
using System;

namespace Obtarel.Extensions
{
  public static partial class DoubleExt
  {
    public static bool IsNaN(this double value) => double.IsNaN(value);

    /// <summary>
    /// True when the two values differ by no more than the relative tolerance.
    /// </summary>
    public static bool IsAlmostEqualTo(this double value, double other, double tolerance = 1e-9) =>
      value == other || Math.Abs(value - other) <= tolerance * Math.Max(Math.Abs(value), Math.Abs(other));
  }
}
