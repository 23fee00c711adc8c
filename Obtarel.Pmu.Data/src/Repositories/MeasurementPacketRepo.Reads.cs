/*
 * Reads measurement packets, phasors, GPS-invalid timestamps and packet statuses from partitioned
 * storage. Each public read first asks _measPartitionHelper for the sessions that cover the
 * requested time, devices or range, then queries each session in turn. Some reads use LINQ through
 * GetWithinTransaction and related helpers; others build MySQL text commands on the session's
 * connection. Most methods are lazy iterators, so the sessions and connections must stay open
 * until the caller has finished enumerating. Phasor reads then go through ProcessPhasors, which
 * can apply compensation and, when MagicConstants.Hardkodirano("HOPS") holds, copy voltages into
 * device 35.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obtarel.Extensions;
using MySqlConnector;
using System.Data;
using Obtarel.Data;
using NHibernate;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Pmu.Data.Partitioning;
using Obtarel.Collections;
using Obtarel.Data.NHibernate;
using Obtarel.Pmu.Data.Compensation;

namespace Obtarel.Pmu.Data.Repositories
{
    partial class MeasurementPacketRepo : BaseRepo<MeasurementPacket>, IMeasurementPacketRepo
    {
        #region GetValidGpsPacketsForAllDevices
        /// <summary>
        /// Returns packets from every device at exactly one tick, keeping only those whose
        /// GpsStatus is Gps3d or Gps3dDifferential. Results come session by session, in the order
        /// the sessions are returned, and no sort is applied across sessions.
        /// </summary>
        public IEnumerable<MeasurementPacket> GetValidGpsPacketsForAllDevices(long reportedTicks)
        {
            // Only sessions whose partitions cover this tick are queried; the filter below then
            // narrows each one to the exact tick.
            var sessions = _measPartitionHelper.GetSessionsForTime(reportedTicks);
            foreach (var session in sessions)
            {
                var packets = GetWithinTransaction(session, query => query
                    .Where(p => (p.GpsStatus == GpsStatus.Gps3d || p.GpsStatus == GpsStatus.Gps3dDifferential) && p.ReportedTicks == reportedTicks));
                foreach (var packet in packets)
                    yield return packet;
            }
        }

        /// <summary>
        /// Builds the whole list before processing, so compensation and the device 35 copy see a
        /// complete single-tick frame. Non-GPS packets are included only when IncludeNonGpsPackets
        /// is set.
        /// </summary>
        public IEnumerable<SimplePhasor> GetPhasorsForAllDevices(long reportedTicks, FrameExportOptions options)
        {
            // Fetch packets
            List<SimplePhasor> phasors = (options.IsFlagSet(FrameExportOptions.IncludeNonGpsPackets)
                    ? GetPacketsForAllDevices(reportedTicks)
                    : GetValidGpsPacketsForAllDevices(reportedTicks))
                .Select(SimplePhasor.FromMeasPacket).ToList();

            // The device ids are taken from the data actually found, not from a request, because
            // this read covers all devices.
            List<int> sitesIds = phasors.Select(p => p.PmuId).Distinct().ToList();
            // A one-tick range is passed, for example Range.Create(T, T), to match the
            // ProcessPhasors signature. The final ToList runs the lazy compensation and copy
            // before the list is returned.
            phasors = ProcessPhasors(sitesIds, Range.Create(reportedTicks, reportedTicks), options, phasors).ToList();

            return phasors;
        }

        /// <summary>
        /// Start and End are copied into locals so that the query expression captures plain values.
        /// Both bounds are inclusive, and results are concatenated per session without a global
        /// order.
        /// </summary>
        public IEnumerable<MeasurementPacket> GetPacketsForAllDevices(Range<long> range)
        {
            var start = range.Start;
            var end = range.End;
            var sessions = _measPartitionHelper.GetSessionsForRange(range);
            foreach (var session in sessions)
            {
                var packets = GetWithinTransaction(session, query => query
                    .Where(p => start <= p.ReportedTicks && p.ReportedTicks <= end));
                foreach (var packet in packets)
                    yield return packet;
            }
        }
        #endregion

        #region GetPackets
        /// <summary>
        /// Only sessions for the listed devices at this tick are queried. Inside each session the
        /// filter is on the tick alone, so device selection depends entirely on which sessions are
        /// returned.
        /// </summary>
        public IEnumerable<MeasurementPacket> GetPackets(IEnumerable<int> pmuIds, long reportedTicks)
        {
            var sessions = _measPartitionHelper.GetSessionsForDevices(pmuIds, reportedTicks);
            foreach (var session in sessions)
            {
                var packets = GetWithinTransaction(session, query => query
                    .Where(p => p.ReportedTicks == reportedTicks));
                foreach (var packet in packets)
                    yield return packet;
            }
        }

        /// <summary>
        /// Both range bounds are inclusive and rows are ordered by ReportedTicks. includePhasors is
        /// passed inverted as the third argument of GetSortedPacketsThroughWhereClause.
        /// </summary>
        public IEnumerable<MeasurementPacket> GetPackets(IEnumerable<int> pmuIds, Range<long> timeRange, bool includePhasors = false)
        {
            var start = timeRange.Start;
            var stop = timeRange.End;
            return GetSortedPacketsThroughWhereClause(pmuIds, timeRange, !includePhasors, query =>
                query.Where(p => p.ReportedTicks >= start && p.ReportedTicks <= stop).OrderBy(p => p.ReportedTicks));
        }
        #endregion

        #region GetPhasors
        /// <summary>
        /// With "HOPS" set, devices 33 and 34 may be read in addition to those requested, so that
        /// ProcessPhasors can fill device 35. Extra rows are filtered out afterwards. A negative
        /// fps selects whole-second steps, zero selects every raw packet, and a positive fps
        /// selects that many frames per second.
        /// </summary>
        public IEnumerable<SimplePhasor> GetPhasors(IEnumerable<int> pmuIds, Range<long> timeRange, int fps, FrameExportOptions options)
        {
            HashSet<int> requestedPmus = null;
            if (MagicConstants.Hardkodirano("HOPS"))
            {
                // The requested set is captured before 33 and 34 are added; otherwise the final
                // filter would let them through.
                requestedPmus = new HashSet<int>(pmuIds);
                pmuIds = HopsHardkodirano_AddPmu33and34IfNeeded(pmuIds);
            }

            var sortedPhasors = GetPhasorsInternal(
                pmuIds, timeRange, fps, !options.IsFlagSet(FrameExportOptions.IncludeNonGpsPackets));

            // The filter runs after ProcessPhasors, so 33 and 34 are still present while device 35
            // is being filled. Only the ids that were originally requested reach the caller.
            if (MagicConstants.Hardkodirano("HOPS"))
                return ProcessPhasors(pmuIds, timeRange, options, sortedPhasors).Where(ph => requestedPmus.Contains(ph.PmuId));

            return ProcessPhasors(pmuIds, timeRange, options, sortedPhasors);
        }

        /// <summary>
        /// Groups the input into frames of equal ReportedTicks and fills or drops device 35 in each
        /// frame. This works only when the input is sorted by ReportedTicks; if the same tick shows
        /// up again later, it forms a separate frame. Rows are passed on one frame late, because a
        /// frame is complete only when the next tick appears or the input ends.
        /// </summary>
        private IEnumerable<T> CopyPmu33or34to35<T>(IEnumerable<T> phasors) where T : IMutablePmuMeasurement
        {
            var singleRow = new List<T>();
            long rowTicks = 0;
            T pmu33 = default(T), pmu34 = default(T), pmu35 = default(T);

            foreach (var phasor in phasors)
            {
                // A change of tick closes the previous frame. On the first row the slots are all
                // empty, so the flush does nothing and yields nothing.
                if (rowTicks != phasor.ReportedTicks)
                {
                    CopySingleFramePmu33or34to35(pmu33, pmu34, pmu35, singleRow);
                    foreach (var row in singleRow)
                        yield return row;
                    // The slots and the row buffer are reset so that one frame's devices never
                    // pair with another frame's.
                    singleRow.Clear();
                    rowTicks = phasor.ReportedTicks;
                    pmu33 = default(T);
                    pmu34 = default(T);
                    pmu35 = default(T);
                }

                switch (phasor.PmuId)
                {
                    case 33:
                        pmu33 = phasor;
                        break;
                    case 34:
                        pmu34 = phasor;
                        break;
                    case 35:
                        pmu35 = phasor;
                        break;
                }
                // Every row is kept, whatever its device. Only device 35 can later be changed or
                // removed.
                singleRow.Add(phasor);
            }

            // The last frame has no following tick to trigger it, so it is flushed here once the
            // input ends.
            CopySingleFramePmu33or34to35(pmu33, pmu34, pmu35, singleRow);
            foreach (var row in singleRow)
                yield return row;
        }

        /// <summary>
        /// Does nothing if the frame has no device 35. Otherwise it copies voltages from 33 when
        /// any of 33's Phasor-quantity vectors has an amplitude of at least 20000, falls back to 34
        /// under the same test, and removes 35 from the frame when neither qualifies. The change is
        /// made to the existing object, so the row already in singleRow is the one updated.
        /// </summary>
        private void CopySingleFramePmu33or34to35<T>(T pmu33, T pmu34, T pmu35, IList<T> singleRow) where T : IMutablePmuMeasurement
        {
            if (pmu35 == null)
                return;

            // 33 is preferred: 34 is tested only when 33 is missing or all of its Phasor-quantity
            // amplitudes are below 20000.
            if (pmu33 != null && pmu33.Vectors.Where(v => v.Quantity == QuantityType.Phasor).Any(v => v.Amplitude >= 20000))
            {
                this.CopyVoltagesFromOtherPmu(pmu33, pmu35);
            }
            else if (pmu34 != null && pmu34.Vectors.Where(v => v.Quantity == QuantityType.Phasor).Any(v => v.Amplitude >= 20000))
            {
                this.CopyVoltagesFromOtherPmu(pmu34, pmu35);
            }
            else
                singleRow.Remove(pmu35);
        }

        /// <summary>
        /// The target's new vector list has the source's Phasor-quantity vectors first, followed by
        /// the target's own Current-quantity vectors. Vectors of any other quantity on the target
        /// are not carried over.
        /// </summary>
        private void CopyVoltagesFromOtherPmu(IMutablePmuMeasurement otherPmu, IMutablePmuMeasurement targetPmu)
        {
            var vectors = otherPmu.Vectors.Where(q => q.Quantity == QuantityType.Phasor).ToList();
            vectors.AddRange(targetPmu.Vectors.Where(q => q.Quantity == QuantityType.Current));
            // Scalars are taken from the source device, digitals stay the target's own, and null
            // is passed as the last argument.
            targetPmu.SetValues(vectors, otherPmu.Scalars, targetPmu.Digitals, null);
        }

        /// <summary>
        /// Device 35 takes its voltages from 33 or 34, so both are read along with it.
        /// </summary>
        private static IEnumerable<int> HopsHardkodirano_AddPmu33and34IfNeeded(IEnumerable<int> pmuIds)
        {
            // Union drops duplicates, so 33 or 34 already in the request is not read twice. The
            // ToList keeps the result from being re-enumerated lazily by the Contains calls later
            // on.
            return pmuIds.Contains(35) ? pmuIds.Union(new[] { 33, 34 }).ToList() : pmuIds;
        }

        /// <summary>
        /// Applies each device's clamp compensation when the options ask for it, then the
        /// site-specific copy of voltages to device 35.
        /// </summary>
        private IEnumerable<SimplePhasor> ProcessPhasors(IEnumerable<int> pmuIds, Range<long> timeRange, FrameExportOptions options, IEnumerable<SimplePhasor> phasors)
        {
            // Compensation runs before the device 35 copy, so voltages copied from 33 or 34 have
            // already been compensated.
            if (options.IsFlagSet(FrameExportOptions.ApplyCompensation))
                phasors = Compensate(phasors);
            // Both steps are lazy. Nothing is compensated or copied until the caller enumerates.
            return MagicConstants.Hardkodirano("HOPS") ? CopyPmu33or34to35(phasors) : phasors;
        }

        /// <summary>
        /// Each phasor gets the compensation of the setup and group in force at its time; one
        /// compensator is built per setup and group pair.
        /// </summary>
        private IEnumerable<SimplePhasor> Compensate(IEnumerable<SimplePhasor> phasors)
        {
            // The cached repositories are obtained once per enumeration and reused for every
            // phasor.
            var setups = SessionWrapper.Parent.GetSelfManagedRepo<ICachedMeasurementSetupRepo>();
            var groups = SessionWrapper.Parent.GetSelfManagedRepo<ICachedMeasurementGroupRepo>();
            var compensators = new Dictionary<Tuple<MeasurementSetup, MeasurementGroup>, ICompensator>();
            foreach (var phasor in phasors)
            {
                // The setup and group are resolved per phasor, at its own device and tick, so a
                // range that crosses a configuration change switches compensator at that point.
                // The tuple key compares its two items with their own equality.
                var key = Tuple.Create(setups.GetMeasurementSetupForTimestamp(phasor.PmuId, phasor.ReportedTicks),
                    groups.GetMeasurementGroupForTimestamp(phasor.PmuId, phasor.ReportedTicks));
                // ApplyToPhasor changes the phasor in place, and that same object is then yielded.
                compensators.GetOrCreate(key, () => CompensationFactory.GetCompensationForClamps(key.Item1, key.Item2)).ApplyToPhasor(phasor);
                yield return phasor;
            }
        }
        #endregion GetPhasors

        #region GetInvalidGpsTimestamps
        /// <summary>
        /// Yields the ticks of one device's packets whose GpsStatus is neither Gps3d nor
        /// Gps3dDifferential, with both bounds inclusive. Each session's result is ordered, and the
        /// sessions are concatenated in the order returned.
        /// </summary>
        public IEnumerable<long> GetInvalidGpsTimestamps(int pmuId, Range<long> timerange)
        {
            var start = timerange.Start;
            var stop = timerange.End;
            // Each session is queried lazily, and SelectMany flattens the per-session tick
            // sequences into one.
            return _measPartitionHelper
                .GetSessionsForRange(pmuId, timerange, true)
                .Select(s => GetProjectedWithinTransaction(s, query => query
                    .Where(p => p.GpsStatus != GpsStatus.Gps3d && p.GpsStatus != GpsStatus.Gps3dDifferential && p.ReportedTicks >= start && p.ReportedTicks <= stop).OrderBy(p => p.ReportedTicks),
                    query => query.Select(p => p.ReportedTicks))).SelectMany(t => t);
        }
        #endregion

        #region GetPhasorStatuses
        /// <summary>
        /// Reads only tick, counter, GPS status and status through raw SQL. PmuId comes from the
        /// argument, since the query does not select it.
        /// </summary>
        public IEnumerable<SimplePhasorStatus> GetPhasorStatuses(int pmuId, Range<long> timerange, FrameExportOptions options)
        {
            var start = timerange.Start;
            var stop = timerange.End;
            var cmdText =
                "SELECT ReportedTicks, MessageCounter, GpsStatus, Status " +
                "FROM MeasurementPacket " +
                "WHERE ReportedTicks >= @start AND ReportedTicks <= @stop";

            // Without IncludeNonGpsPackets, only GpsStatus values 7 and 15 are returned. This
            // literal list must be kept in step with the enum filters used elsewhere in this
            // class.
            if (!options.IsFlagSet(FrameExportOptions.IncludeNonGpsPackets))
                cmdText += " AND GpsStatus IN (7, 15)";
            cmdText += " ORDER BY ReportedTicks";

            var sessions = _measPartitionHelper.GetSessionsForRange(pmuId, timerange, true);
            foreach (var session in sessions)
            {
                // The cast assumes the session's connection is a MySqlConnector connection; the
                // command runs on it directly.
                var conn = ((MySqlConnection)session.NhSession.Connection);
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = cmdText;
                    cmd.Parameters.AddWithValue("start", start);
                    cmd.Parameters.AddWithValue("stop", stop);
                    // CommandTimeout is in seconds, so 1200 allows twenty minutes per session
                    // query.
                    cmd.CommandTimeout = 1200;
                    cmd.CommandType = CommandType.Text;
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Reader ordinals follow the SELECT column order, so a change to the
                            // column list needs the same change here. The reader stays open
                            // between yields until this object has been consumed.
                            yield return new SimplePhasorStatus()
                            {
                                PmuId = pmuId,
                                ReportedTicks = reader.GetInt64(0),
                                MessageCounter = reader.GetInt64(1),
                                GpsStatus = (GpsStatus)reader.GetInt32(2),
                                Status = (PacketStatus)reader.GetInt64(3)
                            };
                        }
                    }
                }
            }
        }
        #endregion

        #region Private stuff

        #region Phasors
        /// <summary>
        /// A single device skips the merge. For several devices, each device's sequence comes out
        /// of SQL ordered by ReportedTicks, and the comparison below merges them into one sequence
        /// ordered by tick.
        /// </summary>
        private IEnumerable<SimplePhasor> GetPhasorsInternal(IEnumerable<int> pmuIds, Range<long> timeRange, int fps, bool validGpsOnly)
        {
            if (pmuIds.Count() == 1)
            {
                var pmuId = pmuIds.First();
                return GetPhasorsInternal(pmuId, timeRange, fps, validGpsOnly);
            }
            else
            {
                var sortedPhasorLists = pmuIds.Select(id => GetPhasorsInternal(id, timeRange, fps, validGpsOnly));
                // Passing the comparison with <= keeps equal ticks together, which is the frame
                // grouping that CopyPmu33or34to35 relies on.
                return sortedPhasorLists.Merge((a, b) => a.ReportedTicks <= b.ReportedTicks);
            }
        }

        /// <summary>
        /// Below 1 fps, whole packets are read. From 1 fps up, per-frame rows are read from
        /// PhasorMeasurement, joined to their parent packet. Both queries select the same 26
        /// columns in the same order, so the two readers map ordinals the same way.
        /// </summary>
        private IEnumerable<SimplePhasor> GetPhasorsInternal(int pmuId, Range<long> timeRange, int fps, bool validGpsOnly)
        {
            var start = timeRange.Start;
            var stop = timeRange.End;
            // fps 0 reads every packet in the range. A negative fps adds a stride filter.
            if (fps < 1)
            {
                // sql fetching raw packets
                var cmdText =
                    "SELECT ReportedTicks,MessageCounter,QualityInfo,TimeReceived,GpsStatus,Status," +
                    "U1imag,U2imag,U3imag,UNimag,U1real,U2real,U3real,UNreal," +
                    "I1imag,I2imag,I3imag,INimag,I1real,I2real,I3real,INreal," +
                    "Freq,NativeFlags,Digitals0,ExtendedFlags0 " +
                    "FROM MeasurementPacket " +
                    "WHERE ReportedTicks >= @start AND ReportedTicks <= @stop";
                if (fps < 0)
                {
                    // A negative fps gives a stride in seconds. For example, fps -5 gives an
                    // interval of 5 × 10,000,000 = 50,000,000 ticks, so packets at start, start +
                    // 5 s and so on are kept. Because the filter is measured from @start, a start
                    // off the grid picks up ticks at that same offset.
                    var interval = -fps * TimeSpan.TicksPerSecond;
                    cmdText += $" AND ((ReportedTicks - @start) % {interval}) = 0 ";
                }
                // The GPS filter is added after the stride filter and before ORDER BY, so that
                // ORDER BY stays the last clause.
                if (validGpsOnly)
                    cmdText += " AND GpsStatus IN (7, 15)";
                cmdText += " ORDER BY ReportedTicks";

                // Sessions are selected using the unmodified range.
                var sessions = _measPartitionHelper.GetSessionsForRange(pmuId, timeRange, true);
                foreach (var session in sessions)
                {
                    var conn = ((MySqlConnection)session.NhSession.Connection);
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = cmdText;
                        cmd.Parameters.AddWithValue("start", start);
                        cmd.Parameters.AddWithValue("stop", stop);
                        cmd.CommandTimeout = 1200;
                        cmd.CommandType = CommandType.Text;
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // The 26 ordinals here follow the SELECT list. NativeFlags is read
                                // as Int32 and the flag words as Int64, and these must match the
                                // column types.
                                yield return new SimplePhasor()
                                {
                                    ReportedTicks = reader.GetInt64(0),
                                    MessageCounter = reader.GetInt64(1),
                                    QualityInfo = reader.GetInt64(2),
                                    TimeReceived = reader.GetInt64(3),
                                    GpsStatus = (GpsStatus)reader.GetInt32(4),
                                    Status = (PacketStatus)reader.GetInt64(5),

                                    U1imag = reader.GetFloat(6),
                                    U2imag = reader.GetFloat(7),
                                    U3imag = reader.GetFloat(8),
                                    UNimag = reader.GetFloat(9),

                                    U1real = reader.GetFloat(10),
                                    U2real = reader.GetFloat(11),
                                    U3real = reader.GetFloat(12),
                                    UNreal = reader.GetFloat(13),

                                    I1imag = reader.GetFloat(14),
                                    I2imag = reader.GetFloat(15),
                                    I3imag = reader.GetFloat(16),
                                    INimag = reader.GetFloat(17),

                                    I1real = reader.GetFloat(18),
                                    I2real = reader.GetFloat(19),
                                    I3real = reader.GetFloat(20),
                                    INreal = reader.GetFloat(21),

                                    Freq = reader.GetFloat(22),
                                    NativeFlags = reader.GetInt32(23),

                                    PmuId = pmuId,

                                    Digitals0 = reader.GetInt64(24),
                                    ExtendedFlags0 = reader.GetInt64(25)
                                };
                            }
                        }
                    }
                }
            }
            else
            {
                // The upper bound becomes exclusive and is moved one second later. For a range
                // ending at T, frames with T ≤ tick < T + 1 s are also returned. Sessions are
                // still chosen from the original timeRange.
                stop += TimeSpan.TicksPerSecond; // da se zadnji paket (koji stane sa manjim brojem) i dalje dohvati

                // sql fetching phasors
                var cmdText =
                    @"SELECT 
	                pm.ReportedTicks,MessageCounter,QualityInfo,TimeReceived,GpsStatus,Status,
                    pm.U1imag,pm.U2imag,pm.U3imag,pm.UNimag,pm.U1real,pm.U2real,pm.U3real,pm.UNreal,
                    pm.I1imag,pm.I2imag,pm.I3imag,pm.INimag,pm.I1real,pm.I2real,pm.I3real,pm.INreal,
                    pm.Freq,pm.NativeFlags,pm.Digitals0,pm.ExtendedFlags0 
                    FROM PhasorMeasurement pm
	                    INNER JOIN MeasurementPacket mp ON mp.ReportedTicks = pm.ParentPacket_id
                    WHERE pm.ReportedTicks >= @start AND pm.ReportedTicks < @stop";
                // At 50 or 60 fps every frame is kept, so no TicksOffset filter is added. At any
                // other rate, including 1, only the computed offsets are kept; at 1 fps that is
                // only offset 0.
                if (fps != 50 && fps != 60)
                {
                    // For example, fps 25 gives "0,400000,800000,...,9600000", which is 25 offsets
                    // spaced 40 ms apart within each second.
                    var tickOffsets = string.Join(",", GetTicksOffsets(fps));
                    cmdText += $" AND TicksOffset IN ({tickOffsets})";
                }
                if (validGpsOnly)
                    cmdText += " AND GpsStatus IN (7, 15)";
                // Rows with bit 61 of ExtendedFlags0 set are always rejected, and bit 60 is
                // rejected as well when only valid GPS is requested. The mask is either
                // 2305843009213693952 or 3458764513820540928.
                long rejectMask = 1L << 61;
                if (validGpsOnly)
                    rejectMask |= 1L << 60;
                // The cast to signed keeps the literal in the same signed 64-bit domain as the
                // column, for MySQL's bitwise AND.
                cmdText += $" AND (pm.ExtendedFlags0 & cast({rejectMask} AS signed)) = 0";
                cmdText += " ORDER BY ReportedTicks";

                // A fresh command and reader are opened for each session and disposed when that
                // session's rows are exhausted or the enumerator is disposed.
                var sessions = _measPartitionHelper.GetSessionsForRange(pmuId, timeRange, true);
                foreach (var session in sessions)
                {
                    var conn = ((MySqlConnection)session.NhSession.Connection);
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = cmdText;
                        cmd.Parameters.AddWithValue("start", start);
                        cmd.Parameters.AddWithValue("stop", stop);
                        cmd.CommandTimeout = 1200;
                        cmd.CommandType = CommandType.Text;
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                yield return new SimplePhasor()
                                {
                                    ReportedTicks = reader.GetInt64(0),
                                    MessageCounter = reader.GetInt64(1),
                                    QualityInfo = reader.GetInt64(2),
                                    TimeReceived = reader.GetInt64(3),
                                    GpsStatus = (GpsStatus)reader.GetInt32(4),
                                    Status = (PacketStatus)reader.GetInt64(5),

                                    U1imag = reader.GetFloat(6),
                                    U2imag = reader.GetFloat(7),
                                    U3imag = reader.GetFloat(8),
                                    UNimag = reader.GetFloat(9),

                                    U1real = reader.GetFloat(10),
                                    U2real = reader.GetFloat(11),
                                    U3real = reader.GetFloat(12),
                                    UNreal = reader.GetFloat(13),

                                    I1imag = reader.GetFloat(14),
                                    I2imag = reader.GetFloat(15),
                                    I3imag = reader.GetFloat(16),
                                    INimag = reader.GetFloat(17),

                                    I1real = reader.GetFloat(18),
                                    I2real = reader.GetFloat(19),
                                    I3real = reader.GetFloat(20),
                                    INreal = reader.GetFloat(21),

                                    Freq = reader.GetFloat(22),
                                    NativeFlags = reader.GetInt32(23),

                                    PmuId = pmuId,

                                    Digitals0 = reader.GetInt64(24),
                                    ExtendedFlags0 = reader.GetInt64(25)
                                };
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// LINQ counterpart of GetPhasorsInternal, limited to valid GPS. 50 and 60 fps read every
        /// frame, other rates above 1 filter by frame offset, and 1, 0 or a negative fps read whole
        /// packets. The checks are ordered so that 50 and 60 are matched before the general fps
        /// &gt; 1 case.
        /// </summary>
        private IEnumerable<SimplePhasor> GetValidGpsPhasorsInternal(IEnumerable<int> pmuIds, Range<long> timeRange, int fps)
        {
            var start = timeRange.Start;
            var stop = timeRange.End;
            if (fps == 50 || fps == 60)
            {
                // As in the SQL reader, frames up to one second past the end are included, because
                // the upper bound is exclusive.
                stop += TimeSpan.TicksPerSecond; // da se zadnji paket (koji stane sa manjim brojem) i dalje dohvati
                return GetSortedPhasorsThroughWhereClause(pmuIds, timeRange, true, query => query
                    .Where(p => (p.ParentPacket.GpsStatus == GpsStatus.Gps3d || p.ParentPacket.GpsStatus == GpsStatus.Gps3dDifferential) && p.ReportedTicks >= start && p.ReportedTicks < stop)
                    .OrderBy(p => p.ReportedTicks));
            }
            else if (fps > 1)
            {
                stop += TimeSpan.TicksPerSecond; // da se zadnji paket (koji stane sa manjim brojem) i dalje dohvati
                // Materialised to a list so that Contains in the query expression works against a
                // fixed set of values.
                var tickOffsets = GetTicksOffsets(fps).ToList();
                return GetSortedPhasorsThroughWhereClause(pmuIds, timeRange, true, query => query
                    .Where(p => (p.ParentPacket.GpsStatus == GpsStatus.Gps3d || p.ParentPacket.GpsStatus == GpsStatus.Gps3dDifferential) && p.ReportedTicks >= start && p.ReportedTicks < stop && tickOffsets.Contains(p.TicksOffset))
                    .OrderBy(p => p.ReportedTicks));
            }
            else if (fps == 1 || fps == 0)
            {
                // For 0 and 1 fps, whole-packet rows are used with both bounds inclusive and no
                // extension of the stop tick.
                return GetSorted1fpsPhasorsThroughWhereClause(pmuIds, timeRange, true, query => query
                    .Where(p => (p.GpsStatus == GpsStatus.Gps3d || p.GpsStatus == GpsStatus.Gps3dDifferential) && p.ReportedTicks >= start && p.ReportedTicks <= stop)
                    .OrderBy(p => p.ReportedTicks));
            }
            else
            {
                // A negative fps is a stride in seconds. For example, fps -2 gives 20,000,000
                // ticks, and only packets whose distance from start is a whole multiple of that
                // are kept.
                var ticksStep = -fps * TimeSpan.TicksPerSecond;
                return GetSorted1fpsPhasorsThroughWhereClause(pmuIds, timeRange, true, query => query
                    .Where(p => (p.GpsStatus == GpsStatus.Gps3d || p.GpsStatus == GpsStatus.Gps3dDifferential) && p.ReportedTicks >= start && p.ReportedTicks <= stop && ((p.ReportedTicks - start) % ticksStep) == 0)
                    .OrderBy(p => p.ReportedTicks));
            }
        }

        /// <summary>
        /// Get array of ticks offsets
        /// </summary>
        /// <param name="resolution">Frames per second</param>
        private IEnumerable<int> GetTicksOffsets(int resolution)
        {
            // Offsets are computed in long and then truncated. For example, resolution 3 gives 0,
            // 3333333 and 6666666. A resolution of 0 or less yields no offsets.
            for (int frame = 0; frame < resolution; frame++)
                yield return (int)(frame * TimeSpan.TicksPerSecond / resolution);
        }
        #endregion

        #region ValidGpsPackets
        /// <summary>
        /// Valid-GPS packets for the given devices, with both bounds inclusive and ordered by
        /// ReportedTicks. true is passed as the third argument, which GetPackets passes when
        /// includePhasors is false.
        /// </summary>
        public IEnumerable<MeasurementPacket> GetValidGpsPackets(IEnumerable<int> pmuIds, Range<long> timeRange)
        {
            var start = timeRange.Start;
            var stop = timeRange.End;
            return GetSortedPacketsThroughWhereClause(pmuIds, timeRange, true, query => query
                .Where(p => (p.GpsStatus == GpsStatus.Gps3d || p.GpsStatus == GpsStatus.Gps3dDifferential) && p.ReportedTicks >= start && p.ReportedTicks <= stop)
                .OrderBy(p => p.ReportedTicks));
        }
        #endregion

        #endregion
    }
}
