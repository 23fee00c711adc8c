/*
 * Reports what happens to each byte sequence handed to the parsers. Per-parser results come first,
 * then success or failure: SuccessfullyParsed names the matching parser consumer and
 * SuccessfullyConsumed wraps the outcome in a ParsedItem. FailedParsing passes the failing result
 * along with the bytes, and Stopping also carries a byte sequence.
 */
using System;
using Obtarel.Collections;

namespace Obtarel.Parsing
{
  public interface IParserStatusNotifier
  {
    /// <summary>
    /// Called when a byte[] could not be parsed. Will be called every time there is no data to parse.
    /// </summary>
    event Action<IParserResult, IIndexable<byte>> FailedParsing;

    /// <summary>
    /// Called when a byte[] could successfully be parsed by a consumer
    /// </summary>
    event Action<IIndexable<byte>, IParserConsumer, IParserResult> SuccessfullyParsed;

    /// <summary>
    /// Called when a byte[] could successfully be parsed and consumed by a consumer
    /// </summary>
    event Action<ParsedItem> SuccessfullyConsumed;

    /// <summary>
    /// Called when each parser parsed the data 
    /// </summary>
    /// <remarks>NB: this is called before the results are run against the crc testers</remarks>
    event Action<IIndexable<byte>, IParserConsumer, IParserResult> SingleParserResult;

    event Action<IIndexable<byte>> Stopping;
  }
}
