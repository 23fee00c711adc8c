/*
 * Lets a parser read a byte array from a start offset by passing the array through AsIndexable
 * with that offset.
 */
namespace Obtarel.Parsing
{
    using Obtarel.Collections;

    public static class IParserExt
    {
        public static IParserResult<T> Parse<T>(this IParser<T> parser, byte[] source, int startOffset)
        {
            return parser.Parse(source.AsIndexable(startOffset));
        }
    }
}
