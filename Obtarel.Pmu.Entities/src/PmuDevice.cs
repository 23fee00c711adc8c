/*
 * Holds one device's identity and state; a new device is active, stamped with the current time,
 * and not auto-created unless the caller says so.
 */
using System;

namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// A device known to the concentrator, found by its network id.
    /// </summary>
    public partial class PmuDevice
    {
        protected PmuDevice()
        {
        }

        /// <summary>
        /// Description defaults to null and Fps to 0, and DateCreated is the current TimeProvider
        /// time in ticks.
        /// </summary>
        public PmuDevice(int networkId, string name, string description = null, bool isAutoCreated = false)
        {
            NetworkID = networkId;
            Name = name;
            Description = description;
            IsAutoCreated = isAutoCreated;
            IsActive = true;
            DateCreated = TimeProvider.UtcNow.Ticks;
        }

        /// <summary>
        /// Neither constructor sets Id, so it stays 0 until it is assigned through the protected
        /// setter.
        /// </summary>
        public virtual int Id { get; protected set; }
        public virtual int NetworkID { get; set; }
        public virtual string Name { get; set; }
        public virtual string Description { get; set; }
        public virtual int Fps { get; set; }
        public virtual bool IsActive { get; set; }
        public virtual bool IsAutoCreated { get; set; }
        public virtual long DateCreated { get; set; }

        public override string ToString() => $"Pmu {NetworkID} '{Name}'";
    }
}
