/*
 * Holds one export job and owns its DeviceRequests list. AddDeviceRequest attaches a device part
 * so that the back-reference and the list stay in step. StartTicks and EndTicks are tick counts
 * that ToString reads as UTC.
 */
using System;
using System.Collections.Generic;

namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// A user's request to export a time range of several devices, with one DeviceRequest per
    /// device.
    /// </summary>
    public partial class ExportRequest
    {
        public virtual long Id { get; protected set; }
        public virtual string Name { get; set; }
        public virtual string UserId { get; set; }
        public virtual long StartTicks { get; set; }
        public virtual long EndTicks { get; set; }
        public virtual int Fps { get; set; }
        public virtual ExportAdminColumns AdminColumns { get; set; }
        public virtual bool AllowInvalidGPSSignal { get; set; }
        public virtual bool ShouldCollect { get; set; }
        public virtual bool ShouldCreateArchive { get; set; }
        public virtual string TrendExportParams { get; set; }
        public virtual string ArchiveLocation { get; set; }
        public virtual RequestStatus Status { get; set; }
        public virtual DateTime TimeRequested { get; set; }
        public virtual bool IsCanceled { get; set; }
        /// <summary>
        /// Starts as an empty list so AddDeviceRequest works on a new instance. The setter is
        /// protected, so callers change the contents, not the list itself.
        /// </summary>
        public virtual IList<DeviceRequest> DeviceRequests { get; protected set; } = new List<DeviceRequest>();

        public virtual void AddDeviceRequest(DeviceRequest request)
        {
            // The back-reference is set before the add, so the child already points to this export
            // when it enters the list.
            request.ParentRequest = this;
            DeviceRequests.Add(request);
        }

        public override string ToString() => $"Export request {Id} '{Name}' [{new DateTime(StartTicks, DateTimeKind.Utc):s} - {new DateTime(EndTicks, DateTimeKind.Utc):s}], {Status}";
    }
}
