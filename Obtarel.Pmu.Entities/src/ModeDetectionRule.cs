using System;

namespace Obtarel.Pmu.Entities
{
    public class ModeDetectionRule : IEquatable<ModeDetectionRule>
    {
        public long Id { get; set; }
        public int PmuId { get; set; }
        public long Quantity { get; set; }
        public long SettingsId { get; set; }
        public double MagnitudeThreshold { get; set; }
        public double SigmaThreshold { get; set; }
        public double MinFreq { get; set; }
        public double MaxFreq { get; set; }
        public double DurationThresholdCycles { get; set; }
        public double DurationThresholdSeconds { get; set; }
        public double MaxGapSteps { get; set; }
        public bool ShouldRunOnline { get; set; }
        public bool IsHidden { get; set; }

        public bool Equals(ModeDetectionRule other)
        {
            if (other == null) return false;

            // Equal non-zero Ids count as a match even when every other field differs, so a stored
            // rule equals its edited copy.
            if (Id != 0 && other.Id == this.Id) return true;

            // With different Ids, every setting must match exactly; doubles compare with ==, so
            // values that differ only by rounding count as unequal.
            return PmuId == other.PmuId &&
                   Quantity == other.Quantity &&
                   SettingsId == other.SettingsId &&
                   MagnitudeThreshold == other.MagnitudeThreshold &&
                   SigmaThreshold == other.SigmaThreshold &&
                   MinFreq == other.MinFreq &&
                   MaxFreq == other.MaxFreq &&
                   DurationThresholdCycles == other.DurationThresholdCycles &&
                   DurationThresholdSeconds == other.DurationThresholdSeconds &&
                   MaxGapSteps == other.MaxGapSteps &&
                   ShouldRunOnline == other.ShouldRunOnline &&
                   IsHidden == other.IsHidden;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ModeDetectionRule);
        }

        /// <summary>
        /// Two rules equal by Id may differ in every field, so no field can go into the hash: all
        /// rules share one hash and Equals tells them apart.
        /// </summary>
        public override int GetHashCode()
        {
            return 5001539;
        }
    }
}
