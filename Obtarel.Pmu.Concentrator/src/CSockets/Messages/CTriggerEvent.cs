/*
 * Holds one decoded trigger event: an id, type and source, three timestamps and three float
 * readings. Version has an internal setter, so only code in this assembly can change it. ToString
 * prints every value except Source and Version.
 */
using Obtarel.Pmu.Concentrator.CSockets.Parsers;
using System;

namespace Obtarel.Pmu.Concentrator.CSockets.Messages
{
    public class CTriggerEvent
    {
        public byte Version { get; internal set; }
        public float StartValue { get; set; }
        public float MaxValue { get; set; }
        public float OtherValue { get; set; }
        public DateTime FirstTimeOverThreshold { get; set; }
        public DateTime TimeTriggered { get; set; }
        public DateTime? TimeEnded { get; set; }
        public long Id { get; set; }

        public CEventType Type { get; set; }
        public CEventSource Source { get; set; }

        public override string ToString()
        {
            // Floats are shown with two decimals. A null TimeEnded is formatted by String.Format
            // as empty text.
            return String.Format("Id:{0}, Type:{1}, TimeTriggered:{2}, StartValue:{3:0.00}, MaxValue:{4:0.00}, Other:{5:0.00}, TimeEnded:{6} ",
                Id, Type, TimeTriggered, StartValue, MaxValue, OtherValue, TimeEnded);
        }
    }
}
