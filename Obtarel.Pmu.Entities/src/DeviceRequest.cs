/*
 * Row for one device's share of an export, linked back to its ExportRequest through ParentRequest
 * and carrying its own status, archive path and cancel flag.
 */
using System;

namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// The part of an export request that one device serves.
    /// </summary>
    public partial class DeviceRequest
    {
        /// <summary>
        /// Only this type or a derived one can set Id.
        /// </summary>
        public virtual long Id { get; protected set; }
        public virtual ExportRequest ParentRequest { get; set; }
        public virtual int NetworkID { get; set; }
        public virtual RequestStatus Status { get; set; }
        public virtual string ArchiveLocation { get; set; }
        public virtual DateTime TimeRequested { get; set; }
        public virtual bool IsCanceled { get; set; }

        public override string ToString() => $"Device request {Id} of Pmu {NetworkID}, {Status}";
    }
}
