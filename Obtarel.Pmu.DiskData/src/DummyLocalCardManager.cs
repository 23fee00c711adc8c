/*
 * Supplies an ILocalCardManager whose per-PMU managers never hold data, so every range or packet
 * query comes back empty. GetLocalCardSingletonForPmu keeps one manager per PMU id in a shared
 * dictionary and builds it on first request.
 */
using System.Collections.Generic;
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;

namespace Obtarel.Pmu.DiskData
{
    public class DummyLocalCardManager : ILocalCardManager
    {
        private readonly object _lock = new object();
        /// <summary>
        /// Keyed by PMU id; it is only touched inside _lock, because Dictionary itself is not safe
        /// for concurrent writes.
        /// </summary>
        private readonly Dictionary<int, DummyPmuLocalCardManager> _managers = new Dictionary<int, DummyPmuLocalCardManager>();

        public IPmuLocalCardManager GetLocalCardSingletonForPmu(int pmuId)
        {
            // The lock covers the lookup and the insert together, so two threads asking for a new
            // id cannot both add an entry.
            lock (_lock)
            {
                return _managers.GetOrCreate(pmuId, () => new DummyPmuLocalCardManager(pmuId));
            }
        }

        private class DummyPmuLocalCardManager : IPmuLocalCardManager
        {
            private readonly int _pmuId;

            public DummyPmuLocalCardManager(int pmuId)
            {
                _pmuId = pmuId;
            }

            public int PmuId
            {
                // Reports the id it was created with.
                get { return _pmuId; }
            }

            public bool ContainsData
            {
                get { return false; }
            }

            public FrameRange FullTimeRange
            {
                // Callers get null here rather than an empty range, so they must check before use.
                get { return null; }
            }

            public IEnumerable<FrameRange> RegisteredRanges
            {
                // Yields an empty sequence rather than null, so callers can enumerate it without a
                // check.
                get { yield break; }
            }

            public IEnumerable<FrameRange> GetAvailableRangesByTime(Range<System.DateTime> timeRange)
            {
                yield break;
            }

            public IEnumerable<IRawPacket> GetPacketsByTime(Range<System.DateTime> timeRange, Fps fps)
            {
                yield break;
            }

            public IEnumerable<IRawPacket> GetPacketsByCounter(Range<uint> counterRange, Fps fps)
            {
                yield break;
            }
        }
    }
}
