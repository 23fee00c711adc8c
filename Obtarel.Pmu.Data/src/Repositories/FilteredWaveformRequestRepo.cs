/*
 * Restricts waveform requests to a set of device ids. Queries go through GetFilteredEntities,
 * which matches the low 16 bits of DeviceId against the list. Per-PMU lookups are checked against
 * a hash of the ids and then passed to the unfiltered parent. The time-range and paging methods
 * apply WaveformRequestRepo's static helpers to the filtered query.
 */
using System.Collections.Generic;
using System.Linq;
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
    internal class FilteredWaveformRequestRepo : FilteredRepo<WaveformRequest>, IWaveformRequestRepo
    {
        /// <summary>
        /// The original parent is kept so narrower repositories wrap it directly and lookups bypass
        /// this filter.
        /// </summary>
        private readonly IWaveformRequestRepo _parent;
        private readonly List<int> _devices;
        /// <summary>
        /// A hash of the same ids gives constant-time membership checks in the per-PMU methods.
        /// </summary>
        private readonly HashSet<int> _devicesHash;

        public FilteredWaveformRequestRepo(NhSessionWrapper sessionWrapper, IWaveformRequestRepo parent, IEnumerable<int> devices)
          : base(sessionWrapper, parent)
        {
            _parent = parent;
            _devices = devices.ToList();
            ListExt.InsertionSort(_devices);
            _devicesHash = new HashSet<int>(_devices);
        }

        protected override IQueryable<WaveformRequest> GetFilteredEntities()
        {
            // With no devices, an empty in-memory query is returned and the parent is never
            // queried.
            if (_devices.Count == 0)
            {
                return Enumerable.Empty<WaveformRequest>().AsQueryable();
            }
            else if (_devices.Count == 1)
            {
                var deviceId = _devices[0];
                // Only the low 16 bits of DeviceId are compared. A single id uses plain equality
                // instead of Contains.
                return GetAllParentEntities().Where(e => (e.DeviceId & 0xFFFF) == deviceId);
            }

            return GetAllParentEntities().Where(e => _devices.Contains(e.DeviceId & 0xFFFF));
        }

        public IWaveformRequestRepo PreloadToMemory()
        {
            // Wraps this filtered instance, so only its devices are preloaded.
            return new PreloadedWaveformReqRepo(SessionWrapper, this);
        }

        public IWaveformRequestRepo GetRepoForPmuDevices(IEnumerable<int> pmuIds)
        {
            // Example: devices {1,2,3} and pmuIds {2,3,9} give {2,3}, so a new repository is
            // built; {1,2,3,9} keeps all three and this instance is returned.
            var intersection = pmuIds.Intersect(_devices).ToList();
            if (intersection.Count == _devices.Count)
            {
                return this;
            }
            else
            {
                // Built on _parent, not this, so the filters do not stack.
                return new FilteredWaveformRequestRepo(SessionWrapper, _parent, intersection);
            }
        }

        public WaveformRequest GetNextUnfinishedRequest(int pmuId)
        {
            // A PMU outside this filter gets null; otherwise the parent answers unfiltered.
            if (!_devicesHash.Contains(pmuId))
            {
                return null;
            }
            return _parent.GetNextUnfinishedRequest(pmuId);
        }

        public WaveformRequest FindRequest(int pmuId, uint counter)
        {
            if (!_devicesHash.Contains(pmuId))
            {
                // Same membership check as above before the lookup is handed to the parent.
                return null;
            }
            return _parent.FindRequest(pmuId, counter);
        }

        public WaveformRequest GetOrCreateRequest(int pmuId, uint counter, long? time, Range<uint> blocksToCollect, ushort channels)
        {
            if (!_devicesHash.Contains(pmuId))
            {
                // No request is created for PMUs outside the filter; the caller receives null
                // instead.
                return null;
            }
            return _parent.GetOrCreateRequest(pmuId, counter, time, blocksToCollect, channels);
        }

        public IEnumerable<WaveformRequest> FindByTimeRange(Range<long> timeRange, bool finishedOnly)
        {
            // The shared helper applies its time and finished conditions on top of this
            // repository's device filter.
            return WaveformRequestRepo.FilterQueryByTimeRange(timeRange, finishedOnly, GetFilteredEntities());
        }

        public IEnumerable<WaveformRequestShortInfo> FindInfoByTimeRange(Range<long> timeRange, bool finishedOnly)
        {
            return WaveformRequestRepo.FilterQueryInfoByTimeRange(timeRange, finishedOnly, GetFilteredEntities());
        }

        public ResultPage<WaveformRequestShortInfo> GetInfoPageSorted(int start, int count, string property, bool finishedOnly = false, bool descending = false)
        {
            // Paging and sorting run over the device-filtered query, so page numbers and totals
            // count only these devices.
            return WaveformRequestRepo.FilterQueryFinishedInfoPageSorted(start, count, property, finishedOnly, descending, GetFilteredEntities());
        }

        public List<ResultPage<WaveformRequestShortInfo>> GetAllPages(int pageSize, string sortProperty, bool finishedOnly = false, bool descending = false)
        {
            return WaveformRequestRepo.GetAllPages(pageSize, sortProperty, finishedOnly, descending, GetFilteredEntities());
        }
    }
}
