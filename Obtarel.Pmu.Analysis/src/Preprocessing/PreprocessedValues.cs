/*
 * Groups one quantity's per-phase VectorData with its positive, negative and zero sequence
 * components for a frame. FramePreprocessor passes four phase entries, indexed by phase number.
 */
using System.Collections.Generic;
using Obtarel.Collections;

namespace Obtarel.Pmu.Analysis.Preprocessing
{
	internal class PreprocessedValues : IPreprocessedValues
	{
		private readonly IIndexable<VectorData> _phase;
		private readonly VectorData _posSymmetry;
		private readonly VectorData _negSymmetry;
		private readonly VectorData _zeroSymmetry;

		public IIndexable<VectorData> Phase => _phase;
		public VectorData PositiveSymmetry => _posSymmetry;
		public VectorData NegativeSymmetry => _negSymmetry;
		public VectorData ZeroSymmetry => _zeroSymmetry;

		public PreprocessedValues(IEnumerable<VectorData> phase, VectorData posSymmetry, VectorData negSymmetry, VectorData zeroSymmetry)
		{
			_phase = phase.AsIndexable();
			_posSymmetry = posSymmetry;
			_negSymmetry = negSymmetry;
			_zeroSymmetry = zeroSymmetry;
		}
	}
}
