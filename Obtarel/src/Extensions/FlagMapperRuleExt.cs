/*
 * Further call forms of FlagsMapper: MapSingleExact as an extension of the code or of the enum
 * value, and a rule built next to the flags it will map, e.g. flags.ToEnum(flags.To(0x0001, X)).
 */
using System;
using System.Collections.Generic;

namespace Obtarel.Extensions
{
    public static class FlagMapperRuleExt
    {
        public static T MapSingleExact<T>(this int flags, IEnumerable<FMap<T>> pairs) where T : struct, IConvertible
        {
            return FlagsMapper.MapSingleExact(flags, pairs);
        }

        public static int MapSingleExact<T>(this T value, IEnumerable<FMap<T>> pairs) where T : struct, IConvertible
        {
            return FlagsMapper.MapSingleExact(value, pairs);
        }

        [CLSCompliant(false)]
        public static FMap<T> To<T>(this ushort flags, int from, T enumValue) where T : struct, IConvertible
        {
            return new FMap<T>(from, enumValue);
        }
    }
}
