/*
 * Queues packet ranges that a user explicitly asked to fetch as event details, at the highest
 * priority, by wrapping a MissingRangesTracker created for the device. Every member forwards to
 * that inner tracker while holding one private lock, so user commands, removals and queries from
 * different threads run one at a time. Stopping clears every queued range.
 */
using Obtarel.Collections;
using Obtarel.Pmu.Concentrator.PacketTracking;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Remoting.UserCommands;
using Obtarel.Threading;

namespace Obtarel.Pmu.Concentrator.DelayedAnalysis
{
    class EventDetailsFullRequestPacketTracker : IMissingRangesTracker, IMissingRangesProvider, IConsumer<IEventDetailsRequestUserCommand>, IStoppable
    {
        private readonly object _lock = new object();

        private readonly PmuLog Log;

        private readonly IMissingRangesTracker _missingRangesTracker;

        public EventDetailsFullRequestPacketTracker(int pmuId, ISdMemoryStatusInternal memoryStatus, IMissingRangesSource missingRangesSource)
        {
            Log = new PmuLog(pmuId, "EventDetailsFullRequestManager");

            _missingRangesTracker = MissingRangesTracker.Create(pmuId, RequestPriority.Highest, memoryStatus, missingRangesSource);
        }

        public void ConsumeItem(IEventDetailsRequestUserCommand item)
        {
            // Only the concrete EventDetailsRequestUserCommand is handled; other implementations
            // of the interface are ignored.
            if (!(item is EventDetailsRequestUserCommand eventDetailsRequestUserCommand))
            {
                return;
            }

            // The command supplies both the packet range and the request info queued with it.
            var range = eventDetailsRequestUserCommand.ToStatusRange();
            AddMissingRange(range.Range, range.Status);
        }

        public void AddMissingRange(Range<uint> range, IRangeRequestInfo info)
        {
            lock (_lock)
            {
                _missingRangesTracker.AddMissingRange(range, info);
            }
        }

        public void RemoveMissingRange(Range<uint> range, Fps fps)
        {
            lock (_lock)
            {
                _missingRangesTracker.RemoveMissingRange(range, fps);
            }
        }

        public void RemoveAllMissingRanges()
        {
            lock (_lock)
            {
                _missingRangesTracker.RemoveAllMissingRanges();
            }
        }

        public bool IsMemoryStatusKnown
        {
            get
            {
                lock (_lock)
                {
                    return _missingRangesTracker.IsMemoryStatusKnown;
                }
            }
        }

        public bool ContainsMissingItems
        {
            get
            {
                lock (_lock)
                {
                    return _missingRangesTracker.ContainsMissingItems;
                }
            }
        }

        public long NumberOfMissingPackets
        {
            get
            {
                lock (_lock)
                {
                    return _missingRangesTracker.NumberOfMissingPackets;
                }
            }
        }

        /// <summary>
        /// Fixed at Highest, the same priority the inner tracker was created with.
        /// </summary>
        public RequestPriority Priority => RequestPriority.Highest;

        /// <summary>
        /// The lock covers only the retrieval; the caller uses the returned range outside it.
        /// </summary>
        public IStatusRange<IRangeRequestInfo> GetNextMissingRange()
        {
            lock (_lock)
            {
                return _missingRangesTracker.GetNextMissingRange();
            }
        }

        /// <summary>
        /// Stopping discards pending user requests, so none stay queued afterwards.
        /// </summary>
        public void Stop()
        {
            RemoveAllMissingRanges();
        }
    }
}
