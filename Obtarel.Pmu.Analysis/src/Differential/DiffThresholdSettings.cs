using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.Differential
{
    /// <summary>
    /// Cached threshold settings for differential protection
    /// </summary>
    public class DiffThresholdSettings
    {
        /// <summary>
        /// Nominal current, in Amps
        /// </summary>
        public readonly double inomAmp;
        
        /// <summary>
        /// Power Line
        /// </summary>
        public readonly C37powerLine line;

        /// <summary>
        /// Threshold I min value, in Amps
        /// </summary>
        public readonly double idminAmp;

        /// <summary>
        /// I value at end S2 in amps
        /// </summary>
        public readonly double iAtEndS2Amp;

        /// <summary>
        /// The s1 end
        /// </summary>
        public readonly double endS1Amp;

        /// <summary>
        /// S2 end current, in Amps
        /// </summary>
        public readonly double endS2Amp;

        /// <summary>
        /// The s2 slope
        /// </summary>
        public readonly double slopeS2;

        /// <summary>
        /// The s3 slope
        /// </summary>
        public readonly double slopeS3;

        /// <summary>
        /// Initializes a new instance of the <see cref="DiffThresholdSettings"/> class.
        /// </summary>
        /// <param name="powerline">The powerline.</param>
        public DiffThresholdSettings(C37powerLine powerline)
        {
            // The line reference is kept alongside the derived Amp values, which are computed once
            // here and are not refreshed if the line's settings change later.
            this.line = powerline;

            this.inomAmp = line.NominalCurrent.ToDoubleMultiplied();
            // IdMin, EndSection1 and EndSection2 are multiples of nominal current. For example,
            // with Inom 1000 A and IdMin 0.3 the threshold is 300 A.
            this.idminAmp = inomAmp*line.IdMin;
            this.endS1Amp = inomAmp*line.EndSection1;
            this.endS2Amp = inomAmp*line.EndSection2;
            // Slopes are configured in percent, so 30 becomes 0.30.
            this.slopeS2 = line.SlopeSection2/100.0;
            this.slopeS3 = line.SlopeSection3/100.0;
            // The threshold at the end of section 2 is the base threshold plus the section-2 rise.
            // With idmin 300 A, slope 0.3, S1 end 1000 A and S2 end 3000 A, it is 300 + 0.3*2000 =
            // 900 A.
            this.iAtEndS2Amp = idminAmp + slopeS2*(endS2Amp - endS1Amp);
        }
    }
}
