/*
 * Reads the fixed 8-byte misc header that follows the packet header. It takes a signed 16-bit
 * temperature and a 16-bit battery word whose two low bits carry the charger status. It then reads
 * one event byte, which this base class discards and the 627 subclass keeps. Input shorter than 8
 * bytes yields NotEnoughData, and success always consumes 8 bytes.
 */
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Parsing;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Parsing.ObtarelPacketStructs;

namespace Obtarel.Pmu.Parsing
{
    internal class MiscHeaderV2Parser : IParser<MiscHeaderProperties>
    {
        protected int Length { get { return 8; } }

        public IParserResult<MiscHeaderProperties> Parse(IIndexable<byte> source)
        {
            if (source.Length < Length)
                return ParserResult<MiscHeaderProperties>.NotEnoughData;

            var temperature = LittleEndian.ToInt16(source, 0); //2
            var batteryLevel = LittleEndian.ToUInt16(source, 2); //2
            var chargerStatus = GetChargerStatusFlags(ref batteryLevel);
            var events = GetEventFlags(source[4]); //1
            //1 byte ignored - extRevision
            var result = new MiscHeaderProperties
            {
                Temperature = temperature,
                BatteryLevel = batteryLevel,
                ChargerStatus = chargerStatus,
                FrameEvents = events
            };

            return new ParserResult<MiscHeaderProperties>(ParserResultType.Success, result, Length);
        }

        protected virtual LocalTriggerType GetEventFlags(byte flags)
        {
            // Returns no trigger flags, so event bits stay empty for firmware parsed with this
            // base class.
            return 0;
        }

        private ChargerStatus GetChargerStatusFlags(ref ushort batteryLevel)
        {
            // For example, a battery word of 0x1237 gives charger status 3 and a battery level of
            // 0x1234.
            var chargerStatus = (int)batteryLevel & 3;
            batteryLevel = (ushort)(batteryLevel & 0xFFFC);
            return (ChargerStatus)chargerStatus;
        }
    }
}
