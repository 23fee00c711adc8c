/*
 * Declares a device memory tracker that can be reset, plus a simple implementation. In that
 * implementation the device memory range and the oldest-packet flag are plain settable properties,
 * and Reset only runs a callback given at construction, which is empty by default.
 */
using System;
using Obtarel.Collections;

namespace Obtarel.Pmu.Concentrator.PacketTracking
{
    public interface IMemoryTracker
    {
        void Reset();
    }

    public class DummyMemoryTracker : IMemoryTracker
    {
        private readonly Action _resetAction;

        public DummyMemoryTracker(Range<uint> range, bool isOldestPacketKnown)
            : this(range, isOldestPacketKnown, () => { }) { }

        public DummyMemoryTracker(Range<uint> range, bool isOldestPacketKnown, Action resetAction)
        {
            DeviceMemoryRange = range;
            IsOldestPacketKnown = isOldestPacketKnown;
            _resetAction = resetAction;
        }
        public Range<uint> DeviceMemoryRange { get; set; }
        public bool IsOldestPacketKnown { get; set; }
        public void Reset()
        {
            _resetAction.Invoke();
        }
    }
}
