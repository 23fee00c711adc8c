/*
 * Contracts for reading PMU recordings stored on local cards: ILocalCardManager hands out a
 * manager per PMU id, which reports the recorded frame ranges and returns raw packets selected by
 * time or by frame counter at a requested frame rate.
 */
using Obtarel.Collections;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.DiskData
{
    public interface ILocalCardManager
    {
        IPmuLocalCardManager GetLocalCardSingletonForPmu(int pmuId);
    }


    public interface IPmuLocalCardManager
    {
        int PmuId { get; }
        bool ContainsData { get; }
        FrameRange FullTimeRange { get; }
        System.Collections.Generic.IEnumerable<FrameRange> RegisteredRanges { get; }

        System.Collections.Generic.IEnumerable<FrameRange> GetAvailableRangesByTime(Range<System.DateTime> timeRange);

        System.Collections.Generic.IEnumerable<Obtarel.Pmu.Messages.IRawPacket> GetPacketsByTime(Range<System.DateTime> timeRange, Fps fps);
        System.Collections.Generic.IEnumerable<Obtarel.Pmu.Messages.IRawPacket> GetPacketsByCounter(Range<uint> counterRange, Fps fps);
    }
}
