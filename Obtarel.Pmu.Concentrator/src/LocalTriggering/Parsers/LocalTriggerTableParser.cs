/*
 * Parses the ASCII EVCONF trigger-table reply into a LocalTriggerSetup, and holds the static type
 * order and scale tables that the command builder and the V1 parser share. The frame is the
 * cookie, a two-digit config counter, a four-digit voltage word with a kilo flag in bit 15, and
 * eight eight-digit high/low pairs, followed by a CRC. A voltage under 1000 once the prefix factor
 * is applied is multiplied by sqrt(3) and rounded to the tens, or to a coarser step for larger
 * values, and the setup is flagged so the command can undo the multiplication.
 */
using System;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Pmu.Entities;
using Obtarel.Parsing;

namespace Obtarel.Pmu.Concentrator.LocalTriggering.Parsers
{
    public class LocalTriggerTableParser : AsciiCookieParserBase<LocalTriggerSetup>
    {
        /// <summary>
        /// Holds one scale per trigger position, in the same index order as _triggerTypes.
        /// </summary>
        private static readonly IIndexable<decimal> _limitScale = new Indexable<decimal>(
             10M,
             0.001M,
             0.001M,
             10M,
             10M,
             10M,
             0.001M,
             10M,
             0.001M,
             0.001M
             );

        /// <summary>
        /// Fixes the wire position of each trigger type for both parsing and sending.
        /// </summary>
        private static readonly IIndexable<LocalTriggerType> _triggerTypes = new Indexable<LocalTriggerType>(
                LocalTriggerType.VoltageMean,
                LocalTriggerType.CurrentMean,
                LocalTriggerType.FrequencyInstant,
                LocalTriggerType.ActivePowerMean,
                LocalTriggerType.ReactivePowerMean,
                LocalTriggerType.ApparentPowerMean,
                LocalTriggerType.HarmPhaseATHD,
                LocalTriggerType.InstantRateOfChangeOfFrequency,
                LocalTriggerType.PositiveSequenceVoltageMean,
                LocalTriggerType.NegativeSequenceVoltageMean);

        public LocalTriggerTableParser()
            : base(Endian.Little)
        {

        }

        public override string Cookie
        {
            get { return "EVCONF"; }
        }

        public override bool EndsWithAsciiCrc
        {
            get { return true; }
        }

        public override int Length
        {
            // 6 + 6 + 64 + 4 = 80 characters.
            get { return "EVCONF".Length + "AANNNN".Length + (8 * "HHHHLLLL".Length) + "CCCC".Length; }
        }

        public static IIndexable<decimal> TriggerValueScales
        {
            get { return _limitScale; }
        }

        public static IIndexable<LocalTriggerType> TriggerSerializationOrder
        {
            get { return _triggerTypes; }
        }

        public override IParserResult<LocalTriggerSetup> ParseActualData(IIndexable<byte> source)
        {
            var triggerTable = new LocalTriggerSetup();

            // The six cookie characters come first.
            var offset = 6; //skipping cookie

            var version = source.ToHexByte(offset); offset += 2;
            var value = source.ToHexUInt16(offset); offset += 4;

            UnitPrefixInfo prefix = Units.None;
            // Bit 15 is the kilo flag and is cleared before scaling, so 0x80C8 reads as 200 in
            // kilo units.
            if ((value & 0x8000) != 0)
            {
                value &= 0x7FFF;
                prefix = Units.Kilo;
            }

            // The word holds tenths of the unit, so 2309 gives 230.9.
            Double voltageValue = value*0.1;

            if (prefix.Factor * voltageValue < 1000)
            {
                voltageValue *= Math.Sqrt(3);
                triggerTable.NominalVoltageTimesSqrt3 = true;
                // The digit count of the rounded value sets the step; e.g. 230.9 x sqrt(3) =
                // 399.93 has three digits, so exp is 1 and it rounds to 400, while a four-digit
                // value rounds to the hundreds and a value of one or two digits only to a whole
                // number.
                Int32 exp = voltageValue.ToString("0").Length;
                if (exp > 2)
                    exp = exp - 2;
                else
                    exp = 0;
                Double div = Math.Pow(10, exp);
                voltageValue = Math.Round(voltageValue / div) * div;
            }

            triggerTable.ConfigCounter = version;
            triggerTable.NominalVoltage = new FixedDecimal3(voltageValue, prefix);

            // Eight pairs fit the Length, but the type list has ten entries, so the loop reads
            // only the first eight pairs, within the 64 hex digits the Length covers.
            for (int i = 0; i < 8 && i < _triggerTypes.Length; i++)
            {
                // Casting to short makes words from 0x8000 up negative, so FFFF reads as -1.
                var highLimit = (short)source.ToHexUInt16(offset); offset += 4;
                var lowLimit = (short)source.ToHexUInt16(offset); offset += 4;

                var scaleToMilliPerUnit = _limitScale[i];

                // A 0000/0000 pair reads as disabled, the same way the command writes disabled
                // triggers.
                var item = new LocalTrigger()
                               {
                                   Enabled = highLimit != 0 || lowLimit != 0,
                                   Type = _triggerTypes[i],
                                   HighLimit = highLimit,
                                   LowLimit = lowLimit
                               };
                triggerTable.Triggers.Add(item);
            }

            // Reports the fixed Length as consumed.
            return ParserResult.Success(triggerTable, Length);
        }

    }
}
