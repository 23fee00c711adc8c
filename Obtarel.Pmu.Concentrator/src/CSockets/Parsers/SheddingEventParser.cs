/*
 * Parses a variable-length frame that starts with the ASCII cookie "SHEDEVT1" into a
 * SheddingEvent. It checks the declared length against the 58-byte minimum and the buffer, and
 * verifies a CRC-CCITT stored in the last two bytes. It then reads status bits, five floats,
 * timing values and a UTF-16 list of station names. Short buffers return NotEnoughData so the
 * caller can retry once more bytes arrive.
 */
using log4net;
using Obtarel.Checksums;
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Parsing;
using Obtarel.Pmu.Entities;
using System;
using System.Linq;
using System.Text;

namespace Obtarel.Pmu.Concentrator.CSockets.Parsers
{
    class SheddingEventParser : AsciiCookieParserBase<SheddingEvent>
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(SheddingEventParser));

        public SheddingEventParser() : base(Conversion.Endian.Little)
        {
        }

        public override string Cookie => "SHEDEVT1";
        public override bool EndsWithAsciiCrc => false;
        public override bool EndsWithBinaryCrc => false;
        public override int Length => 58;

        public override IParserResult<SheddingEvent> ParseActualData(Obtarel.Collections.IIndexable<byte> source)
        {
            if (source.Length < Length) return ParserResult<SheddingEvent>.NotEnoughData;

            // The 16-bit length field follows the 8-byte cookie, at offset 8.
            var i = Cookie.Length;

            var len = Endian.ToUInt16(source, i);
            i += 2;

            if (len < Length)
            {
                return new ParserResult<SheddingEvent>(ParserResultType.ParserError, $"len == {len}, but the minimum is {Length}");
            }

            // A declared length longer than the buffer means the frame has not fully arrived yet.
            if (source.Length < len)
                return ParserResult<SheddingEvent>.NotEnoughData;

            // The CRC covers bytes 0 through len-3 and is compared with the little-endian value in
            // the final two bytes.
            var crc1 = CrcCCITT.Calculate(source, 0, len - 2);
            var crc2 = Endian.ToUInt16(source, len - 2);
            if (crc1 != crc2)
            {
                return new ParserResult<SheddingEvent>(ParserResultType.FrameCksErr);
            }

            var sh = new SheddingEvent();
            sh.PmuId = Endian.ToUInt16(source, i); i += 2;

            // The masks 1, 2, 4, 8 and 16 map to the five status flags and 4096 (bit 12) to the
            // shedding request. Other bits are not read.
            var bits = Endian.ToUInt16(source, i); i += 2;
            sh.BujeStatus = bits.AreBitsSet(1);
            sh.MatuljiStatus = bits.AreBitsSet(2);
            sh.GenStatus = bits.AreBitsSet(4);
            sh.DV220kVStatus1 = bits.AreBitsSet(8);
            sh.DV220kVStatus2 = bits.AreBitsSet(16);
            sh.ShouldApplyShedding = bits.AreBitsSet(4096);

            sh.BujeCurrent = Endian.ToSingle(source, i); i += 4;
            sh.MatuljiCurrent = Endian.ToSingle(source, i); i += 4;

            sh.GenPower = Endian.ToSingle(source, i); i += 4;
            sh.DV220kVPower1 = Endian.ToSingle(source, i); i += 4;
            sh.DV220kVPower2 = Endian.ToSingle(source, i); i += 4;

            //add calculation time
            sh.CalculationTime = Endian.ToInt32(source, i); i += 4;

            sh.TimeStarted = Endian.ToInt64(source, i); i += 8;

            var dur = Endian.ToInt64(source, i); i += 8;
            // A stored duration of zero is reported as null.
            sh.Duration = dur == 0 ? (long?)null : (long?)dur;

            var strlen = Endian.ToUInt16(source, i); i += 2;
            // The fixed fields leave i at 56, so the string must fill exactly the bytes up to the
            // CRC. For example, len 58 requires strlen 0, and len 70 requires strlen 12, which is
            // six UTF-16 characters.
            if (i + strlen != len - 2)
            {
                return new ParserResult<SheddingEvent>(ParserResultType.ParserError, $"strlen == {strlen}, but i={i} and len={len}");
            }
            else
            {
                var strings = source.Offset(i, strlen).ToArray();
                // Encoding.Unicode decodes the bytes as UTF-16 little-endian.
                sh.ListOfStations = Encoding.Unicode.GetString(strings).Trim();

                //remove all control characters from string and add TS prefix for each station name
                sh.ListOfStations = sh.ListOfStations.Length > 0 ? sh.ListOfStations.Split(',').Select(s => "TS " + s.Trim()).StringJoin(", ") : "";
            }

            // The whole declared frame, len bytes, is consumed.
            return ParserResult.Success(sh, len);
        }
    }
}
