/*
 * Factory that wraps any inner parser in a WrappedMessageParser.
 */
using Obtarel.Parsing;

namespace Obtarel.Weld.Communication.Parsers
{
    internal static class WrappedParser
    {
        public static IParser<T> CreateFor<T>(IParser<T> innerParser)
        {
            return new WrappedMessageParser<T>(innerParser);
        }
    }
}
