/*
 * Formats bytes for log messages as hex, sixteen bytes a line.
 */
using System.Collections.Generic;
using System.Text;

namespace Obtarel.Log4Net
{
  public static partial class DumpHelper
  {
    public static string DumpHexData(this IEnumerable<byte> data)
    {
      var sb = new StringBuilder();
      int count = 0;
      foreach (var b in data)
      {
        if (count > 0) sb.Append(count % 16 == 0 ? "\r\n" : " ");
        sb.Append(b.ToString("X2"));
        count++;
      }
      return sb.ToString();
    }
  }
}
