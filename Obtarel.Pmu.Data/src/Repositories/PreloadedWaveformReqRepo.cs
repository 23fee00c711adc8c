/*
 * Serves waveform requests from a list read once from the parent repository. Every query after the
 * first load runs in memory and does not see later stored changes, while creation is passed
 * through to the parent. GetInfoPageSorted and GetAllPages share one cached sorted list of short
 * infos. The cache is keyed by sort property, finished-only flag and direction, and is rebuilt
 * under a lock only when that key changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Collections;
using Obtarel.Extensions;

namespace Obtarel.Pmu.Data.Repositories
{
    internal class PreloadedWaveformReqRepo : FilteredRepo<WaveformRequest>, IWaveformRequestRepo
    {
        private readonly IWaveformRequestRepo _parent;
        /// <summary>
        /// Loaded on first use. ExecutionAndPublication lets only one thread run the load, and all
        /// threads get the same list.
        /// </summary>
        private readonly Lazy<List<WaveformRequest>> _entities;

        /// <summary>
        /// The key of the sort that built _sortedEntities; both fields are read and replaced
        /// together under _cacheLock.
        /// </summary>
        private Tuple<string, bool, bool> _previousRequest;
        private List<WaveformRequestShortInfo> _sortedEntities;
        private readonly object _cacheLock = new object();
        public PreloadedWaveformReqRepo(NhSessionWrapper sessionWrapper, IWaveformRequestRepo parent)
            : base(sessionWrapper, parent)
        {
            _parent = parent;
            _entities = new Lazy<List<WaveformRequest>>(() => GetAllParentEntities().ToList(), LazyThreadSafetyMode.ExecutionAndPublication);
            
        }

        #region Overrides of FilteredRepo<WaveformRequest>

        protected override IQueryable<WaveformRequest> GetFilteredEntities()
        {
            // Returns the preloaded list as a queryable, so filters applied to it run over the
            // in-memory objects.
            return _entities.Value.AsQueryable();
        }
        #endregion
        public IWaveformRequestRepo GetRepoForPmuDevices(IEnumerable<int> pmuIds)
        {
            // The returned repository gets this instance as its parent.
            return new FilteredWaveformRequestRepo(SessionWrapper, this, pmuIds);
        }

        public IWaveformRequestRepo PreloadToMemory()
        {
            // The data is already in memory, so this returns itself instead of loading again.
            return this;
        }

        
        public WaveformRequest GetNextUnfinishedRequest(int pmuId)
        {
            // Picks the unfinished, uncanceled request with the lowest MessageCounter for the
            // device, or null if there is none.
            return GetFilteredEntities().Where(a => a.DeviceId == pmuId && !a.Finished && !a.Canceled).OrderBy(a=>a.MessageCounter).FirstOrDefault();
        }

        public WaveformRequest FindRequest(int pmuId, uint counter)
        {
            // The cast runs unchecked by default, so a counter above int.MaxValue wraps to a
            // negative value; for example, 4294967295 becomes -1.
            int iCounter = (int)counter;
            return GetFilteredEntities().Where( a=> a.DeviceId == pmuId && a.MessageCounter == iCounter).FirstOrDefault();
        }

        public WaveformRequest GetOrCreateRequest(int pmuId, uint counter, long? time, Range<uint> blocksToCollect, ushort channels)
        {
            // Goes to the parent. A request created there is not added to the preloaded list, so
            // queries on this instance do not return it.
            return _parent.GetOrCreateRequest(pmuId, counter, time, blocksToCollect, channels);
        }

        public IEnumerable<WaveformRequest> FindByTimeRange(Range<long> timeRange, bool finishedOnly)
        {
            // Uses the same filtering helper as WaveformRequestRepo, but over the in-memory list.
            return WaveformRequestRepo.FilterQueryByTimeRange(timeRange, finishedOnly, GetFilteredEntities());
        }

        public IEnumerable<WaveformRequestShortInfo> FindInfoByTimeRange(Range<long> timeRange, bool finishedOnly)
        {
            return WaveformRequestRepo.FilterQueryInfoByTimeRange(timeRange, finishedOnly, GetFilteredEntities());
        }

        public ResultPage<WaveformRequestShortInfo> GetInfoPageSorted(int start, int count, string property, bool finishedOnly = false, bool descending = false)
        {
            var request = Tuple.Create(property, finishedOnly, descending);
            List<WaveformRequestShortInfo> sorted;
            lock (_cacheLock)
            {
            // Tuple equality compares all three components, so changing property, finishedOnly or
            // descending rebuilds the cache. A repeated key reuses the cache, also when it was
            // built by GetAllPages.
            if(!request.Equals(_previousRequest) || _sortedEntities == null)
            {
                var entities = GetFilteredEntities();
                if (finishedOnly)
                {
                    entities = entities.Where(r => r.Finished);
                }
                entities = entities.OrderBy(property, descending);
                _sortedEntities = entities.Select(x => new WaveformRequestShortInfo 
                {
                    MessageCounter = x.MessageCounter,
                    Timestamp = x.Timestamp,
                    DeviceId = x.DeviceId,
                    IsFinished = x.Finished
                }).ToList();

                _previousRequest = request;                
            }
            // The list reference is taken inside the lock and paged outside it. A rebuild assigns
            // a new list, so this reference stays stable.
            sorted = _sortedEntities;
            }

            // A count of zero returns an empty page before any paging; a negative count skips Take
            // and returns everything from start on.
            if (count == 0)
            {
                return ResultPage<WaveformRequestShortInfo>.Empty;
            }

            var result = sorted.AsEnumerable();
            // The total is the full sorted count, not the page size. For example, 35 items with
            // start 20 and count 10 give items 20 to 29 and a total of 35.
            var total = sorted.Count;
            // A start of zero or below skips nothing.
            if (start > 0)
            {
                result = result.Skip(start);
            }
            if (count > 0)
            {
                result = result.Take(count);
            }
            return new ResultPage<WaveformRequestShortInfo>(result.ToList().AsIndexable(), total);
        }

        public List<ResultPage<WaveformRequestShortInfo>> GetAllPages(int pageSize, string sortProperty, bool finishedOnly = false, bool descending = false)
        {
            var request = Tuple.Create(sortProperty, finishedOnly, descending);
            List<WaveformRequestShortInfo> sorted;
            lock (_cacheLock)
            {
            if (!request.Equals(_previousRequest) || _sortedEntities == null)
            {
                var entities = GetFilteredEntities();
                if (finishedOnly)
                {
                    entities = entities.Where(r => r.Finished);
                }
                entities = entities.OrderBy(sortProperty, descending);
                _sortedEntities = entities.Select(x => new WaveformRequestShortInfo
                {
                    MessageCounter = x.MessageCounter,
                    Timestamp = x.Timestamp,
                    DeviceId = x.DeviceId,
                    IsFinished = x.Finished
                }).ToList();

                _previousRequest = request;
            }
            sorted = _sortedEntities;
            }

            var totalCount = sorted.Count;

            // Splits the cached list into chunks of pageSize, and each page carries the same
            // overall count.
            return sorted.SplitIntoChunks(pageSize).Select(chunk => new ResultPage<WaveformRequestShortInfo>(chunk.ToList(), totalCount)).ToList();
        }
    }
}
