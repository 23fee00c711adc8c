/*
 * Outcome of parsing a long-indexed source: its kind, message, exception, next offset and, in the
 * generic form, the value.
 */
using System;

namespace Obtarel.Parsing
{
  public interface ILargeParserResult
  {
    ParserResultType Type { get; }

    string Message { get; }

    long NextOffset { get; }

    Exception Exception { get; }
  }

  public interface ILargeParserResult<T> : ILargeParserResult
  {
    T Value { get; }
  }
}
