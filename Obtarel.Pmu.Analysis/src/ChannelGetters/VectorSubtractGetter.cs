/*
 * Subtracts two phasors as vectors, one read from the measurement and one from the reference
 * measurement, and reports the angle or magnitude of the difference.
 */
using Obtarel.MathExt;
using Obtarel.Pmu.Analysis.SimpleProcessing;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.ChannelGetters
{
	class VectorSubtractGetter : IRelativeGetterInfo
	{
		private readonly int _targetIdx;
		private readonly IVectorValueGetter _a;
		private readonly IVectorValueGetter _b;
		private readonly ValueDefinition _valdef;

		public int TargetIndex {
			get
			{
				return _targetIdx;
			}
		}


		public VectorSubtractGetter(IVectorValueGetter a, IVectorValueGetter b, int targetIdx, ValueDefinition def)
		{
			_targetIdx = targetIdx;
			_a = a;
			_b = b;
			_valdef = def;
		}

		/// <summary>
		/// A missing measurement on either side gives NaN. Angle is reported in degrees and any
		/// other property gives the magnitude: (1, 1) minus (1, 0) leaves (0, 1), so 90 or 1.
		/// </summary>
		public double GetValue(IMeasurement measurement, IMeasurement relMeasurement)
		{
			if (measurement == null || relMeasurement == null) {
				return double.NaN;
			}

			Vector v1 = _a.GetValue(measurement);
			Vector v2 = _b.GetValue(relMeasurement);

			var dif = v1 - v2;

			if (_valdef.Property == AnalysisProperty.Angle)
				return dif.AngleDegrees;

			return dif.Abs;
		}

		public override string ToString()
		{
			return string.Format("VectSub({0} - {1})->[{2}]", _a, _b, _targetIdx);
		}
	}
}
