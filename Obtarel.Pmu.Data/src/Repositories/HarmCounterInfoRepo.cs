/*
 * Stores and reads harmonic counter records, each PMU's rows living in their own partition whose
 * session comes from the session wrapper together with the partition manager. Writes group items
 * by PmuId so each batch goes to one partition session. Reads return an empty or neutral result
 * when no partition session exists. The generic repository members are not supported and throw.
 * GetMissingRanges scans the stored counters in order and turns the gaps between them, plus any
 * gap before the first stored counter, into a list of missing counter ranges.
 */
using System;
using System.Collections.Generic;
using System.Data;
using MySqlConnector;
using System.Linq;
using System.Linq.Expressions;
using Obtarel.Collections;
using Obtarel.Data.NHibernate;
using Obtarel.Diagnostics;
using Obtarel.Extensions;
using Obtarel.Pmu.Data.Partitioning;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using log4net;
using NHibernate;
using Profiler = Obtarel.Diagnostics.Profiler;


namespace Obtarel.Pmu.Data.Repositories
{
    internal class HarmCounterInfoRepo : IHarmCounterInfoRepo
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(HarmCounterInfoRepo));
        private static readonly IProfiler Profile = Profiler.GetProfiler(typeof(HarmCounterInfoRepo));
        /// <summary>
        /// Used with _partitionManager on every call to resolve the session for a PMU's partition,
        /// so both must be set for any method that reaches storage.
        /// </summary>
        private readonly NhSessionWrapper _sessionWrapper;
        private readonly ICounterPartitionManager _partitionManager;
        public HarmCounterInfoRepo(NhSessionWrapper sessWrapper, ICounterPartitionManager partManager)
        {
            _sessionWrapper = sessWrapper;
            _partitionManager = partManager;
        }

        public HarmCounterInfo Find(object id)
        {
            throw new NotImplementedException("Find");
        }

        public ResultPage<HarmCounterInfo> GetPage(int start, int count)
        {
            throw new NotImplementedException("GetPage");
        }

        public ResultPage<HarmCounterInfo> GetPageSorted(int start, int count, string property, bool descending = false)
        {
            throw new NotImplementedException("GetPageSorted");
        }

        public HarmCounterInfo FirstOrDefault()
        {
            throw new NotImplementedException("FirstOrDefault");
        }

        public HarmCounterInfo LastOrDefault()
        {
            throw new NotImplementedException("LastOrDefault");
        }

        public IEnumerable<HarmCounterInfo> FindAll()
        {
            throw new NotImplementedException("FindAll");
        }

        public int Count()
        {
            throw new NotImplementedException("Count");
        }

        public IQueryable<HarmCounterInfo> Query()
        {
            throw new NotImplementedException("Query");
        }

        /// <summary>
        /// With no partition session the item is dropped silently, with no exception or log. Save,
        /// SaveOrUpdate, SaveMultiple and Delete all behave this way.
        /// </summary>
        public void Save(HarmCounterInfo item)
        {
           var session = _sessionWrapper.GetCachedSessionForPartition(new CounterPartitionKey(item.PmuId, true, false), _partitionManager);
            session?.Save(item);
        }


        public void SaveOrUpdate(HarmCounterInfo item)
        {
            var session = _sessionWrapper.GetCachedSessionForPartition(new CounterPartitionKey(item.PmuId, true, false), _partitionManager);
            session?.SaveOrUpdate(item);
        }

        /// <summary>
        /// Grouping by PmuId is needed because one session serves one partition, so a mixed batch
        /// is split and each group is saved through its own PMU's session.
        /// </summary>
        public void SaveMultiple(IEnumerable<HarmCounterInfo> items)
        {
            foreach (var pmuGroup in items.GroupBy(i => i.PmuId))
                SaveMultiple(pmuGroup.Key, pmuGroup);
        }

        public void SaveMultiple(int pmuId, IEnumerable<HarmCounterInfo> items)
        {
            var session = _sessionWrapper.GetCachedSessionForPartition(new CounterPartitionKey(pmuId, true, false), _partitionManager);
            session?.SaveMultiple(items);
        }

        /// <summary>
        /// When no session is found, falls back to SaveMultiple, which asks for the session again
        /// with the same key and so again finds none and drops the items.
        /// </summary>
        public void UpdateMultiple(int pmuId, IEnumerable<HarmCounterInfo> items)
        {
            var session = _sessionWrapper.GetCachedSessionForPartition(new CounterPartitionKey(pmuId, true, false), _partitionManager);
            if(session != null)
                session?.UpdateMultiple(items);
            else
                SaveMultiple(pmuId, items);
        }

        /// <summary>
        /// The lookup passes false as the second flag, while Save passes true; when this lookup
        /// finds no session, the fallback to Save asks for the partition again with that different
        /// key.
        /// </summary>
        public void Update(HarmCounterInfo item)
        {
            var session = _sessionWrapper.GetCachedSessionForPartition(new CounterPartitionKey(item.PmuId, false, false), _partitionManager);
            if (session != null)
                session.Update(item);
            else
                Save(item);
        }

        public void UpdateMultiple(IEnumerable<HarmCounterInfo> items)
        {
            foreach (var pmuGroup in items.GroupBy(i => i.PmuId))
                UpdateMultiple(pmuGroup.Key, pmuGroup);
        }

        public void Delete(HarmCounterInfo item)
        {
            var session = _sessionWrapper.GetCachedSessionForPartition(new CounterPartitionKey(item.PmuId, false, false), _partitionManager);
            session?.Delete(item);
        }

        /// <summary>
        /// Returns the row with the lowest Counter, or null when the partition or its rows are
        /// missing. PmuId on the result is set from the argument, so the caller gets back the id
        /// the partition was chosen by.
        /// </summary>
        public HarmCounterInfo FirstOrDefault(int pmuId)
        {
            var session = _sessionWrapper.GetCachedSessionForPartition(new CounterPartitionKey(pmuId, false, false), _partitionManager);
            if (session == null)
            {
                Log.Info("Partition does not exist");
                return null;
            }
            var result = session.Query<HarmCounterInfo>()
                .OrderBy(f => f.Counter).FirstOrDefault();
            if (result != null) result.PmuId = pmuId;
            return result;
        }

        public HarmCounterInfo LastOrDefault(int pmuId)
        {
            var session = _sessionWrapper.GetCachedSessionForPartition(new CounterPartitionKey(pmuId, false, false), _partitionManager);
            if (session == null)
            {
                Log.Info("Partition does not exist");
                return null;
            }
            var result = session.Query<HarmCounterInfo>()
                .OrderByDescending(f => f.Counter).FirstOrDefault();
            if (result != null) result.PmuId = pmuId;
            return result;
        }

        /// <summary>
        /// This is an iterator, so the session lookup, the log entry and the query run only when
        /// the caller starts enumerating. The reader stays open until enumeration ends or is
        /// disposed.
        /// </summary>
        public IEnumerable<HarmCounterInfo> FindAll(int pmuId)
        {
            var session = _sessionWrapper.GetCachedSessionForPartition(new CounterPartitionKey(pmuId, false, true), _partitionManager);
            if (session == null)
            {
                Log.Info("Partition does not exist");
                yield break;
            }
            // Reads over the session's raw MySQL connection with a plain command rather than the
            // query provider. Only the Counter column is read, so each yielded item carries just
            // Counter and the requested PmuId.
            var conn = session.NhSession.Connection as MySqlConnection;
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandTimeout = 1200;
                cmd.CommandText =
                    @"SELECT `Counter`
                    FROM HarmCounterInfo
                    ORDER BY Counter".RemoveDuplicateWhiteSpace();
                cmd.CommandType = CommandType.Text;

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        yield return new HarmCounterInfo
                        {
                            Counter = reader.GetInt32(0),
                            PmuId = pmuId,
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Returns 0 both when the partition is missing and when it holds no rows.
        /// </summary>
        public int Count(int pmuId)
        {
            var session = _sessionWrapper.GetCachedSessionForPartition(new CounterPartitionKey(pmuId, false, false), _partitionManager);
            if (session == null)
            {
                Log.Info("Partition does not exist");
                return 0;
            }

            return session.Query<HarmCounterInfo>().Count();
        }

        public bool ContainsCounter(int pmuId, uint counter)
        {
            var session = _sessionWrapper.GetCachedSessionForPartition(new CounterPartitionKey(pmuId, false, false), _partitionManager);
            if (session == null)
                return false;

            return session.Query<HarmCounterInfo>().Count(f => f.Counter == counter) > 0;
        }

        /// <summary>
        /// Yields counters from (max stored counter minus maxListLength) upward in ascending order.
        /// For example, with a maximum of 1500 and maxListLength 1000, start is 500, and a gap-free
        /// table yields 1001 items. When the maximum is at most maxListLength, start stays 0 and
        /// every row is returned. Being an iterator, nothing runs until enumeration begins.
        /// </summary>
        public IEnumerable<HarmCounterInfo> GetRecentHarmCounters(int pmuId, int maxListLength)
        {
            using (Profiler.Step("GetRecentHarmCounters"))
            {
                Log4NetExt.Info(Log, "Getting recent harm. counters for pmu ", pmuId.ToString());
                var session = _sessionWrapper.GetCachedSessionForPartition(new CounterPartitionKey(pmuId, false, true), _partitionManager);
                if (session == null)
                {
                    Log.Info("Partition does not exist");
                    yield break;
                }

                // The cast to int? makes Max return null on an empty table, and the method then
                // yields nothing.
                var maxCounter = session.Query<HarmCounterInfo>().Max(f => (int?)f.Counter);
                if (!maxCounter.HasValue)
                    yield break;
                var maxVal = maxCounter.Value;
                var start = 0;
                if (maxVal > maxListLength)
                    start = maxVal - maxListLength;
                long count = 0;
                foreach (var frame in session.Query<HarmCounterInfo>().OrderBy(f => f.Counter).Where(f => f.Counter >= start))
                {
                    yield return frame;
                    count++;
                }

                Log4NetExt.Info(Log, "Getting ", maxListLength.ToString(), " items ", "done (", count.ToString(), " items)");
            }

        }

        /// <summary>
        /// Kept mutable so the merge helpers can widen the first or last range in place through the
        /// list entry instead of replacing it.
        /// </summary>
        private class MutableTuple
        {
            public uint start;
            public uint end;
            public Range<uint> ToRange()
            {
                return new Range<uint>(start, end);
            }
        }

        /// <summary>
        /// Prepends a range, joining it to the current first range when that range begins right
        /// after range.End. Example: list [(10,20)] with range (5,9) becomes [(5,20)]; with range
        /// (5,8) the list becomes [(5,8),(10,20)].
        /// </summary>
        private static void MergeAtBeginning(List<MutableTuple> list, Range<uint> range)
        {
            if (list.Count > 0)
            {
                var firstElement = list[0];
                if (firstElement.start == range.End + 1)
                {
                    firstElement.start = range.Start;
                    return;
                }
            }
            list.Insert(0, new MutableTuple { start = range.Start, end = range.End });
        }

        /// <summary>
        /// Appends a range to a list kept in ascending order, extending the last range instead when
        /// it ends just before start. Example: last (5,6) with start 7, end 9 becomes (5,9). The
        /// uint addition wraps to 0 when the last end is uint.MaxValue.
        /// </summary>
        private static void MergeIntoSorted(List<MutableTuple> list, uint start, uint end)
        {
            var len = list.Count;
            if (len > 0)
            {
                var lastElement = list[len - 1];
                if (lastElement.end + 1 == start)
                {
                    lastElement.end = end;
                    return;
                }
            }
            list.Add(new MutableTuple() { start = start, end = end });
        }

        /// <summary>
        /// Single-counter form of the append: extends the last range by one when counter directly
        /// follows it, otherwise adds (counter,counter).
        /// </summary>
        private static void MergeIntoSorted(List<MutableTuple> list, uint counter)
        {
            var len = list.Count;
            if (len > 0)
            {
                var lastElement = list[len - 1];
                if (lastElement.end + 1 == counter)
                {
                    lastElement.end = counter;
                    return;
                }
            }
            list.Add(new MutableTuple() { start = counter, end = counter });
        }

        /// <summary>
        /// Returns null for three different cases: no partition, no stored counter inside
        /// [startCounter, endCounter], or any exception. An empty list means the stored counters
        /// between the first and last in the range are contiguous and none are missing before the
        /// first. Example: start 1, end 20, stored 5..8 and 12..15 gives min 5, max 15, gap (9,11),
        /// then front (1,4), so the result is [(1,4),(9,11)].
        /// </summary>
        public List<Range<uint>> GetMissingRanges(int pmuId, uint startCounter, uint endCounter, Func<bool> cancelCondition)
        {
            using (Profiler.Step("GetMissingRanges"))
            try
            {
                var session = _sessionWrapper.GetCachedSessionForPartition(new CounterPartitionKey(pmuId, false, true), _partitionManager);
                if (session == null)
                {
                    Log.Info("Partition does not exist");
                    return null;
                }
                Log.Info($"Requested: -> From: {startCounter} To: {endCounter}");
                // Both queries limit to the requested window, so min and max are the first and
                // last stored counters inside it, not in the whole table. If min is null, max is
                // null as well, so only min is checked.
                var minCounterInfo = Profile.ProfiledGet("get-minCounterInfo", () =>
                {
                    return session
                        .Query<HarmCounterInfo>()
                        .Where(f => f.Counter >= startCounter && f.Counter <= endCounter)
                        .OrderBy(f => f.Counter)
                        .FirstOrDefault();
                });

                var maxCounterInfo = Profile.ProfiledGet("get-maxCounterInfo", () =>
                {
                    return session
                        .Query<HarmCounterInfo>()
                        .Where(f => f.Counter >= startCounter && f.Counter <= endCounter)
                        .OrderByDescending(f => f.Counter)
                        .FirstOrDefault();
                });

                if (minCounterInfo == null)
                {
                    Log.Info("Db does not contain any overlapping frames, trying to extrapolate range");
                    return null;
                }

                Log.Info($"Currently in db: -> From: {minCounterInfo.Counter} To: {maxCounterInfo.Counter}");

                var minDbFrame = minCounterInfo.Counter;
                var maxDbFrame = maxCounterInfo.Counter;

                Log.Info("before loop: minDbCounter = {0}, maxDbCounter = {1}".FormatWith(minDbFrame, maxDbFrame));

                // The gap scan runs only between the stored min and max, so the range it starts
                // from is itself present and produces no leading gap. If cancelled, this list may
                // be partial.
                var rangesMissing = GetAllMissingCounters(session, minDbFrame, maxDbFrame, cancelCondition);

                Log.Info("Adding ranges not present in DB");

                // Covers the missing stretch before the first stored counter; the subtraction is
                // safe because minDbFrame is above startCounter, so at least 1.
                if (minDbFrame > startCounter)
                {
                    var rangeFrontEnding = new Range<uint>(startCounter, (uint)(minDbFrame - 1));
                    Log4NetExt.Info(Log, "Added at the beginning: ", rangeFrontEnding.ToString());
                    MergeAtBeginning(rangesMissing, rangeFrontEnding);
                }

                return rangesMissing.Select(l => l.ToRange()).ToList();
            }
            catch (Exception e)
            {
                Log.Error(e);
                return null;
            }
        }

        /// <summary>
        /// Reads stored counters in ascending order and records every gap between consecutive
        /// values. Example: with startCounter 3 and stored 3, 4, 7, 8, 12, the gaps are (5,6) and
        /// (9,11).
        /// </summary>
        private List<MutableTuple> GetAllMissingCounters(IRepositorySession session, int startCounter, int endCounter, Func<bool> cancelCondition)
        {
            using (Profile.Step("GetAllMissingFramesAnyGps"))
            {
                // Seeded with startCounter so the first row read is compared against it; when
                // startCounter is itself stored, no gap is recorded before it.
                uint lastCounter = (uint)startCounter;
                List<MutableTuple> result = new List<MutableTuple>();
                int processedCtr = 0;
                var conn = session.NhSession.Connection as MySqlConnection;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandTimeout = 1200;
                    cmd.CommandText =
                        @"SELECT Counter
                        FROM HarmCounterInfo
                        WHERE Counter >= @startCounter AND Counter <= @endCounter
                        ORDER BY Counter".RemoveDuplicateWhiteSpace();
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.AddWithValue("startCounter", startCounter);
                    cmd.Parameters.AddWithValue("endCounter", endCounter);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var counter = (uint)reader.GetInt32(0);
                            if (counter > lastCounter + 1)
                            {
                                MergeIntoSorted(result, lastCounter + 1, counter - 1);
                            }
                            lastCounter = counter;

                            // Post-increment means cancellation is checked on the 1st, 501st,
                            // 1001st row and so on. A cancel returns the ranges found so far
                            // rather than throwing.
                            if (processedCtr++ % 500 == 0)
                            {
                                if (cancelCondition())
                                {
                                    Log.Info("Request cancelled, ending");
                                    return result;
                                }
                                Log4NetExt.Debug(Log, " Processed so far:", counter.ToString());
                            }
                        }
                    }
                }
                return result;
            }
        }
    }
}
