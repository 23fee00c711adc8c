/*
 * Builds a per-frame function for active or reactive power by chaining three choices made in the
 * constructor. The choices are which power quantity to take from the frame, whether to read one
 * phase or the total, and how to process the result (raw, low-pass, high-pass, derivative). The
 * two selector fields must be set before the getter lambda runs, because that lambda calls them on
 * every GetValue.
 */
using System;
using Obtarel.Pmu.Analysis.Preprocessing;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.Analyzers
{
    internal class PowerValueGetter : IValueGetter
    {
        private static readonly PhasorCalculator _calculator = new PhasorCalculator();

        private readonly Func<IPreprocessedFrame, double> _getter;

        private Func<IPreprocessedFrame, IPreprocessedPowerValues> _quantitySelect;
        private Func<IPreprocessedPowerValues, PreprocessedValue<double>> _valueSelect;

        public double GetValue(IPreprocessedFrame frame)
        {
            return _getter(frame);
        }

        public PowerValueGetter(ValueDefinition def)
        {
            // Only active and reactive power are accepted; any other quantity throws at
            // construction.
            switch (def.Quantity)
            {
                case QuantityType.ActivePower:
                    _quantitySelect = f => f.ActivePower;
                    break;
                case QuantityType.ReactivePower:
                    _quantitySelect = f => f.ReactivePower;
                    break;
                default:
                    throw new NotImplementedException("def.Quantity: " + def.Quantity);
            }

            switch (def.VectorType)
            {
                case AnalysisVectorType.Phase:
                    int ph = def.PhaseNumber;
                    // Phase indices 0 to 3 inclusive are accepted, so four slots of the phase
                    // collection are reachable; anything else throws before a selector is stored.
                    if (ph < 0 || ph > 3)
                        throw new InvalidOperationException("invalid phase number: " + def.PhaseNumber);
                    // The phase index is copied into a local and captured, so later changes to the
                    // definition do not affect this getter.
                    _valueSelect = f => f.Phase[ph];
                    break;
                case AnalysisVectorType.Total:
                    _valueSelect = f => f.Total;
                    break;
                default:
                    throw new NotImplementedException("def.VectorType: " + def.VectorType);
            }

            // Tau defaults to 5 when not given in the processing parameters.
            double tau = def.ProcessingParams.GetOrDefault("tau", 5d);
            var derivator = new SimpleDerivator();

            switch (def.Processing)
            {
                case AnalysisProcessing.Plain:
                    _getter = f => _valueSelect(_quantitySelect(f)).Actual;
                    break;
                case AnalysisProcessing.Lpf:
                    _getter = f => _valueSelect(_quantitySelect(f)).GetFilteredValue(tau);
                    break;
                case AnalysisProcessing.Hpf:
                    // High-pass runs both selectors twice per call, once for the raw value and
                    // once for the filtered value, and returns raw minus filtered.
                    _getter = f => _valueSelect(_quantitySelect(f)).Actual - _valueSelect(_quantitySelect(f)).GetFilteredValue(tau);
                    break;
                case AnalysisProcessing.Derivate:
                    // Derivative of the selected raw power against the frame timestamp, through
                    // the derivator created above.
                    _getter = f => derivator.GetDiff(_valueSelect(_quantitySelect(f)).Actual, f.Timestamp);
                    break;
                default:
                    throw new NotImplementedException("def.Processing: " + def.Processing);
            }
        }
    }
}
