/*
 * Reports battery charge percent, charger state, remaining time and voltage.
 */
using ProtoBuf;
using Obtarel.Pmu.Entities;
using System;

namespace Obtarel.Pmu.Remoting.DTOs
{
    [Serializable]
    [ProtoContract]
    [ProtoInterProc( 7 )]
    public class BatteryStatusDTO : IInterProcMessage
    {
        [ProtoMember(1)]
        public int PercentFull { get; set; }

        [ProtoMember(2)]
        public ChargerStatus ChargerStatus { get; set; }

        /// <summary>
        /// Remaining time travels as a TimeSpan, so the receiver reads it with no unit conversion.
        /// </summary>
        [ProtoMember(3)]
        public TimeSpan TimeRemaining { get; set; }

        [ProtoMember(4)]
        public float Voltage { get; set; }
    }
}
