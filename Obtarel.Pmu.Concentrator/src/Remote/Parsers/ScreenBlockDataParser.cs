/*
 * Parses SCR1 replies from block-capable devices. After the cookie, hex pairs give the screen
 * number at offset 4 and the flags at 6; for data formats, they also give the request id at 8 and
 * the block number at 10. Four hex digits of CRC-CCITT follow the header. Every result is marked
 * as block-capable, and this is how RemoteDeviceManager learns to collect blocks.
 */
using log4net;
using Obtarel.Checksums;
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Pmu.Concentrator.Remote.Messages;
using Obtarel.Parsing;
using System;

namespace Obtarel.Pmu.Concentrator.Remote.Parsers
{
    public class ScreenBlockDataParser : AsciiCookieParserBase<IRawScreenInfo>
    {
        public ScreenBlockDataParser() : base(ParserOptions.Default.Endian) { }

        public override int Length => 14;
        public override string Cookie => "SCR1";

        public override IParserResult<IRawScreenInfo> ParseActualData(IIndexable<byte> source)
        {
            byte screenNumber = source.ToHexByte(4);
            byte flags = source.ToHexByte(6);
            var format = GetFormat(flags);

            // Screen-number-only replies are 14 bytes, with the CRC taken over bytes 0–9 and its
            // hex at 10–13. Data formats extend this part to 16 bytes, so the CRC covers bytes
            // 0–11, and then carry 1200 or 300 raw bytes from offset 16.
            int jumboLength = Length;
            int dataLength = 0;
            if (format == ScreenDataFormat.Uncompressed_320x240)
            {
                jumboLength += 2;
                dataLength = 1200;                
            }

            if (format == ScreenDataFormat.Uncompressed_320x240_300B_block)
            {
                jumboLength += 2;
                dataLength = 300;
            }

            const int crCodeLength = 4;
            // The consumed length is 14, 1216 or 316 bytes, depending on the format.
            int remainingLength = jumboLength + dataLength;
            if (source.Length < remainingLength)
            {
                return ParserResult<IRawScreenInfo>.NotEnoughData;
            }

            var dataForCrc = jumboLength - crCodeLength;
            var actualCrc = CrcCCITT.Calculate(source, 0, dataForCrc);
            var expectedCrc = source.ToHexUInt16(dataForCrc);
            if (actualCrc != expectedCrc)
            {
                return new ParserResult<IRawScreenInfo>(ParserResultType.Error,
                    "CRC mismatch (Expected 0x{0:x4}, got 0x{1:x4})".FormatWith(actualCrc, expectedCrc));
            }
            // Only the checked header is logged, without the payload.
            Log.Info("Parsed valid SCR1 data block: " + source.Take(jumboLength - crCodeLength).ToAsciiSanitizedString());

            if (format == ScreenDataFormat.CurrentScreenNumberOnly)
            {
                return ParserResult.Success(
                    new RawScreenInfo(screenNumber, format, data: new byte[0], true),
                    remainingLength);
            }

            // These become the request id and block number; the manager compares the first with
            // its counter and uses the second as a slot index.
            var requestId = source.ToHexByte(8);
            var blockNo = source.ToHexByte(10);
            var buffer = source.ToArray(jumboLength, dataLength);

            return ParserResult.Success(
                new RawScreenInfo(screenNumber, format, buffer, true, requestId, blockNo),
                remainingLength);
        }

        /// <summary>
        /// Unknown flags throw NotSupportedException instead of returning an error result, so that
        /// case leaves ParseActualData as an exception.
        /// </summary>
        private ScreenDataFormat GetFormat(byte flags)
        {
            switch (flags)
            {
                case 0:
                    return ScreenDataFormat.CurrentScreenNumberOnly;
                case 1:
                    return ScreenDataFormat.Uncompressed_320x240;
                case 2:
                    return ScreenDataFormat.Uncompressed_320x240_300B_block;
                default:
                    throw new NotSupportedException("Screen format not supported: 0x{0:X4}".FormatWith(flags));
            }
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(ScreenBlockDataParser));
    }
}
