/*
 * Subtracts one relative getter's value from another's, both evaluated on the same measurement
 * pair, and normalizes the result as an angle. Both getters share the GetValue(measurement,
 * relMeasurement) shape used by the other relative getters.
 */
using System;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.ChannelGetters
{
	// at first, this class is used it for disbalance separate getters for each phnmeas

	class DiffOfRelativeGetters : IRelativeGetterInfo
	{
		private readonly IRelativeGetterInfo _parent;
		private readonly IRelativeGetterInfo _ref;
		private readonly int _targetIdx;
		private readonly AngleNormalizer _angleNormalizer;
		public int TargetIndex
		{
			get
			{
				return _targetIdx;
			}
		}

		public DiffOfRelativeGetters(IRelativeGetterInfo getter, IRelativeGetterInfo refGetter, int arrayIndex)
		{
			_parent = getter;
			_ref = refGetter;
			_targetIdx = arrayIndex;
			_angleNormalizer = new AngleNormalizer(AngleAdjustment.Normalize);
		}

		/// <summary>
		/// A missing reference measurement yields NaN before either getter is called. A NaN from
		/// either side is returned as NaN and skips the normalizer.
		/// </summary>
		public double GetValue(IMeasurement measurement, IMeasurement relMeasurement)
		{
			if (relMeasurement == null)
			{
				return double.NaN;
			}

			var v1 = _parent.GetValue(measurement, relMeasurement);
			var v2 = _ref.GetValue(measurement, relMeasurement); // <-- difference comparing to RelativeGetter
			var rez = v1 - v2;
			if (rez.IsNaN()) return Double.NaN;
			return _angleNormalizer.Process(rez);
		}
	}
}
