/*
 * Turns a value definition into a function that reads CPU temperature from a preprocessed frame.
 * The constructor picks that function once: the raw value, a low-pass filtered value, the raw
 * value minus the filtered one, or a rate of change. GetValue then calls it for each frame.
 */
using System;
using Obtarel.Pmu.Analysis.Preprocessing;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.Analyzers
{
    /// <summary>
    /// Variable getter for CPU temperature.
    /// </summary>
    internal class CpuTemperatureGetter : IValueGetter
    {
        /// <summary>
        /// Gets value for given preprocessed frame.
        /// </summary>
        public double GetValue(IPreprocessedFrame frame)
        {
            return _getter(frame);
        }

        private readonly Func<IPreprocessedFrame, double> _getter;

        /// <summary>
        /// Creates new instance of <see cref="CpuTemperatureGetter"/>
        /// </summary>
        public CpuTemperatureGetter(ValueDefinition def)
        {
            // The filter time constant comes from the definition's processing parameters and
            // defaults to 5 when "tau" is absent; only the Lpf and Hpf branches use it.
            double tau = def.ProcessingParams.GetOrDefault("tau", 5d);
            // One derivator is made per getter and captured by the Derivate lambda, so every
            // GetValue call on this getter goes through the same instance.
            var derivator = new SimpleDerivator();

            switch (def.Processing)
            {
                case AnalysisProcessing.Plain:
                    _getter = f => f.CpuTemperature.Actual;
                    break;
                case AnalysisProcessing.Lpf:
                    _getter = f => f.CpuTemperature.GetFilteredValue(tau);
                    break;
                case AnalysisProcessing.Hpf:
                    // High-pass is built as raw minus low-pass: a raw reading of 60 with a
                    // filtered value of 58 gives 2.
                    _getter = f => f.CpuTemperature.Actual - f.CpuTemperature.GetFilteredValue(tau);
                    break;
                case AnalysisProcessing.Derivate:
                    _getter = f => derivator.GetDiff(f.CpuTemperature.Actual, f.Timestamp);
                    break;
                default:
                    // An unsupported processing mode fails when the getter is constructed, not
                    // later in GetValue.
                    throw new NotImplementedException("def.Processing: " + def.Processing);
            }
        }
    }
}
