/*
 * Packs a measured value into one 32-bit word: bits 31..29 index one of eight unit prefixes, bit
 * 28 is a sign flag, and bits 27..0 hold the value times 1000, so bits 28..0 together form a
 * 29-bit two's-complement integer. Constructors validate the prefix and range, round to three
 * decimals and encode through FixedIntToRaw. Readers decode through Unit and Int3DP, and the
 * conversion methods divide by 1000 and may apply the prefix factor. The prefix table and the
 * dictionary must assign the same numbers, since one decodes and the other encodes.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;

namespace Obtarel {
    /// <summary>
    /// Fixed decimal number structure: "3b unit prefix" - "sign" - "28b value with 3 fixed decimal places"
    /// </summary>
    [Serializable, CLSCompliant(false)]
    public partial struct FixedDecimal3 : IEquatable<FixedDecimal3>
    {
        public static int NumberOfDecimals = 3;
        public static int RawScalingFactorInt = 1000;
        /// <summary>
        /// Only the decimal conversions read this; the decimal constructor multiplies by a literal
        /// 1000m, so encoding and decoding agree only while this stays 1000.
        /// </summary>
        public static decimal RawScalingFactorDecimal = 1000.0m;
        /// <summary>
        /// The same rule holds for the double reads and the literal 1000.0 in the double
        /// constructor.
        /// </summary>
        public static double RawScalingFactorDouble = 1000.0;

        // 4x    3322|2222|2222|1111|1111|1100|0000|0000
        // 8x    1098|7654|3210|9876|5432|1098|7654|3210
        // =     uuus|vvvv|vvvv|vvvv|vvvv|vvvv|vvvv|vvvv
        private const uint RawUnitsMask      = 0b1110_0000_0000_0000_0000_0000_0000_0000;
        /// <summary>
        /// Covers the sign flag plus the 28 value bits, so masking with it yields the 29-bit
        /// two's-complement field.
        /// </summary>
        private const uint RawValueMask      = 0b0001_1111_1111_1111_1111_1111_1111_1111; // equal 536870911 (or 2^29 -1)
        private const uint SignFlag          = 0b0001_0000_0000_0000_0000_0000_0000_0000; // (if 1, it's negative)
        private const uint IntToRawValueUnsignedMask = 0b0000_1111_1111_1111_1111_1111_1111_1111; // 268435455 (or 2^28 -1)
        /// <summary>
        /// ORed in when decoding a negative, to sign-extend the 29-bit field: raw bits 0x1FFFFFFF
        /// become 0xFFFFFFFF, which is -1.
        /// </summary>
        private const uint RawToIntValueUnsignedMask = 0b1111_0000_0000_0000_0000_0000_0000_0000; // 4026531840 (or 2^32 - 2^28)

        private const int BitShift = 29;

        // optimized versions
        private const int MinRawValue = -268435_455; // -268435.455
        /// <summary>
        /// The bounds are symmetric, so negating any stored value, as InvertSign does, stays in
        /// range.
        /// </summary>
        private const int MaxRawValue =  268435_455; // +268435.455
        private const decimal MinValueDecimal = -268_435.455m; // raw representation is: -2^28 + 1
        private const decimal MaxValueDecimal  = 268_435.455m; // raw representation is:  2^28 - 1
        private const double MinValueDouble = -268_435.455;
        private const double MaxValueDouble  = 268_435.455;

        /// <summary>
        /// Built with the raw constructor, which skips the prefix lookup, so these need none of the
        /// maps initialized below; flag 0 decodes as None.
        /// </summary>
        public static FixedDecimal3 One = new FixedDecimal3(raw: 1000u); // trivial, but still public static sharable instance
        public static FixedDecimal3 Zero = new FixedDecimal3(raw: 0u); // trivial, but still public static sharable instance
        /// <summary>
        /// Decoding table indexed by the 3-bit flag; with all eight slots filled, any raw word,
        /// even one from FromRaw, has a prefix.
        /// </summary>
        private static readonly UnitPrefixInfo[] _flagToUnitPrefixMap = InitFlagToUnitPrefix();
        /// <summary>
        /// Encoding side: each prefix must map to its own index in the table above, or values
        /// decode with another prefix.
        /// </summary>
        private static readonly Dictionary<UnitPrefixInfo, UInt32> _unitPrefixToFlagMap = InitUnitPrefixToFlag();

        /// <summary>
        /// Equals, == and GetHashCode use this word bit for bit, so 1000 with None and 1 with Kilo
        /// count as unequal.
        /// </summary>
        private readonly UInt32 _raw; // helps identify raw serialized representation


        private static UnitPrefixInfo[] InitFlagToUnitPrefix()
        {
            return new UnitPrefixInfo[] {
                Units.None,
                Units.Nano,
                Units.Micro,
                Units.Milli,
                Units.Kilo,
                Units.Mega,
                Units.Giga,
                Units.Tera
            };
        }

        private static Dictionary<UnitPrefixInfo, UInt32> InitUnitPrefixToFlag()
        {
            return new Dictionary<UnitPrefixInfo, UInt32>() {
                [Units.None] = 0,
                [Units.Nano] = 1,
                [Units.Micro] = 2,
                [Units.Milli] = 3,
                [Units.Kilo] = 4,
                [Units.Mega] = 5,
                [Units.Giga] = 6,
                [Units.Tera] = 7
            };
        }

        /// <summary>
        /// Checks the range first, then puts the prefix flag in bits 31..29, the sign in bit 28 and
        /// the low 28 bits of the two's-complement integer below them; -14294 with None gives
        /// SignFlag plus 0x0FFFC82A.
        /// </summary>
        private static UInt32 FixedIntToRaw(Int32 fixed3dpInteger, UnitPrefixInfo info)
        {
            if(fixed3dpInteger < MinRawValue || fixed3dpInteger > MaxRawValue)
            {
                throw new ArgumentOutOfRangeException(ObjectExt.FormatWith("Fixed integer part should be between {0} and {1}", new object[] { MinRawValue, MaxRawValue }));
            }
            // A prefix that passes ValidateUnitRange but is not a key here makes this lookup throw
            // KeyNotFoundException.
            var prefix = _unitPrefixToFlagMap[info] << BitShift;
            // Zero and positives leave SignFlag clear, so a negative zero is never encoded.
            var sign = (fixed3dpInteger & 0x80000000) == 0x80000000 ? SignFlag : 0;
            // need to exclude the sign from value # 0x80000000 is the msb of the int 32 number
            var lowerBits = (UInt32)(fixed3dpInteger & IntToRawValueUnsignedMask); // keep just lower 28 bits
            return lowerBits | sign | prefix;
        }

        private static void ValidateUnitRange(UnitPrefixInfo info)
        {
            // Compares factors, not map membership; Nano's and Tera's own factors pass.
            if (info.FactorDecimal < Units.Nano.FactorDecimal || info.FactorDecimal > Units.Tera.FactorDecimal)
            {
                throw new ArgumentOutOfRangeException($"Only units from nano to tera are supported");
            }
        }

        /// <summary>
        /// Stores the word without checks; One, Zero and FromRaw rely on it, so any bit pattern is
        /// accepted.
        /// </summary>
        private FixedDecimal3(UInt32 raw) => _raw = raw;

        /// <summary>
        /// Creates a fixed decimal from an integer scaled by 1000.
        /// </summary>
        /// <param name="fixed3dpInteger">the integer to use as fixed decimal representation, e.g. 3 = 0.003, 54294 = 54.294; -14294 = -14.294</param>
        /// <param name="info">optional unit - if not specified, "None" is assumed</param>
        /// <returns>new fixed decimal from the integer</returns>
        public static FixedDecimal3 FromFixed3dpInteger(Int32 fixed3dpInteger, UnitPrefixInfo info = null)
        {
            if (info != null)
            {
                ValidateUnitRange(info);
            }
            else
            {
                info = Units.None;
            }

            return new FixedDecimal3(FixedIntToRaw(fixed3dpInteger, info));
        }

        /// <summary>
        /// This is a convenience method - see <see cref="Units.GetPrefixFor(double,bool)"/>
        /// </summary>
        /// <param name="value">the value to decompose into value and unit prefix</param>
        /// <returns>The new fixed decimal with appropriate value and unit decomposition</returns>
        public static FixedDecimal3 AutoUnits(Double value)
        {
            // The chosen prefix takes over the scale: the value is divided by its Factor, and the
            // Multiplied reads multiply it back.
            var info = Units.GetPrefixFor(value, false); // use the auto detection
            // Reference test against the shared None instance; with None the value is stored
            // unchanged.
            if(!ReferenceEquals(info, Units.None)) // we want the value to actually SHIFT TO GET THE UNIT PREFIX
            {
                value = value / info.Factor; // shift the value to detected prefix - we're sure the factors are positive! (preconditioned)
                // The shifted value still meets the constructor's range check and throws
                // ArgumentOutOfRangeException beyond ±268435.455.
                return new FixedDecimal3(value, info);
            }
            return new FixedDecimal3(value, null);
        }

        /// <summary>
        /// Stores the value relative to the prefix: 2.5 with Kilo keeps 2500 and the Kilo flag, and
        /// only the Multiplied reads apply Kilo's factor.
        /// </summary>
        public FixedDecimal3(decimal value, UnitPrefixInfo info = null) // THE DECIMAL VALUE IS NOT AFFECTED HERE
        {
            if(info != null)
            {
                ValidateUnitRange(info);
            }
            else
            {
                info = Units.None;
            }

            // Checked before scaling so that the Int32 cast below cannot overflow.
            if (value < MinValueDecimal || value > MaxValueDecimal)
            {
                throw new ArgumentOutOfRangeException(ObjectExt.FormatWith("Value must be between {0:0.000} and {1:0.000}", new object[] { MinValueDecimal, MaxValueDecimal }));
            }
            // Math.Round on decimal rounds half to even: 1.2345 gives 1234 and 1.2355 gives 1236.
            var fixed3dpInteger = (Int32)Math.Round(value * 1000m);
            _raw = FixedIntToRaw(fixed3dpInteger, info);
        }

        public FixedDecimal3(double value, UnitPrefixInfo info = null) // THE DECIMAL VALUE IS NOT AFFECTED HERE
        {
            if (info != null)
            {
                ValidateUnitRange(info);
            }
            else
            {
                info = Units.None;
            }

            if (value < MinValueDouble || value > MaxValueDouble)
            {
                throw new ArgumentOutOfRangeException(ObjectExt.FormatWith("Value part must be between {0:0.000} and {1:0.000}", new object[] { MinValueDouble, MaxValueDouble }));
            }
            var fixed3dpInteger = (int)Math.Round(value * 1000.0);
            _raw = FixedIntToRaw(fixed3dpInteger, info);
        }

        /// <summary>
        /// Returns the unit prefix stored in the upper 3 bits of the raw representation
        /// </summary>
        public UnitPrefixInfo Unit
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                // Yields 0..7, always a valid index into the eight-entry table.
                var unitFlag = (_raw & RawUnitsMask) >> BitShift;
                return _flagToUnitPrefixMap[unitFlag];
            }
        }

        private Int32 LowerBitsRaw
        {
            // Includes the sign flag, so it is zero only for the value 0.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => (Int32)(_raw & RawValueMask); // just lower 29bits
        }

        /// <summary>
        /// Returns the raw int value, which is a fixed decimal with 3 digits
        /// </summary>
        /// <returns>the number stored internally without unit, with predefined 3 digits</returns>
        private Int32 Int3DP
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                // Int3DP feeds the conversions and InvertSign; for -14294 the masked bits
                // 0x1FFFC82A get the top four bits set, giving 0xFFFFC82A again.
                var value = _raw & RawValueMask; // get lower 29 bits
                if(IsNegative)
                {
                    value |= RawToIntValueUnsignedMask;
                }
                return (Int32)value;
            }
        }

        /// <summary>
        /// Undoes the scaling, then applies the prefix: 54294 with Kilo gives 54.294 times Kilo's
        /// FactorDecimal.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Decimal ToDecimalMultiplied() => (Decimal)Int3DP / RawScalingFactorDecimal * Unit.FactorDecimal;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Double ToDoubleMultiplied() => (Double)Int3DP / RawScalingFactorDouble * Unit.Factor;

        /// <summary>
        /// The NoUnit reads ignore the prefix and return 54.294 for that same value.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Double ToDoubleNoUnit() => (Double)Int3DP / RawScalingFactorDouble;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Decimal ToDecimalNoUnit() => (Decimal)Int3DP / RawScalingFactorDecimal;

        /// <summary>
        /// returns the underlaying raw data. UInt32 data can be copied to the int32 stream/memory. Deserialization should be done by calling FromRaw.
        /// This is also a good idea for bit diff.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public UInt32 ToRaw() => _raw;

        /// <summary>
        /// Creates new instance from the "raw" data serialized with ToRaw().
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static FixedDecimal3 FromRaw(UInt32 raw) => new FixedDecimal3(raw);

        ///<summary>Returns 0 if the value is zero, 1 if it is positive and -1 if it is negative</summary>
        public Int32 Sign
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                // The flag is tested first; otherwise all-zero value bits mean zero.
                if ((_raw & SignFlag) == SignFlag)
                {
                    return -1;
                }
                if (LowerBitsRaw == 0)
                {
                    return 0;
                }
                return 1;
            }
        }

        public bool IsNegative
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => (_raw & SignFlag) == SignFlag;
        }

        /// <summary>
        /// Also true for zero, since only the flag is tested; Sign tells zero apart.
        /// </summary>
        public bool IsPositive
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => (_raw & SignFlag) == 0;
        }

        /// <summary>
        /// Returns newly created with changed sign
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public FixedDecimal3 InvertSign() => FromFixed3dpInteger(-Int3DP, Unit);
        
        ///<summary>Indicates whether the current object is equal to another object.</summary>
        public bool Equals(FixedDecimal3 other) => this._raw == other._raw;

        ///<summary>Determines whether the specified object is equal to the current object.</summary>
        public override bool Equals(object obj) => obj is FixedDecimal3 && Equals((FixedDecimal3) obj);

        ///<summary>Serves as a hash function for a particular type. </summary>
        public override int GetHashCode() => (Int32)_raw * 17;

        public override String ToString() => ToString("", "");

        /// <summary>
        /// Renders the prefix-applied double through the prefix's RenderValue with a pattern
        /// allowing up to three decimals; ToString() passes an empty unit and separator.
        /// </summary>
        public String ToString(string unit, string separator) => Unit.RenderValue("0.###", ToDoubleMultiplied(), unit, separator);
    }
}
