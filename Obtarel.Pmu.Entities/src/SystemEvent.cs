using System;

namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// Something that happened to the application or to a device, with its reason.
    /// </summary>
    public class SystemEvent
    {
        public virtual long Id { get; protected set; }
        public virtual int NetworkId { get; set; }
        public virtual long MessageCounter { get; set; }
        public virtual DateTime TimeDetected { get; set; }
        public virtual SystemEventType Type { get; set; }
        public virtual SystemEventReason Reason { get; set; }
        public virtual string AdditionalInfo { get; set; }
    }
}
