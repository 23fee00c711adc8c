/*
 * Appends the CRC-CCITT of a builder's text, written as four uppercase hexadecimal characters.
 */
using System.Globalization;
using System.Text;
using Obtarel.Checksums;

namespace Obtarel
{
  public static partial class StringBuilderExt
  {
    public static StringBuilder AppendCrc(this StringBuilder sb)
    {
      var crc = CrcCCITT.Calculate(Encoding.ASCII.GetBytes(sb.ToString()));
      return sb.Append(crc.ToString("X4", CultureInfo.InvariantCulture));
    }
  }
}
