/*
 * Computes a normalized angle difference between a relative getter evaluated on a measurement pair
 * and a simple getter that reads only the reference measurement.
 */
using System;
using Obtarel.Extensions;
using Obtarel.Pmu.Analysis.SimpleProcessing;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.ChannelGetters
{
	class RelativeAngleGetter : IRelativeGetterInfo
	{
		private readonly IRelativeGetterInfo _parent;
		private readonly ISimpleValueGetter _ref;
		private readonly int _targetIdx;
		private readonly AngleNormalizer _angleNormalizer;
		public int TargetIndex
		{
			get
			{
				return _targetIdx;
			}
		}

		public RelativeAngleGetter(IRelativeGetterInfo getter, ISimpleValueGetter refGetter, int arrayIndex)
		{
			_parent = getter;
			_ref = refGetter;
			_targetIdx = arrayIndex;
			_angleNormalizer = new AngleNormalizer(AngleAdjustment.Normalize);
		}

		/// <summary>
		/// Without a reference measurement the result is NaN. A NaN difference is returned directly
		/// and is not passed to the normalizer.
		/// </summary>
		public double GetValue(IMeasurement measurement, IMeasurement relMeasurement)
		{
			if (relMeasurement == null)
			{
				return double.NaN;
			}

			var v1 = _parent.GetValue(measurement, relMeasurement);
			var v2 = _ref.GetValue(relMeasurement);
			var rez = v1 - v2;
			if (rez.IsNaN()) return Double.NaN;
			return _angleNormalizer.Process(rez);
		}
	}
}
