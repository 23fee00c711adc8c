using System.Collections.Generic;

namespace Obtarel.Pmu.Entities.Blocks
{
    internal partial class MeasBlockFactory
    {
        /// <summary>
        /// One flag per packet, in packet order: invalid data wins over a missing time sync.
        /// </summary>
        private static MeasSampleFlags[] GetStatus(List<MeasurementPacket> packets)
        {
            var result = new MeasSampleFlags[packets.Count];
            for (var i = 0; i < packets.Count; i++)
            {
                var p = packets[i];
                if ((p.Status & PacketStatus.FrameInvalidMask) != 0)
                    result[i] = MeasSampleFlags.InvalidData;
                else if ((p.GpsStatus & GpsStatus.ReliableTimeSync) != GpsStatus.ReliableTimeSync)
                    result[i] = MeasSampleFlags.NoGps;
                else
                    result[i] = MeasSampleFlags.Valid;
            }
            return result;
        }
    }
}
