/*
 * Holds one PMU's aggregate snapshot: voltage and current phasors for each phase plus a frequency
 * aggregate, with lookups by quantity type and phase number. GetVectorAggregates sends Voltage and
 * Current to GetVoltage and GetCurrent. Those map phase 0 to the N slot and phases 1 to 3 to the
 * numbered slots. A vector aggregate pairs two scalar min/avg/max triples, one for magnitude and
 * one for angle. Every slot is a settable property and stays null until it is assigned.
 */
using System;
using System.Collections.Generic;

namespace Obtarel.Pmu.Entities
{
    public class PhasorAggregate
    {
        public int PmuId { get; set; }

        public long ReportedTicks { get; set; }

        /// <summary>
        /// Any quantity type other than Voltage or Current throws ArgumentException. An
        /// out-of-range phase is rejected later, by the per-quantity lookup.
        /// </summary>
        public VectorAggregateValues GetVectorAggregates(QuantityType qType, int phaseNo)
        {
            switch (qType)
            {
                case QuantityType.Voltage:
                    return GetVoltage(phaseNo);

                case QuantityType.Current:
                    return GetCurrent(phaseNo);

                default:
                    throw new ArgumentException($"Unsupported vector quantity type: {qType}");
            }
        }

        /// <summary>
        /// phaseNo is not used because there is one frequency aggregate. For example,
        /// (MeasuredFrequency, 3) returns Freq.
        /// </summary>
        public ScalarAggregateValues GetScalarAggregates(QuantityType qType, int phaseNo)
        {
            if (qType != QuantityType.MeasuredFrequency)
            {
                throw new ArgumentException($"Unsupported scalar quantity type: {qType}");
            }

            return Freq;
        }

        /// <summary>
        /// Phase 0 is the neutral slot UN. Any value outside 0 to 3 throws
        /// ArgumentOutOfRangeException, so callers should range-check before iterating phases.
        /// </summary>
        public VectorAggregateValues GetVoltage(int phaseNo)
        {
            switch (phaseNo)
            {
                case 0:
                    return UN;

                case 1:
                    return U1;

                case 2:
                    return U2;

                case 3:
                    return U3;

                default:
                    throw new ArgumentOutOfRangeException($"phaseNo is {phaseNo}");
            }
        }

        public VectorAggregateValues GetCurrent(int phaseNo)
        {
            switch (phaseNo)
            {
                case 0:
                    return IN;

                case 1:
                    return I1;

                case 2:
                    return I2;

                case 3:
                    return I3;

                default:
                    throw new ArgumentOutOfRangeException($"phaseNo is {phaseNo}");
            }
        }

        /// <summary>
        /// Yields in phase order 0, 1, 2, 3, so a position in the sequence matches the phaseNo that
        /// GetVoltage accepts. The iterator reads the properties only while it is enumerated, so
        /// assignments made after the call still show up.
        /// </summary>
        public IEnumerable<VectorAggregateValues> GetVoltageVectorAggregates()
        {
            yield return UN;
            yield return U1;
            yield return U2;
            yield return U3;
        }

        public IEnumerable<VectorAggregateValues> GetCurrentVectorAggregates()
        {
            yield return IN;
            yield return I1;
            yield return I2;
            yield return I3;
        }

        public VectorAggregateValues UN { get; set; }

        public VectorAggregateValues U1 { get; set; }

        public VectorAggregateValues U2 { get; set; }

        public VectorAggregateValues U3 { get; set; }

        public VectorAggregateValues IN { get; set; }

        public VectorAggregateValues I1 { get; set; }

        public VectorAggregateValues I2 { get; set; }

        public VectorAggregateValues I3 { get; set; }

        public ScalarAggregateValues Freq { get; set; }

        /// <summary>
        /// Converted from ReportedTicks each time it is read, so it always follows the current
        /// ticks value.
        /// </summary>
        public DateTime ReportedTimeUtc => ReportedTicks.ToDateTimeUtc();

    }

    /// <summary>
    /// A mutable min/avg/max triple. The constructor does not check that min is at most avg and avg
    /// is at most max.
    /// </summary>
    public class ScalarAggregateValues
    {
        public double Min { get; set; }

        public double Avg { get; set; }

        public double Max { get; set; }

        public ScalarAggregateValues(double min, double avg, double max)
        {
            Min = min;
            Avg = avg;
            Max = max;
        }
    }

    public class VectorAggregateValues
    {
        public ScalarAggregateValues Magnitude { get; }

        public ScalarAggregateValues Angle { get; }

        public VectorAggregateValues(ScalarAggregateValues mag, ScalarAggregateValues angle)
        {
            Magnitude = mag;
            Angle = angle;
        }

        /// <summary>
        /// The float arguments widen to double inside the two triples. Magnitude values come first,
        /// then angle values.
        /// </summary>
        public VectorAggregateValues(float minMag, float avgMag, float maxMag, float minAngle, float avgAngle, float maxAngle)
            : this(new ScalarAggregateValues(minMag, avgMag, maxMag),
                new ScalarAggregateValues(minAngle, avgAngle, maxAngle))
        {
        }
    }
}
