/*
 * Declares three plain data holders: a group's start and stop times, a link from a group start
 * time to a device and message counter, and a request's status with its timestamp. None has
 * behaviour beyond settable properties and a parameterless constructor.
 */
using System;

namespace Obtarel.Pmu.Entities
{
    public class WaveformGroup
    {
        public long StartTime { get; set; }
        public long StopTime { get; set; }

        public WaveformGroup() { }
    }

    public class WaveformRequestGroupAssociation
    {
        public long GroupStartTime { get; set; }
        public Int32 DeviceId { get; set; }
        public long MessageCounter { get; set; }

        public WaveformRequestGroupAssociation() { }
    }

    public class WaveformRequestShortInfo
    {
        public long MessageCounter { get; set; }
        public long Timestamp { get; set; }
        public Int32 DeviceId { get; set; }
        public bool IsFinished { get; set; }

        public WaveformRequestShortInfo() { }
    }
}
