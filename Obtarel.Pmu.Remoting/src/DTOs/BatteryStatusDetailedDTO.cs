/*
 * Inter-process message reporting battery and charger state: voltage, charger status, two UTC
 * timestamps held as long, percentage and time remaining, and a filtered voltage. It is registered
 * under ProtoInterProc code 6, distinct from the codes of the other messages here. protobuf-net
 * handles the decimal and TimeSpan members through its built-in encodings for those types.
 */
using System;
using ProtoBuf;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Remoting.DTOs
{
    [ProtoContract]
    [ProtoInterProc(6)]
    public class BatteryStatusDetailedDTO : IInterProcMessage
    {
        [ProtoMember(1)] public decimal BatteryVoltage { get; set; }
        [ProtoMember(2)] public ChargerStatus ChargerStatus { get; set; }
        [ProtoMember(3)] public long TimeOfLastStatusChangedUTC { get; set; }
        [ProtoMember(4)] public long TimeChargerDisconnectedUTC { get; set; }
        [ProtoMember(5)] public double PercentRemaining { get; set; }
        [ProtoMember(6)] public TimeSpan TimeRemaining { get; set; }
        [ProtoMember(7)] public double FilteredVoltage { get; set; }
    }
}
