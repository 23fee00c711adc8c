/*
 * Describes one detected oscillation mode on a device quantity: frequency, amplitude and damping
 * figures, plus a start time and a duration in ticks. Matches gives a loose identity (the same Id,
 * or the same device, quantity and mode number), and Equals also requires identical timing. The
 * object overload and the hash code let instances be used in sets and dictionaries.
 */
using System;

namespace Obtarel.Pmu.Entities
{
    public class ModeEvent : IEquatable<ModeEvent>
    {
        public long Id { get; protected set; }
        public long RuleId { get; set; }
        public int PmuId { get; set; }
        public long Quantity { get; set; }
        public long StartTimestamp { get; set; }
        public long Duration { get; set; }
        public float Freq { get; set; }
        public float Amp { get; set; }
        public float AvgAmp { get; set; }
        public float MaxAmp { get; set; }
        public float Damp { get; set; }
        public byte ModeNo { get; set; }
        /// <summary>
        /// Derived, never stored: a start of 1,000 ticks with a duration of 500 ticks gives 1,500.
        /// </summary>
        public long EndTimestamp { get { return StartTimestamp + Duration; } } 

        public bool Matches(ModeEvent other)
        {
            if (other == null)
                return false;
            // A shared non-zero Id counts as a match on its own, even when device, quantity or mode
            // number differ.
            if (Id != 0 && Id == other.Id)
                return true;

            return PmuId == other.PmuId &&
                   Quantity == other.Quantity &&
                   ModeNo == other.ModeNo;
        }

        public bool Equals(ModeEvent other)
        {
            return Matches(other) &&
                   StartTimestamp == other.StartTimestamp &&
                   Duration == other.Duration;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ModeEvent);
        }

        public override int GetHashCode()
        {
            const int p1 = 31;
            const int p3 = 6151;
            const int p2 = 5001539;
            const int p4 = 31;
            unchecked
            {
                int hash = p1 * p2;
                hash += Duration.GetHashCode();
                hash *= p4;
                // Integer division truncates to whole seconds, so start ticks 10,000,000 and
                // 19,999,999 both contribute 1.
                hash += (StartTimestamp / TimeSpan.TicksPerSecond).GetHashCode();
                hash *= p3;
                hash += StartTimestamp.GetHashCode();

                return hash;
            }
        }

        public override string ToString()
        {
            // The shown duration is whole seconds plus one: a 2.5 s duration (25,000,000 ticks)
            // gives (25,000,000 + 10,000,000) / 10,000,000 = 3, and a zero duration gives 1.
            return string.Format(
                "PMU#{0} Qty{1} M{2}: f={3:0.000}Hz zeta={4:0.0}% ",
                PmuId,
                Quantity,
                ModeNo,
                Freq,
                Damp) +
                string.Format(
                "started at {0:yyyy-MM-dd-HH:mm:ss.fff}, ",
                StartTimestamp.ToDateTimeUtc()) +
                string.Format("duration {0}s", ((EndTimestamp - StartTimestamp + TimeSpan.TicksPerSecond) / TimeSpan.TicksPerSecond));
        }
    }
}
