/*
 * Parses the ASCII EVCNF1 trigger-table reply. It differs from EVCONF by an extra four-digit flags
 * word after the voltage, and the voltage is kept as exact tenths with no sqrt(3) adjustment. The
 * frame is the cookie, a two-digit config counter, the voltage word with a kilo flag in bit 15,
 * the flags, and eight high/low hex pairs in the shared trigger order, followed by a CRC. Bit 0 of
 * the flags sets the connection type.
 */
using System;
using log4net;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Parsing;
using Obtarel.Pmu.Parsing.ObtarelPacketStructs;
using Obtarel.Parsing;

namespace Obtarel.Pmu.Concentrator.LocalTriggering.Parsers
{
    public class LocalTriggerTableV1Parser : AsciiCookieParserBase<LocalTriggerSetup>
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(LocalTriggerTableV1Parser));

        /// <summary>
        /// Uses the same order as the EVCONF parser, so both frame versions map positions to the
        /// same trigger types.
        /// </summary>
        private static readonly IIndexable<LocalTriggerType> _triggerTypes = LocalTriggerTableParser.TriggerSerializationOrder;

        public LocalTriggerTableV1Parser()
            : base(Endian.Little)
        {

        }

        public override string Cookie
        {
            get { return "EVCNF1"; }
        }

        public override bool EndsWithAsciiCrc
        {
            get { return true; }
        }

        public override int Length
        {
            // 6 + 10 + 64 + 4 = 84 characters.
            get { return "EVCNF1".Length + "AANNNNFFFF".Length + (8 * "HHHHLLLL".Length) + "CCCC".Length; }
        }

        public static IIndexable<LocalTriggerType> TriggerSerializationOrder
        {
            get { return _triggerTypes; }
        }

        public override IParserResult<LocalTriggerSetup> ParseActualData(IIndexable<byte> source)
        {
            var triggerTable = new LocalTriggerSetup();

            var offset = 6; //skipping cookie

            var version = source.ToHexByte(offset); offset += 2;

            var nominalVoltageInDecivoltsWithOptionalKiloPrefix = source.ToHexUInt16(offset); offset += 4;

            // Only bit 0 of this word is used, through GetConnectionType.
            var flags = source.ToHexUInt16(offset); offset += 4;

            UnitPrefixInfo prefix = Units.None;
            if ((nominalVoltageInDecivoltsWithOptionalKiloPrefix & 0x8000) != 0)
            {
                nominalVoltageInDecivoltsWithOptionalKiloPrefix &= 0x7FFF;
                prefix = Units.Kilo;
            }

            triggerTable.ConfigCounter = version;
            // Decimal arithmetic keeps the tenths exact; e.g. 2309 gives 230.9, and with bit 15
            // set the same digits are taken as kilo units.
            triggerTable.NominalVoltage = new FixedDecimal3(nominalVoltageInDecivoltsWithOptionalKiloPrefix * 0.1m, prefix);
            triggerTable.ConnectionType = GetConnectionType(flags);

            // Triggers are read in the shared serialization order, so a field's position fixes its
            // type; only the eight pairs that the Length covers are read.
            for (int i = 0; i < 8 && i < _triggerTypes.Length; i++)
            {
                // These are signed like in the EVCONF parser, and a 0000/0000 pair means disabled.
                var highLimit = (short)source.ToHexUInt16(offset); offset += 4;
                var lowLimit = (short)source.ToHexUInt16(offset); offset += 4;

                var scaleToMilliPerUnit = LocalTriggerTableParser.TriggerValueScales[i];
                
                var item = new LocalTrigger()
                {
                    Enabled = highLimit != 0 || lowLimit != 0,
                    Type = _triggerTypes[i],
                    HighLimit = highLimit,
                    LowLimit = lowLimit
                };
                triggerTable.Triggers.Add(item);
            }

            // Logs the raw frame text for the fixed Length.
            Log.Info("Parsed: ", source.Take(Length).ToAsciiSanitizedString());

            return ParserResult.Success(triggerTable, Length);
        }

        private ConnectionType GetConnectionType(ushort flags)
        {
            // Only bit 0 is tested: 0x0003 gives WYE and 0x0002 gives DELTA.
            if ((flags & 0x1) == 0x1)
            {
                return ConnectionType.WYE;
            }
            else
            {
                return ConnectionType.DELTA;
            }
        }
    }
}
