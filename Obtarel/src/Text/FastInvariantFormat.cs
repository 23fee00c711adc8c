/*
 * Writes numbers with a fixed count of decimals in the invariant culture.
 */
using System.Globalization;
using System.Text;

namespace Obtarel.Text
{
  public class FastInvariantFormat
  {
    private readonly string _format;

    public FastInvariantFormat(int decimals)
    {
      Decimals = decimals;
      _format = "F" + decimals;
    }

    public int Decimals { get; }

    public void ToString(StringBuilder sb, double value) => sb.Append(value.ToString(_format, CultureInfo.InvariantCulture));
  }
}
