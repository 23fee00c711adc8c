/*
 * Keeps the latest raw value and a list of first-order filters, one per time constant. Process
 * feeds every filter with the new value and the elapsed seconds.
 */
using System;
using System.Collections.Generic;
using Obtarel.Extensions;
using Obtarel.MathExt.Filters;

namespace Obtarel.Pmu.Analysis.Preprocessing
{
	internal class ValuePreprocessor
	{
		private readonly List<PT1Filter> _filters = new List<PT1Filter>();
		private double _value;

		public PT1Filter GetOrCreateFilter(double tau)
		{
			//is linear search better than hashed map lookup, if performed on small list - depends on the tau key
			for (int i = 0; i < _filters.Count; i++)
			{
				PT1Filter filter = _filters[i];
				if (filter.Tau.IsAlmostEqualTo(tau))
				{
					return filter;
				}
			}

			var pt1 = new PT1Filter(tau);
			// The new filter is primed with the current value over 50 time constants, so it starts
			// settled instead of ramping up.
			pt1.Process(_value, 50 * tau);
			_filters.Add(pt1);

			return pt1;
		}

		public void Process(double value, double secondsElapsed)
		{
			_value = value;
			for (int i = 0; i < _filters.Count; i++)
			{
				_filters[i].Process(value, secondsElapsed);
			}
		}

		public double Value => _value;

		public double GetFilteredValue(double tau)
		{
			return GetOrCreateFilter(tau).Value;
		}

		public IEnumerable<Tuple<double, double>> GetAllFilteredValues()
		{
			for (int i = 0; i < _filters.Count; i++)
			{
				yield return Tuple.Create(_filters[i].Tau, _filters[i].Value);
			}
		}

		/// <summary>
		/// Each read builds a new snapshot; its delegate reaches back into this live instance, so a
		/// tau requested later creates a filter here.
		/// </summary>
		public PreprocessedValue<double> Preprocessed => new PreprocessedValue<double>(Value, GetAllFilteredValues(), GetFilteredValue);
	}
}
