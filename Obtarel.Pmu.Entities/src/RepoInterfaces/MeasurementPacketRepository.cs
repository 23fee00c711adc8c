/*
 * Two interfaces over PMU-partitioned measurement packets. The base interface reads phasors,
 * phasor statuses, the nullable newest realtime timestamp, and the existing part of a requested
 * range. The full interface adds a batch save-or-update that returns an ILoggerInfo report,
 * missing ranges, and sorted measurements for chosen channels. It also reads packets with or
 * without phasors and invalid-GPS timestamps, and marks a span invalid.
 */
using System;
using System.Collections.Generic;
using log4net;
using Microsoft.Win32;
using Obtarel.Collections;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
    public interface IMeasurementPacketBaseRepo : IPmuPartitionedRepo<MeasurementPacket>
    {
        /// <summary>
        /// Reads phasors for several PMUs over a long time range at a given resolution. Omitting
        /// options passes the default FrameExportOptions value.
        /// </summary>
        IEnumerable<SimplePhasor> GetPhasors(IEnumerable<int> pmuIds, Range<long> timeRange, int resolution, FrameExportOptions options = default);
        IEnumerable<SimplePhasor> GetPhasorsForAllDevices(long reportedTicks, FrameExportOptions options);
        IEnumerable<SimplePhasorStatus> GetPhasorStatuses(int pmuId, Range<long> timeRange, FrameExportOptions frameExportOptions);

        long? GetNewestRealtimeTimestamp(int pmuId);

        Range<long> GetExistingRange(int pmuId, Range<long> requestedRange);
    }

    /// <summary>
    /// Inherits IPmuPartitionedRepo&lt;MeasurementPacket&gt; both directly and through the base
    /// interface; C# merges these into one set of members.
    /// </summary>
    public interface IMeasurementPacketRepo : IPmuPartitionedRepo<MeasurementPacket>, IMeasurementPacketBaseRepo
    {
        /// <summary>
        /// shouldSaveFrameInfo is a Func&lt;int, bool&gt; that defaults to null when it is omitted.
        /// </summary>
        ILoggerInfo<MeasurementPacket> SaveOrUpdateIfSmallerResolutionExists(IList<MeasurementPacket> batch, Func<int, bool> shouldSaveFrameInfo = null);

        List<Range<long>> GetMissingRanges(int pmuId, int requestedFps, long start, long end);

        IEnumerable<SimplePmuMeasurement> GetSortedMeasurementsForValueDefinitionsOnly(IEnumerable<int> pmuIds, Range<long> timeRange, List<SimpleValueDefinition> channels, bool fullFps, FrameExportOptions options, Int32? targetFps = null);

        IEnumerable<MeasurementPacket> GetPackets(IEnumerable<int> pmuIds, Range<long> timeRange, bool includePhasors);
        IEnumerable<long> GetInvalidGpsTimestamps(int pmuId, Range<long> timestamps);
        void MarkInvalid(int[] pmus, long startTicks, long endTicks);
    }
}
