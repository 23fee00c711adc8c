/*
 * Parser front that takes raw input, runs its parsers over it and reports what happened through
 * events. Byte arrays are taken by a plain method, so the interface is a consumer of one type
 * only and can itself be added as the consumer of a wrapping parser.
 */
using System;
using Obtarel.Collections;
using Obtarel.Threading;

namespace Obtarel.Parsing
{
  public interface ICompositeParserConsumer : IConsumer<IIndexable<byte>>, IParserStatusNotifier
  {
    void ConsumeItem(byte[] item);

    event Action<IIndexable<byte>> Stopping;

    event Action<IParserResult, IIndexable<byte>> FailedParsing;

    event Action<IIndexable<byte>, IParserConsumer, IParserResult> SingleParserResult;

    event Action<IIndexable<byte>, IParserConsumer, IParserResult> SuccessfullyParsed;

    event Action<ParsedItem> SuccessfullyConsumed;
  }
}
