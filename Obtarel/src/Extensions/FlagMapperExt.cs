/*
 * Offers extension-method entry points for FlagsMapper: To builds an FMap rule from a numeric
 * pattern, and ToEnum converts a raw number to T by applying a set of rules through
 * FlagsMapper.Map.
 */
using System;
using System.Collections.Generic;

namespace Obtarel.Extensions
{
    [CLSCompliant(false)]
    public static class FlagMapperExt
    {
        public static T ToEnum<T>(this ushort @this, IEnumerable<FMap<T>> mapRules) where T : struct, IConvertible
        {
            return FlagsMapper.Map(@this, mapRules);
        }


        public static T ToEnum<T>(this ushort @this, params FMap<T>[] mapRules) where T : struct, IConvertible
        {
            return FlagsMapper.Map(@this, mapRules);
        }

        public static T ToEnum<T>(this int @this, params FMap<T>[] mapRules) where T : struct, IConvertible
        {
            return FlagsMapper.Map(@this, mapRules);
        }

        public static T ToEnum<T>(this uint @this, params FMap<T>[] mapRules) where T : struct, IConvertible
        {
            // The cast keeps the same 32 bits in an unchecked context, so patterns with the top
            // bit set become negative ints but still test the same bits.
            return FlagsMapper.Map((int) @this, mapRules);
        }

        public static FMap<T> To<T>(this ushort @this, T enumValue) where T : struct, IConvertible
        {
            return new FMap<T>(@this, enumValue);
        }

        public static FMap<T> To<T>(this uint @this, T enumValue) where T : struct, IConvertible
        {
            return new FMap<T>((int)@this, enumValue);
        }

        public static FMap<T> To<T>(this int @this, T enumValue) where T : struct, IConvertible
        {
            return new FMap<T>(@this, enumValue);
        }
    }
}
