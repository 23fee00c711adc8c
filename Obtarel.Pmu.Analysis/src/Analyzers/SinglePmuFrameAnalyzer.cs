/*
 * Base for analyzers that look at a single PMU, mapping each of its frames to exactly one result
 * through the subclass's AnalyzeSingleFrame.
 */
using System.Collections.Generic;
using System.Linq;
using Obtarel.Pmu.Analysis.Preprocessing;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.Analyzers
{
	public abstract class SinglePmuFrameAnalyzer : IDataAnalyzer
	{
		private readonly int _pmuId;

		public int PmuId
		{
			get { return _pmuId; }
		}

		public SinglePmuFrameAnalyzer( int pmuId )
		{
			_pmuId = pmuId;
		}

		protected abstract IAnalysisResult AnalyzeSingleFrame( IPreprocessedFrame f );

		public IEnumerable<IAnalysisResult> Analyze( FrameGetter data )
		{
			// AnalyzeSingleFrame runs lazily as the result is enumerated, in the order the getter
			// yields frames. Unlike the comparison base, nothing is sorted.
			return data.Invoke( _pmuId ).Select( f => AnalyzeSingleFrame( f ) );
		}
	}
}
