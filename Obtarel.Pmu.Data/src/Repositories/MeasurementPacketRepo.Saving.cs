/*
 * Saves batches of measurement packets, and the frame records built from them, into partitioned
 * storage, merging repeated non-real-time packets into rows already stored.
 * SaveOrUpdateIfSmallerResolutionExists groups a batch by device and calls
 * SaveOrUpdateMeasPacketEntities for each device, then optionally SaveOrUpdateFrameInfoEntities,
 * with one SaveStats shared across devices. Both savers look up stored rows for non-real-time
 * items and fold higher-resolution data or a Repeated flag into them. They insert the rest in one
 * transactional batch, and if that fails they retry only the items not yet stored on a fresh
 * session before writing the merged rows back. Cached aggregates for affected timestamps are then
 * invalidated, and small helpers supply retrying session lookup, range queries and log formatting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Obtarel.Collections;
using Obtarel.Data;
using Obtarel.Data.NHibernate;
using Obtarel.Diagnostics;
using Obtarel.Extensions;
using Obtarel.Pmu.Data.Partitioning;
using Obtarel.Pmu.Entities;
using log4net;
using static Obtarel.Extensions.EnumExt;
using static Obtarel.ObjectExt;
using static Obtarel.Extensions.IEnumerableExt;
using static Obtarel.Pmu.Entities.PacketStatusExt;
using static Obtarel.Pmu.Entities.PacketStatus;
using System.Text;
// ReSharper disable InconsistentlySynchronizedField

namespace Obtarel.Pmu.Data.Repositories
{
    using Entities.RepoInterfaces;


    internal partial class MeasurementPacketRepo : BaseRepo<MeasurementPacket>,
        IMeasurementPacketRepo
    {
        /// <summary>
        /// Saves one device's packets partition by partition; stats belongs to the caller and
        /// collects insert, update and skip counts. Packets without measurements are dropped before
        /// grouping, so they never reach this table.
        /// </summary>
        void SaveOrUpdateMeasPacketEntities(int pmuId, PmuLog pmuLog, IEnumerable<MeasurementPacket> packets, SaveStats stats)
        {
            using (Profile.Step("SaveOrUpdateMeasPacketEntities"))
            {
                // Measurements are matched by CounterId only, so a merge adds just the counters
                // the stored packet lacks.
                var comparer = ProjectionEqualityComparer<PhasorMeasurement>.Create(m => m.CounterId);

                // Packets from different partitions are handled separately.
                var query = packets.Where(p => p.MeasurementCount > 0)
                    .GroupBy(p => _measPartitionHelper.GetPartition(pmuId, p.ReportedTicks, true))
                    .ToList();

                foreach (var g in query)
                {
                    // Each partition's packets are materialised so they can be sorted in place;
                    // after the sort, meas[0] and the last element in the log line are the
                    // earliest and latest ticks.
                    var meas = g.ToList();
                    // sort packets by timestamp
                    meas.Sort(p => p.ReportedTicks);

                    if (pmuLog.Enabled)
                        pmuLog.Info(
                              $"Saving batch of {meas.Count} packets " +
                              $"{FormatTime(meas[0].ReportedTicks)} - {FormatTime(meas[meas.Count - 1].ReportedTicks)}");

                    var currPartitionKey = g.Key;

                    // get the NH session for the current partition
                    var currSession = TryGet("_partitionHelper.GetSession", 3, () => new SessionPackets<MeasurementPacket>(_measPartitionHelper.GetCachedSession(currPartitionKey)));

                    // Both the inserts and the updates below run on this session, which is
                    // disposed when the partition is done.
                    using (var nhSession = currSession.Session)
                    {
                        // Only non-real-time packets can match stored rows, so only their ticks
                        // are looked up; ReportedTicks serves as the packet key within the
                        // partition.
                        var oldPacketIds = meas.Where(p => !p.Status.IsRealTime()).Select(p => p.ReportedTicks).ToList();
                        List<MeasurementPacket> oldPackets;

                        // With no candidates the query is skipped and oldPackets stays empty,
                        // which also skips the update step below.
                        if (oldPacketIds.Count > 0)
                        {
                            oldPackets = nhSession.Query<MeasurementPacket>()
                                .Where(mp => oldPacketIds.Contains(mp.ReportedTicks))
                                .ToList();
                        }
                        else
                        {
                            oldPackets = new List<MeasurementPacket>();
                        }
                        for (int i = 0; i < meas.Count; i++)
                        {
                            var m = meas[i];

                            if (pmuLog.Enabled)
                                pmuLog.Info(GetPacketInfo(m));

                            MeasurementPacket temp = null;

                            // Only packets that are not real-time are merged with stored ones.
                            // Real-time packets are added to the insert list, as they are
                            // assumed to be new.
                            if (!m.Status.IsRealTime())
                            {
                                // A stored packet with the same ReportedTicks means this packet is
                                // merged into that row rather than inserted.
                                if ((temp = oldPackets.FirstOrDefault(f => f.ReportedTicks == m.ReportedTicks)) != null)
                                {
                                    // Example: stored resolution 10 and incoming 50 takes this
                                    // branch and copies over the missing counters; an equal or
                                    // lower incoming resolution only marks the stored row
                                    // Repeated.
                                    if (temp.Resolution < m.Resolution)
                                    {
                                        var newMeas = m.Measurements.Except(temp.Measurements, comparer).ToList();

                                        foreach (var newMeasurement in newMeas)
                                            temp.AddMeasurement(newMeasurement);

                                        // The incoming status with ResolutionIncreased set is
                                        // OR-ed into the stored status, so flags already on the
                                        // stored row are kept.
                                        temp.Status |= m.Status.SetFlag(ResolutionIncreased);

                                        if (pmuLog.Enabled)
                                            pmuLog.Info($"Adding {newMeas.Count} new measurements to old packet");
                                    }
                                    else
                                    {
                                        temp.Status |= m.Status.SetFlag(Repeated);

                                        if (pmuLog.Enabled)
                                            pmuLog.Info("Ignoring measurements function. Old packet with higher resolution found");
                                    }

                                    // Both merge branches count as one update; the stored row is
                                    // written later by UpdateMultiple, and continue keeps the
                                    // packet out of the insert queue.
                                    stats.packetUpdateCount++;

                                    continue;
                                }
                            }

                            // Real-time packets and non-real-time packets with no stored match
                            // reach here and are queued for insertion.
                            currSession.Packets.Add(m);
                        }

                        // The fallback below edits this list in place with RemoveAll before
                        // retrying.
                        List<MeasurementPacket> packetsToSave = currSession.Packets;

                        try
                        {
                            // All queued packets are written inside one transactional save; an
                            // exception from any of them leaves the counts untouched and switches
                            // to the fallback.
                            using (Profile.Step("saver"))
                            using (RepoSessionTransactionalSave save = new RepoSessionTransactionalSave(nhSession))
                            {
                                foreach (var p in packetsToSave)
                                {
                                    save.Save(p);
                                }
                            }

                            // Inserts are counted only after the whole batch has been written.
                            stats.packetInsertCount += packetsToSave.Count;
                            if (pmuLog.Enabled)
                                pmuLog.Info($"Saved {packetsToSave.Count} measurement packets");
                        }
                        catch (Exception ex)
                        {
                            int initialCount = packetsToSave.Count;
                            if (pmuLog.Enabled)
                            {
                                pmuLog.Error(ex);
                                pmuLog.Warn("Trying to save individual packets (no batching)");
                            }

                            // The fallback asks the database which queued ticks already exist, so
                            // that only packets absent from it are retried.
                            var packetsSupposedToBeNew = packetsToSave.Select(p => p.ReportedTicks).ToList();

                            var packetsWhichAreNotNew = new HashSet<long>(
                                nhSession.Query<MeasurementPacket>()
                                    .Where(f => packetsSupposedToBeNew.Contains(f.ReportedTicks))
                                    .Select(f => f.ReportedTicks));

                            if (pmuLog.Enabled)
                                pmuLog.Warn(
                                    $"Error while saving a batch of {initialCount} packets: " +
                                    $"{packetsWhichAreNotNew.Count} of {initialCount} packets already exist in database " +
                                    $"(packets with ticks: {packetsWhichAreNotNew.StringJoin(", ")})");

                            // Packets found to exist are dropped from the retry and are counted
                            // neither as inserted nor as skipped.
                            packetsToSave.RemoveAll(p => packetsWhichAreNotNew.Contains(p.ReportedTicks));

                            // Cached aggregates for the ticks that already existed are invalidated
                            // as well.
                            InvalidateAggregateCache(pmuId, packetsWhichAreNotNew);

                            if (packetsToSave.Count > 0)
                            {
                                if (pmuLog.Enabled)
                                    pmuLog.Info($"Trying to save remaining {packetsToSave.Count} packets");

                                // The retry runs on a fresh session for the same partition, with
                                // non-real-time packets reset to unsaved by
                                // SetNewStatusIfNotRealtime.
                                using (var newSession = _measPartitionHelper.GetNewSession(currPartitionKey))
                                {
                                    try
                                    {
                                        newSession.SaveMultiple(packetsToSave.Select(SetNewStatusIfNotRealtime));

                                        stats.packetInsertCount += packetsToSave.Count;
                                    }
                                    catch (Exception private_ex)
                                    {
                                        pmuLog.Error("COULD NOT SAVE PACKETS AFTER RETRY " + Environment.NewLine, private_ex);
                                        // If the retry fails too, every remaining packet is
                                        // counted as skipped.
                                        stats.packetSkipCount += packetsToSave.Count;
                                    }
                                }

                                if (pmuLog.Enabled)
                                    pmuLog.Warn($"Successfully saved remaining {packetsToSave.Count} packets. {packetsWhichAreNotNew.Count} of initial {initialCount} packets were discarded.");
                            }
                        }
                        // Merged stored packets are written back after the insert step, whether or
                        // not that step failed; an update error is logged and not rethrown.
                        if (oldPackets.Count > 0)
                        {
                            try
                            {

                                using (Profile.Step("update"))
                                {
                                    nhSession.UpdateMultiple(oldPackets);
                                }

                                if (pmuLog.Enabled)
                                    pmuLog.Info($"Updated {oldPackets.Count} packets");

                            }
                            catch (Exception ex)
                            {
                                Log.Error($"Unable to update existing measurements", ex);
                            }
                        }
                        // Every non-real-time tick in this partition has its cached aggregates
                        // invalidated, whether or not it matched a stored row.
                        if (oldPacketIds.Count > 0)
                        {
                            InvalidateAggregateCache(pmuId, oldPacketIds);
                        }
                    }
                } // foreach grouped query
            }
        }

        /// <summary>
        /// A packet that is not real-time is marked unsaved, so a new session inserts it again.
        /// </summary>
        private static MeasurementPacket SetNewStatusIfNotRealtime(MeasurementPacket packet)
        {
            if (!packet.Status.IsRealTime())
                packet.IsSaved = false;
            return packet;
        }

        /// <summary>
        /// Saves a batch per device: the packets through SaveOrUpdateMeasPacketEntities, and their
        /// frame records too where shouldSaveFrameInfo allows it (always when it is null). A
        /// device whose save throws is logged and the others still run; the result and
        /// BatchUpdateFinished report the batch, its time and the smoothed speed.
        /// </summary>
        public ILoggerInfo<MeasurementPacket> SaveOrUpdateIfSmallerResolutionExists(IList<MeasurementPacket> batch, Func<int, bool> shouldSaveFrameInfo = null)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // One SaveStats collects counts across all devices of the batch.
            var stats = new SaveStats();
            Exception error = null;
            // Devices are saved one at a time, each with its own log prefix and partitions.
            foreach (var packets in batch.GroupBy(p => p.DeviceId))
            {
                var pmuLog = new PmuLog(packets.Key, Log);
                try
                {
                    // If the packet save throws, the frame save for that device is skipped;
                    // shouldSaveFrameInfo receives the device id.
                    SaveOrUpdateMeasPacketEntities(packets.Key, pmuLog, packets, stats);
                    if (shouldSaveFrameInfo == null || shouldSaveFrameInfo(packets.Key))
                        SaveOrUpdateFrameInfoEntities(packets.Key, pmuLog, packets);
                }
                catch (Exception ex)
                {
                    pmuLog.Error("Unable to save batch" + Environment.NewLine, ex);
                    // Only the last failing device's exception is kept, and any failure makes
                    // Success false.
                    error = ex;
                }
            }

            // The floor of 0.001 ms keeps the rate division below finite when the stopwatch reads
            // zero.
            var elapsedMs = Math.Max(stopwatch.Elapsed.TotalMilliseconds, 0.001);
            // AveragePer250ms rescales the rate to packets per 250 ms, e.g. 500 packets in 1000 ms
            // gives 125, and passes it to the speed filter with the elapsed time in seconds.
            var info = new LoggerInfo<MeasurementPacket>
            {
                Description = $"Saved {batch.Count} packets ({stats.packetInsertCount} inserted, {stats.packetSkipCount} skipped) in {elapsedMs:0} ms",
                SavedItems = batch,
                Success = error == null,
                Exception = error,
                TimeElapsedMs = elapsedMs,
                AveragePer250ms = _speedFilter.Process(batch.Count * 250.0 / elapsedMs, elapsedMs / 1000.0)
            };
            // BatchUpdateFinished receives the same info object that is returned.
            BatchUpdateFinished(info);
            return info;
        }

        /// <summary>
        /// Reduces packets to their ReportedTicks and defers to the timestamp overload.
        /// </summary>
        private void InvalidateAggregateCache(int pmuId, IEnumerable<MeasurementPacket> packets)
        {
            InvalidateAggregateCache(pmuId, packets.Select(p => p.ReportedTicks));
        }

        /// <summary>
        /// Duplicate timestamps are removed before the cached aggregate repository, obtained
        /// through the parent session wrapper, invalidates them for this device.
        /// </summary>
        private void InvalidateAggregateCache(int pmuId, IEnumerable<long> timestamps)
        {
            SessionWrapper.Parent
                .GetSelfManagedRepo<ICachedAggregateValuesRepo>()
                .InvalidateCache(pmuId, timestamps.Distinct().ToList());
        }

        /// <summary>
        /// Mirrors the packet saver for frame records, keyed by MessageCounter in the device's
        /// counter partition instead of by ticks; packets without measurements are not filtered out
        /// here.
        /// </summary>
        private void SaveOrUpdateFrameInfoEntities(int pmuId, PmuLog pmuLog, IEnumerable<MeasurementPacket> packets)
        {
            using (Profile.Step("SaveOrUpdateFrameInfoEntities"))
            {
                // One counter partition per device, created on demand, with a stateful session.
                var counterSessionKey = new CounterPartitionKey(pmuId, createIfNeeded: true, stateless: false);

                // get the NH session for the current partition
                var session = TryGet("GetNhSessionForCounterPartition", 3,
                    () => new SessionPackets<FrameInfo>(_counterPartitionHelper.GetCachedSession(counterSessionKey)));

                using (var nhSession = session.Session)
                {
                    // Counters of non-real-time packets are cast to int to compare with stored
                    // FrameInfo counters.
                    var oldPacketCounters = packets.Where(p => !p.Status.IsRealTime())
                        .Select(p => (int) p.MessageCounter).ToList();

                    // oldFrames stays null when every packet is real-time, and the update step
                    // checks for that.
                    List<FrameInfo> oldFrames = null;
                    if (oldPacketCounters.Count > 0)
                    {
                        oldFrames = nhSession.Query<FrameInfo>().Where(f => oldPacketCounters.Contains(f.MessageCounter))
                            .ToList();

                        // merge packets
                        foreach (var packet in packets)
                        {
                            var frameInfo = FrameInfo.FromMeasPacket(packet);

                            FrameInfo temp = null;
                            if (!packet.Status.IsRealTime())
                            {
                                if ((temp = oldFrames.FirstOrDefault(f => f.MessageCounter == frameInfo.MessageCounter)) != null)
                                {
                                    // A higher incoming resolution only raises the stored frame's
                                    // Resolution, since frames carry no measurements to merge.
                                    if (temp.Resolution < frameInfo.Resolution)
                                    {
                                        temp.Resolution = frameInfo.Resolution;
                                        temp.Status |= frameInfo.Status.SetFlag(ResolutionIncreased);
                                    }
                                    else
                                    {
                                        temp.Status |= frameInfo.Status.SetFlag(Repeated);
                                    }

                                    continue;
                                }
                            }

                            // Real-time frames and unmatched non-real-time frames are queued for
                            // insertion.
                            session.Packets.Add(frameInfo);
                        }
                    }
                    else
                    {
                        // With no non-real-time packets there is nothing to merge, so every packet
                        // becomes a new frame.
                        session.Packets.AddRange(packets.Select(FrameInfo.FromMeasPacket));
                    }


                    // debugFrame tracks the frame being saved so the error log can name the last
                    // counter attempted; it is null if the failure comes before the loop.
                    FrameInfo debugFrame = null;
                    try
                    {
                        List<FrameInfo> frames = session.Packets;

                        // Frames are inserted in MessageCounter order.
                        frames.Sort(f => f.MessageCounter);
                        if (frames.Count > 0)
                        {

                            using (Profile.Step("saver"))
                            using (RepoSessionTransactionalSave save = new RepoSessionTransactionalSave(nhSession))
                            {

                                foreach (var f in frames)
                                {
                                    debugFrame = f;
                                    save.Save(f);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        {
                            pmuLog.Error("Error while saving FrameInfo with counter " + debugFrame?.MessageCounter, ex);
                            pmuLog.Warn("Trying to save individual FrameInfos (no batching)");
                            var currData = session.Packets;

                            var countersSupposedToBeNew = currData.Select(c => c.MessageCounter).ToList();
                            
                            // Counters already stored are looked up and removed from the retry
                            // list; the dictionary serves only as a set for that lookup.
                            var countersWhichAreNotNew = nhSession.Query<FrameInfo>()
                                .Where(f => countersSupposedToBeNew.Contains(f.MessageCounter))
                                .Select(f => f.MessageCounter).ToList().ToDictionary(i => i, i => i);

                            currData.RemoveAll(f => countersWhichAreNotNew.ContainsKey(f.MessageCounter));

                            // The retry opens a fresh session for the same counter partition and
                            // saves frames one by one, so a failing frame is logged and the others
                            // still run.
                            using (IRepositorySession sess = SessionWrapper.GetNewSessionForPartition(counterSessionKey, _counterPartitionHelper.PartitionManager))
                            {
                                foreach (var f in currData)
                                {
                                    try
                                    {
                                        pmuLog.Warn("Retrying frame info: counter " + f.MessageCounter);

                                        // IsSaved is reset on every retried frame, real-time or
                                        // not, unlike the packet path, which resets only
                                        // non-real-time packets.
                                        f.IsSaved = false;
                                        sess.Save(f);
                                        
                                    }
                                    catch (Exception innerEx)
                                    {
                                        pmuLog.Error("COULD NOT SAVE FRAME INFO " + f.MessageCounter + " AFTER RETRY", innerEx);
                                    }
                                }
                            }


                        }
                    }

                    // Merged stored frames are written back after the inserts; a failure is only
                    // logged.
                    if (oldFrames != null && oldFrames.Count > 0)
                    {
                        try
                        {
                            using (Profile.Step("update"))
                            {
                                nhSession.UpdateMultiple(oldFrames);
                            }

                        }
                        catch (Exception ex)
                        {
                            Log.Error($"Unable to update existing frames", ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the largest ReportedTicks in the device's last non-empty partition, or null when
        /// there is no such session or it holds no packets; the query does not filter on status.
        /// </summary>
        public long? GetNewestRealtimeTimestamp(int pmuId)
        {
            using (var session = _measPartitionHelper.GetLastNonEmptySessionForDevice<MeasurementPacket>(pmuId, true))
            {
                return session?.Query<MeasurementPacket>().OrderByDescending(p => p.ReportedTicks).FirstOrDefault()?.ReportedTicks;
            }
        }

        /// <summary>
        /// Returns null when nothing stored falls inside the requested range; otherwise the
        /// requested range is intersected with the span from the earliest to the newest stored tick
        /// found.
        /// </summary>
        public Range<long> GetExistingRange(int pmuId, Range<long> requestedRange)
        {
            var earliest = FindFirstOrDefault(pmuId, requestedRange, false, w => w, q => q.Select(x => (long?)x.ReportedTicks));
            // Example: a request for 100–200 whose earliest found tick is 250 returns null.
            if (earliest == null || earliest.Value > requestedRange.End)
                return null;

            var newest = FindLastOrDefault(pmuId, requestedRange, false, w => w, q => q.Select(x => (long?)x.ReportedTicks));
            if (newest == null || newest.Value < requestedRange.Start)
                return null;

            return requestedRange.IntersectWith(earliest.Value, newest.Value);
        }

        /// <summary>
        /// Calls getter up to retryCount times and treats a null result as a failure; with 3 it
        /// tries three times and sleeps 50 ms between attempts, twice in all.
        /// </summary>
        static T TryGet<T>(string profiledName, int retryCount, Func<T> getter) where T : class
        {
            while (retryCount > 0)
            {
                retryCount--;

                try
                {
                    using (Profile.Step(profiledName))
                    {
                        var value = getter();
                        if (value == null)
                            throw new NullReferenceException($"{typeof(T).Name} returned by getter was null");

                        return value;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("ERROR: ", ex);
                    // On the last attempt the original exception is rethrown to the caller.
                    if (retryCount > 0)
                    {
                        Log.Warn("Retrying...");
                        Thread.Sleep(50);
                    }
                    else
                        throw;
                }
            }

            // Reached only when retryCount starts at zero or below, since every attempt otherwise
            // returns or throws.
            throw new InvalidOperationException("illegal operation");
        }

        /// <summary>
        /// Builds the line logged before each packet is processed: device tag, status, GPS status,
        /// counter, UTC time of day and raw ticks.
        /// </summary>
        static string GetPacketInfo(MeasurementPacket i)
        {
            var sb = new StringBuilder();

            sb.Append(" -> Packet: ");
            sb.Append(GetPmuName(i.DeviceId));
            sb.Append(", Status: ");
            sb.Append(i.Status.ToString());
            sb.Append(", GPS: ");
            sb.Append(i.GpsStatus.ToString());
            sb.Append(", Counter: ");
            sb.Append(i.MessageCounter.ToString());
            sb.Append(", Time: ");
            sb.Append(i.ReportedTimeUtc.ToString("HH:mm:ss"));
            sb.Append(" (");
            sb.Append(i.ReportedTicks.ToString());
            sb.Append(")");

            return sb.ToString();
        }

        /// <summary>
        /// Device -1 gets a placeholder tag; other ids are zero-padded to at least two digits, e.g.
        /// 7 gives [Pmu07] and 123 gives [Pmu123].
        /// </summary>
        public static string GetPmuName(int p)
        {
            if (p == -1)
                return "[Pmu??] ";
            return $"[Pmu{p:00}] ";
        }

        /// <summary>
        /// Formats ticks as a UTC date and time followed by the raw tick value, used for the first
        /// and last packet of each logged batch.
        /// </summary>
        static string FormatTime(long ticks)
        {
            return $"{ticks.ToDateTimeUtc():yyyy-MM-dd HH:mm:ss}-UTC-(T:{ticks})";
        }
    }
}
