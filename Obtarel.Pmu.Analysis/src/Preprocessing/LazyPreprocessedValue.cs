/*
 * Wraps a ValuePreprocessor and sets a volatile flag whenever anyone reads its value or filters,
 * so the owner can check IsActive to see whether it has been used. Asking for a new tau creates
 * that filter.
 */
using System;
using System.Collections.Generic;

namespace Obtarel.Pmu.Analysis.Preprocessing
{
	internal class LazyPreprocessedValue : IPreprocessedValue<double>
	{
		private readonly ValuePreprocessor _instance = new ValuePreprocessor();
		private volatile bool _isActive;

		internal bool IsActive => _isActive;
		internal ValuePreprocessor Instance => _instance;

		public double Actual
		{
			get
			{
				_isActive = true;
				return _instance.Preprocessed.Actual;
			}
		}

		public IEnumerable<Tuple<double, double>> Filtered
		{
			get
			{
				_isActive = true;
				return _instance.Preprocessed.Filtered;
			}
		}

		public double GetFilteredValue(double tau)
		{
			_isActive = true;
			return _instance.GetFilteredValue(tau); 
		}
	}
}
