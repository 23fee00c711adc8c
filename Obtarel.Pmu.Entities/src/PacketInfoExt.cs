using System;

namespace Obtarel.Pmu.Entities
{
    public static class PacketInfoExt
    {
        /// <summary>
        /// The UTC time of the packet at a counter: the offset is in whole seconds, as FrameRange
        /// computes it, so an offset of 960 puts counter 40 at 1000 s.
        /// </summary>
        public static DateTime GetUtcPacketTime(this PacketInfo @this, uint counter)
        {
            return new DateTime((counter + @this.CounterToTimeOffset) * TimeSpan.TicksPerSecond, DateTimeKind.Utc);
        }
    }
}
