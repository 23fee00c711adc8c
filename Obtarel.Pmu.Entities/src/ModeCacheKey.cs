/*
 * Identifies a cached estimation result by settings id, quantity, PMU id and aligned timestamp,
 * with value equality, a hash and a sort order built from those fields. The constructor aligns the
 * timestamp once, so every later comparison uses aligned values.
 */
using Obtarel.Extensions;
using System;
using System.Runtime.Serialization;

namespace Obtarel.Pmu.Entities
{
    [DataContract]
    public struct ModeCacheKey : IEquatable<ModeCacheKey>, IComparable<ModeCacheKey>
    {
        [DataMember(Order = 1)]
        public readonly long Timestamp;
        [DataMember(Order = 2)]
        public readonly long Quantity;
        [DataMember(Order = 3)]
        public readonly long EstimationSettingsId;
        [DataMember(Order = 4)]
        public readonly int PmuId;
        /// <summary>
        /// A default-constructed key has both ids zero, so the key from Invalid always reports true
        /// here.
        /// </summary>
        public bool IsInvalid { get { return PmuId == 0 || EstimationSettingsId == 0; } }


        public static readonly long Interval = 100000000L;
        public static ModeCacheKey Invalid { get { return new ModeCacheKey();} }
        public ModeCacheKey(long settingsId, long timestamp, long quantity, int pmuId)
        {
            // Aligning here makes two readings inside the same interval produce the same key.
            Timestamp = timestamp.FloorToInterval(Interval);
            Quantity = quantity;
            PmuId = pmuId;
            EstimationSettingsId = settingsId;
        }

        public bool Equals(ModeCacheKey key)
        {
            return (Quantity == key.Quantity && PmuId == key.PmuId && Timestamp == key.Timestamp && EstimationSettingsId == key.EstimationSettingsId);
        }

        public override bool Equals(object obj)
        {
            return obj is ModeCacheKey ? base.Equals((ModeCacheKey)obj) : false;
        }

        public override int GetHashCode()
        {
            // This is the interval index: for example, an aligned Timestamp of 200000000 gives 2.
            long timeFraction = Timestamp / Interval;
            int hash = 5001539;
            hash = hash * 17 + EstimationSettingsId.GetHashCode();
            hash = hash * 857 + PmuId;
            hash = hash * 857 + Quantity.GetHashCode();
            // The shift count comes from the low five bits of hash, and any overflow wraps around.
            hash = (hash << (5 + hash)) ^ timeFraction.GetHashCode();
            return hash;
        }

        public int CompareTo(ModeCacheKey other)
        {
            // Keys sort by settings id, then quantity, then timestamp, and PmuId takes no part in
            // the order.
            var val = EstimationSettingsId.CompareTo(other.EstimationSettingsId);
            if (val == 0)
                val = Quantity.CompareTo(other.Quantity);
            if (val == 0)
                val = Timestamp.CompareTo(other.Timestamp);
            return val;
        }

        public static bool operator ==(ModeCacheKey a, ModeCacheKey b) { return a.Equals(b); }
        public static bool operator !=(ModeCacheKey a, ModeCacheKey b) { return !(a == b); }
    }
}
