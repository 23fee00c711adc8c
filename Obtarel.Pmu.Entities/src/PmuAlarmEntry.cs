/*
 * Records one alarm reported by a device, with its time, event id, type flags, trigger value and
 * the count of skipped alarms; equality compares all six fields.
 */
using System;

namespace Obtarel.Pmu.Entities
{
    public class PmuAlarmEntry : IEquatable<PmuAlarmEntry>
    {
        public int PmuId { get; set; }
        public long EventTimestamp { get; set; }
        public int EventId { get; set; }
        public int TypeFlags { get; set; }
        public int TriggerValue { get; set; }
        public int NumAlarmsSkipped { get; set; }

        public override string ToString()
        {
            // TypeFlags prints as hex padded to at least four digits, so 5 shows as 0x0005 and
            // 0x1A2B as 0x1A2B.
            return string.Format("Alarm: Pmu#{0}, EvtId:{1}, Type:0x{2:X4}, ", PmuId, EventId, TypeFlags) +
                string.Format("Value:{0}, Num skipped: {1}, ", TriggerValue, NumAlarmsSkipped) +
                string.Format("Timestamp:{0:yyyy-MM-dd HH:mm:ss.fff}", EventTimestamp.ToDateTimeUtc());
        }

        public bool Equals(PmuAlarmEntry other) {
            if (other == null)
                return false;
            if (ReferenceEquals(this, other))
                return true;

            return PmuId == other.PmuId &&
                   EventTimestamp == other.EventTimestamp &&
                   EventId == other.EventId &&
                   TypeFlags == other.TypeFlags &&
                   TriggerValue == other.TriggerValue &&
                   NumAlarmsSkipped == other.NumAlarmsSkipped;
        }

        public override bool Equals(object obj) {
            return Equals(obj as PmuAlarmEntry);
        }

        public override int GetHashCode() {
            unchecked {
                // Hashes only PmuId, timestamp and event id, all of which Equals compares;
                // multiplying by 31 spreads the values, and unchecked lets the sum wrap on
                // overflow instead of throwing.
                return (PmuId * 31 + EventTimestamp.GetHashCode()) * 31 + EventId;
            }
        }
    }
}
