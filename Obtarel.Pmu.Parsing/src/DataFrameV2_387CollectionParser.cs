/*
 * V2 packet parser that differs only in its header parser, which reads the flash-source flag and
 * never requests voltage-range division.
 */
using Obtarel.Parsing;
using Obtarel.Pmu.Parsing.ObtarelPacketStructs;

namespace Obtarel.Pmu.Parsing
{
    [System.CLSCompliant(false)]
    public class DataFrameV2_387CollectionParser : DataFrameV2CollectionParser
    {
        private readonly ObtarelPacketHeaderV2_387Parser _headerParserInstance = new ObtarelPacketHeaderV2_387Parser();
        public DataFrameV2_387CollectionParser(IParserHeaderOptions options) : base(options)
        {
        }

        /// <summary>
        /// Chains implicitly to the base parameterless constructor, which uses default
        /// ParserHeaderOptions.
        /// </summary>
        public DataFrameV2_387CollectionParser()
        {
        }

        public override IParser<IObtarelPacketHeader> GetHeaderParser()
        {
            return _headerParserInstance;
        }
    }
}
