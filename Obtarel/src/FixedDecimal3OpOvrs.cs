/*
 * Operators for the struct: == and != compare raw words like Equals, and the implicit conversions
 * yield the prefix-applied decimal and build a value with no prefix.
 */
using System;
using System.Runtime.CompilerServices;

namespace Obtarel
{
    public partial struct FixedDecimal3
    {
        ///<summary>Returns true if left equals right.</summary>
        public static bool operator ==(FixedDecimal3 left, FixedDecimal3 right) => left._raw == right._raw;
   
        ///<summary>Returns true if left does not equal right.</summary>
        public static bool operator !=(FixedDecimal3 left, FixedDecimal3 right) => left._raw != right._raw;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static implicit operator Decimal(FixedDecimal3 value) => value.ToDecimalMultiplied();

        /// <summary>
        /// Uses the decimal constructor, so values beyond ±268435.455 throw and rounding is half to
        /// even.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static implicit operator FixedDecimal3(Decimal value) => new FixedDecimal3(value);
    }
}
