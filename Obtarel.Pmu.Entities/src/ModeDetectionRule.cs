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
        /// Hashes only SettingsId, PmuId and Quantity, all compared in Equals, so rules equal by
        /// field keep one hash. Two rules equal only by Id may still hash differently.
        /// </summary>
        public override int GetHashCode()
        {
            // The multiply-and-add may overflow, so wraparound is allowed on purpose.
            unchecked
            {
                int hash = 5001539;
                hash = hash * 6151 + SettingsId.GetHashCode();
                hash = hash * 6151 + PmuId;
                hash = hash * 97157 + Quantity.GetHashCode();

                return hash;
            }
        }
    }
}
