/*
 * Extends the firmware 627 parser only by swapping in a header parser that also records the
 * waveform sample count. It keeps the 387-style header fields and then reads the 32-bit word at
 * offset 8 again.
 */
using System;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Parsing;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Parsing.ObtarelPacketStructs;

namespace Obtarel.Pmu.Parsing
{
    [CLSCompliant(false)]
    public class DataFrameV2_695CollectionParser : DataFrameV2_627CollectionParser
    {
        private readonly ObtarelPacketHeaderV2_695Parser _headerParserInstance;

        public DataFrameV2_695CollectionParser(IParserHeaderOptions options)
            : base(options)
        {
            _headerParserInstance = new ObtarelPacketHeaderV2_695Parser(options);
        }

        public DataFrameV2_695CollectionParser()
        {
            _headerParserInstance = new ObtarelPacketHeaderV2_695Parser();
        }

        public override IParser<IObtarelPacketHeader> GetHeaderParser()
        {
            return _headerParserInstance;
        }
    }

    internal class ObtarelPacketHeaderV2_695Parser : ObtarelPacketHeaderV2_387Parser
    {
        public ObtarelPacketHeaderV2_695Parser(IParserHeaderOptions options = null)
            : base(options)
        {
        }

        protected override ObtarelPacketHeader GetHeader(IIndexable<byte> source, IParserResult<Timestamp> timeParserResult)
        {
            // unlike in prevoius scheme, dataframecount is combined as dword, assume is split in word (lo) and word (number of waveform samples)
            var header = base.GetHeader(source, timeParserResult);

            // The high 16 bits are kept. For example, 0x01000002 stores 0x0100 = 256 samples.
            var numberOfWaveformSamples = LittleEndian.ToUInt32(source, 8);
            header.NumberOfWaveformSamples = (ushort) (numberOfWaveformSamples >> 16);
            return header;
        }
    }
}
