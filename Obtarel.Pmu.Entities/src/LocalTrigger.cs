/*
 * Holds one local trigger's settings and gives it value equality: Equals(object) forwards to the
 * typed Equals, and GetHashCode mixes in the limits only for enabled triggers, so objects that
 * compare equal also hash alike.
 */
using System;

namespace Obtarel.Pmu.Entities
{
    public class LocalTrigger : IEquatable<LocalTrigger>
    {
        /// <summary>
        /// Trigger type.
        /// </summary>
        public LocalTriggerType Type { get; set; }
        /// <summary>
        /// Is the trigger enabled?
        /// </summary>
        public bool Enabled { get; set; }
        /// <summary>
        /// Low limit
        /// </summary>
        public short LowLimit { get; set; }
        /// <summary>
        /// High limit
        /// </summary>
        public short HighLimit { get; set; }

        public bool Equals(LocalTrigger other)
        {
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;

            if (Type != other.Type) return false;

            // Two disabled triggers of the same type are equal even when their stored limits
            // differ.
            if (!Enabled && !other.Enabled)
            {
                return true;
            }

            // At least one is enabled here, so a mismatch means one is on and one is off.
            if (Enabled != other.Enabled) return false;

            return (LowLimit == other.LowLimit && HighLimit == other.HighLimit);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as LocalTrigger);
        }

        public override int GetHashCode()
        {
            int hash = (int)Type;
            hash = hash * 101 * 17 + (Enabled ? 57 : 0);
            // Limits count only when enabled; disabled type value 2 hashes to 2*101*17 = 3434
            // whatever its limits.
            if (Enabled)
            {
                hash = hash * 17 + LowLimit;
                hash = hash * 17 + HighLimit;
            }

            return hash;
        }

        public override string ToString()
        {
            // High limit prints before low.
            return "{0} {1} Hi:{2:0} Lo:{3:0}".FormatWith(
                Type, 
                Enabled ? "Enabled": "DISABLED",
                HighLimit, 
                LowLimit);
        }
    }
}
