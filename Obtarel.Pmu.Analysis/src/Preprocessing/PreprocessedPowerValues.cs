/*
 * Holds one frame's power snapshots: a phase sequence made indexable, of which FramePreprocessor
 * fills slots 1 to 3, and a total.
 */
using System.Collections.Generic;
using Obtarel.Collections;

namespace Obtarel.Pmu.Analysis.Preprocessing
{
	internal class PreprocessedPowerValues : IPreprocessedPowerValues
	{
		private readonly IIndexable<PreprocessedValue<double>> _phase;
		private readonly PreprocessedValue<double> _total;

		public IIndexable<PreprocessedValue<double>> Phase => _phase;
		public PreprocessedValue<double> Total => _total;

		public PreprocessedPowerValues(IEnumerable<PreprocessedValue<double>> phase, PreprocessedValue<double> total)
		{
			_phase = phase.AsIndexable();
			_total = total;
		}
	}
}
