/*
 * Parser settings that give the byte order to read with.
 */
using Obtarel.Conversion;

namespace Obtarel.Parsing
{
  public interface IParserOptions
  {
    Endian Endian { get; }
  }
}
