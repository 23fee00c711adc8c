/*
 * Parses SCRN replies from devices without block support. After the cookie come the screen number
 * in hex at offset 4 and the flags at 6, then either no data or a whole 9600-byte screen. Four hex
 * digits of CRC-CCITT follow, covering the header and the data. Results are marked as not
 * block-capable, so RemoteDeviceManager stores them as complete screens.
 */
using Obtarel.Checksums;
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Pmu.Concentrator.Remote.Messages;
using Obtarel.Parsing;
using System;

namespace Obtarel.Pmu.Concentrator.Remote.Parsers
{
    public class ScreenDataParser : AsciiCookieParserBase<IRawScreenInfo>
    {
        public ScreenDataParser() : base(ParserOptions.Default.Endian) { }

        public override int Length => 8;
        public override string Cookie => "SCRN";

        public override IParserResult<IRawScreenInfo> ParseActualData(IIndexable<byte> source)
        {
            byte screenNumber = source.ToHexByte(4);
            byte flags = source.ToHexByte(6);
            var format = GetFormat(flags);

            // Flags 0 give no data bytes and flags 1 give 9600, so with the CRC a reply is 12 or
            // 9612 bytes long.
            int jumboLength = 0;
            if (format == ScreenDataFormat.Uncompressed_320x240)
            {
                jumboLength = 9600;
            }

            int remainingLength = Length + jumboLength;

            // this is a bit odd, we want to test the bytes for the crc overflow as well, hence
            // we check against length + 4
            if (source.Length < (remainingLength + 4))
            {
                return ParserResult<IRawScreenInfo>.NotEnoughData;
            }

            // The data is copied out before the CRC is checked; on a mismatch an error result is
            // returned and the copy is discarded.
            var buffer = source.ToArray(Length, jumboLength);

            var lengthForCrc = remainingLength;
            var actualCrc = CrcCCITT.Calculate(source, 0, lengthForCrc);
            var expectedCrc = source.ToHexUInt16(lengthForCrc);
            if (actualCrc != expectedCrc)
            {
                return new ParserResult<IRawScreenInfo>(
                    ParserResultType.Error, "CRC mismatch (Expected 0x{0:x4}, got 0x{1:x4})".FormatWith(actualCrc, expectedCrc));
            }

            var data = new RawScreenInfo(screenNumber, format, buffer, false);
            return new ParserResult<IRawScreenInfo>(data, lengthForCrc + 4);
        }

        /// <summary>
        /// Only flags 0 and 1 are accepted; 2, the 300-byte block format, is valid only in SCR1
        /// replies and throws here like any other value.
        /// </summary>
        private ScreenDataFormat GetFormat(byte flags)
        {
            switch (flags)
            {
                case 0:
                    return ScreenDataFormat.CurrentScreenNumberOnly;
                case 1:
                    return ScreenDataFormat.Uncompressed_320x240;
                default:
                    throw new NotSupportedException("Screen format not supported in SCRN single-block: 0x{0:X4}".FormatWith(flags));
            }
        }
    }
}
