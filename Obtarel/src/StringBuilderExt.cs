/*
 * Extension methods on string builders.
 */
using System.Text;

namespace Obtarel
{
  public static partial class StringBuilderExt
  {
    public static StringBuilder AppendLine(this StringBuilder sb, StringBuilder line) => sb.Append(line).AppendLine();
  }
}
