using System;

namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// Counter and reported time of one frame; FrameInfo adds the device and status columns.
    /// </summary>
    public class FrameTimeInfo : IFrameTimeInfo
    {
        public virtual int MessageCounter { get; set; }
        public virtual long ReportedTicks { get; set; }

        /// <summary>
        /// Whole seconds of the reported time minus the counter, as FrameRange computes it.
        /// </summary>
        public virtual long GetTimeToCounterOffset() => FrameRange.GetTimeToCounterOffset(ReportedTicks, (uint)MessageCounter);

        /// <summary>
        /// The counter this frame's offset gives to another time, one counter a second.
        /// </summary>
        public virtual uint TimeToCounter(long ticks) => (uint)(ticks / TimeSpan.TicksPerSecond - GetTimeToCounterOffset());

        public override string ToString() => $"[Counter:{MessageCounter}, Ticks:{ReportedTicks}]";
    }

    /// <summary>
    /// Stored frame record: counter, time and status.
    /// </summary>
    public interface IFrameInfo : IFrameTimeInfo, IFrameStatus
    {
        int PmuId { get; }
        byte Resolution { get; }
    }
}
