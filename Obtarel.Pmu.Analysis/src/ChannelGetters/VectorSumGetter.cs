/*
 * Adds two phasors, one from a measurement and one from a reference measurement, and returns the
 * sum's angle in degrees when the value definition asks for an angle, else its magnitude.
 */
using System;
using Obtarel.Pmu.Analysis.SimpleProcessing;
using Obtarel.Pmu.Entities;
using Obtarel.MathExt;

namespace Obtarel.Pmu.Analysis.ChannelGetters
{
    internal class VectorSumGetter : IRelativeGetterInfo
    {
        private readonly int _targetIdx;
        private readonly IVectorValueGetter _a, _b;
        private readonly ValueDefinition _valdef;

        public int TargetIndex
        {
            get { return _targetIdx; }
        }
        
        public VectorSumGetter(IVectorValueGetter a, IVectorValueGetter b, int targetIdx, ValueDefinition def)
        {
            _targetIdx = targetIdx;
            _a = a;
            _b = b;
            _valdef = def;
        }

        public double GetValue(IMeasurement measurement, IMeasurement relMeasurement)
        {
            // If either measurement is missing, the result is NaN before any getter is called.
            if (measurement == null || relMeasurement == null)
                return Double.NaN; // return NaN instead of NA.

            Vector valueA = _a.GetValue(measurement);
            Vector valueB = _b.GetValue(relMeasurement);

            Vector result = valueA + valueB;
            // Every property other than Angle takes the magnitude branch; for example, (3,4) plus
            // (0,0) gives 5.
            if (_valdef.Property == AnalysisProperty.Angle)
                return result.AngleDegrees;

            return result.Abs;
        }

        public override string ToString()
        {
            return String.Format("VectAdd({0} + {1})->[{2}]", _a, _b, _targetIdx);
        }
    }
}
