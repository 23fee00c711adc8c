/*
 * Keeps a sliding window of recent raw packets, plus a per-request copy for each requested counter
 * range, and uses them to work out which counters still have to be recalled. ConsumeItem feeds
 * packets into the shared window and into every active request tracker. Real-time packets also
 * move the window, which ends at the latest real-time counter. New trackers are seeded from the
 * shared window, so packets already seen count toward a request. The missing-range members then
 * read the trackers to report counters that are absent or below full frame rate.
 */
using System.Collections.Generic;
using Obtarel.Pmu.Messages;
using System.Linq;
using Obtarel.Pmu.Entities;
using Obtarel.Collections;
using Obtarel.Extensions;
using log4net;
using System;
using Obtarel.Pmu.Concentrator.BurstRequests;
using Obtarel.Threading;

namespace Obtarel.Pmu.Concentrator.PacketTracking
{
    public class RecentPacketCache : IRecentPacketCache, IConsumer<IRawPacket>, IStoppable, IMissingRangesTracker, IMissingRangesProvider
    {
        /// <summary>
        /// Holds packets in ascending message counter order, limited to a window that the provider
        /// recomputes on every access, so the window can move as new counters arrive. All list
        /// changes and snapshots happen under this instance's lock.
        /// </summary>
        private class SortedCache
        {
            private readonly Func<Range<uint>> _rangeProvider;
            private readonly object _lock = new object();
            private readonly LinkedList<IRawPacket> _packets = new LinkedList<IRawPacket>();
            private static readonly ILog Log = LogManager.GetLogger("SortedCache");
            public SortedCache(Func<Range<uint>> rangeProvider)
            {
                _rangeProvider = rangeProvider;
            }

            public Range<uint> Range
            {
                get
                {
                    return _rangeProvider();
                }
            }

            /// <summary>
            /// The range check runs before the lock is taken, and TrimList reads the window again
            /// afterwards, so packets that fall outside a window that has since moved are dropped
            /// in the same call.
            /// </summary>
            public void InsertIfNeeded(IRawPacket item)
            {
                if (!Range.Contains((uint)item.Timestamp.MessageCounter))
                    return;
                lock (_lock)
                {
                    Log.Debug("Current " + Range + ", inserting " + item.Timestamp.MessageCounter);
                    InsertInSortedList(_packets, item);
                    TrimList(_packets);
                }
            }

            /// <summary>
            /// Because the list is sorted, trimming only pops from the front while counters are
            /// below the window start and from the back while they are above its end. It stops at
            /// the first packet inside the window.
            /// </summary>
            private void TrimList(LinkedList<IRawPacket> list)
            {
                var range = Range;
                while (list.First != null)
                {
                    if (list.First.Value.Timestamp.MessageCounter < range.Start)
                        list.RemoveFirst();
                    else
                        break;
                }

                while (list.Last != null)
                {
                    if (list.Last.Value.Timestamp.MessageCounter > range.End)
                        list.RemoveLast();
                    else
                        break;
                }
            }

            private void InsertInSortedList(LinkedList<IRawPacket> list, IRawPacket newItem)
            {
                // Packets usually arrive in order, so a counter above the last one is appended
                // without a walk. An equal counter goes through the search so that it can replace
                // the stored packet.
                var newPacketMessageCounter = newItem.Timestamp.MessageCounter;

                //Check the obvious first.
                if (list.Last != null && list.Last.Value.Timestamp.MessageCounter < newPacketMessageCounter)
                {
                    Log.Debug("Added as last item");
                    list.AddLast(newItem);
                    return;
                }

                //Find the correct place to insert.
                LinkedListNode<IRawPacket> lessThan = null;
                // lessThan ends as the last node below the new counter and greaterThan as the
                // first node at or above it. For example, with counters 10, 12, 15 and a new 13,
                // lessThan stops at 12 and greaterThan at 15, so 13 is added after 12.
                var greaterThan = list.First;

                while (greaterThan != null && greaterThan.Value.Timestamp.MessageCounter < newPacketMessageCounter)
                {
                    lessThan = greaterThan;
                    greaterThan = greaterThan.Next;
                }

                //Insert
                if (lessThan != null)
                {
                    // A packet with the same counter replaces the stored one when it carries at
                    // least as many data frames, so a packet with more frames supersedes one with
                    // fewer.
                    if (greaterThan != null
                        && greaterThan.Value.Timestamp.MessageCounter == newPacketMessageCounter
                        && greaterThan.Value.DataFrames.Length <= newItem.DataFrames.Length)
                    {
                        Log.Debug("Replaced previous item with lower resolution");
                        greaterThan.Value = newItem;
                    }
                    else
                    {
                        Log.Debug("Replaced previous item with lower resolution");
                        list.AddAfter(lessThan, newItem);
                    }
                }
                else //Either before the first item or an empty list.
                {
                    // The same replacement rule applies to the head of the list. In an empty list,
                    // or for a counter below the first, the packet becomes the new first node.
                    if (list.First != null
                        && list.First.Value.Timestamp.MessageCounter == newPacketMessageCounter
                        && list.First.Value.DataFrames.Length <= newItem.DataFrames.Length)
                        list.First.Value = newItem;
                    else
                        list.AddFirst(newItem);
                }
            }

            /// <summary>
            /// Returns a copy made under the lock, so callers can enumerate it while inserts
            /// continue.
            /// </summary>
            public List<IRawPacket> GetPackets()
            {
                lock (_lock)
                {
                    return new List<IRawPacket>(_packets);
                }
            }
        }

        /// <summary>
        /// Follows one requested counter range with its own cache fixed to that range. Completion
        /// and missing counters are judged against full-speed packets only.
        /// </summary>
        private class RequestTracker : IRequestTracker
        {
            readonly SortedCache _cache;
            private readonly RecentPacketCache _parent;
            readonly Range<uint> _range;

            public RequestTracker(RecentPacketCache parent, Range<uint> range)
            {
                _parent = parent;
                _range = range;
                // The lambda returns the fixed range, so this cache never moves. It is seeded with
                // whatever the shared window already holds.
                _cache = new SortedCache(() => _range);
                foreach (var packet in _parent._sharedCache.GetPackets())
                {
                    _cache.InsertIfNeeded(packet);
                }
            }

            public bool IsRequestCompleted
            {
                get
                {
                    var packets = _cache.GetPackets();
                    // A request for 100..104 needs five packets, each with as many data frames as
                    // its grid frequency, before it counts as complete.
                    return packets.Count >= _range.End - _range.Start + 1 && packets.All(IsFullSpeed);
                }
            }

            private bool IsFullSpeed(IRawPacket packet)
            {
                return packet.DataFrames.Length == packet.GridFrequency;
            }

            private bool IsNotFullSpeed(IRawPacket packet)
            {
                return packet.DataFrames.Length < packet.GridFrequency;
            }

            public IEnumerable<IRawPacket> Packets { get { return _cache.GetPackets(); } }
            public Range<uint> RequestedRange { get { return _range; } }
            public void InsertIfNeeded(IRawPacket item)
            {
                _cache.InsertIfNeeded(item);
            }

            /// <summary>
            /// Lazily yields each counter in the range that has no packet, or whose packet has
            /// fewer data frames than the grid frequency. It reads one snapshot taken when
            /// enumeration starts.
            /// </summary>
            public IEnumerable<uint> MissingPackets
            {
                get
                {
                    var packets = _cache.GetPackets();
                    for (uint i = _range.Start; i <= _range.End; i++)
                    {
                        var found = packets.FirstOrDefault(p => p.Timestamp.MessageCounter == i);
                        if (found == null || IsNotFullSpeed(found))
                            yield return i;
                    }
                }
            }
        }

        private readonly Entities.PmuLog Log;

        /// <summary>
        /// Serialises inserts into the shared window.
        /// </summary>
        private readonly object _sharedLock = new object();

        /// <summary>
        /// Guards _activeRequests. The C# lock is re-entrant, so the nested acquisitions in
        /// DiscardVeryOldRequests and CreateNewRequestTracker succeed while it is held.
        /// </summary>
        private readonly object _requestLock = new object();

        private readonly int _pmuId;
        private readonly uint _framesToKeepInCache;

        private readonly SortedCache _sharedCache;
        private readonly IFpsManager _fpsManager;

        private readonly IList<RequestTracker> _activeRequests = new List<RequestTracker>();
        /// <summary>
        /// Latest real-time message counter, written by ConsumeItem and read from other threads. It
        /// sets the end of the shared window and the age limit for requests.
        /// </summary>
        private volatile uint _lastCounter;

        public RecentPacketCache(int pmuId, IFpsManager fpsManager, uint framesToKeepInCache)
        {
            if (framesToKeepInCache < 1)
                throw new ArgumentOutOfRangeException("size of cache (framesToKeepInCache) must be at least 1");
            _pmuId = pmuId;
            _fpsManager = fpsManager;
            _framesToKeepInCache = framesToKeepInCache;
            // The shared window is recomputed from _lastCounter on every access rather than
            // stored.
            _sharedCache = new SortedCache(GetMaxSharedCacheRange);
            Log = new Entities.PmuLog(_pmuId, "DetailedPacketCache");
        }

        public bool ContainsMissingRanges
        {
            get
            {
                lock (_requestLock)
                {
                    return _activeRequests.Any(req => !req.IsRequestCompleted);
                }
            }
        }

        /// <summary>
        /// Gathers every missing counter across requests under the lock, sorts them and returns the
        /// first run of consecutive counters, or null when nothing is missing. A gap of 0 keeps the
        /// run going, so a counter missing in several overlapping requests does not split it; for
        /// example, 5, 6, 6, 7, 9 gives 5..7.
        /// </summary>
        private Range<uint> GetNextMissingRangeInternal()
        {
            List<uint> utfsToRecall;
            lock (_requestLock)
            {
                utfsToRecall =
                    _activeRequests.
                        SelectMany(req => req.MissingPackets).
                        ToList();
            }

            if (utfsToRecall.Count == 0)
            {
                Log.Debug("No missing items in active requests");
                return null;
            }

            utfsToRecall.InsertionSort();
            var prev = utfsToRecall[0];
            var next = prev;
            for (var i = 1; i < utfsToRecall.Count && (utfsToRecall[i] - next <= 1); next = utfsToRecall[i], i++) { }
            Log.Debug("Found missing items in active requests: ", new Range<uint>(prev, next));
            return new Range<uint>(prev, next);
        }

        /// <summary>
        /// A counter missing in several overlapping requests is counted once per request.
        /// </summary>
        public long NumberOfMissingPackets
        {
            get
            {
                lock (_requestLock)
                {
                    return _activeRequests.Sum(r => r.MissingPackets.Count());
                }
            }
        }

        /// <summary>
        /// Always true.
        /// </summary>
        public bool IsMemoryStatusKnown => true;

        public RequestPriority Priority
        {
            get
            {
                return RequestPriority.High;
            }
        }

        public IStatusRange<IRangeRequestInfo> GetNextMissingRange()
        {
            var range = GetNextMissingRangeInternal();
            if (range == null)
                return null;
 
            // Recalls ask for the maximum frame rate from the fps manager, using the
            // FailOnUnavailable speed policy and this cache's priority.
            return new StatusRange<IRangeRequestInfo>(range, new RangeRequestInfo(_fpsManager.Maximum, SpeedPolicy.FailOnUnavailable, "RecentPacketCache", Priority));
        }

        /// <summary>
        /// Builds one single-counter range per missing counter, with the same request info as
        /// GetNextMissingRange. Distinct removes only those entries that StatusRange equality
        /// treats as equal.
        /// </summary>
        private IIndexable<IStatusRange<IRangeRequestInfo>> MissingRanges
        {
            get
            {
                return _activeRequests.
                    SelectMany(r => r.MissingPackets).
                    Select(c => (IStatusRange<IRangeRequestInfo>)new StatusRange<IRangeRequestInfo>
                        (new Range<uint>(c, c),
                         new RangeRequestInfo(_fpsManager.Maximum, SpeedPolicy.FailOnUnavailable, "RecentPacketCache", Priority))).
                    Distinct().
                    AsIndexable();
            }
        }

        /// <summary>
        /// Add a missing range to the missing list. This may result in missing samples being recalled or just added for later resending.
        /// </summary>
        public void AddMissingRange(Range<uint> range, IRangeRequestInfo info)
        {
            // Only the range is kept, and the request info is not used. A tracker with exactly the
            // same bounds is reused instead of adding a second one.
            CreateNewRequestTracker(range);
        }

        /// <summary>
        /// The items in range have been received, they are no longer missing.
        /// </summary>
        public void RemoveMissingRange(Range<uint> range, Fps fps)
        {
            lock (_requestLock)
            {
                // Only trackers lying wholly inside the received range are dropped. With 10..20
                // received, a tracker for 12..15 goes, but one for 8..12 stays.
                _activeRequests.RemoveAll(tracker => tracker.RequestedRange.Start >= range.Start && tracker.RequestedRange.End <= range.End);
            }
        }

        /// <summary>
        /// Remove all ranges from the missing list. The recalls will complete but no new recalls will be done before new ranges are added.
        /// </summary>
        public void RemoveAllMissingRanges()
        {
            lock (_requestLock)
            {
                _activeRequests.Clear();
            }
        }

        public bool ContainsMissingItems
        {
            get
            {
                lock (_requestLock)
                {
                    return _activeRequests.Any(r => !r.IsRequestCompleted);
                }
            }
        }

        public void ConsumeItem(IRawPacket item)
        {
            // Packets flagged as received from a specific SD source are ignored entirely.
            if (item.Status.IsFlagSet(PacketStatus.ReceivedFromSpecificSd))
                return;
            var currentCounter = (uint)item.Timestamp.MessageCounter;
            // Only real-time packets move the shared window forward. Other packets just fill in
            // counters that are still inside it.
            if (item.IsRealTime())
            {
                _lastCounter = currentCounter;
            }
            lock (_sharedLock)
            {
                _sharedCache.InsertIfNeeded(item);
            }
            lock (_requestLock)
            {
                //Insert into all request udpates if needed.
                foreach (var tracker in _activeRequests)
                {
                    tracker.InsertIfNeeded(item);
                }

                //Purge very old requests that are no longer fulfillable or where the client is no longer waiting.
                DiscardVeryOldRequests();

            }
        }

        private void DiscardVeryOldRequests()
        {
            lock (_requestLock)
            {
                // Requests starting more than 2000 counters before the latest real-time counter
                // are dropped; with _lastCounter at 5000, anything starting below 3000 goes. The
                // guard keeps the unsigned subtraction from wrapping.
                var discardThreshold = 2000u;
                if (_lastCounter > discardThreshold)
                {
                    _activeRequests.RemoveAll(req => req.RequestedRange.Start < _lastCounter - discardThreshold);
                }
            }
        }

        /// <summary>
        /// The window is framesToKeepInCache counters ending at _lastCounter, both ends inclusive;
        /// for example, keeping 100 at counter 250 gives 150..250. Until the counter reaches that
        /// size the window is 0..framesToKeepInCache, so the subtraction cannot wrap.
        /// </summary>
        private Range<uint> GetMaxSharedCacheRange()
        {
            if (_lastCounter < _framesToKeepInCache)
                return new Range<uint>(0, _framesToKeepInCache);
            
            return new Range<uint>(_lastCounter - _framesToKeepInCache, _lastCounter);
        }

        /// <summary>
        /// Returns the tracker whose bounds match exactly, or builds and adds a new one seeded from
        /// the shared window.
        /// </summary>
        IRequestTracker CreateNewRequestTracker(Range<uint> range)
        {
            lock (_requestLock)
            {
                return _activeRequests.GetOrCreate(r => r.RequestedRange.Start == range.Start && r.RequestedRange.End == range.End,
                                                   () =>
                                                   {
                                                       Log.Debug("New RequestTracker requested for ", range.ToString());
                                                       return new RequestTracker(this, range);
                                                   });
            }
        }

        public IList<BurstRequestStatus> CurrentRequestStatus
        {
            get
            {
                List<BurstRequestStatus> requests;
                lock (_requestLock)
                {
                    // Status is built under the lock, and each entry carries that tracker's packet
                    // snapshot.
                    requests = _activeRequests.Select(r => new BurstRequestStatus(new DetailedRequestInfo(_pmuId, r.RequestedRange), r.IsRequestCompleted, r.Packets)).ToList();
                }
                return requests;
            }
        }

        /// <summary>
        /// Makes the active set match the given ranges. It adds trackers for new ranges, keeps
        /// matching ones with their packets and drops the rest. ranges is enumerated more than
        /// once, so it must yield the same items each time.
        /// </summary>
        public void UpdateRequests(IEnumerable<Range<uint>> ranges)
        {
            lock (_requestLock)
            {
                foreach (var range in ranges)
                {
                    CreateNewRequestTracker(range);
                }

                IEqualityComparer<Range<uint>> comparer = new RangeEqualityComparer<uint>();
                _activeRequests.RemoveAll(r => !ranges.Contains(r.RequestedRange, comparer));
            }
        }

        #region Implementation of IStoppable

        /// <summary>
        /// Nothing to stop, because the cache owns no threads or timers.
        /// </summary>
        public void Stop()
        {
            
        }

        #endregion
    }
}
