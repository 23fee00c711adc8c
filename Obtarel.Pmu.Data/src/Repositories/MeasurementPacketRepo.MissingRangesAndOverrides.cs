/*
 * Keeps measurement packets spread over partitions keyed by device and time, and works out which
 * parts of a requested time span must be fetched again. GetMissingRanges finds these spans: time
 * the database lacks for a device, and stored spans held at a lower rate than requested. Reads and
 * writes get a session per partition from the partition helper. The item-level writes then
 * invalidate the aggregate cache for the affected devices. ScalarChannelMap builds SQL column
 * lists, and several base-repo operations that need one global id, page or count throw instead.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Dapper;
using log4net;
using NHibernate;
using Obtarel.Collections;
using Obtarel.Diagnostics;
using Obtarel.Extensions;
using Obtarel.MathExt.Filters;
using Obtarel.Pmu.Data.Partitioning;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Data.NHibernate;
using Obtarel.Pmu.Data;
using Obtarel.Threading;

namespace Obtarel.Pmu.Data.Repositories
{
    internal partial class MeasurementPacketRepo : BaseRepo<MeasurementPacket>, IMeasurementPacketRepo
    {
        private static readonly ILog Log = LogManager.GetLogger("MeasurementPacketRepo");
        /// <summary>
        /// ReadUncommitted lets reads see rows that other transactions have not yet committed, so
        /// reads do not wait on concurrent writers.
        /// </summary>
        private static readonly IsolationLevel ReadIsolationLevel = IsolationLevel.ReadUncommitted;
        private static readonly IProfiler Profile = Profiler.GetProfiler(typeof(MeasurementPacketRepo));
        private static readonly PT1Filter _speedFilter = new PT1Filter(10);
        /// <summary>
        /// Environment.ProcessorCount is the number of logical processors, read once when the type
        /// is initialised.
        /// </summary>
        private static readonly int NumberOfCores = Environment.ProcessorCount;

        /// <summary>
        /// Represents a channel (only scalars are supported) holding the respective quantity and phase number
        /// </summary>
        private partial class ScalarChannelMap
        {
            private readonly QuantityType _quantity;
            private readonly byte _phaseNumber;
            /// <summary>
            /// Set only by GetColumnNames, so BaseIndex stays 0 until the column list has been
            /// built.
            /// </summary>
            private int _baseIndex;

            public IEnumerable<ChanInfo> Channels {
                get { return _channels; }
            }

            /// <summary>
            /// The quantity 
            /// </summary>
            public QuantityType Quantity {
                get { return _quantity; }
            }

            /// <summary>
            /// The phase number this channel belongs to
            /// </summary>
            public byte PhaseNumber {
                get { return _phaseNumber; }
            }

            public int BaseIndex {
                get { return _baseIndex; }
            }

            /// <summary>
            /// Appends the column name of every contained channel to the builder followed by a ','
            /// </summary>
            /// <param name="sb">The <see cref="StringBuilder"/> to which to append the column names</param>
            /// <returns>Returns the index of the next unassigned column</returns>
            public int GetColumnNames(StringBuilder sb, string dbAlias, string mpAlias, int index)
            {
                _baseIndex = index;
                foreach (var chan in _channels)
                {
                    if (chan.MeasPacketDbOnly)
                    {
                        sb.Append(mpAlias);
                    }
                    else
                    {
                        sb.Append(dbAlias);
                    }
                    sb.Append(".");
                    sb.Append(chan.ChanName);
                    sb.Append(",");
                    index++;
                }
                return index;
            }
        }

        /// <summary>
        /// Returns spans to refetch for a device in TimeSpan ticks, working on whole seconds. Span
        /// ends are one second before the next covering packet. Example at requestedFps 50: packets
        /// at seconds 10 (50), 11 (25), 12 (25), 13 (50), 14 (25), 15 (50), with a request of 8 to
        /// 17. This gives low spans [11,12] and [14,14], the head [8,9] and the tail [16,17].
        /// </summary>
        public List<Range<long>> GetMissingRanges(int pmuId, int requestedFps, long start, long end)
        {
            var missingRanges = new List<Range<long>>();
            // Built before start and end are floored, so the early return below hands back the
            // request unrounded.
            var requestedRange = new Range<long>(start, end);
            start = FloorTicksToNearestSecond(start);
            end = FloorTicksToNearestSecond(end);

            var log = Log;
            // The first and last stored packets inside the request give the stored bounds and
            // their rates. Either being null means nothing overlaps.
            var first = FindFirstOrDefault(pmuId, requestedRange, true, q => q, q => q.Select(p => new
                                                                                                 { Ticks = p.ReportedTicks, Counter = p.Resolution }));
            var last = FindLastOrDefault(pmuId, requestedRange, true, q => q, q => q.Select(p => new
                                                                                                { Ticks = p.ReportedTicks, Counter = p.Resolution }));
            log.Info("Requested: -> Range: " + FormatTime(start) + " - to - " + FormatTime(end));
            if (first == null || last == null)
            {
                log.Info("Db does not contain any overlapping frames");
                return requestedRange.AsSingleEnumerable().ToList();
            }

            var minTime = first.Ticks;
            var maxTime = last.Ticks;
            var minCounter = first.Counter;
            var maxCounter = last.Counter;
            log.Info("Currently in DB: -> Range: " + string.Format("[{0},C:{1}]", FormatTime(minTime), minCounter) + " - to - " + string.Format("[{0},C:{1})]", FormatTime(maxTime), maxCounter));

            // The lower bound is inclusive, so a low-rate packet exactly at minTime can start a
            // low span.
            long? start_low = FindFirstOrDefault(pmuId, requestedRange, true,
                x => x.Where(p => p.ReportedTicks >= minTime && p.ReportedTicks <= maxTime && p.Resolution < requestedFps),
                x => x.Select(p => (long?)p.ReportedTicks));
            // Last low-rate packet in the stored bounds; the loop walks from start_low up to this
            // point.
            long? end_low;

            end_low = FindLastOrDefault(pmuId, requestedRange, true,
                x => x.Where(p => p.ReportedTicks >= minTime && p.ReportedTicks <= maxTime && p.Resolution < requestedFps),
                x => x.Select(p => (long?)p.ReportedTicks));
            // A null result becomes 0, and no low-rate packet skips the loop; the uncovered head
            // and tail of the request are still added after it.
            long startCounter_low = (start_low ?? 0);
            long endCounter_low = (end_low ?? 0);
            log.Info(string.Format("before loop: startCounter_low = {0}, endCounter_low = {1}", startCounter_low, endCounter_low));
            // Each pass adds one low-rate span and moves startCounter_low to the next low-rate
            // packet after a high-rate one. Moving it past endCounter_low ends the loop.
            while (start_low.HasValue && startCounter_low <= endCounter_low)
            {
                // Finds the first packet at or above the requested rate strictly after the current
                // low start. That packet ends the current low span.
                long? intermediate___start_high = FindFirstOrDefault(pmuId, requestedRange, true,
                    x => x.Where(p => p.ReportedTicks > startCounter_low && p.ReportedTicks <= endCounter_low && p.Resolution >= requestedFps),
                    x => x.Select(p => (long?)p.ReportedTicks));
                long intermediate_high = (intermediate___start_high ?? 0);
                log.Info(string.Format("  1. startCounter_low = {0}, intermediate_high = {1}, endCounter_low = {2}", startCounter_low, intermediate_high, endCounter_low));
                // Zero stands for "none found", so the span runs to endCounter_low. Adding one
                // second here is undone by the subtraction when the range is added.
                if (intermediate_high == 0)
                {
                    intermediate_high = endCounter_low + TimeSpan.TicksPerSecond;
                }
                log.Info(string.Format("  2. startCounter_low = {0}, intermediate_high = {1}, endCounter_low = {2}", startCounter_low, intermediate_high, endCounter_low));
                // In the example, startCounter_low 11 and intermediate_high 13 give [11,12].
                missingRanges.Add(new Range<long>(startCounter_low, intermediate_high - TimeSpan.TicksPerSecond));
                log.Info("     range added: " + missingRanges.Last());
                // A high-rate packet before endCounter_low means more low-rate packets may follow.
                // Otherwise the span just added reached the end.
                if (intermediate_high < endCounter_low)
                {
                    // In the example, after the high-rate packet at 13 the next low-rate packet is
                    // 14, so the next pass starts there.
                    var intermediate___start_low = FindFirstOrDefault(pmuId, requestedRange, true,
                        x => x.Where(p => p.ReportedTicks > intermediate_high && p.ReportedTicks <= endCounter_low && p.Resolution < requestedFps),
                        x => x.Select(p => (long?)p.ReportedTicks));
                    startCounter_low = (intermediate___start_low ?? 0);
                    log.Info(string.Format("  3. startCounter_low = {0}, intermediate_high = {1}, endCounter_low = {2}", startCounter_low, intermediate_high, endCounter_low));
                    // No further low-rate packet, so this value passes endCounter_low and ends the
                    // loop.
                    if (startCounter_low == 0)
                    {
                        startCounter_low = endCounter_low + TimeSpan.TicksPerSecond;
                    }
                }
                else
                {
                    startCounter_low = endCounter_low + TimeSpan.TicksPerSecond;
                    log.Info(string.Format("  4. startCounter_low = {0}, intermediate_high = {1}, endCounter_low = {2}", startCounter_low, intermediate_high, endCounter_low));
                }
            }

            log.Info(string.Format("after loop: startCounter_low = {0}, endCounter_low = {1}", startCounter_low, endCounter_low));
            log.Info("Adding ranges not present in DB");
            //Expand missing ranges to accommodate ranges not present in DB
            if (minTime - TimeSpan.TicksPerSecond >= start)
            {
                var extraRange = new Range<long>(start, minTime - TimeSpan.TicksPerSecond);
                log.Info("Added at the beginning: ");
                log.Info(extraRange.ToString());
                // Merge is used rather than Add so the extra span can join the spans already
                // found.
                missingRanges.Merge(extraRange);
            }

            // Time after the last stored packet is missing. With maxTime 15 s and end 17 s,
            // [16,17] is merged in.
            if (maxTime + TimeSpan.TicksPerSecond < end)
            {
                var extraRange = new Range<long>(maxTime + TimeSpan.TicksPerSecond, end);
                log.Info("Added at the end: ");
                log.Info(extraRange.ToString());
                missingRanges.Merge(extraRange);
            }
            return missingRanges;
        }

        /// <summary>
        /// Integer division drops the sub-second part. For example, 12,345,678 ticks becomes
        /// 10,000,000, one second.
        /// </summary>
        private long FloorTicksToNearestSecond(long start)
        {
            return start / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond;
        }

        private Range<long> FloorTicksToNearestSecond(Range<long> range)
        {
            // Applies the tick flooring through the range's Project method.
            return range.Project<long>(FloorTicksToNearestSecond);
        }

        /// <summary>
        /// Sets the invalid flag on every packet of each listed device whose reported ticks lie in
        /// the inclusive range, and on each of its measurements. Each session from
        /// GetSessionsForRange is disposed in the finally block, even when the query or update
        /// throws. The aggregate cache is invalidated per device with that session's packets.
        /// </summary>
        public void MarkInvalid(int[] pmus, long startTicks, long endTicks)
        {
            List<MeasurementPacket> packets;
            foreach (var pmu in pmus)
            {
                foreach (var session in _measPartitionHelper.GetSessionsForRange(pmu, startTicks, endTicks))
                {
                    try
                    {
                        packets = session.Query<MeasurementPacket>().Where(mp => mp.ReportedTicks >= startTicks && mp.ReportedTicks <= endTicks).ToList();
                        foreach (var packet in packets)
                        {
                            // SetInvalid returns a value that is assigned back, so the result must
                            // be stored for the flag to take effect.
                            packet.ExtendedInfo = packet.ExtendedInfo.SetInvalid();
                            foreach (var m in packet.Measurements)
                            {
                                m.ExtendedInfo = m.ExtendedInfo.SetInvalid();
                            }
                        }

                        session.UpdateMultiple(packets);
                        InvalidateAggregateCache(pmu, packets);
                    }
                    finally
                    {
                        session.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// !! This method is not supported by this repo and will not work !!
        /// </summary>
        /// <param name="id">The packet id</param>
        /// <returns></returns>
        public override MeasurementPacket Find(object id)
        {
            // The same id can appear under more than one device, so lookup by id alone is refused.
            throw new InvalidOperationException("ID for measurement packets is ambiguous between multiple pmu devices");
        }

        public override IEnumerable<MeasurementPacket> FindAll()
        {
            return GetPacketsForAllDevices();
        }

        public override void Delete(MeasurementPacket item)
        {
            // When no session matches the packet's partition, the delete is skipped without an
            // error.
            var session = FindSessionForPacket(item);
            if (session != null)
            {
                session.Delete(item);
            }
        }

        public override MeasurementPacket FirstOrDefault()
        {
            // Takes the first partition that exists across all devices, with no ordering by time
            // or device. The packet returned is whatever that partition's query yields first.
            var first = _measPartitionHelper.GetExistingPartitions().FirstOrDefault();
            if (first == null)
            {
                return null;
            }
            var session = _measPartitionHelper.GetCachedSession(first);
            if (session == null)
            {
                return null;
            }
            return session.Query<MeasurementPacket>().FirstOrDefault();
        }

        public override void Save(MeasurementPacket item)
        {
            // The session may be created for the packet's partition if none exists yet.
            var session = GetOrCreateSessionForPacket(item);
            session.Save(item);
            // Unlike Update, Save invalidates the cache whatever the packet's status.
            InvalidateAggregateCache(item.DeviceId, item.Yield());
        }

        public override void SaveMultiple(IEnumerable<MeasurementPacket> items)
        {
            // first group all packets by their partition key (i.e. a combination of pmu id and datetag)
            foreach (var packetsPerPartition in items.GroupBy(mp => _measPartitionHelper.PartitionManager.KeyManager.GetKey(mp.DeviceId, mp.ReportedTimeUtc.Ticks, createIfNeeded: true)))
            {
                var partition = _measPartitionHelper.PartitionManager.GetPartition(packetsPerPartition.Key);
                var session = _measPartitionHelper.GetCachedSession(partition);
                session.SaveMultiple(packetsPerPartition);
            }

            // Only successfully processed packets invalidate the aggregate cache, grouped so each
            // device is invalidated once.
            foreach (var packetsPerPMUId in items.Where(i => i.Status.IsFlagSet(PacketStatus.ProccessedSuccessfully)).GroupBy(mp => mp.DeviceId))
            {
                InvalidateAggregateCache(packetsPerPMUId.Key, packetsPerPMUId);
            }
        }

        public override void Update(MeasurementPacket item)
        {
            var session = GetOrCreateSessionForPacket(item);
            session.Update(item);
            // Updates of packets not processed successfully leave the aggregate cache as it is.
            if (item.Status.IsFlagSet(PacketStatus.ProccessedSuccessfully))
            {
                InvalidateAggregateCache(item.DeviceId, item.Yield());
            }
        }

        public override void UpdateMultiple(IEnumerable<MeasurementPacket> items)
        {
            // first group all packets by their partition key (i.e. a combination of pmu id and datetag)
            foreach (var packetsPerPartition in items.GroupBy(mp => _measPartitionHelper.PartitionManager.KeyManager.GetKey(mp.DeviceId, mp.ReportedTimeUtc.Ticks, createIfNeeded: true)))
            {
                var partition = _measPartitionHelper.PartitionManager.GetPartition(packetsPerPartition.Key);
                var session = _measPartitionHelper.GetCachedSession(partition);
                session.UpdateMultiple(packetsPerPartition);
            }

            foreach (var packetsPerPMUId in items.Where(i => i.Status.IsFlagSet(PacketStatus.ProccessedSuccessfully)).GroupBy(mp => mp.DeviceId))
            {
                InvalidateAggregateCache(packetsPerPMUId.Key, packetsPerPMUId);
            }
        }

        public override MeasurementPacket LastOrDefault()
        {
            // Mirrors FirstOrDefault: takes the last existing partition across all devices and the
            // last packet its query yields.
            var last = _measPartitionHelper.GetExistingPartitions().LastOrDefault();
            if (last == null)
            {
                return null;
            }
            var session = _measPartitionHelper.GetCachedSession(last);
            if (session == null)
            {
                return null;
            }
            return session.Query<MeasurementPacket>().LastOrDefault();
        }

        /// <summary>
        /// Paging, sorting and a global count would need one order or total over all partitions,
        /// and these throw NotImplementedException.
        /// </summary>
        public override ResultPage<MeasurementPacket> GetPage(int start, int count)
        {
            throw new System.NotImplementedException("GetPage is not implemented for " + typeof(MeasurementPacketRepo));
        }

        public override ResultPage<MeasurementPacket> GetPageSorted(int start, int count, string property, bool descending = false)
        {
            throw new System.NotImplementedException("GetPageSorted is not implemented for " + typeof(MeasurementPacketRepo));
        }

        public override int Count()
        {
            throw new NotImplementedException("Count is not implemented for " + typeof(MeasurementPacketRepo));
        }

        /// <summary>
        /// Has no body, so calling it has no effect in this repo.
        /// </summary>
        public void Stop()
        {
        }

        /// <summary>
        /// Gets all <see cref="MeasurementPacket"/> for the desired PMU.
        /// Due to the partitioning strategy, items where not loaded be fully ordered by
        /// "ReportedTicks", i.e. the datetag order of the partitions is not respected
        /// </summary>
        /// <param name="pmuId">The PMU ID for which to get the packets</param>
        /// <returns>The packets</returns>
        public IEnumerable<MeasurementPacket> FindAll(int pmuId)
        {
            // Lazy iterator: each partition's session is queried only as enumeration reaches it.
            // Partitions with no cached session are skipped.
            foreach (var key in _measPartitionHelper.GetExistingPartitions(pmuId))
            {
                var session = _measPartitionHelper.GetCachedSession(key);
                if (session != null)
                {
                    foreach (var p in session.FindAll<MeasurementPacket>())
                    {
                        yield return p;
                    }
                }
            }
        }

        /// <summary>
        /// LINQ runs lazily here, so once a partition yields a packet, later partitions are not
        /// queried.
        /// </summary>
        public MeasurementPacket FirstOrDefault(int pmuId)
        {
            // Partitions are sorted oldest DateTag first. The first non-null earliest packet is
            // returned.
            return _measPartitionHelper.GetExistingPartitions(pmuId)
                .OrderBy(k => k.Key.DateTag)
                .Select(key => _measPartitionHelper.GetCachedSession(key))
                .Select(session => session.Query<MeasurementPacket>().OrderBy(p => p.ReportedTicks).FirstOrDefault())
                .FirstOrDefault(p => p != null);
        }

        /// <summary>
        /// Newest DateTag first; each partition is ordered by descending ticks, and the first
        /// non-null packet is the latest.
        /// </summary>
        public MeasurementPacket LastOrDefault(int pmuId)
        {
            return _measPartitionHelper.GetExistingPartitions(pmuId)
                .OrderByDescending(k => k.Key.DateTag)
                .Select(key => _measPartitionHelper.GetCachedSession(key))
                .Select(session => session.Query<MeasurementPacket>().OrderByDescending(p => p.ReportedTicks).FirstOrDefault())
                .FirstOrDefault(p => p != null);
        }

        /// <summary>
        /// Runs one count query per partition of the device and adds the results.
        /// </summary>
        public int Count(int pmuId)
        {
            return _measPartitionHelper.GetExistingPartitions(pmuId)
                .Select(key => _measPartitionHelper.GetCachedSession(key))
                .Sum(s => s.Query<MeasurementPacket>().Count());
        }

        /// <summary>
        /// Saves multiple entities of a single PMU.
        /// </summary>
        /// <param name="pmuId">PMU Id of the entities</param>
        /// <param name="items">The items to save</param>
        public void SaveMultiple(int pmuId, IEnumerable<MeasurementPacket> items)
        {
            // The fresh SaveStats is not returned, so its totals are not visible to the caller.
            SaveOrUpdateMeasPacketEntities(pmuId, new PmuLog(pmuId, Log), items, new SaveStats());
        }

        public void UpdateMultiple(int pmuId, IEnumerable<MeasurementPacket> items)
        {
            // Uses the same routine as SaveMultiple(pmuId, items), so both calls do the same work.
            SaveOrUpdateMeasPacketEntities(pmuId, new PmuLog(pmuId, Log), items, new SaveStats());
        }
    }
}
