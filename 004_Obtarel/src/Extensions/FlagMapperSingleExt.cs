/*
 * Extension forms of FlagsMapper.MapSingleExact: a code to its enum value and back.
 */
using System;
using System.Collections.Generic;

namespace Obtarel.Extensions
{
    public static partial class FlagMapperSingleExt
    {
        public static T MapSingleExact<T>(this int flags, IEnumerable<FMap<T>> pairs) where T : struct, IConvertible
        {
            return FlagsMapper.MapSingleExact(flags, pairs);
        }

        public static int MapSingleExact<T>(this T value, IEnumerable<FMap<T>> pairs) where T : struct, IConvertible
        {
            return FlagsMapper.MapSingleExact(value, pairs);
        }
    }
}
