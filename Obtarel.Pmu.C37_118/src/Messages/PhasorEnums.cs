/*
 * Enumerates phasor components and phasor modification flags. Aliases share values, so for example
 * Phase1 and PhaseA are both 1.
 */
using System;

namespace Obtarel.Pmu.C37_118.Messages
{
    /// <summary>
    /// Phasor component type
    /// </summary>
    public enum PhasorComponentType
    {
        Unknown = 0,
        PhaseA = 1,
        PhaseB = 2,
        PhaseC = 3,
        PhaseNeutral = 4,
        NegativeSequence = 5,
        PositiveSequence = 6,
        ZeroSequence = 7,

        // Names that callers use
        Phase1 = PhaseA,
        Phase2 = PhaseB,
        Phase3 = PhaseC,
        PositiveNeutral = PhaseNeutral,
        Residual = PhaseNeutral,
        Positive = PositiveSequence,
        Negative = NegativeSequence,
        Zero = ZeroSequence,
    }

    /// <summary>
    /// A set of phasor data modification flags.
    /// </summary>
    [Flags()]
    public enum PhasorDataModification
    {
        /// <summary>
        /// Each flag is one bit of a 16-bit word, so flags combine: UpsampledWithInterpolation |
        /// PhasorMagnitudeAdjustedForCalibration is 2 + 128 = 130.
        /// </summary>
        None = 0,
        Reserved_1 = 1 << 0,
        UpsampledWithInterpolation = 1 << 1,
        UpsampledWithExtrapolation = 1 << 2,
        DownsampledWithReselection = 1 << 3,
        DownsampledWithFIRFilter = 1 << 4,
        DownsampledWithNonFIRFilter = 1 << 5,
        FilteredWithoutChangingSampling = 1 << 6,
        PhasorMagnitudeAdjustedForCalibration = 1 << 7,
        PhasorPhaseAdjustedForCalibration = 1 << 8,
        PhasorPhaseAdjustedForRotation = 1 << 9,
        PseudoPhasorCombinedFromOtherPhasors = 1 << 10,
        Reserved_2 = 1 << 11,
        Reserved_3 = 1 << 12,
        Reserved_4 = 1 << 13,
        Reserved_5 = 1 << 14,
        /// <summary>
        /// The highest bit, 1 &lt;&lt; 15 = 32768, still fits in an unsigned 16-bit word.
        /// </summary>
        ModificationAppliedTypeUnknown = 1 << 15
    }
}
