/*
 * Tests the PMU analysis pieces with synthetic measurements. FramePreprocessor turns
 * TestMeasurement values into per-unit phases, symmetrical components, power and flags.
 * AnalysisTracker and Analyzer follow a threshold rule over frames served per PMU id. The distance
 * protection calculator sorts a fault by its phases, ModeEstimator recovers damped oscillation
 * modes, and the Matlab helpers Poly and Hankel are checked against values worked by hand. Polar
 * builds vectors from magnitude and degrees, and Setup230V supplies the 230 V nominal setup that
 * per-unit values are based on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obtarel.Pmu.Analysis;
using Obtarel.Pmu.Analysis.Analyzers;
using Obtarel.Pmu.Analysis.Distance;
using Obtarel.Pmu.Analysis.Preprocessing;
using Obtarel.Pmu.Analysis.Prony;
using Obtarel.Pmu.Entities;
using Xunit;

namespace Obtarel.Pmu.Analysis.Tests
{
    public class AnalysisTests
    {
        /// <summary>
        /// One second in DateTime ticks, used to space frames one second apart.
        /// </summary>
        private const long Second = TimeSpan.TicksPerSecond;
        private static readonly long Start = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;

        /// <summary>
        /// The smallest measurement the preprocessor accepts. Its timestamp is always valid and its
        /// empty collections stand for absent channels.
        /// </summary>
        private class TestMeasurement : IMeasurement
        {
            public long Timestamp { get; set; }
            public bool IsTimestampValid => true;
            public IEnumerable<VectorValue> Vectors { get; set; } = new VectorValue[0];
            public IEnumerable<ScalarValue> Scalars { get; set; } = new ScalarValue[0];
            public IEnumerable<ComputedValue> OtherValues => new ComputedValue[0];
            public IEnumerable<DigitalChannel64x> Digitals => new DigitalChannel64x[0];
        }

        private static VectorValue Polar(QuantityType q, byte phase, double magnitude, double degrees)
        {
            // Converts degrees to radians, then splits the magnitude into real and imaginary
            // parts.
            var rad = degrees * Math.PI / 180;
            return new VectorValue(q, phase, magnitude * Math.Cos(rad), magnitude * Math.Sin(rad));
        }

        /// <summary>
        /// Ignores the tick value passed in and always returns setup 1 with a nominal voltage of
        /// 230 V. Every per-unit result below is measured against this nominal.
        /// </summary>
        private static MeasurementSetup Setup230V(long ticks) =>
            new MeasurementSetup(1, new DateTime(Start, DateTimeKind.Utc)) { NominalVoltage = new FixedDecimal3(230d) };

        [Fact]
        public void Preprocessing_GivesPerUnitPhasesAndSymmetricalComponents()
        {
            // The input is a balanced positive-sequence set. The currents lag the voltages by 30°,
            // so the negative and zero sequences should vanish.
            var pp = new FramePreprocessor(50, Setup230V);
            var meas = new TestMeasurement
            {
                Timestamp = Start,
                Vectors = new[]
                {
                    Polar(QuantityType.Voltage, 1, 230, 0), Polar(QuantityType.Voltage, 2, 230, -120), Polar(QuantityType.Voltage, 3, 230, 120),
                    Polar(QuantityType.Current, 1, 100, -30), Polar(QuantityType.Current, 2, 100, -150), Polar(QuantityType.Current, 3, 100, 90),
                }
            };

            var frame = pp.Process(meas);

            // 230 V over the 230 V nominal gives 1.0 per unit.
            Assert.Equal(1.0, frame.Voltage.Phase[1].Abs.Actual, 3);
            Assert.Equal(1.0, frame.Voltage.PositiveSymmetry.Abs.Actual, 3);
            Assert.Equal(0.0, frame.Voltage.NegativeSymmetry.Abs.Actual, 3);
            Assert.Equal(0.0, frame.Voltage.ZeroSymmetry.Abs.Actual, 3);
            // The current is not scaled to per unit here and stays at its 100 A phase magnitude.
            Assert.Equal(100.0, frame.Current.PositiveSymmetry.Abs.Actual, 2);
            // Three phases times 230 V times 100 A times cos 30° gives about 59756 W, checked to
            // the nearest unit.
            Assert.Equal(3 * 230 * 100 * Math.Cos(Math.PI / 6), frame.ActivePower.Total.Actual, 0);
            Assert.Equal(ProcessingFlags.None, frame.Flags);
        }

        [Fact]
        public void Preprocessing_FlagsFramesWithoutGpsLock()
        {
            // A frame with no vectors, processed with the GPS disconnected, must carry the
            // GpsError flag.
            var frame = new FramePreprocessor(50, Setup230V).Process(new TestMeasurement { Timestamp = Start }, GpsStatus.Disconnected);

            Assert.True(frame.Flags.HasFlag(ProcessingFlags.GpsError));
        }

        private static List<IPreprocessedFrame> FrequencyFrames(params double[] frequencies)
        {
            // Timestamps are Start plus i seconds. Each frame carries only a measured-frequency
            // scalar, so the rule test can state its timing in whole seconds.
            var pp = new FramePreprocessor(50, Setup230V, false);
            return frequencies.Select((f, i) => pp.Process(new TestMeasurement
            {
                Timestamp = Start + i * Second,
                Scalars = new[] { new ScalarValue(QuantityType.MeasuredFrequency, 0, f) }
            })).ToList();
        }

        [Fact]
        public void RuleAnalyzer_OpensAndClosesEventWithValueAndTimeHysteresis()
        {
            var rule = new AnalysisRule
            {
                LeftValue = new ValueDefinition { PmuId = 7, Quantity = QuantityType.MeasuredFrequency, Processing = AnalysisProcessing.Plain },
                ExpectedValue = 50,
                ErrorThreshold = 0.1,
                ValueHysteresis = 10,
                TimeHysteresis = 2,
                Direction = ThresholdDirection.Both,
            };
            // Frame i is at Start plus i seconds. The worst deviation is 0.4 Hz at index 2, and
            // index 3 deviates by 0.095 Hz.
            var frames = FrequencyFrames(50, 50.3, 50.4, 50.095, 50.0, 50.0, 50.0);
            // The tracker serves frames only for PMU 7, the id the rule reads, and an empty
            // sequence for any other id.
            var tracker = new AnalysisTracker(rule, Analyzer.CreateFor(rule));

            var statuses = tracker.Analyze(pmu => pmu == 7 ? frames : Enumerable.Empty<IPreprocessedFrame>()).ToList();

            // The value hysteresis shrinks the 0.1 Hz threshold by 10 % to 0.09 Hz. The time
            // hysteresis closes the event at index 5, which is 3 s after the last bad frame at
            // index 2.
            Assert.Equal(new[]
            {
                IssueStatus.NoIssues, IssueStatus.Started, IssueStatus.EventActive,
                // within the threshold but not below its 10 % value hysteresis: the event stays open
                IssueStatus.EventActive,
                // below the value hysteresis, but only 2 s after the last bad value
                IssueStatus.EventActive,
                IssueStatus.Finished, IssueStatus.NoIssues,
            }, statuses.Select(s => s.CurrentStatus).ToArray());
            // The peak is the highest value seen while the event was open, and the start time is
            // that of the first bad frame, Start plus 1 s.
            Assert.Equal(50.4, statuses[5].PeakResult.Value, 6);
            Assert.Equal(new DateTime(Start + Second, DateTimeKind.Utc), statuses[5].UtcTimeStarted);
        }

        [Fact]
        public void DistanceProtection_NamesBothPhasesOfPhaseToPhaseFault()
        {
            // A 110 kV line whose zero-sequence impedance (3 + j30) is three times the
            // positive-sequence impedance (1 + j10).
            var line = new C37powerLine
            {
                NominalVoltage = new FixedDecimal3(110000d), NominalCurrent = new FixedDecimal3(1000d),
                Rd = 1, Xd = 10, Ro = 3, Xo = 30, StarterStageCurrentLow = 0.1,
            };
            var zone = new DistanceZone { ZoneId = 1, Factor = 1, RFPP = 0.2, RFPE = 0.2, ArgNegResDeg = 115, ArgDirDeg = 15 };
            var calc = new DistanceProtectionCalculator(new DistanceProtectionSettings(line, new List<DistanceZone> { zone }), null);
            // L1 shorted to L2: equal voltages on both, opposite currents, none in L3
            var now = new TestMeasurement
            {
                Timestamp = Start,
                Vectors = new[]
                {
                    Polar(QuantityType.Voltage, 1, 30000, 150), Polar(QuantityType.Voltage, 2, 30000, 150), Polar(QuantityType.Voltage, 3, 63500, 0),
                    Polar(QuantityType.Current, 1, 1000, 180), Polar(QuantityType.Current, 2, 1000, 0), Polar(QuantityType.Current, 3, 0, 0),
                }
            };

            var fault = calc.GetFaultTypeUsingQuadrilateral(new FaultSnapshot(now, null));

            Assert.Equal(DistanceFaultType.PhaseToPhase, fault.Type);
            // Phase2 is nullable and must be set for a phase-to-phase fault. The phases are
            // sorted, so the test accepts them in either order.
            Assert.Equal(new byte[] { 1, 2 }, new[] { fault.Phase1, fault.Phase2.Value }.OrderBy(p => p));
        }

        [Theory]
        [InlineData(EstimationAlgorithm.MatrixPencil)]
        [InlineData(EstimationAlgorithm.Prony)]
        public void ModeEstimation_RecoversFrequencyAndDampingOfDampedSine(EstimationAlgorithm algorithm)
        {
            const int fps = 50;
            const double freq = 0.5, sigma = -0.1;
            // 1000 samples (20 s at 50 fps) of a cosine with amplitude 2 and phase 0.3 rad,
            // decaying at 0.1 per second.
            var input = Enumerable.Range(0, 20 * fps)
                .Select(n => 2.0 * Math.Exp(sigma * n / fps) * Math.Cos(2 * Math.PI * freq * n / fps + 0.3))
                .ToArray();
            var settings = new EstimationSettings
            {
                EstAlgorithm = algorithm, EstOrder = 10, EstWindow = input.Length,
                MinFreq = 0.03, MaxFreq = 1.5, MinSigma = -0.7, MaxSigma = 5, MaxDampingPercent = 20,
                MinAmplitude = 0.001, MaxAmplitude = 10, NominalValue = 1,
            };

            var modes = new ModeEstimator(settings, fps).EstimateModes(input).Modes;

            var mode = modes.OrderByDescending(m => m.Magnitude).First();
            Assert.Equal(freq, mode.Freq, 3);
            // With ω = 2π · 0.5 = π, zeta is 0.1 / √(0.01 + π²) × 100, about 3.18 %. Only its
            // absolute value is compared, to one decimal.
            var expectedZeta = -sigma / Math.Sqrt(sigma * sigma + Math.Pow(2 * Math.PI * freq, 2)) * 100;
            Assert.Equal(expectedZeta, Math.Abs(mode.Zeta), 1);
        }

        [Fact]
        public void ModeEstimation_KeepsTheModeWhenPronyDropsANegligibleTrailingPair()
        {
            // Sampled four times a second, a 1 Hz sine fitted with order 3 leaves a negligible
            // last coefficient pair.
            var input = Enumerable.Range(0, 20).Select(n => Math.Sin(Math.PI * n / 2)).ToArray();
            var settings = new EstimationSettings
            {
                EstAlgorithm = EstimationAlgorithm.Prony, EstOrder = 3, EstWindow = input.Length,
                MinFreq = 0.03, MaxFreq = 1.5, MinSigma = -0.7, MaxSigma = 5, MaxDampingPercent = 20,
                MinAmplitude = 0.001, MaxAmplitude = 10, NominalValue = 1,
            };

            // Exactly one mode must survive the fit. The sine repeats 0, 1, 0, −1, which at 4
            // samples per second is 1 Hz with amplitude 1.
            var mode = Assert.Single(new ModeEstimator(settings, 4).EstimateModes(input).Modes);

            Assert.Equal(1, mode.Freq, 6);
            Assert.Equal(1, mode.Magnitude, 6);
        }

        [Fact]
        public void Poly_GivesCoefficientsOfProductOfRootFactors()
        {
            // (z - 1)(z - 2)(z - 3) = z^3 - 6z^2 + 11z - 6
            var expected = new double[] { 1, -6, 11, -6 };

            // The array, IList<double> and IList<Complex> overloads must all give the same
            // coefficients. The complex result is compared by its real parts.
            Assert.Equal(expected, Matlab.Poly(new double[] { 1, 2, 3 }));
            Assert.Equal(expected, Matlab.Poly((IList<double>)new List<double> { 1, 2, 3 }));
            Assert.Equal(expected, Matlab.Poly((IList<System.Numerics.Complex>)new List<System.Numerics.Complex> { 1, 2, 3 }).Select(c => c.Real));
        }

        [Fact]
        public void Hankel_BuildsMatrixFromFirstColumnAndLastRow()
        {
            // Element (i, j) is c[i + j] while i + j < 3 and r[i + j − 2] after that. So row 1 is
            // 2, 3, then r[1] = 4. The last entry of c and the first entry of r are both 3.
            var hankel = Matlab.Hankel(new double[] { 1, 2, 3 }, new double[] { 3, 4, 5 });

            Assert.Equal(new double[,] { { 1, 2, 3 }, { 2, 3, 4 }, { 3, 4, 5 } }, hankel.ToArray());
        }
    }
}
