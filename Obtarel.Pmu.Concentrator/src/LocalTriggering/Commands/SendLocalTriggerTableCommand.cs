/*
 * Turns a LocalTriggerSetup into the ASCII EVCONF command text. The text is the config counter as
 * two hex digits, the nominal voltage as four, then one eight-digit high/low pair per type in
 * LocalTriggerTableParser.TriggerSerializationOrder, and two extra zero pairs. A missing or
 * disabled trigger is written as zeros. A CRC is added to the end of the whole string.
 */
using System;
using System.Linq;
using System.Text;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Concentrator.LocalTriggering.Parsers;
using Obtarel.Connections.Commands;
using Obtarel.Extensions;

namespace Obtarel.Pmu.Concentrator.LocalTriggering.Commands
{
    class SendLocalTriggerTableCommand : AsciiCommand
    {
        private readonly LocalTriggerSetup _triggerSetup;

        public SendLocalTriggerTableCommand(LocalTriggerSetup triggerSetup)
        {
            this._triggerSetup = triggerSetup;
        }

        protected override string GetCommandTextImpl()
        {
            var builder = new StringBuilder();

            var o = _triggerSetup.NominalVoltage;
            // Volts to tenths, undoing the parser's sqrt(3); kilo values set bit 15, mirroring the parser.
            var voltage = (int)Math.Round(o.ToDoubleNoUnit() / (_triggerSetup.NominalVoltageTimesSqrt3 ? Math.Sqrt(3) : 1.0) * 10);
            
            // Bit 15 marks a kilo value, the same flag the parser clears; e.g. 20 in kilo units
            // with no sqrt(3) gives 200 = 0x00C8, sent as 0x80C8.
            if (o.Unit == Units.Kilo)
            {
                voltage |= 0x8000; 
            }

            // Two hex digits for the counter and four for the voltage word.
            builder.AppendFormat("EVCONF{0:X2}{1:X4}", _triggerSetup.ConfigCounter, voltage);

            int idx = 0;
            foreach (var type in LocalTriggerTableParser.TriggerSerializationOrder)
            {
                // If more than one trigger has the same type, only the first is sent.
                var trigger = _triggerSetup.Triggers.FirstOrDefault(t => t.Type == type);
                if (trigger != null && trigger.Enabled) // trigger is enabled
                {
                    var toMilli = LocalTriggerTableParser.TriggerValueScales[idx];
                    var high = trigger.HighLimit;
                    var low = trigger.LowLimit;

                    // Limits are sent as raw stored numbers; each pair's position in the order
                    // tells the device which trigger type it is.
                    builder.AppendFormat("{0:X4}{1:X4}", high, low);
                }
                else
                {
                    // Zeros mean disabled, since the parser marks a pair enabled only when either
                    // half is non-zero.
                    builder.Append("00000000");
                }
                idx++;
            }

            // Two zero pairs follow the typed triggers.
            builder.Append("00000000");
            builder.Append("00000000");


            // The CRC covers the whole text, cookie included.
            return builder.ToString().AppendCrcCCITT();
        }
    }
}
