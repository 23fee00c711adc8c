/*
 * Tests the end of a string builder's text without copying it.
 */
using System.Text;

namespace Obtarel
{
  public static partial class StringBuilderExt
  {
    public static bool EndsWith(this StringBuilder sb, string value)
    {
      if (sb.Length < value.Length) return false;
      for (var i = 0; i < value.Length; i++)
        if (sb[sb.Length - value.Length + i] != value[i]) return false;
      return true;
    }
  }
}
