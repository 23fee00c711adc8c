/*
 * Holds one time-stamped minimum, average and maximum reading for a device's quantity, phase and
 * harmonic. Its identity rests on timestamp, quantity, phase and harmonic alone, so matching
 * readings collide in hash-based collections.
 */
using System;

namespace Obtarel.Pmu.Entities
{
    public class Aggregate : IEquatable<Aggregate>, ITimestamped, IHasPmuId
    {
        public Int64 Timestamp { get; set; }
        public QuantityType Quantity { get; set; }
        public byte PhaseNo { get; set; }
        public byte HarmNo { get; set; }
        public Int32 DeviceId { get; set; }
        public float Min { get; set; }
        public float Avg { get; set; }
        public float Max { get; set; }

        public int PmuId
        {
            get { return DeviceId; }
        }

        /// <summary>
        /// Readings match when timestamp, quantity, phase and harmonic agree; DeviceId and the Min,
        /// Avg and Max values are ignored.
        /// </summary>
        public bool Equals(Aggregate other)
        {
            if (other == null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            return Timestamp == other.Timestamp
                   && Quantity == other.Quantity
                   && PhaseNo == other.PhaseNo
                   && HarmNo == other.HarmNo;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Aggregate);
        }

        public override int GetHashCode()
        {
            // Mixes the same four fields as Equals, multiplying the running value by 17 before
            // adding each field, so equal readings share a hash code.
            return ((((101*17) + Timestamp.GetHashCode())*17 + (int) Quantity)*17 + PhaseNo)*17 + HarmNo;
        }
    }
}
