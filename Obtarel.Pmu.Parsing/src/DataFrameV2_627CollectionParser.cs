/*
 * Extends the firmware 387 data-frame parser in two ways. It supplies a misc-header parser that
 * keeps the event byte as local trigger flags. It also decodes the 16-bit system status word
 * through a fixed table, where each set bit ORs in the PacketStatus at that bit's position.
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
    public class DataFrameV2_627CollectionParser : DataFrameV2_387CollectionParser
    {
        private readonly MiscHeaderV2_627Parser _miscSetupParserInst = new MiscHeaderV2_627Parser();

        public DataFrameV2_627CollectionParser(IParserHeaderOptions options)
            : base(options)
        {
        }

        public DataFrameV2_627CollectionParser()
        {
        }

        /// <summary>
        /// Position equals bit number. Bits 0–7 and 12–13 carry meaning, while bits 8–11, 14 and 15
        /// map to None and so add nothing.
        /// </summary>
        private static readonly PacketStatus[] _flagToStatusMap = new[]
        {
            PacketStatus.PowerSupplyWarning,
            PacketStatus.ConfigChangeFlag,
            PacketStatus.HardwareError,
            PacketStatus.WaveformModified,
            PacketStatus.HighSpeedPlayback, 
            PacketStatus.MemoryRegisterUsesHighBank,
            PacketStatus.IsFrozen,
            PacketStatus.IsReset,
            PacketStatus.None,
            PacketStatus.None,
            PacketStatus.None,
            PacketStatus.None, 
            PacketStatus.WaveformSoftwareTrigger,
            PacketStatus.WaveformHardwareTrigger,
            //none
            PacketStatus.None,
            PacketStatus.None
        };

        public override IParser<MiscHeaderProperties> GetMiscSetupParser()
        {
            return _miscSetupParserInst;
        }

        protected override PacketStatus GetSystemFrameFlags(IIndexable<byte> source, int idx)
        {
            var statusFlags = LittleEndian.ToUInt16(source, idx);

            var pos = 0;
            var result = PacketStatus.None;
            // The loop stops once no set bits remain and runs at most 16 times for a 16-bit word,
            // so the 16-entry table is never exceeded. For example, 0x0005 sets bits 0 and 2,
            // giving PowerSupplyWarning | HardwareError.
            while (statusFlags > 0)
            {
                if ((statusFlags & 1) == 1)
                {
                    result |= _flagToStatusMap[pos];
                }
                statusFlags >>= 1;
                pos++;
            }

            return result;
        }
    }

    /// <summary>
    /// Unlike the base class, which always reports no events, this parser casts the raw event byte
    /// straight to LocalTriggerType.
    /// </summary>
    internal class MiscHeaderV2_627Parser : MiscHeaderV2Parser
    {
        protected override LocalTriggerType GetEventFlags(byte flags)
        {
            return (LocalTriggerType)flags;
        }
    }
}
