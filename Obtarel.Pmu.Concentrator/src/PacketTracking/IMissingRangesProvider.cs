/*
 * Read side of missing-packet tracking: whether memory status is known, the missing count, the
 * priority, and the next range to request.
 */
using Obtarel.Collections;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Concentrator.PacketTracking
{
    public interface IMissingRangesProvider
    {
        bool IsMemoryStatusKnown { get; }
        long NumberOfMissingPackets { get; }
        RequestPriority Priority { get; }

        IStatusRange<IRangeRequestInfo> GetNextMissingRange();
    }
}
