/*
 * Binds one parser to a list of consumers. TryParseAndConsume runs the parser over a byte source.
 * Only on a Success result does it hand the value to each consumer in list order, timing each call
 * under the profiler, and it returns the result whatever its type. Parser exceptions are logged
 * and rethrown. TryParse parses without consuming, and Consume pushes an already parsed, boxed
 * value to the consumers. The parser and the list are read from the shared info object on each
 * call, so consumers added or removed there count from the next call.
 */
namespace Obtarel.Parsing
{
    using System;

    using Obtarel.Collections;
    using Obtarel.Diagnostics;
    using Obtarel.Threading;

    using log4net;

    public class ParserConsumer<T> : IParserConsumer
    {
        private static readonly ILog Log = LogManager.GetLogger("ParserConsumer");

        private readonly IParserConsumerInfo<T> _parserConsumerInfo;

        private readonly string _parserName;

        private readonly string _consumerName;

        #region Constructors and Destructors

        public IParserConsumerInfo ParserConsumerInfo => _parserConsumerInfo;

        public ParserConsumer(IParser<T> parser)
            : this(() => parser)
        {
        }

        public ParserConsumer(Func<IParser<T>> parserProvider)
            : this(new ParserConsumerInfo<T>(parserProvider))
        {
        }

        public ParserConsumer(ParserConsumerInfo<T> pcInfo)
        {
            _parserConsumerInfo = pcInfo;
            // Reading Parser calls the provider here, so the name records the parser type seen at
            // construction.
            _parserName = $"Parser<{typeof(T).Name}>:{_parserConsumerInfo.Parser.GetType().Name}";
            _consumerName = $"Consumer<{typeof(T).Name}>";
        }

        #endregion

        #region Interface Implementations

        public IParserResult TryParseAndConsume(IIndexable<byte> source)
        {
            IParserResult<T> result;

            try
            {
                // The parser is fetched from the provider on every call, so a provider that
                // returns different parsers over time changes what is used.
                result = _parserConsumerInfo.Parser.Parse(source);
            }
            catch (Exception ex)
            {
                Log.Error(_parserConsumerInfo.Parser + " exception: ", ex);
                // A bare throw rethrows the original exception with its stack trace after it has
                // been logged.
                throw;
            }

            if (result.Type == ParserResultType.Success)
            {
                // An exception from a consumer leaves this loop, skips the later consumers and is
                // not caught here, so no result is returned.
                foreach (var consumer in _parserConsumerInfo.Consumers)
                {
                    using (Profiler.Step(consumer.GetType().Name, "Obtarel.Diagnostics.Profiler"))
                    {
                        consumer.ConsumeItem(result.Value);
                    }
                }
            }
            
            return result;
        }

        public IParserResult TryParse(IIndexable<byte> source)
        {
            return _parserConsumerInfo.Parser.Parse(source);
        }

        public void Consume(object value)
        {
            // The cast fails with an exception when value is not a T, before any consumer runs.
            var v = (T)value;

            foreach (var consumer in _parserConsumerInfo.Consumers)
            {
                consumer.ConsumeItem(v);
            }
        }

        public string ParserName => _parserName;

        public string ConsumerName => _consumerName;

        #endregion
    }
}
