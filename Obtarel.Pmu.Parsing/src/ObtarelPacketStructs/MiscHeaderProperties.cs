using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Parsing.ObtarelPacketStructs
{
    /// <summary>
    /// Temperature, battery and event data that follow the phasor setup of a data packet.
    /// </summary>
    [System.CLSCompliant(false)]
    public class MiscHeaderProperties
    {
        public short Temperature { get; set; }
        public ushort BatteryLevel { get; set; }
        public ChargerStatus ChargerStatus { get; set; }
        public LocalTriggerType FrameEvents { get; set; }
    }
}
