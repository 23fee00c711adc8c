/*
 * Parser for the V2 packet layout. It changes the cookie and swaps in V2 header, phasor-setup and
 * misc parsers. The frame loop in DataFrameCollectionParser is reused unchanged, and the size
 * formula adds 16 bytes ahead of the frames.
 */
using Obtarel.Parsing;
using Obtarel.Pmu.Parsing.ObtarelPacketStructs;
using Obtarel.Pmu.Messages;

namespace Obtarel.Pmu.Parsing
{
    [System.CLSCompliant(false)]
    public class DataFrameV2CollectionParser : DataFrameCollectionParser
    {
        public DataFrameV2CollectionParser(IParserHeaderOptions options)
            : base(options) { }

        /// <summary>
        /// With no options given, it falls back to a default ParserHeaderOptions.
        /// </summary>
        public DataFrameV2CollectionParser()
            : this(new ParserHeaderOptions()) { }

        private readonly byte[] _cookie = { 0xCC, 0x01 };

        /// <summary>
        /// The header and misc parsers are created once per parser object and reused for every
        /// packet. The phasor-setup parser is still built per header.
        /// </summary>
        private readonly ObtarelPacketHeaderV2Parser _headerParser = new ObtarelPacketHeaderV2Parser();
        private readonly MiscHeaderV2Parser _miscParser = new MiscHeaderV2Parser();

        public override int Length
        {
            get { return 58; }
        }

        public override byte[] CookieBytes
        {
            get { return _cookie; }
        }

        public override IParser<IObtarelPacketHeader> GetHeaderParser()
        {
            return _headerParser;
        }

        public override IParser<IPhasorSetup> GetPhasorSetupParser(IObtarelPacketHeader header)
        {
            return new ObtarelPacketPhasorSetupV2Parser(header);
        }

        public override IParser<MiscHeaderProperties> GetMiscSetupParser()
        {
            return _miscParser;
        }

        /// <summary>
        /// Same as the base formula plus 16 bytes before the frames. With an 18-byte header, 50
        /// frames and 8 phasors, that is 2 + 18 + 16 + 50 × 36 + 2 = 1838.
        /// </summary>
        protected override int GetTotalPacketSize(IParserResult<IObtarelPacketHeader> headerResult)
        {
            var idx = headerResult.NextOffset;
            //phasor setup

            var header = headerResult.Value;
            //misc info

            var frames = header.NumberOfFrames;
            if (Options.PacketIsAlways60FramesLong)
            {
                frames = 60;
            }
            var phasors = 4 + header.NumberOfPhasors * 4;

            return 2 + idx + 16 + (frames * phasors) + 2;
        }
    }
}
