/*
 * Pairs a parser with the consumers of its output, and can parse alone, consume an already parsed
 * value, or do both in one call. The typed info holds the parser and a read-only consumer list,
 * which is changed through its add and remove methods.
 */
using System.Collections.ObjectModel;
using Obtarel.Collections;
using Obtarel.Threading;

namespace Obtarel.Parsing
{
  public interface IParserConsumer
  {
    IParserResult TryParseAndConsume(IIndexable<byte> source);

    IParserResult TryParse(IIndexable<byte> source);

    void Consume(object value);

    IParserConsumerInfo ParserConsumerInfo { get; }

    string ParserName { get; }

    string ConsumerName { get; }
  }

  public interface IParserConsumerInfo<T> : IParserConsumerInfo
  {
    IParser<T> Parser { get; }

    ReadOnlyCollection<IConsumer<T>> Consumers { get; }

    void AddConsumer(IConsumer<T> consumer);

    void RemoveConsumer(IConsumer<T> consumer);

    void RemoveConsumers(System.Func<IConsumer<T>, bool> match);
  }
}
