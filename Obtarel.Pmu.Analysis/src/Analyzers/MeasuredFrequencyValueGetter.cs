/*
 * Turns a value definition into a function that reads measured frequency from a preprocessed
 * frame. It follows the same scheme as the CPU temperature getter: the constructor chooses the
 * raw, low-pass, high-pass (raw minus filtered) or derivative form once, and GetValue only invokes
 * that choice.
 */
using System;
using log4net;
using Obtarel.Pmu.Analysis.Preprocessing;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.Analyzers
{
    internal class MeasuredFrequencyValueGetter : IValueGetter
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(MeasuredFrequencyValueGetter));

        private readonly Func<IPreprocessedFrame, double> _getter;

        /// <summary>
        /// Gets value for given preprocessed frame.
        /// </summary>
        public double GetValue(IPreprocessedFrame frame)
        {
            return _getter(frame);
        }

        public MeasuredFrequencyValueGetter(ValueDefinition def)
        {
            // Tau defaults to 5 when the definition has no "tau" parameter.
            double tau = def.ProcessingParams.GetOrDefault("tau", 5d);
            var derivator = new SimpleDerivator();

            switch (def.Processing)
            {
                case AnalysisProcessing.Plain:
                    _getter = f => f.MeasuredFrequency.Actual;
                    break;
                case AnalysisProcessing.Lpf:
                    _getter = f => f.MeasuredFrequency.GetFilteredValue(tau);
                    break;
                case AnalysisProcessing.Hpf:
                    _getter = f => f.MeasuredFrequency.Actual - f.MeasuredFrequency.GetFilteredValue(tau);
                    break;
                case AnalysisProcessing.Derivate:
                    // The derivative pairs each raw value with the frame timestamp, and a single
                    // derivator instance is shared by all calls on this getter.
                    _getter = f => derivator.GetDiff(f.MeasuredFrequency.Actual, f.Timestamp);
                    break;
                default:
                    // Unknown processing modes throw during construction.
                    throw new NotImplementedException("def.Processing: " + def.Processing);
            }
        }
    }
}
