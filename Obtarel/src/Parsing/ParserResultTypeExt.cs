/*
 * Ranks parser result types so that the better of two results can be picked. The ranking rests on
 * the enum's numeric values: any value above NotEnoughData counts as an error. A non-error beats
 * any error, Success beats NotEnoughData, and otherwise the lower number wins.
 */
namespace Obtarel.Parsing
{
    using System.Runtime.CompilerServices;

    public static class ParserResultTypeExt
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsBetterThan(this ParserResultType @this, ParserResultType other)
        {
            // A non-error result beats any error, whatever the numeric values.
            if (other.IsError() && false == @this.IsError())
            {
                return true;
            }
            
            if (other == ParserResultType.NotEnoughData && @this == ParserResultType.Success)
            {
                return true;
            }

            // Otherwise the smaller numeric value wins; equal types give false, so neither is
            // better than the other.
            return @this < other;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsError(this ParserResultType @this)
        {
            return @this > ParserResultType.NotEnoughData;
        }
    }
}
