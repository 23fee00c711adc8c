/*
 * Combines a common outer wrapper parser with an inner parser: the outer one strips the message
 * envelope and the inner one parses the unwrapped payload. A failure of the outer stage is passed
 * through with its type, message, offset and exception and a default value. Otherwise the result
 * takes the inner result's type, value, message and exception, but keeps the outer stage's next
 * offset.
 */
using System;

using Obtarel.Collections;
using Obtarel.Parsing;

namespace Obtarel.Weld.Communication.Parsers
{
    internal class WrappedMessageParser<T> : IParser<T>
    {
        private readonly IParser<T> _innerParser;
        private readonly CommonWrapperParser _outerParser;

        public WrappedMessageParser(IParser<T> innerParser)
        {
            this._innerParser = innerParser;
            this._outerParser = new CommonWrapperParser();
        }

        public IParserResult<T> Parse(IIndexable<byte> source)
        {
            IParserResult<IIndexable<byte>> outerParserResult = this._outerParser.Parse(source);
            if (outerParserResult.Type != ParserResultType.Ok)
            {
                return new ParserResult<T>(
                    outerParserResult.Type,
                    default(T),
                    outerParserResult.Message,
                    outerParserResult.NextOffset,
                    outerParserResult.Exception);
            }

            IIndexable<byte> unwrappedData = outerParserResult.Value;


            IParserResult<T> innerParserResult = this._innerParser.Parse(unwrappedData);
            var type = innerParserResult.Type;
            // Since the envelope is already complete, a shortage inside the payload cannot be
            // cured by waiting for more input, so it is reported as BufferOverrun instead.
            if (type == ParserResultType.NotEnoughData)
            {
                // Outer parser actually reads all of the passed array
                type = ParserResultType.BufferOverrun;
            }
            // The next offset comes from the outer parser, so callers advance past the whole
            // envelope whatever the inner parser consumed.
            return new ParserResult<T>(
                type,
                innerParserResult.Value,
                innerParserResult.Message,
                outerParserResult.NextOffset,
                innerParserResult.Exception);
        }
    }
}
