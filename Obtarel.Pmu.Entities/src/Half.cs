/*
 * Converts between float and 16-bit half by working on the bits. FromSingle packs a float's sign,
 * exponent and mantissa into 16 bits, ToSingle rebuilds the value, and ToHalf wraps bits that are
 * already packed without converting them.
 */
using System;

namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// IEEE 754 half-precision number (1 sign, 5 exponent, 10 mantissa bits), used to pack a
    /// frame latency into the low 16 bits of the extended flags.
    /// </summary>
    public struct Half
    {
        private readonly ushort _bits;

        private Half(ushort bits, bool raw)
        {
            _bits = bits;
        }

        public Half(float value)
        {
            _bits = FromSingle(value);
        }

        public ushort GetBits() => _bits;

        public static Half ToHalf(ushort bits) => new Half(bits, true);

        public static explicit operator float(Half h) => ToSingle(h._bits);

        public override string ToString() => ((float)this).ToString();

        private static ushort FromSingle(float value)
        {
            uint f = BitConverter.ToUInt32(BitConverter.GetBytes(value), 0);
            uint sign = (f >> 16) & 0x8000;
            int exp = (int)((f >> 23) & 0xFF);
            uint mant = f & 0x7FFFFF;

            // Infinity keeps its sign, and NaN becomes 0x7C00 with bit 0x200 set.
            if (exp == 0xFF)
                return (ushort)(sign | 0x7C00 | (mant != 0 ? 0x200u : 0u));
            // Rebias the exponent from 127 to 15: 1.0f has exponent 127, which gives 15 and the
            // bits 0x3C00.
            exp = exp - 127 + 15;
            if (exp >= 0x1F)
                return (ushort)(sign | 0x7C00);
            // Values below the normal half range become subnormals: 2^-15 gives exponent 0, shift
            // 14, and 0x800000 >> 14 = 0x200. Values under 2^-25 bring exp below -10 and return a
            // signed zero.
            if (exp <= 0)
            {
                if (exp < -10)
                    return (ushort)sign;
                mant |= 0x800000;
                int shift = 14 - exp;
                uint half = mant >> shift;
                if (((mant >> (shift - 1)) & 1) != 0)
                    half++;
                return (ushort)(sign | half);
            }
            uint result = sign | ((uint)exp << 10) | (mant >> 13);
            // Rounds up when the first dropped bit is set. A carry out of the mantissa moves into
            // the exponent.
            if ((mant & 0x1000) != 0)
                result++;
            return (ushort)result;
        }

        private static float ToSingle(ushort h)
        {
            int sign = (h & 0x8000) != 0 ? -1 : 1;
            int exp = (h >> 10) & 0x1F;
            int mant = h & 0x3FF;
            if (exp == 0)
                return sign * (float)(mant * Math.Pow(2, -24));
            // Exponent 31 means infinity with the stored sign, or NaN, which loses the sign.
            if (exp == 0x1F)
                return mant == 0 ? sign * float.PositiveInfinity : float.NaN;
            return sign * (float)((1 + mant / 1024.0) * Math.Pow(2, exp - 15));
        }
    }
}
