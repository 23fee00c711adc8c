/*
 * Stores a snapshot of a value and its filtered versions, keyed by time constant tau.
 * GetFilteredValue scans the stored pairs for an almost-equal tau. If none matches, it calls the
 * lazy delegate; for ValuePreprocessor that creates the filter and returns its value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obtarel.Extensions;

namespace Obtarel.Pmu.Analysis.Preprocessing
{
	public class PreprocessedValue<T> : IPreprocessedValue<T>
	{
		private readonly T _actual;
		private readonly Tuple<double, T>[] _filtered;
		private readonly Func<double, T> _lazyFilterRequestDelegate;

		public T Actual => _actual;
		public IEnumerable<Tuple<double, T>> Filtered => _filtered;
		public Func<double, T> LazyFilteredDelegate => _lazyFilterRequestDelegate;

		public T GetFilteredValue(double tau)
		{
			for (int i = 0; i < _filtered.Length; i++)
			{
				if (_filtered[i].First.IsAlmostEqualTo(tau))
				{
					return _filtered[i].Second;
				}
			}

			return _lazyFilterRequestDelegate(tau);
		}

		public PreprocessedValue(T actual, IEnumerable<Tuple<double, T>> filtered, Func<double, T> lazyFilterRequestDelegate)
		{
			_actual = actual;
			// ToArray freezes the pairs; the source iterator reads live filters and would
			// otherwise change after construction.
			_filtered = filtered.ToArray();
			_lazyFilterRequestDelegate = lazyFilterRequestDelegate;
		}
	}
}
