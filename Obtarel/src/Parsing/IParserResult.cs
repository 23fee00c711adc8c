/*
 * Outcome of parsing an int-indexed source; ChangeOffset returns a result with another next
 * offset, and the generic form makes Value typed.
 */
using System;

namespace Obtarel.Parsing
{
  public interface IParserResult
  {
    ParserResultType Type { get; }

    string Message { get; }

    int NextOffset { get; }

    Exception Exception { get; }

    object Value { get; }

    IParserResult ChangeOffset(int targetOffset);
  }

  public interface IParserResult<out T> : IParserResult
  {
    T Value { get; }
  }
}
