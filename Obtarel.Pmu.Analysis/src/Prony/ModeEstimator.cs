/*
 * Estimates oscillation modes from a window of samples using the algorithm chosen in the settings.
 * The constructor builds a recursive estimator once and keeps its Process delegate, because that
 * estimator persists between calls. EstimateModes screens the window first: it returns an empty
 * list for fewer than two samples, all-near-zero input, or a small amplitude range. It then
 * dispatches to one algorithm and turns an exception thrown there into an empty list.
 * FourierEstimate is a static spectral-peak picker whose cached Hann window is shared by all
 * instances.
 */
using log4net;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Obtarel.Pmu.Analysis.Prony
{
    public class ModeEstimator
    {
        private readonly EstimationSettings _settings;
        /// <summary>
        /// Assigned only for RecursiveProny and RecursiveLS and left null otherwise; it is invoked
        /// only in those switch branches.
        /// </summary>
        private readonly Func<double[], bool, ModeList> _recursive;
        private readonly double _calcThreshold;
        private readonly int _fps;
        /// <summary>
        /// Input is zero-padded to this length, so bins are fps/16384 apart, e.g. about 0.00183 Hz
        /// at 30 fps; input must be no longer than this.
        /// </summary>
        private const int FFTLEN = 16384;
        /// <summary>
        /// Rebuilt whenever the input length changes, so alternating window lengths recompute it
        /// each call.
        /// </summary>
        private static double[] _hannWindow = null;

        public ModeEstimator(EstimationSettings settings, int fps, double calcThreshold = 1E-9)
        {
            _fps = fps;
            // Null settings fall back to defaults, so later code can read _settings without null
            // checks.
            _settings = settings ?? new EstimationSettings();
            _calcThreshold = calcThreshold;
            if (_settings.EstAlgorithm == EstimationAlgorithm.RecursiveProny)
            {
                var estimator = new Matlab.RecursiveProny(_settings, fps, Matlab.PronySortCriteria.Magnitude);
                _recursive = estimator.Process;
            }
            else if (_settings.EstAlgorithm == EstimationAlgorithm.RecursiveLS)
            {
                var estimator = new Matlab.RecursiveLS(_settings, fps, Matlab.PronySortCriteria.Magnitude);
                _recursive = estimator.Process;
            }
            Log.Info($"ModeEstimator initialized for {settings}, fps:{fps}");
        }
        public ModeList EstimateModes(double[] input)
        {
            if (input.Length < 2)
            {
                return ModeList.Empty();
            }
            // The scan stops at the first sample whose magnitude exceeds the threshold.
            var allZeroes = true;
            for (int i = 0; i < input.Length; i++)
            {
                if (Math.Abs(input[i]) > _calcThreshold)
                {
                    allZeroes = false;
                    break;
                }
            }
            if (allZeroes)
            {
                return ModeList.Empty();
            }
            var amplitudeRangeIsSmall = false;
            var max = input.Max();
            var min = input.Min();
            if (Log.IsDebugEnabled)
            {
                Log.Debug($"Window range: {max - min}");
            }
            // The range must reach 1.8 times MinAmplitude, e.g. MinAmplitude 0.01 needs a range of
            // at least 0.018; recursive algorithms still run and receive this flag instead.
            amplitudeRangeIsSmall = (max - min) < _settings.MinAmplitude * 1.8;
            if (amplitudeRangeIsSmall && !(_settings.EstAlgorithm.IsRecursive()))
            {
                Log.Debug($"Amplitude range is too small, no need to calc");
                return ModeList.Empty();
            }
            try
            {
                switch (_settings.EstAlgorithm)
                {             
                    case EstimationAlgorithm.RecursiveProny:
                    case EstimationAlgorithm.RecursiveLS:
                        return _recursive(input, amplitudeRangeIsSmall);
                    case EstimationAlgorithm.Prony:
                        return Matlab.ApplyProny(input, _fps, _settings, Matlab.PronySortCriteria.Magnitude);
                    case EstimationAlgorithm.MatrixPencil:
                        return Matlab.MPencil(input, _fps, _settings, Matlab.PronySortCriteria.Magnitude);
                    case EstimationAlgorithm.LS:
                        return Matlab.LeastSquaresFreqEst(input, _fps, _settings, Matlab.PronySortCriteria.Magnitude);
                    case EstimationAlgorithm.Fourier:
                        return FourierEstimate(input, _fps, _settings);
                    default:
                        break;
                }

            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return ModeList.Empty();
            }
            // Reached only when the switch matched no case.
            throw new NotImplementedException($"{_settings.EstAlgorithm} estimation not implemented");
        }

        public static ModeList FourierEstimate(double[] input, int fps, EstimationSettings settings)
        {
            //Create Hann window function to decrease power leak
            if (_hannWindow == null || _hannWindow.Length != input.Length)
            {
                _hannWindow = Matlab.Hann(input.Length);
            }
            // Entries past input.Length stay zero, which provides the padding.
            var samples = new System.Numerics.Complex[FFTLEN];
            for (int i = 0; i < input.Length; i++)
            {
                samples[i] = input[i] * _hannWindow[i];
            }
            MathNet.Numerics.IntegralTransforms.Fourier.Forward(samples, MathNet.Numerics.IntegralTransforms.FourierOptions.NoScaling);

            // Highest bin searched, e.g. MaxFreq 2 Hz at 30 fps gives (int)(32768/30) = 1092, so
            // bins 1 to 1090 are tested.
            var maxIndex = (int)(settings.MaxFreq * FFTLEN / fps);
            // A Hann-windowed sine of amplitude A peaks near A·N/4 in the unscaled spectrum, so
            // 4/N recovers A and the extra 1/√2 gives its RMS value.
            var ratio = 4.0 / Math.Sqrt(2) / input.Length;
            var minMagnitude = 0.01 * ratio;
            var modes = new List<FFTMode>();
            for (int i = 1; i < maxIndex - 1; i++)
            {
                var magn = samples[i].Magnitude;
                // Keeps strict local maxima only, so a flat peak spread over two equal bins is
                // skipped.
                if (magn > minMagnitude && samples[i - 1].Magnitude < magn && samples[i + 1].Magnitude < magn)
                {
                    modes.Add(new FFTMode(i, samples[i]));
                }
            }
            // The negated key orders peaks by descending magnitude.
            modes.Sort(x => -x.Val.Magnitude);
            // The seven strongest peaks are scaled and then filtered by the amplitude and
            // frequency limits, so fewer than seven may be returned.
            return new ModeList(modes.Take(7).Select(c => new PronyMode(c.Val.Magnitude * ratio, c.Val.Phase, 0, c.GetFreq(fps)))
              .Where(m => m.Magnitude >= settings.MinAmplitude && m.Magnitude < settings.MaxAmplitude && m.Freq >= settings.MinFreq && m.Freq <= settings.MaxFreq).ToList());
        }

        private struct FFTMode
        {
            public readonly int Index;
            public readonly System.Numerics.Complex Val;
            /// <summary>
            /// Converts a bin index to hertz, e.g. bin 1092 at 30 fps is about 2.0 Hz.
            /// </summary>
            public double GetFreq(int fps) => (double)Index * fps / FFTLEN;
            public FFTMode(int idx, System.Numerics.Complex ctx)
            {
                Index = idx;
                Val = ctx;
            }
        }
        /// <summary>
        /// The logger is named after Matlab, so these messages appear under that type's logger.
        /// </summary>
        private readonly static log4net.ILog Log = log4net.LogManager.GetLogger(typeof(Matlab));
    }
}
