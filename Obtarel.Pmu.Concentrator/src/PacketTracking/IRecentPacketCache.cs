using System.Collections.Generic;
using Obtarel.Collections;
using Obtarel.Pmu.Concentrator.BurstRequests;
using Obtarel.Pmu.Messages;
using Obtarel.Threading;

namespace Obtarel.Pmu.Concentrator.PacketTracking
{
    /// <summary>
    /// Provides central access to include/exclude and purge the packets cached.
    /// </summary>
    public interface IRecentPacketCache : IConsumer<IRawPacket>, IStoppable
    {
        /// <summary>
        /// Replaces the set of ranges being requested from the device with the given ones.
        /// </summary>
        void UpdateRequests(IEnumerable<Range<uint>> ranges);
        /// <summary>
        /// Reports the progress of each burst request the cache currently holds.
        /// </summary>
        IList<BurstRequestStatus> CurrentRequestStatus { get; }
    }
}
