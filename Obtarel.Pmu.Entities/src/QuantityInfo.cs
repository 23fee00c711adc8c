/*
 * Describes a measured quantity of one device; protected setters leave outside code read-only
 * access.
 */
using System;
using Object = System.Object;

namespace Obtarel.Pmu.Entities
{
    public class QuantityInfo
    {
        public long Id { get; protected set; }
        public int DeviceId { get; protected set; }
        public string Descriptor { get; protected set; }
        public string Symbol { get; protected set; }
        public string Unit { get; protected set; }
    }
}
