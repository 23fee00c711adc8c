/*
 * Helpers over parser results: a success test, and two ways to copy a result with a new next
 * offset. Offset adds a shift to the existing value (NextOffset 8 with offset 4 gives 12), while
 * ChangeOffset replaces it outright. Type, value, message and exception are carried over
 * unchanged.
 */
namespace Obtarel.Parsing
{
    public static class IParserResultExt
    {
        public static IParserResult<T> Offset<T>(this IParserResult<T> @this, int offset)
        {
            return new ParserResult<T>(@this.Type, @this.Value, @this.Message, @this.NextOffset + offset, @this.Exception);
        }

        public static bool Success(this IParserResult @this)
        {
            return @this.Type == ParserResultType.Success;
        }

        public static IParserResult<T> ChangeOffset<T>(this IParserResult<T> @this, int targetOffset)
        {
            return new ParserResult<T>(@this.Type, @this.Value, @this.Message, targetOffset, @this.Exception);
        }
    }
}
