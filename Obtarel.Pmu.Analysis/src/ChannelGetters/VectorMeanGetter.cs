/*
 * Averages two phasors, one read from a measurement and one from a reference measurement, and
 * returns the mean's magnitude, or its angle in degrees when the definition's property is Angle.
 */
using System;
using Obtarel.Pmu.Analysis.SimpleProcessing;
using Obtarel.Pmu.Entities;
using Obtarel.MathExt;

namespace Obtarel.Pmu.Analysis.ChannelGetters
{
    internal class VectorMeanGetter : IRelativeGetterInfo
    {
        private readonly int _targetIdx;
        private readonly IVectorValueGetter _a, _b;
        private readonly ValueDefinition _valdef;

        public int TargetIndex
        {
            get { return _targetIdx; }
        }

        public VectorMeanGetter(IVectorValueGetter a, IVectorValueGetter b, int targetIdx, ValueDefinition def)
        {
            _targetIdx = targetIdx;
            _a = a;
            _b = b;
            _valdef = def;
        }

        public double GetValue(IMeasurement measurement, IMeasurement relMeasurement)
        {
            // If either measurement is missing, the result is NaN and neither vector getter is
            // called.
            if (measurement == null || relMeasurement == null)
                return Double.NaN; // return NaN instead of NA.

            Vector valueA = _a.GetValue(measurement);
            Vector valueB = _b.GetValue(relMeasurement);

            Vector result = valueA + valueB;
            
            // Only the magnitude is halved, because scaling by one half leaves the angle
            // unchanged, so the sum's angle is also the mean's angle; for example, (3,0) plus
            // (1,0) sums to (4,0), giving a magnitude of 2.
            if (_valdef.Property != AnalysisProperty.Angle)
                return result.Abs / 2;

           return result.AngleDegrees;
        }

        public override string ToString()
        {
            return String.Format("VectMean(({0} + {1})/2)->[{2}]", _a, _b, _targetIdx);
        }
    }
}
