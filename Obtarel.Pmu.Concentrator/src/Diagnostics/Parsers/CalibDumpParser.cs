/*
 * Decodes a binary calibration dump. After the cookie comes a version byte, then a header with PMU
 * id, serial number and Unix timestamp, then from byte 18 the voltage and current calibration
 * records, read in order with one running offset. The version sets how many phases each record
 * block holds, and the filled AdcCalib is stored in the CalibDump along with the raw bytes.
 */
using System;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Parsing;
using Obtarel.Pmu.Concentrator.Diagnostics.Messages;
using Obtarel.Pmu.Concentrator.PmuState.Parsers;
using log4net;

namespace Obtarel.Pmu.Concentrator.Diagnostics.Parsers
{
    internal class CalibDumpParser : AsciiCookieParserBase<CalibDump>
    {
        private static readonly ILog Log = Logger.Get<CalibDumpParser>();

        public override String Cookie { get { return "CALDUMP"; } }
        public override int Length { get { return 8; } }

        public CalibDumpParser() : base(Endian.Little) {}

        public override IParserResult<CalibDump> ParseActualData(IIndexable<byte> source)
        {
            // The seven-character cookie fills bytes 0 to 6, so byte 7 is the version; only
            // versions 0 and 1 pass the check below.
            byte version = source[7];

            if (version > 1)
            {
                return ParserResult<CalibDump>.Error(String.Format("Unsupported CALIBDUMP version ({0})", version));
            }

            ushort pmuId = Endian.ToUInt16(source, 8);
            uint serialNumber = Endian.ToUInt32(source, 10);
            uint unixtimestamp = Endian.ToUInt32(source, 14);
            DateTime timestamp = UnixTimeTag.UnixTimeToDateTimeUTC(unixtimestamp);

            string serialNbr = HelloV2MessageParser.GetSerialFromHex(serialNumber);

            // Version 0 carries three phases and version 1 four, and this choice sets how far both
            // loops below advance the offset.
            var adcData = new AdcCalib(version == 0 ? 3 : 4);
            int offset = 18;
            // voltage
            for (int t = 0; t < 3; t++)
            {
                for (int b = 0; b < adcData.NumberOfPhases; b++)
                {
                    // Each voltage entry is 6 bytes, a float scale then a 16-bit offset, so with
                    // three phases per row the block spans 3 × 3 × 6 = 54 bytes.
                    adcData.Voltage[t, b].Scale = Endian.ToSingle(source, offset);
                    offset += 4;
                    adcData.Voltage[t, b].Offset = Endian.ToInt16(source, offset);
                    offset += 2;
                }
            }

            // current
            for (var t = 0; t < 2; t++)
            {
                for (int b = 0; b < adcData.NumberOfPhases; b++)
                {
                    // Each current entry is 14 bytes: float scale, 16-bit offset, float phase
                    // offset and float phase slope.
                    adcData.Current[t, b].Scale = Endian.ToSingle(source, offset);
                    offset += 4;
                    adcData.Current[t, b].Offset = Endian.ToInt16(source, offset);
                    offset += 2;
                    adcData.Current[t, b].PhaseOffset = Endian.ToSingle(source, offset);
                    offset += 4;
                    adcData.Current[t, b].PhaseSlope = Endian.ToSingle(source, offset);
                    offset += 4;
                }
            }
            
            Log.Info(String.Format("Parsed CALIBDUMP(PMU {0}, SN {1})", pmuId, serialNbr));

            // The whole source is reported as consumed, not the final offset.
            return ParserResult.Success(new CalibDump(source.ToArray(), pmuId, serialNbr, timestamp, adcData), source.Length);
        }
    }
}
