namespace Obtarel.Pmu.Entities
{
    public static class IReceivedItemInfoExt
    {
        /// <summary>
        /// The same test as IRawPacket.IsReceivedFromMemory: none of Invalid, InitialDownload or
        /// Incomplete is set.
        /// </summary>
        public static bool ReceivedFromMemory(this IReceivedItemInfo @this)
            => (@this.Status & (PacketStatus.Invalid | PacketStatus.InitialDownload | PacketStatus.Incomplete)) == 0;
    }
}
