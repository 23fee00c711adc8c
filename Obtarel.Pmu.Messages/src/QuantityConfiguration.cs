/*
 * Settable implementation of IQuantityConfiguration that also carries a current range.
 */
using System;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Messages
{
    public class QuantityConfiguration : IQuantityConfiguration
    {
        public double ConversionFactor { get; set; }
        public CoordinateFormat CoordinateFormat { get; set; }
        [CLSCompliant(false)]
        public QuantityType QuantityType { get; set; }
        [CLSCompliant(false)]
        public ClampType ClampType { get; set; }
        [CLSCompliant(false)]
        public CurrentRange CurrentRange { get; set; }
        public byte PhaseNumber { get; set; }
        /// <summary>
        /// Nullable, so a configuration may carry no raw phase correction.
        /// </summary>
        public double? RawPhaseCorrection { get; set; }
    }
}
