/*
 * Parses a typed value from a long-indexed byte source.
 */
using Obtarel.Collections;

namespace Obtarel.Parsing
{
  public interface ILargeParser<T>
  {
    ILargeParserResult<T> Parse(ILargeIndexable<byte> source);
  }
}
