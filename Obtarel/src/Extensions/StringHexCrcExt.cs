/*
 * ASCII command helpers: the CRC-CCITT suffix a device expects after a command text, and a byte
 * read from two hex digits of a text.
 */
using System.Globalization;
using System.Text;

namespace Obtarel.Extensions
{
  public static partial class StringExt
  {
    /// <summary>
    /// The text followed by the CRC-CCITT of its ASCII bytes as four uppercase hex digits.
    /// </summary>
    public static string AppendCrcCCITT(this string text) => new StringBuilder(text).AppendCrc().ToString();

    public static byte ToHexByte(this string text, int offset) =>
      byte.Parse(text.Substring(offset, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
  }
}
