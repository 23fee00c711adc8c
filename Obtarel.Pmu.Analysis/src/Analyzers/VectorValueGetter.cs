/*
 * Builds a per-frame function for a voltage or current phasor property. The constructor chains
 * four choices: the quantity; the vector (one phase, or the positive, negative or zero symmetrical
 * component); the property (angle, magnitude or frequency); and the processing. Angles are
 * converted from radians to degrees and pass through a normalizing post-step. Magnitude and
 * frequency keep the identity post-step. GetValue just applies the composed delegate.
 */
using System;
using System.Linq;
using Obtarel.MathExt;
using Obtarel.Pmu.Analysis.Preprocessing;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.Analyzers
{
    internal class VectorValueGetter : IValueGetter
    {
        private readonly Func<IPreprocessedFrame, double> _getter;
        private Func<IPreprocessedFrame, IPreprocessedValues> _quantitySelect;
        private Func<IPreprocessedValues, VectorData> _valueSelect;
        private Func<VectorData, PreprocessedValue<double>> _propertySelect;
        /// <summary>
        /// Identity by default; only the Angle property replaces it with angle normalization.
        /// </summary>
        private Func<double, double> _postProcess = v => v;

        public double GetValue(IPreprocessedFrame frame)
        {
            return _getter(frame);
        }

        public VectorValueGetter(ValueDefinition def)
        {
            switch (def.Quantity)
            {
                case QuantityType.Voltage:
                    _quantitySelect = f => f.Voltage;
                    break;
                case QuantityType.Current:
                    _quantitySelect = f => f.Current;
                    break;
                default:
                    throw new NotImplementedException("def.Quantity: " + def.Quantity);
            }

            switch (def.VectorType)
            {
                case AnalysisVectorType.Phase:
                    int ph = def.PhaseNumber;
                    // Phase indices 0 to 3 inclusive are accepted; other values throw before any
                    // selector is stored.
                    if (ph < 0 || ph > 3)
                        throw new InvalidOperationException("invalid phase number: " + def.PhaseNumber);
                    _valueSelect = f => f.Phase[ph];
                    break;
                case AnalysisVectorType.PositiveSymmetry:
                    _valueSelect = f => f.PositiveSymmetry;
                    break;
                case AnalysisVectorType.NegativeSymmetry:
                    _valueSelect = f => f.NegativeSymmetry;
                    break;
                case AnalysisVectorType.ZeroSymmetry:
                    _valueSelect = f => f.ZeroSymmetry;
                    break;
                default:
                    throw new NotImplementedException("def.VectorType: " + def.VectorType);
            }

            switch (def.Property)
            {
                case AnalysisProperty.Angle:
                    // Angles are first converted from radians to degrees by the helper below, so
                    // every later step works in degrees.
                    _propertySelect = ReturnNanAngleIfAmplitudeLow;
                    _postProcess = degrees => PhasorCalculator.NormalizeAngle(degrees);
                    break;
                case AnalysisProperty.Magnitude:
                    _propertySelect = v => v.Abs;
                    break;
                case AnalysisProperty.Frequency:
                    _propertySelect = v => v.Frequency;
                    break;
                default:
                    throw new NotImplementedException("def.Property: " + def.Property);
            }

            // Tau defaults to 5 when the definition does not supply it.
            double tau = def.ProcessingParams.GetOrDefault("tau", 5d);

            switch (def.Processing)
            {
                case AnalysisProcessing.Plain:
                    _getter = f => _postProcess(_propertySelect(_valueSelect(_quantitySelect(f))).Actual);
                    break;
                case AnalysisProcessing.Lpf:
                    _getter = f => _postProcess(_propertySelect(_valueSelect(_quantitySelect(f))).GetFilteredValue(tau));
                    break;
                case AnalysisProcessing.Hpf:
                    // For angles, both the raw and filtered values are normalized and their
                    // difference is normalized again, so a difference across the wrap point is
                    // folded back into the normalized range; for other properties the post-step is
                    // the identity and this is plain raw minus filtered.
                    _getter = f => _postProcess(_postProcess(_propertySelect(_valueSelect(_quantitySelect(f))).Actual) -
                                                _postProcess(_propertySelect(_valueSelect(_quantitySelect(f))).GetFilteredValue(tau)));
                    break;
                case AnalysisProcessing.Derivate:
                    // Derivatives skip the post-step; angles in degrees go to an AngleDerivator,
                    // while magnitude and frequency use the simple derivator.
                    if (def.Property == AnalysisProperty.Angle)
                    {
                        var derivator = new AngleDerivator();
                        _getter = f => derivator.GetDiff(_propertySelect(_valueSelect(_quantitySelect(f))).Actual, f.Timestamp);
                    }
                    else
                    {
                        var derivator = new SimpleDerivator();
                        _getter = f => derivator.GetDiff(_propertySelect(_valueSelect(_quantitySelect(f))).Actual, f.Timestamp);
                    }
                    break;
                default:
                    throw new NotImplementedException("def.Processing: " + def.Processing);
            }
        }

        /// <summary>
        /// Builds a degree-valued copy of the angle's preprocessed value by converting the actual
        /// value, each filtered pair's second element and the lazy filter result from radians.
        /// </summary>
        private PreprocessedValue<double> ReturnNanAngleIfAmplitudeLow(VectorData v)
        {
            double actual = PhasorCalculator.RadianToDegrees(v.Angle.Actual);
            // Select is lazy, so the conversion of filtered pairs runs each time the sequence is
            // enumerated; the first element of each pair is kept unchanged.
            var filtered = v.Angle.Filtered.Select(t => Tuple.Create(t.First, PhasorCalculator.RadianToDegrees(t.Second)));

            return new PreprocessedValue<double>(actual, filtered,
                tau => PhasorCalculator.RadianToDegrees(v.Angle.LazyFilteredDelegate(tau)));
        }
    }
}
