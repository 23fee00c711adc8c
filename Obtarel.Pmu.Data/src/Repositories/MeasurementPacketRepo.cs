/*
 * Reads measurement packets, and phasor rows flattened into SimplePhasor, from storage split into
 * partitions chosen by device id and reported time. A query first asks the partition helper for
 * the sessions that cover a device and tick range. It then reads each session inside its own read
 * transaction and streams the results, so nothing runs until the caller enumerates. Per-device
 * sequences are chained partition by partition. Several devices are combined through the Merge
 * extension, which compares ReportedTicks. The packet-writing side reports to subscribers through
 * the BatchUpdateFinished event.
 */
#region

using Obtarel.Data.NHibernate;
using Obtarel.Extensions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Obtarel.Collections;
using Obtarel.Pmu.Data.Partitioning;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

#endregion

namespace Obtarel.Pmu.Data.Repositories
{

    internal partial class MeasurementPacketRepo : BaseRepo<MeasurementPacket>, IMeasurementPacketRepo
    {
        #region Implementation of IMeasurementPacketRepo

        /// <summary>
        /// The event starts with an empty delegate, so raising it with no subscribers does not
        /// throw and needs no null check.
        /// </summary>
        public event Action<ILoggerInfo<MeasurementPacket>> BatchUpdateFinished = delegate { };

        #endregion

        #region Fields

        /// <summary>
        /// Resolves partitions for counter data. It is built in the constructor and not read by any
        /// method here.
        /// </summary>
        private readonly CounterPartitionRepoHelper _counterPartitionHelper;
        /// <summary>
        /// Resolves measurement partitions and their cached sessions. Every read path here gets its
        /// sessions through this helper.
        /// </summary>
        private readonly PartitionRepoHelper _measPartitionHelper;

        #endregion
        #region Ctor

        public MeasurementPacketRepo(
            NhSessionWrapper nhRepo, IMeasPartitionManager measPartMgr,
            ICounterPartitionManager counterPartMgr) :
            base(nhRepo)
        {
            // The filter passed here returns false for any partition whose metadata has the
            // IsCacheOnly flag set.
            _measPartitionHelper = new PartitionRepoHelper(
                nhRepo, measPartMgr, p => !p.GetMetaBool( DbMetaKey.IsCacheOnly ));

            _counterPartitionHelper = new CounterPartitionRepoHelper(nhRepo, counterPartMgr);

        }

        #endregion

        #region Private Helper Methods

        /// <summary>
        /// Locates the partition from the packet's device id and ReportedTimeUtc ticks, then
        /// returns the cached session for it.
        /// </summary>
        private IRepositorySession FindSessionForPacket(MeasurementPacket item)
        {
            var partition = _measPartitionHelper.GetPartition( item.DeviceId, item.ReportedTimeUtc.Ticks );
            return _measPartitionHelper.GetCachedSession( partition );
        }

        /// <summary>
        /// Same as FindSessionForPacket except that it passes true as the third argument to
        /// GetPartition.
        /// </summary>
        private IRepositorySession GetOrCreateSessionForPacket(MeasurementPacket item)
        {
            var partition = _measPartitionHelper.GetPartition( item.DeviceId, item.ReportedTimeUtc.Ticks, true );
            return _measPartitionHelper.GetCachedSession( partition );
        }

        /// <summary>
        /// Uses ReadIsolationLevel so callers do not have to pick an isolation level.
        /// </summary>
        private IEnumerable<MeasurementPacket> GetWithinTransaction(IRepositorySession session, Func<IRepositorySession, IEnumerable<MeasurementPacket>> getItems)
        {
            return GetWithinTransaction( session, getItems, ReadIsolationLevel );
        }

        /// <summary>
        /// This is an iterator, so the transaction opens only when enumeration starts, not when the
        /// method is called. Commit runs only after the last item has been yielded. If the caller
        /// stops early or an exception escapes, the using block disposes the transaction without
        /// committing.
        /// </summary>
        private IEnumerable<MeasurementPacket> GetWithinTransaction(IRepositorySession session, Func<IRepositorySession, IEnumerable<MeasurementPacket>> getItems, IsolationLevel isolationLevel)
        {
            using (var transact = session.NhSession.BeginTransaction(isolationLevel))
            {
                foreach (var item in getItems( session ))
                    yield return item;

                transact.Commit();
            }
        }

        /// <summary>
        /// Builds the query as selectClause(whereClause(all packets)). The query is sent only when
        /// the foreach enumerates it, which happens inside the open transaction, so the projection
        /// runs under ReadIsolationLevel.
        /// </summary>
        private IEnumerable<T> GetProjectedWithinTransaction<T>(
            IRepositorySession session, Func<IQueryable<MeasurementPacket>, IQueryable<MeasurementPacket>> whereClause, Func<IQueryable<MeasurementPacket>, IQueryable<T>> selectClause)
        {
            using( var transact = session.NhSession.BeginTransaction( ReadIsolationLevel ) )
            {
                foreach( var item in selectClause(whereClause(session.Query<MeasurementPacket>())) )
                    yield return item;

                transact.Commit();
            }
        }


        /// <summary>
        /// Projects each PhasorMeasurement together with its parent packet's device id, status,
        /// receive time, counter and quality info into one flat SimplePhasor. A null Digitals0 or
        /// ExtendedFlags0 becomes 0.
        /// </summary>
        private IEnumerable<SimplePhasor> GetPhasorsWithinTransaction(IRepositorySession session, Func<IQueryable<PhasorMeasurement>, IQueryable<PhasorMeasurement>> whereClause) {
            using( var transact = session.NhSession.BeginTransaction( ReadIsolationLevel ) )
            {
                foreach( var item in whereClause( session.Query<PhasorMeasurement>() ).Select( p => new SimplePhasor
                {
                    PmuId = p.ParentPacket.DeviceId,
                    GpsStatus = p.ParentPacket.GpsStatus,
                    Status = p.ParentPacket.Status,
                    Freq = p.Freq,
                    U1real = p.U1real,
                    U1imag = p.U1imag,
                    U2real = p.U2real,
                    U2imag = p.U2imag,
                    U3real = p.U3real,
                    U3imag = p.U3imag,
                    UNimag = p.UNimag,
                    UNreal = p.UNreal,
                    I1real = p.I1real,
                    I1imag = p.I1imag,
                    I2real = p.I2real,
                    I2imag = p.I2imag,
                    I3real = p.I3real,
                    I3imag = p.I3imag,
                    INimag = p.INimag,
                    INreal = p.INreal,
                    NativeFlags = p.NativeFlags,
                    ReportedTicks = p.ReportedTicks,
                    TimeReceived = p.ParentPacket.TimeReceived,
                    MessageCounter = p.ParentPacket.MessageCounter,
                    QualityInfo = p.ParentPacket.QualityInfo,
                    Digitals0 = p.Digitals0 ?? 0,
                    ExtendedFlags0 = p.ExtendedFlags0 ?? 0

                }) )
                    yield return item;

                transact.Commit();
            }
        }
        /// <summary>
        /// Overload that takes a query filter rather than a session delegate, and uses
        /// ReadIsolationLevel.
        /// </summary>
        private IEnumerable<MeasurementPacket> GetWithinTransaction(
            IRepositorySession session, Func<IQueryable<MeasurementPacket>, IQueryable<MeasurementPacket>> whereClause) {
            return GetWithinTransaction( session, whereClause, ReadIsolationLevel );
        }

        /// <summary>
        /// The filter is applied to session.Query and enumerated inside the transaction. The same
        /// lazy-commit rules apply as in the delegate overload.
        /// </summary>
        private IEnumerable<MeasurementPacket> GetWithinTransaction(
            IRepositorySession session, Func<IQueryable<MeasurementPacket>, IQueryable<MeasurementPacket>> whereClause, IsolationLevel isolationLevel)
        {
            using (var transact = session.NhSession.BeginTransaction(isolationLevel))
            {
                foreach (var item in whereClause( session.Query<MeasurementPacket>() ))
                    yield return item;

                transact.Commit();
            }
        }

        /// <summary>
        /// Builds the partition key for one device and tick value, passes false as the third
        /// argument, and applies the stateless flag. No transaction is opened here. If no cached
        /// session exists, an empty queryable is returned, so callers can still chain Where or
        /// OrderBy without a null check.
        /// </summary>
        private IQueryable<MeasurementPacket> GetFromSinglePartition(int pmuId, long ticks, bool stateless)
        {
            var key = _measPartitionHelper
                .PartitionManager
                .KeyManager
                .GetKey( pmuId, ticks, false )
                .Stateless( stateless );

            var session = SessionWrapper
                .GetCachedSessionForPartition( key, _measPartitionHelper.PartitionManager );

            return session != null ? session.Query<MeasurementPacket>() : Enumerable.Empty<MeasurementPacket>().AsQueryable();
        }
        /// <summary>
        /// Chains the results of each session returned for the range, in the order the helper
        /// returns them. Because SelectMany finishes one inner iterator before starting the next,
        /// each partition's transaction commits before the next one opens.
        /// </summary>
        private IEnumerable<MeasurementPacket> GetFromMultiplePartitions(
            int pmuId, Range<long> timeRange, bool stateless,
            Func<IRepositorySession, IEnumerable<MeasurementPacket>> getItems) {
            return _measPartitionHelper
                .GetSessionsForRange( pmuId, timeRange, stateless )
                .Select(session => GetWithinTransaction(session, getItems))
                .SelectMany(q => q);
        }

        /// <summary>
        /// Query-filter form of the chaining above, with the same one-transaction-at-a-time
        /// behavior.
        /// </summary>
        private IEnumerable<MeasurementPacket> GetFromMultiplePartitions(
            int pmuId, Range<long> timeRange, bool stateless,
            Func<IQueryable<MeasurementPacket>, IQueryable<MeasurementPacket>> whereClause)
        {
            return _measPartitionHelper
                .GetSessionsForRange( pmuId, timeRange, stateless )
                .Select( session => GetWithinTransaction( session, whereClause ) )
                .SelectMany( q => q );
        }
        /// <summary>
        /// Phasor form: each session is read through GetPhasorsWithinTransaction and the sequences
        /// are chained in session order.
        /// </summary>
        private IEnumerable<SimplePhasor> GetPhasorsFromMultiplePartitions(
            int pmuId, Range<long> timeRange, bool stateless, Func<IQueryable<PhasorMeasurement>, IQueryable<PhasorMeasurement>> whereClause)
        {
            return _measPartitionHelper
                .GetSessionsForRange( pmuId, timeRange, stateless )
                .Select( session => GetPhasorsWithinTransaction( session, whereClause ) )
                .SelectMany( q => q );
        }

        /// <summary>
        /// Walks the sessions in ascending order and stops at the first one that yields a result.
        /// Each session is filtered to the inclusive range Start to End, then by whereClause, then
        /// ordered by ReticksportedTicks before selectClause. For example, with range 100–200
        /// spanning partitions A and B, if A has no match in that range, the earliest match in B is
        /// returned. No explicit transaction is opened.
        /// </summary>
        private T FindFirstOrDefault<T>(
            int pmuId, Range<long> timeRange, bool stateless,
            Func<IQueryable<MeasurementPacket>, IQueryable<MeasurementPacket>> whereClause,
            Func<IQueryable<MeasurementPacket>, IQueryable<T>> selectClause)
        {
            var from = timeRange.Start;
            var to = timeRange.End;

            foreach (var session in _measPartitionHelper.GetSessionsForRange(pmuId, timeRange, stateless))            
            {
                var item = selectClause( whereClause( session.Query<MeasurementPacket>().Where( p => p.ReportedTicks >= from && p.ReportedTicks <= to ) )
                    .OrderBy( p => p.ReportedTicks ) )
                    .FirstOrDefault();

                if( item != null )
                    return item;
            }
            return default(T);
        }

        /// <summary>
        /// Mirror of FindFirstOrDefault. It walks the sessions newest first and orders each one by
        /// ReportedTicks descending, so the first non-null hit is the latest match in the range.
        /// </summary>
        private T FindLastOrDefault<T>(
            int pmuId, Range<long> timeRange, bool stateless,
            Func<IQueryable<MeasurementPacket>, IQueryable<MeasurementPacket>> whereClause,
            Func<IQueryable<MeasurementPacket>, IQueryable<T>> selectClause) {
            var from = timeRange.Start;
            var to = timeRange.End;

            foreach( var session in _measPartitionHelper.GetSessionsForRangeDescending(pmuId, timeRange, stateless) )
            {
                var item = selectClause( whereClause( session.Query<MeasurementPacket>().Where( p => p.ReportedTicks >= from && p.ReportedTicks <= to ) )
                    .OrderByDescending( p => p.ReportedTicks ) )
                    .FirstOrDefault();

                if( item != null )
                    return item;
            }
            return default(T);
        }

        /// <summary>
        /// An empty id list returns an empty sequence at once. A single id skips Merge and returns
        /// that device's chained partitions directly. Two or more ids are each read across their
        /// partitions and combined by Merge, comparing ReportedTicks.
        /// </summary>
        private IEnumerable<SimplePhasor> GetSortedPhasorsThroughWhereClause(
            IEnumerable<int> pmuIds, Range<long> timeRange,
            bool stateless, Func<IQueryable<PhasorMeasurement>, IQueryable<PhasorMeasurement>> whereClause)
        {
            var list = pmuIds.ToList();

            if( list.Count == 0 )
                return Enumerable.Empty<SimplePhasor>();

            if( list.Count == 1 )
                return GetPhasorsFromMultiplePartitions( list[0], timeRange, stateless, whereClause );

            return pmuIds.Select( id => GetPhasorsFromMultiplePartitions( id, timeRange, stateless, whereClause ) )
               .Merge( ( a, b ) => a.ReportedTicks <= b.ReportedTicks );

        }


        /// <summary>
        /// Reads packets, not phasor rows, and projects only Phasors[0] of each packet, so each
        /// packet gives exactly one SimplePhasor. The session lookups here pass true for stateless.
        /// The empty, single and multiple-id cases follow the same shape as
        /// GetSortedPhasorsThroughWhereClause.
        /// </summary>
        private IEnumerable<SimplePhasor> GetSorted1fpsPhasorsThroughWhereClause(
            IEnumerable<int> pmuIds, Range<long> timeRange,
            bool stateless, Func<IQueryable<MeasurementPacket>, IQueryable<MeasurementPacket>> whereClause)
        {
            var list = pmuIds.ToList();

            if( list.Count == 0 )
                return Enumerable.Empty<SimplePhasor>();

            if( list.Count == 1 )
                return _measPartitionHelper
                    .GetSessionsForRange( list[0], timeRange, true )
                    .Select( session => GetProjectedWithinTransaction( session, whereClause, p => p.Select( h => new SimplePhasor
                    {
                        PmuId = h.DeviceId,
                        GpsStatus = h.GpsStatus,
                        Status = h.Status,
                        Freq = h.Phasors[0].Freq,
                        U1real = h.Phasors[0].U1real,
                        U1imag = h.Phasors[0].U1imag,
                        U2real = h.Phasors[0].U2real,
                        U2imag = h.Phasors[0].U2imag,
                        U3real = h.Phasors[0].U3real,
                        U3imag = h.Phasors[0].U3imag,
                        UNimag = h.Phasors[0].UNimag,
                        UNreal = h.Phasors[0].UNreal,
                        I1real = h.Phasors[0].I1real,
                        I1imag = h.Phasors[0].I1imag,
                        I2real = h.Phasors[0].I2real,
                        I2imag = h.Phasors[0].I2imag,
                        I3real = h.Phasors[0].I3real,
                        I3imag = h.Phasors[0].I3imag,
                        INimag = h.Phasors[0].INimag,
                        INreal = h.Phasors[0].INreal,
                        TimeReceived = h.TimeReceived,
                        ReportedTicks = h.ReportedTicks,
                        MessageCounter = h.MessageCounter,
                        NativeFlags = h.Phasors[0].NativeFlags,
                        QualityInfo = h.QualityInfo,
                        Digitals0 = h.Phasors[0].Digitals0 ?? 0,
                        ExtendedFlags0 = h.Phasors[0].ExtendedFlags0 ?? 0
                    } ) )  )
                    .SelectMany( s => s );

            // With two or more devices, each device's partition sequences are chained and then
            // combined by Merge on ReportedTicks.
            return list
                .Select( pmu => _measPartitionHelper
                    .GetSessionsForRange( pmu, timeRange, true )
                    .Select( session => GetProjectedWithinTransaction(session, whereClause, p => p.Select( h => new SimplePhasor
                    {
                        PmuId = h.DeviceId,
                        GpsStatus = h.GpsStatus,
                        Status = h.Status,
                        Freq = h.Phasors[0].Freq,
                        U1real = h.Phasors[0].U1real,
                        U1imag = h.Phasors[0].U1imag,
                        U2real = h.Phasors[0].U2real,
                        U2imag = h.Phasors[0].U2imag,
                        U3real = h.Phasors[0].U3real,
                        U3imag = h.Phasors[0].U3imag,
                        UNimag = h.Phasors[0].UNimag,
                        UNreal = h.Phasors[0].UNreal,
                        I1real = h.Phasors[0].I1real,
                        I1imag = h.Phasors[0].I1imag,
                        I2real = h.Phasors[0].I2real,
                        I2imag = h.Phasors[0].I2imag,
                        I3real = h.Phasors[0].I3real,
                        I3imag = h.Phasors[0].I3imag,
                        INimag = h.Phasors[0].INimag,
                        INreal = h.Phasors[0].INreal,
                        TimeReceived = h.TimeReceived,
                        ReportedTicks = h.ReportedTicks,
                        MessageCounter = h.MessageCounter,
                        NativeFlags = h.Phasors[0].NativeFlags,
                        QualityInfo = h.QualityInfo,
                        Digitals0 = h.Phasors[0].Digitals0 ?? 0,
                        ExtendedFlags0 = h.Phasors[0].ExtendedFlags0 ?? 0
                    } ) )  )
                    .SelectMany( s => s ) )
                .Merge( ( a, b ) => a.ReportedTicks <= b.ReportedTicks );

        }




        /// <summary>
        /// Session-delegate form for packets: empty input returns empty, one id is returned without
        /// Merge, and several ids are merged on ReportedTicks.
        /// </summary>
        private IEnumerable<MeasurementPacket> GetSortedPacketsThroughWhereClause(
            IEnumerable<int> pmuIds, Range<long> timeRange,
            bool stateless, Func<IRepositorySession, IEnumerable<MeasurementPacket>> getItems)
        {
            var list = pmuIds.ToList();

            if( list.Count == 0 )
                return Enumerable.Empty<MeasurementPacket>();

            if( list.Count == 1 )
                return GetFromMultiplePartitions( list[0], timeRange, stateless, getItems );

            return pmuIds.Select( id => GetFromMultiplePartitions( id, timeRange, stateless, getItems ) )
               .Merge( ( a, b ) => a.ReportedTicks <= b.ReportedTicks );
        }

        /// <summary>
        /// Query-filter form of the same empty, single and merged cases.
        /// </summary>
        private IEnumerable<MeasurementPacket> GetSortedPacketsThroughWhereClause(
            IEnumerable<int> pmuIds, Range<long> timeRange,
            bool stateless,
            Func<IQueryable<MeasurementPacket>, IQueryable<MeasurementPacket>> whereClause) {

            var list = pmuIds.ToList();

            if( list.Count == 0 )
                return Enumerable.Empty<MeasurementPacket>();

            if( list.Count == 1 )
                return GetFromMultiplePartitions( list[0], timeRange, stateless, whereClause );

            return pmuIds.Select( id => GetFromMultiplePartitions( id, timeRange, stateless, whereClause ) )
               .Merge( ( a, b ) => a.ReportedTicks <= b.ReportedTicks );

        }


        /// <summary>
        /// Unlike the methods above, this has no shortcut for zero or one id and always goes
        /// through Merge.
        /// </summary>
        private IEnumerable<MeasurementPacket> GetSortedPacketsUsingDelegate(
            IEnumerable<int> pmuIds, Range<long> timeRange,
            bool stateless, Func<IRepositorySession, IEnumerable<MeasurementPacket>> getItems)
        {
            return pmuIds
               .Select( id => GetFromMultiplePartitions( id, timeRange, stateless, getItems ) )
               .Merge( ( a, b ) => a.ReportedTicks <= b.ReportedTicks );
        }

        /// <summary>
        /// Collapses runs of adjacent packets with equal ReportedTicks into one, keeping the higher
        /// Resolution. Only neighbours are compared, so duplicates must already be adjacent.
        /// Walking backward keeps earlier indices valid after RemoveAt. Trace: [a(t10,r3),
        /// b(t10,r1), c(t10,r2)]. At i=2, r2&gt;r1, so c replaces b and slot 2 is removed. At i=1,
        /// r2 is not greater than r3, so slot 1 is removed, leaving [a]. With equal resolution, the
        /// earlier packet is kept.
        /// </summary>
        private List<MeasurementPacket> RemoveLowerResolutionDuplicates(IEnumerable<MeasurementPacket> packets)
        {
            var list = packets.ToList();

            if (list.Count <= 1)
                return list;

            for (var i = list.Count - 1; i >= 1; i--)
            {
                if( list[i].ReportedTicks == list[ i - 1 ].ReportedTicks )
                {
                    if( list[i].Resolution > list[ i - 1 ].Resolution )
                        list[i - 1] = list[i];

                    list.RemoveAt(i);
                }
            }

            return list;
        }

        /// <summary>
        /// Comparison that orders by DeviceId and then by ReportedTicks. The ticks are compared
        /// rather than subtracted, because a long difference cannot be returned as an int result.
        /// </summary>
        private int SortByDeviceThenTime(MeasurementPacket a, MeasurementPacket b)
        {
            var id = a.DeviceId - b.DeviceId;
            if (id != 0)
                return id;

            if (a.ReportedTicks < b.ReportedTicks)
                return -1;
            if (b.ReportedTicks < a.ReportedTicks)
                return 1;

            return 0;
        }

        /// <summary>
        /// Streams every packet from every existing partition. Partitions without a cached session
        /// are skipped, and no explicit transaction is opened.
        /// </summary>
        private IEnumerable<MeasurementPacket> GetPacketsForAllDevices()
        {
            foreach (var partition in _measPartitionHelper.GetExistingPartitions())
            {
                var session = _measPartitionHelper.GetCachedSession( partition );

                if (session == null)
                    continue;

                foreach (var item in session.FindAll<MeasurementPacket>())
                {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// Returns packets from all devices whose ReportedTicks equals the given value exactly.
        /// Each session returned for that time is read in its own read transaction, one after
        /// another.
        /// </summary>
        public IEnumerable<MeasurementPacket> GetPacketsForAllDevices(long reportedTicks)
        {
            foreach (var session in _measPartitionHelper.GetSessionsForTime(reportedTicks, false, null))
            {
                foreach (var item in GetWithinTransaction(session, q => q.Where(p => p.ReportedTicks == reportedTicks)))
                {
                    yield return item;
                }
            }
        }
        #endregion
    }
}
