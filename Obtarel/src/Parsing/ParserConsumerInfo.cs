/*
 * Holds a parser provider and a read-only list of consumers. Each add or remove builds a new list
 * and swaps the field, so a caller that already took Consumers, such as a loop in ParserConsumer,
 * keeps walking its old snapshot. Parser invokes the provider on every read rather than storing a
 * parser.
 */
namespace Obtarel.Parsing
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;

    using Obtarel.Threading;

    public class ParserConsumerInfo<T> : IParserConsumerInfo<T>
    {
        private readonly Func<IParser<T>> _parserProvider;

        private ReadOnlyCollection<IConsumer<T>> _consumers;

        public ParserConsumerInfo(Func<IParser<T>> parserProvider)
            : this(parserProvider, Enumerable.Empty<IConsumer<T>>())
        {
        }

        public ParserConsumerInfo(Func<IParser<T>> parserProvider, IEnumerable<IConsumer<T>> consumers)
        {
            // ToList copies the input, so later changes to the caller's sequence don't reach this
            // list.
            _consumers = new ReadOnlyCollection<IConsumer<T>>(consumers.ToList());
            _parserProvider = parserProvider;
        }

        public void AddConsumer(IConsumer<T> consumer)
        {
            var list = _consumers.ToList();
            // Duplicates are allowed; a consumer added twice is called twice per value.
            list.Add(consumer);
            _consumers = new ReadOnlyCollection<IConsumer<T>>(list);
        }

        public void RemoveConsumer(IConsumer<T> consumer)
        {
            // Interface operands compare by reference, so every occurrence of that exact object is
            // removed; an absent consumer just leaves an equal copy.
            var list = _consumers.Where(c => c != consumer).ToList();
            _consumers = new ReadOnlyCollection<IConsumer<T>>(list);
        }

        public void RemoveConsumers(Func<IConsumer<T>, bool> match)
        {
            // Every consumer for which match returns true is dropped.
            var list = _consumers.Where(c => !match(c)).ToList();
            _consumers = new ReadOnlyCollection<IConsumer<T>>(list);
        }

        public IParser<T> Parser => _parserProvider.Invoke();

        public ReadOnlyCollection<IConsumer<T>> Consumers => _consumers;
    }
}
