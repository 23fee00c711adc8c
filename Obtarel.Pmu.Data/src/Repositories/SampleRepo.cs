/*
 * Stores and reads measurement samples that are split into partitions keyed by device and time,
 * each with its own cached repository session. Writes route every sample through the partition
 * helper using its DeviceId and BaseTimeRoundedToSecond. Range reads first find the sessions that
 * cover the requested seconds, then filter by UnixTimestamp and the nanosecond OffsetNs inside the
 * second. Samples read back get their DeviceId from the partition key. Whenever no cached session
 * exists for a partition, that partition is skipped rather than raising an error.
 */
namespace Obtarel.Pmu.Data.Repositories
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using log4net;

    using Obtarel.Data.NHibernate;
    using Obtarel.Extensions;
    using Obtarel.MathExt;
    using Obtarel.Pmu.Data.Partitioning;
    using Obtarel.Pmu.Entities;
    using Obtarel.Pmu.Entities.RepoInterfaces;

    internal class SampleRepo : ISampleRepo
    {
        private static readonly log4net.ILog Log = LogManager.GetLogger(typeof(SampleRepo));
        private static readonly Obtarel.Diagnostics.IProfiler Profile = Obtarel.Diagnostics.Profiler.GetProfiler(typeof(SampleRepo));
        /// <summary>
        /// Maps a device and a tick time to a partition, and a partition to its cached session.
        /// Every read and write below goes through it.
        /// </summary>
        private readonly PartitionRepoHelper _partitionHelper;
        private readonly IRepositorySession _session;
        private readonly NhSessionWrapper _sessionWrapper;

        protected IRepositorySession Session => this._session;

        protected NhSessionWrapper SessionWrapper => this._sessionWrapper;

        public SampleRepo(NhSessionWrapper nhRepo, IMeasPartitionManager partitionManager)
        {
            this._sessionWrapper = nhRepo;
            this._session = nhRepo.CommonSession;
            this._partitionHelper = new PartitionRepoHelper(nhRepo, partitionManager);
        }

        private IRepositorySession FindSessionForItem(Sample item)
        {
            // Passes false as the third GetPartition argument, unlike GetOrCreateSessionForItem,
            // and is used by Delete.
            var part = this._partitionHelper.GetPartition(item.DeviceId, item.BaseTimeRoundedToSecond.Ticks, false, false);
            return this._partitionHelper.GetCachedSession(part);
        }

        private IRepositorySession GetOrCreateSessionForItem(Sample item)
        {
            var part = this._partitionHelper.GetPartition(item.DeviceId, item.BaseTimeRoundedToSecond.Ticks, true, false);
            return this._partitionHelper.GetCachedSession(part);
        }

        #region IRepo<Sample> Member

        public Sample Find(object id)
        {
            // Always throws. Samples are looked up by device and time instead, through
            // FindByPmuTimestamp or GetSamplesForRange.
            throw new System.InvalidOperationException("ID for measurement packets is ambiguous between multiple pmu devices");
        }

        /// <summary>
        /// Lazy iterator: partitions and sessions are resolved only while the caller enumerates.
        /// Partitions without a cached session are skipped.
        /// </summary>
        public IEnumerable<Sample> FindAll()
        {
            foreach (var part in this._partitionHelper.GetExistingPartitions())
            {
                IRepositorySession session = this._partitionHelper.GetCachedSession(part);
                if (session == null)
                {
                    continue;
                }

                foreach (var item in session.FindAll<Sample>())
                {
                    yield return item.SetDeviceId(part.Key.PmuId);
                }
            }
        }

        public Sample FirstOrDefault()
        {
            // NOTE: this will most likely return the first loaded partition only, not the date-wise first sample.
            var firstPart = this._partitionHelper.GetExistingPartitions().FirstOrDefault();
            if (firstPart == null)
            {
                return null;
            }
            var session = this._partitionHelper.GetCachedSession(firstPart);
            if (session == null)
            {
                return null;
            }
            Sample p = session.Query<Sample>().FirstOrDefault();
            if (p != null)
            {
                // The device id is taken from the partition key, which is where this repository
                // keeps the device for each stored sample.
                p.DeviceId = firstPart.Key.PmuId;
            }
            return p;
        }

        public Sample LastOrDefault()
        {
            // NOTE: this will most likely return the last loaded partition only, not the date-wise last sample.
            var lastPart = this._partitionHelper.GetExistingPartitions().LastOrDefault();
            if (lastPart == null)
            {
                return null;
            }
            var session = this._partitionHelper.GetCachedSession(lastPart);
            if (session == null)
            {
                return null;
            }
            Sample p = session.Query<Sample>().LastOrDefault();
            if (p != null)
            {
                p.DeviceId = lastPart.Key.PmuId;
            }
            return p;
        }

        public void Save(Sample item)
        {
            // This call, and Update and SaveOrUpdate, pass the session result on without a null
            // check, unlike SaveMultiple, UpdateMultiple and Delete.
            this.GetOrCreateSessionForItem(item).Save(item);
        }

        public void SaveOrUpdate(Sample item)
        {
            this.GetOrCreateSessionForItem(item).SaveOrUpdate(item);
        }

        public void SaveMultiple(IEnumerable<Sample> items)
        {
            // Grouping by partition key lets each partition's session receive its samples as one
            // batch. A group whose partition has no cached session is not saved.
            foreach (var gr in items.GroupBy(i => this._partitionHelper.GetKey(i.DeviceId, i.BaseTimeRoundedToSecond.Ticks, true, false)))
            {
                PartitionInfo<PmuTimePartitionKey> info = this._partitionHelper.PartitionManager.GetPartition(gr.Key);
                IRepositorySession session = this._partitionHelper.GetCachedSession(info);
                session?.SaveMultiple(gr);
            }
        }

        public void Update(Sample item)
        {
            this.GetOrCreateSessionForItem(item).Update(item);
        }

        public void UpdateMultiple(IEnumerable<Sample> items)
        {
            foreach (var gr in items.GroupBy(i => this._partitionHelper.GetKey(i.DeviceId, i.BaseTimeRoundedToSecond.Ticks, true, false)))
            {
                PartitionInfo<PmuTimePartitionKey> info = this._partitionHelper.PartitionManager.GetPartition(gr.Key);
                IRepositorySession session = this._partitionHelper.GetCachedSession(info);
                session?.UpdateMultiple(gr);
            }
        }

        public IQueryable<Sample> Query()
        {
            throw new NotImplementedException($"Query is not implemented for {typeof(SampleRepo)}");
        }

        public ResultPage<Sample> GetPage(int start, int count)
        {
            throw new NotImplementedException($"GetPage is not implemented for {typeof(SampleRepo)}");
        }

        public ResultPage<Sample> GetPageSorted(int start, int count, string property, bool descending = false)
        {
            throw new NotImplementedException($"GetPageSorted is not implemented for {typeof(SampleRepo)}");
        }

        public int Count()
        {
            throw new NotImplementedException($"Count is not implemented for {typeof(SampleRepo)}");
        }

        public void Delete(Sample item)
        {
            IRepositorySession session = this.FindSessionForItem(item);
            // When no session exists for the sample's partition, nothing is deleted and no error
            // is raised.
            session?.Delete(item);
        }

        #endregion

        #region ISampleRepo Member

        public IEnumerable<Sample> FindByPmuTimestamp(int pmuId, DateTime dateTimeRoundedToSecond)
        {
            // The lookup is exact on whole Unix seconds, so the argument is expected to be rounded
            // to the second already.
            uint unixTimeStamp = UnixTimeTag.DateTimeUTCToUnixTimeNoMs(dateTimeRoundedToSecond);

            var part = this._partitionHelper.GetPartition(pmuId, dateTimeRoundedToSecond.Ticks, false, false);
            IRepositorySession targetSession = this._partitionHelper.GetCachedSession(part);

            // Because this is an iterator, the partition lookup runs only when enumeration starts.
            // A missing session yields an empty sequence.
            if (targetSession == null)
            {
                yield break;
            }

            foreach (var s in targetSession.Query<Sample>().Where(a => a.UnixTimestamp == unixTimeStamp))
            {
                yield return s.SetDeviceId(pmuId);
            }
        }

        public Sample LastOrDefault(int id)
        {
            // Only the device's last partition is searched, and the newest Unix second within it
            // wins. Samples that share that second are not ordered by OffsetNs.
            var lastPart = this._partitionHelper.PartitionManager.GetLastPartition(id);
            if (lastPart == null)
            {
                return null;
            }
            var session = this._partitionHelper.GetCachedSession(lastPart);
            if (session == null)
            {
                return null;
            }
            var p = session.Query<Sample>().OrderByDescending(a => a.UnixTimestamp).FirstOrDefault();
            if (p != null)
            {
                p.DeviceId = lastPart.Key.PmuId;
            }
            return p;
        }

        public IEnumerable<Sample> GetSamplesForRange(int pmuId, uint startTimeUnix, long? startOffsetNs, long? durationNs)
        {
            DateTime startSecond = UnixTimeTag.UnixTimeToDateTimeUTC(startTimeUnix);

            // Normalize start so that startOffset is at most one second
            var startOffset = startOffsetNs ?? 0;
            // Whole seconds are moved out of the start offset into startTimeUnix and startSecond,
            // so the later comparisons can work per second.
            while (startOffset > TimestampHelper.Frequency_ns)
            {
                startOffset -= TimestampHelper.Frequency_ns;
                startTimeUnix++;
                startSecond = startSecond.AddSeconds(1);
            }

            // Calculate the end, in seconds. Offset will be handles inside the condition, so seconds are enough
            DateTime endSecond = startSecond;
            // Without a duration, endSecond stays equal to startSecond and the single-second path
            // returns the rest of that second. For example, a start offset of 0.3 s and a duration
            // of 1.5 s give endOffset 1.8 s, secDelta 1 and a remainder of 0.8 s (8,000,000
            // ticks). Flooring then gives startSecond + 1 s, so the multi-second path is taken.
            if (durationNs != null)
            {
                // 1 TIME TICK = 100 NANOSECONDS
                // 10 TIME TICKS = 1 MICROSEOND
                // 10000 TIME TICKS = 1 MILLISECOND
                long endOffset = startOffset + durationNs.Value;
                var secDelta = endOffset / TimestampHelper.Frequency_ns;
                var endOffsetNs = (endOffset % TimestampHelper.Frequency_ns);

                var tik = (long)Math.Ceiling(endOffsetNs / 100.0);
                endSecond = startSecond.AddSeconds(secDelta).AddTicks(tik).FloorToSecond();
            }

            // There is no need to iterate partitions if it is the same second
            // WARNING: this is required precondition. Otherwise, the second case will give invalid result.
            if (startSecond == endSecond)
            {
                return this.GetSamplesFromSingleSecond(pmuId, startTimeUnix, durationNs, startSecond, startOffset);
            }
            else
            {
                return this.GetSamplesFromMultipleSeconds(pmuId, startTimeUnix, durationNs, startSecond, endSecond, startOffset);
            }
        }

        public IEnumerable<Sample> GetSamplesForRange(int pmuId, Obtarel.Collections.Range<long> timeRange)
        {
            // Each session is filtered by whole Unix seconds only. OffsetNs is used for ordering,
            // not for trimming the first or last second. Results come session by session in the
            // order GetSessionsForRange returns them.
            var sessions = this._partitionHelper.GetSessionsForRange(pmuId, timeRange.Start, timeRange.End);
            foreach (var rs in sessions)
            {
                var startUnix = (int)UnixTimeTag.DateTimeUTCToUnixTimeNoMs(timeRange.Start);
                var endUnix = (int)UnixTimeTag.DateTimeUTCToUnixTimeNoMs(timeRange.End);
                foreach (var sample in rs.Query<Sample>().Where(s => s.UnixTimestamp >= startUnix && s.UnixTimestamp <= endUnix)
                    .OrderBy(s => s.UnixTimestamp).ThenBy(s => s.OffsetNs))
                {
                    sample.DeviceId = pmuId;
                    yield return sample;
                }
            }
        }

        private IEnumerable<Sample> GetSamplesFromMultipleSeconds(int pmuId, uint startTimeUnix, long? durationNs, DateTime startSecond, DateTime endSecond, long startOffset)
        {
            // Called only when endSecond differs from startSecond, which happens only if
            // durationNs was given. That makes durationNs.Value safe here.
            var sessions = this._partitionHelper.GetSessionsForRange(pmuId, startSecond.Ticks, endSecond.Ticks);
            foreach (var rs in sessions)
            {
                uint endSecondUnix = UnixTimeTag.DateTimeUTCToUnixTimeNoMs(endSecond);
                // This is the end offset within the last second. With startOffset 0.3 s and
                // duration 1.5 s it is 0.8 s, so the last second keeps samples with OffsetNs up to
                // 0.8 s.
                var lastSecondOffset = (durationNs.Value + startOffset) % TimestampHelper.Frequency_ns;
                List<Sample> samples;
                using (Profile.Step("GetSamplesFromMultipleSeconds.Query"))
                {
                    var startInt = (int)startTimeUnix;
                    var endInt = (int)endSecondUnix;
                    // The database query selects whole seconds. Trimming at both boundary seconds
                    // is done in memory below, after the rows are ordered and loaded with ToList.
                    samples = rs.Query<Sample>().Where(s => s.UnixTimestamp >= startInt && s.UnixTimestamp <= endInt)
                        .OrderBy(s => s.UnixTimestamp).ThenBy(s => s.OffsetNs).ToList();
                }
                foreach (var sample in samples)
                {
                    // Inner seconds are kept whole. The start second keeps offsets at or after
                    // startOffset, and the end second keeps offsets up to lastSecondOffset.
                    if ((sample.UnixTimestamp > startTimeUnix && sample.UnixTimestamp < endSecondUnix)
                        || (sample.UnixTimestamp == startTimeUnix && sample.OffsetNs >= startOffset)
                        || (sample.UnixTimestamp == endSecondUnix && sample.OffsetNs <= lastSecondOffset))
                    {
                        sample.DeviceId = pmuId;
                        yield return sample;
                    }
                }
            }
        }

        private IEnumerable<Sample> GetSamplesFromSingleSecond(int pmuId, uint startTimeUnix, long? durationNs, DateTime startSecond, long startOffset)
        {
            // Unlike the other lookups, this call passes true as the fourth GetPartition argument.
            // A missing session gives an empty result.
            var session = this._partitionHelper.GetCachedSession(this._partitionHelper.GetPartition(pmuId, startSecond.Ticks, false, true));
            if (session == null)
            {
                return Enumerable.Empty<Sample>();
            }

            var qr = session.Query<Sample>().Where(s => s.UnixTimestamp == startTimeUnix);
            // The offset filters are added only when they apply: no lower bound for a zero start
            // offset, and no upper bound without a duration, which keeps the rest of the second.
            if (startOffset > 0)
            {
                qr = qr.Where(s => s.OffsetNs >= startOffset);
            }

            if (durationNs.HasValue)
            {
                var endOffset = startOffset + durationNs.Value;
                qr = qr.Where(s => s.OffsetNs <= endOffset);
            }

            qr = qr.OrderBy(s => s.OffsetNs);

            // The query runs only when the result is enumerated, and each sample gets the
            // requested device id.
            return qr.AsEnumerable().Select(s => s.SetDeviceId(pmuId));
        }

        /// <summary>
        /// Loads the input channels.
        /// </summary>
        /// <param name="pmu">The pmu.</param>
        /// <param name="startTime">The start time.</param>
        /// <param name="durationInSec">Duration should be in seconds.</param>
        /// <param name="startMs">The start ms.</param>
        /// <param name="endMs">The end ms.</param>
        public List<Point>[] LoadChannels(int pmu, uint startTime, long durationInSec, double? startMs, double? endMs)
        {
            // Millisecond bounds are converted to offset units by multiplying by Frequency_us, the
            // same factor used below to turn OffsetNs back into milliseconds. Without startMs the
            // start offset is 0. Unless both startMs and endMs are given, the duration comes from
            // durationInSec times Frequency_ns.
            var startNs = startMs.HasValue ? (long?)(startMs.Value * TimestampHelper.Frequency_us) : 0;
            var durationNs = startMs.HasValue && endMs.HasValue ? (long?)((endMs.Value - startMs.Value) * TimestampHelper.Frequency_us) : durationInSec * TimestampHelper.Frequency_ns;

            // There are eight channel lists, indexed by ChannelId - 1, so ChannelId must be from 1
            // to 8. Any other value throws IndexOutOfRangeException.
            var channelData = new List<Point>[8];
            for (int j = 0; j < 8; j++)
            {
                channelData[j] = new List<Point>();
            }
            var samples = this.GetSamplesForRange(pmu, startTime, startNs, durationNs).ToList();
            for (int i = 0; i < samples.Count; i++)
            {
                var sample = samples[i];
                double millis = sample.OffsetNs / (double)TimestampHelper.Frequency_us;
                // A sample's x value is milliseconds since startTime: its offset in milliseconds
                // plus the whole seconds past startTime, scaled by Frequency_ms.
                if (sample.UnixTimestamp > startTime)
                {
                    millis += (sample.UnixTimestamp - startTime) * (double)TimestampHelper.Frequency_ms;
                }
                channelData[sample.ChannelId - 1].Add(new Point(millis, sample.Value));
            }
            return channelData;
        }
        #endregion
    }
}
