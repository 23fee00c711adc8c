/*
 * Gives enum values bit-flag helpers: testing, setting, clearing and masking bits, listing the
 * members whose bits are present, and parsing member names without regard to case. The bit
 * operations convert both operands through FastEnumConverter<T>, take its long path when IsLong is
 * true and its int path otherwise, and convert the result back to T.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Obtarel.Conversion;

namespace Obtarel.Extensions
{
    public static class EnumExt
    {
        [CLSCompliant(false)]
        public static IEnumerable<T> EnumerateSetFlags<T>(this T type) where T : struct, IConvertible
        {
            // Walks every declared member of the value's runtime enum type and yields, lazily,
            // those whose bits are all present; a member equal to zero always passes, and with
            // A=1, B=2, AB=3 a value of 3 yields A, B and AB.
            foreach (T value in Enum.GetValues(type.GetType()))
            {
                if (type.IsFlagSet(value))
                    yield return value;
            }
        }

        public static T ParseCaseInsensitive<T>(string input)
        {
            // Both sides are lowercased with the invariant culture so the match ignores case; the
            // first member whose name matches is returned, and the exception message shows the
            // lowercased input.
            input = input.ToLowerInvariant();
            foreach (T value in Enum.GetValues(typeof (T)))
            {
                var stringVal = value.ToString().ToLowerInvariant();
                if (stringVal == input) return value;
            }

            throw new ArgumentException($"{input} is not a member of {typeof(T)}");
        }

        [Conditional("DEBUG")]
        static void AssertIsEnumIntType<T>() where T : struct, IConvertible
        {
            if(!typeof(T).IsEnum || !typeof(T).GetEnumUnderlyingType().Equals(typeof(int)))
                throw new InvalidOperationException($"{typeof(T)} is not an enum : int");
        }

        /// <remarks>
        /// The more common version of IsFlagSet works on all types
        /// but often involves boxing. This method
        /// leverages the underlying primitive to be fast.
        /// </remarks>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [CLSCompliant(false)]
        public static bool IsFlagSet<T>(this T type, T value) where T : struct, IConvertible
        {
            // True only when every bit of value is present in type: 0b0110 against 0b0100 gives
            // 0b0100, so true; a zero value is always reported as set.
            if (FastEnumConverter<T>.IsLong)
                return (FastEnumConverter<T>.EnumToLong(type) & FastEnumConverter<T>.EnumToLong(value)) == FastEnumConverter<T>.EnumToLong(value);
            var check = FastEnumConverter<T>.EnumToInt(value);

            //x & y = y when x contains y
            return (FastEnumConverter<T>.EnumToInt(type) & check) == check;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [CLSCompliant(false)]
        public static bool IsAnyFlagSet<T>(this T type, T value) where T : struct, IConvertible
        {
            // Unlike IsFlagSet, one shared bit is enough, so 0b0110 against 0b0101 is true, while
            // a zero value is never set.
            if (FastEnumConverter<T>.IsLong)
                return (FastEnumConverter<T>.EnumToLong(type) & FastEnumConverter<T>.EnumToLong(value)) != 0;
            return (FastEnumConverter<T>.EnumToInt(type) & FastEnumConverter<T>.EnumToInt(value)) != 0;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [CLSCompliant(false)]
        public static T Mask<T>(this T type, T mask) where T : struct, IConvertible
        {
            // Keeps only the bits present in both operands: 0b1011 masked by 0b0011 gives 0b0011.
            if (FastEnumConverter<T>.IsLong)
                return FastEnumConverter<T>.LongToEnum(FastEnumConverter<T>.EnumToLong(type) & FastEnumConverter<T>.EnumToLong(mask));
            var result = FastEnumConverter<T>.EnumToInt(type) & FastEnumConverter<T>.EnumToInt(mask);
            return FastEnumConverter<T>.IntToEnum(result);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [CLSCompliant(false)]
        public static T SetFlag<T>(this T type, T value) where T : struct, IConvertible
        {
            //x | y, keeps all bits of x and y.
            if (FastEnumConverter<T>.IsLong)
                return FastEnumConverter<T>.LongToEnum(FastEnumConverter<T>.EnumToLong(type) | FastEnumConverter<T>.EnumToLong(value));
            var result = FastEnumConverter<T>.EnumToInt(type) | FastEnumConverter<T>.EnumToInt(value);
            return FastEnumConverter<T>.IntToEnum(result);
        }

        /// <summary>
        /// Removing 0b0010 from 0b0111 yields 0b0101; bits of value that are absent from type leave
        /// it unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [CLSCompliant(false)]
        public static T ClearFlag<T>(this T type, T value) where T : struct, IConvertible
        {
            //x & ~y
            if (FastEnumConverter<T>.IsLong)
                return FastEnumConverter<T>.LongToEnum(FastEnumConverter<T>.EnumToLong(type) & ~FastEnumConverter<T>.EnumToLong(value));
            var result = FastEnumConverter<T>.EnumToInt(type) & ~FastEnumConverter<T>.EnumToInt(value);
            return FastEnumConverter<T>.IntToEnum(result);
        }
    }
}
