/*
 * Translates between raw integer bit patterns and enum values of T using ordered lists of FMap
 * rules. Map combines every matching rule, MapSingle returns the first match, and MapSingleExact
 * requires equality instead of bit containment; overloads taking T run the rules backwards,
 * testing To against the enum and returning From. The params overloads cast the array to
 * IEnumerable so that overload resolution forwards to the sequence version rather than back to
 * themselves.
 */
using System;
using System.Collections.Generic;
using Obtarel.Conversion;

namespace Obtarel.Extensions
{
    [CLSCompliant(false)]
    public class FlagsMapper
    {
        public static T Map<T>(ushort flags, params FMap<T>[] pairs) where T : struct, IConvertible
        {
            return Map(flags, (IEnumerable<FMap<T>>) pairs);
        }

        public static T Map<T>(ushort flags, IEnumerable<FMap<T>> pairs) where T : struct, IConvertible
        {
            // Every rule whose From bits are all present in flags ORs its To value into the
            // result: flags 0x05 with rules 0x01->A(1), 0x02->B(2), 0x04->C(4) gives A|C = 5; a
            // rule with From 0 always matches.
            var result = 0;
            foreach (var p in pairs)
            {
                if ((flags & p.From) == p.From)
                    result |= FastEnumConverter<T>.EnumToInt(p.To);
            }

            return FastEnumConverter<T>.IntToEnum(result);
        }

        public static T Map<T>(int flags, params FMap<T>[] pairs) where T : struct, IConvertible
        {
            return Map(flags, (IEnumerable<FMap<T>>) pairs);
        }

        public static T Map<T>(int flags, IEnumerable<FMap<T>> pairs) where T : struct, IConvertible
        {
            var result = 0;
            foreach (var p in pairs)
            {
                if ((flags & p.From) == p.From)
                    result |= FastEnumConverter<T>.EnumToInt(p.To);
            }

            return FastEnumConverter<T>.IntToEnum(result);
        }

        public static int Map<T>(T flags, IEnumerable<FMap<T>> pairs) where T : struct, IConvertible
        {
            // Runs the rules in reverse, ORing each From whose To bits are all present in flags;
            // an empty rule list or no match yields 0.
            var result = 0;

            var sourceAsInt = FastEnumConverter<T>.EnumToInt(flags);
            foreach (var p in pairs)
            {
                var targetAsInt = FastEnumConverter<T>.EnumToInt(p.To);
                if ((sourceAsInt & targetAsInt) == targetAsInt)
                    result |= p.From;
            }

            return result;
        }

        public static T MapSingle<T>(int flags, params FMap<T>[] pairs) where T : struct, IConvertible
        {
            return MapSingle(flags, (IEnumerable<FMap<T>>)pairs);
        }

        public static T MapSingle<T>(int flags, IEnumerable<FMap<T>> pairs) where T : struct, IConvertible
        {
            // Rule order matters here: the first rule whose From bits are all present wins, so
            // broader patterns listed earlier shadow later ones, and no match returns default(T).
            foreach (var p in pairs)
            {
                if ((flags & p.From) == p.From)
                    return p.To;
            }

            return default;
        }

        public static int MapSingle<T>(T flags, IEnumerable<FMap<T>> pairs) where T : struct, IConvertible
        {
            var sourceAsInt = FastEnumConverter<T>.EnumToInt(flags);
            foreach (var p in pairs)
            {
                var targetAsInt = FastEnumConverter<T>.EnumToInt(p.To);
                if ((sourceAsInt & targetAsInt) == targetAsInt)
                    return p.From;
            }

            return 0;
        }

        public static T MapSingleExact<T>(uint flags, params FMap<T>[] pairs) where T : struct, IConvertible
        {
            return MapSingleExact(flags, (IEnumerable<FMap<T>>)pairs);
        }

        public static T MapSingleExact<T>(uint flags, IEnumerable<FMap<T>> pairs) where T : struct, IConvertible
        {
            // Comparing a uint with an int promotes both to long, so flags above int.MaxValue
            // never equal any From and always fall through to default(T).
            foreach (var p in pairs)
            {
                if (flags == p.From)
                    return p.To;
            }

            return default;
        }

        public static T MapSingleExact<T>(int flags, IEnumerable<FMap<T>> pairs) where T : struct, IConvertible
        {
            foreach (var p in pairs)
            {
                if (flags == p.From)
                    return p.To;
            }

            return default;
        }

        public static int MapSingleExact<T>(T flags, IEnumerable<FMap<T>> pairs) where T : struct, IConvertible
        {
            var sourceAsInt = FastEnumConverter<T>.EnumToInt(flags);
            foreach (var p in pairs)
            {
                var targetAsInt = FastEnumConverter<T>.EnumToInt(p.To);
                if (sourceAsInt == targetAsInt)
                    return p.From;
            }

            return 0;
        }
    }

}
