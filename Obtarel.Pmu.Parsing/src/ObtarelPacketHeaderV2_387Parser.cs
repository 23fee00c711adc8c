/*
 * V2 header variant that decodes bit 0x2000 as frame-from-flash instead of as the divide-by-10
 * flag.
 */
using Obtarel.Extensions;
using Obtarel.Pmu.Parsing.ObtarelPacketStructs;

namespace Obtarel.Pmu.Parsing
{
    internal class ObtarelPacketHeaderV2_387Parser : ObtarelPacketHeaderV2Parser
    {
        public ObtarelPacketHeaderV2_387Parser(IParserHeaderOptions options = null) : base(options)
        {
        }

        protected override bool IsFrameReceivedFromFlash(ushort flags)
        {
            return flags.AreBitsSet(0x2000);
        }

        protected override bool ShouldDivideBy10(ushort flags)
        {
            // Because bit 0x2000 now means flash, voltage-range division is never requested.
            return false;
        }
    }
}
