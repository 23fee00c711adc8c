/*
 * The metric prefixes from nano to tera, and the choice of a prefix for a value.
 */
using System;

namespace Obtarel
{
  public static class Units
  {
    public static readonly UnitPrefixInfo Nano = new UnitPrefixInfo("nano", "n", 0.000000001m);
    public static readonly UnitPrefixInfo Micro = new UnitPrefixInfo("micro", "\u00b5", 0.000001m);
    public static readonly UnitPrefixInfo Milli = new UnitPrefixInfo("milli", "m", 0.001m);
    public static readonly UnitPrefixInfo None = new UnitPrefixInfo("", "", 1m);
    public static readonly UnitPrefixInfo Kilo = new UnitPrefixInfo("kilo", "k", 1000m);
    public static readonly UnitPrefixInfo Mega = new UnitPrefixInfo("mega", "M", 1000000m);
    public static readonly UnitPrefixInfo Giga = new UnitPrefixInfo("giga", "G", 1000000000m);
    public static readonly UnitPrefixInfo Tera = new UnitPrefixInfo("tera", "T", 1000000000000m);

    private static readonly UnitPrefixInfo[] _descending = { Tera, Giga, Mega, Kilo, None, Milli, Micro, Nano };

    /// <summary>
    /// The largest prefix whose factor does not exceed the magnitude of the value, so 2500 gives
    /// kilo. Prefixes below one are chosen only when allowed; zero and NaN give None.
    /// </summary>
    public static UnitPrefixInfo GetPrefixFor(double value, bool allowSubUnitPrefixes = false)
    {
      var magnitude = Math.Abs(value);
      foreach (var prefix in _descending)
      {
        if (!allowSubUnitPrefixes && prefix.Factor < 1) break;
        if (magnitude >= prefix.Factor) return prefix;
      }
      return None;
    }
  }
}
