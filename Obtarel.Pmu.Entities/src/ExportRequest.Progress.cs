using System;

namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// Download progress of one device's part of an export.
    /// </summary>
    public partial class DeviceRequest
    {
        public virtual float Progress { get; set; }
        public virtual int FramesToCollect { get; set; }
        public virtual int FramesCollected { get; set; }
        public virtual int EstimatedTimeRemainingSec { get; set; }
    }

    public partial class ExportRequest
    {
        /// <summary>
        /// When every device request of the export was done.
        /// </summary>
        public virtual DateTime? TimeFinished { get; set; }
    }
}
