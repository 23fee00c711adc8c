/*
 * Parses a typed value from an int-indexed byte source; the interface is covariant in T.
 */
using Obtarel.Collections;

namespace Obtarel.Parsing
{
  public interface IParser<out T>
  {
    IParserResult<T> Parse(IIndexable<byte> source);
  }
}
