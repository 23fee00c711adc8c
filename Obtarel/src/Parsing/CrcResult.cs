/*
 * Immutable result of a 16-bit CRC check: Success when the calculated and received values match,
 * CrcError when they differ, or a caller-given type with both values zero.
 */
using System;

namespace Obtarel.Parsing
{
    [CLSCompliant(false)]
    public struct CrcResult
    {
        /// <summary>
        /// Shared instance for frames too short to check, so no new value is needed each time.
        /// </summary>
        public static CrcResult NotEnoughData => _notEnoughData;
        private static readonly CrcResult _notEnoughData = new CrcResult(ParserResultType.NotEnoughData);


        private readonly ParserResultType _type;
        private readonly ushort _calculated;
        private readonly ushort _received;

        public ParserResultType Type => _type;
        public ushort CalculatedCrc => _calculated;
        public ushort ReceivedCrc => _received;

        /// <summary>
        /// The value passed as expected is stored as the calculated CRC; 0x1234 against 0x1235
        /// gives CrcError.
        /// </summary>
        public CrcResult(ushort expected, ushort received)
        {
            _calculated = expected;
            _received = received;
            _type = (expected != received ? ParserResultType.CrcError : ParserResultType.Success);
            
        }

        public CrcResult(ParserResultType result)
        {
            _calculated = 0;
            _received = 0;
            _type = result;
        }

        /// <summary>
        /// Formats both values as four hex digits, e.g. "CRC error (expected 0x1234, received
        /// 0x1235)".
        /// </summary>
        public override string ToString()
        {
            switch (Type)
            {
                case ParserResultType.CrcError:
                    return "CRC error (expected 0x{0:X4}, received 0x{1:X4})".FormatWith(CalculatedCrc, ReceivedCrc);
                case ParserResultType.Success:
                    return "CRC matches (0x{0:X4})".FormatWith(CalculatedCrc);
                case ParserResultType.NotEnoughData:
                    return "Not enough data to calculate crc";
                default:
                    return "Invalid crc result ({0})".FormatWith(Type.ToString());
            }
        }
    }
}
