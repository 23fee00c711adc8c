/*
 * Describes one detected event: which PMU, trigger source and rule raised it, when it started and
 * was detected, how long it lasted, and its start and peak values. TimeEnded is not stored: it is
 * derived from TimeStarted plus Duration, and setting it writes Duration. Two events are equal at
 * once when they share a non-null Id; otherwise they are compared by start, PMU, duration, trigger
 * source and rule.
 */
using System;

namespace Obtarel.Pmu.Entities
{
    public class Event : IEquatable<Event>
    {
        #region Information rendering

        /// <summary>
        /// A null Id never short-circuits equality; Equals then compares the event fields.
        /// </summary>
        public long? Id { get; protected set; }

        public int PmuId { get; set; }

        public TriggerSource TriggerSource { get; set; }

        public AnalysisRule AnalysisRule { get; set; }

        public EventGroup EventGroup { get; set; }

        /// <summary>
        /// The exact time when the analysis rule got triggered.
        /// </summary>
        public long? TimeStarted { get; set; }

        /// <summary>
        /// The time around when the analysis rule detector detected the rule being active.
        /// If the trigger was active before the first frame, this is the time when the tool
        /// registered that the trigger was indeed active in the stream.
        /// </summary>
        public long? TimeDetected { get; set; }


        /// <summary>
        /// The total time the rule was active
        /// </summary>
        public long? Duration { get; set; }

        /// <summary>
        /// The time of the peak value
        /// </summary>
        public long? PeakValueTime { get; set; }

        public ExportRequest ExportRequest { get; set; }


        /// <summary>
        /// Gets or sets the end time of the event (start time plus duration).
        /// </summary>
        public long? TimeEnded
        {
            // Null when there is no start time; falls back to the start time when Duration is
            // null, i.e. treats the event as zero length. E.g. start 1000 with duration 250 gives
            // 1250.
            get
            {
                if (TimeStarted == null) return null;
                if (Duration == null) return TimeStarted; // just in stupid cases
                return TimeStarted.Value + Duration.Value;
            }
            // Only Duration is stored. The value is ignored when there is no start time or when it
            // lies before the start. E.g. start 1000 with end 1250 sets Duration to 250. Assigning
            // null sets Duration to null, because a lifted comparison with null is false.
            set
            {
                if (TimeStarted == null) return;
                if (value < TimeStarted) return; // stupid input
                Duration = value - TimeStarted.Value;
            }
        }

        public double StartValue { get; set; }

        public double PeakValue { get; set; }

        public bool Hide { get; set; }

        public bool HideInTrendView { get; set; }

        public QuantityType Quantity { get; set; }
        #endregion

        #region Equality members

        /// <summary>
        /// Matching non-null Ids decide at once, but differing Ids fall through to the field
        /// comparison, so events with different Ids can still be equal. The rule check relies on
        /// AnalysisRule.Equals, which ignores rule ids.
        /// </summary>
        public bool Equals(Event other)
        {
            if (other == null) return false;
            if (Id.HasValue && Id == other.Id) return true;
            return TimeStarted.Equals(other.TimeStarted)
                && PmuId.Equals(other.PmuId)
                && Duration.Equals(other.Duration)
                && TriggerSource.Equals(other.TriggerSource)
                && ((AnalysisRule == null && other.AnalysisRule == null)
                    || (AnalysisRule != null && AnalysisRule.Equals(other.AnalysisRule)));
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Event);
        }

        /// <summary>
        /// Hashes PmuId alone: an event equal by Id may have a moved start, a longer duration or an
        /// edited rule, so those are left out, as are Id and TriggerSource. unchecked lets the
        /// arithmetic wrap.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                hash = hash * 31 + PmuId.GetHashCode();
                return hash;
            }
        }

        /// <summary>
        /// Builds a one-line summary for logs; an event without a rule prints "null" as its rule
        /// id.
        /// </summary>
        public override string ToString()
        {
            return "Event Id.{0}, Pmu#{1} Rule id {2}, Started:{3}, Duration:{4}".FormatWith(
                Id.ToStringSafe(),
                PmuId,
                (AnalysisRule != null) ? AnalysisRule.Id.ToStringSafe() : "null",
                TimeStarted.ToStringSafe(),
                Duration.ToStringSafe()
                );
        }
        #endregion
    }
}
