/*
 * Immutable outcome of parsing a long-indexed source.
 */
using System;

namespace Obtarel.Parsing
{
  public class LargeParserResult<T> : ILargeParserResult<T>
  {
    /// <summary>
    /// This is the success form: it has an empty message and no exception.
    /// </summary>
    public LargeParserResult(T value, long nextOffset)
      : this(ParserResultType.Success, value, string.Empty, nextOffset, null)
    {
    }

    /// <summary>
    /// This is the failure form: Value is default(T) and NextOffset is 0.
    /// </summary>
    public LargeParserResult(ParserResultType type, string message)
      : this(type, default(T), message, 0, null)
    {
    }

    public LargeParserResult(ParserResultType type, T value, string message, long nextOffset, Exception exception)
    {
      Type = type;
      Value = value;
      // A null message is stored as empty, so Message is never null.
      Message = message ?? string.Empty;
      NextOffset = nextOffset;
      Exception = exception;
    }

    public ParserResultType Type { get; }

    public T Value { get; }

    public string Message { get; }

    public long NextOffset { get; }

    public Exception Exception { get; }

    public override string ToString() => $"LargeParserResult<{typeof(T).Name}>, Type={Type}, Message={Message}";
  }
}
