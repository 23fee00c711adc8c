/*
 * Writable tracker: ranges are added with request info, removed by range and frame rate, or
 * removed all at once.
 */
using Obtarel.Collections;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Concentrator.PacketTracking
{
    public interface IMissingRangesTracker : IMissingRangesProvider
    {
        void AddMissingRange(Range<uint> range, IRangeRequestInfo info);
        void RemoveMissingRange(Range<uint> range, Fps fps);
        void RemoveAllMissingRanges();
        bool ContainsMissingItems { get; }
    }
}
