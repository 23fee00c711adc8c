/*
 * Parser that tries its parsers in order on the same input and returns the first success, or else
 * the best of their results (see ParserResultTypeExt.IsBetterThan).
 */
using System.Collections.Generic;
using System.Linq;
using Obtarel.Collections;

namespace Obtarel.Parsing
{
  public class CompositeParser<T> : IParser<T>
  {
    private readonly IParser<T>[] _parsers;

    public CompositeParser(IEnumerable<IParser<T>> parsers)
    {
      _parsers = parsers.ToArray();
    }

    public IParserResult<T> Parse(IIndexable<byte> source)
    {
      IParserResult<T> best = ParserResult<T>.UnsupportedData;
      foreach (var parser in _parsers)
      {
        var result = parser.Parse(source);
        if (result.Type == ParserResultType.Success)
          return result;
        if (result.Type.IsBetterThan(best.Type))
          best = result;
      }
      return best;
    }
  }
}
