namespace Obtarel.Pmu.Entities
{
    public static class PacketStatusExt
    {
        /// <summary>
        /// A packet that arrived on time, as opposed to one fetched later from the device's memory.
        /// </summary>
        public static bool IsRealTime(this PacketStatus status) => (status & PacketStatus.ReceivedOnTime) != 0;
    }
}
