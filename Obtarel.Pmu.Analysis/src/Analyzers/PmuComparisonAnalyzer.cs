/*
 * Base for analyzers that compare one PMU against a reference PMU. It fetches both frame streams,
 * sorts each by timestamp and pairs frames with equal timestamps. Each pair is handed to the
 * subclass's CompareFrame.
 */
using System.Collections.Generic;
using System.Linq;
using Obtarel.Extensions;
using Obtarel.Pmu.Analysis.Preprocessing;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.Analyzers
{
	public abstract class PmuComparisonAnalyzer : IDataAnalyzer
	{
		private readonly int _pmuId;
		private readonly int _refPmuId;

		public int PmuId
		{
			get { return _pmuId; }
		}

		public int ReferencePmuId
		{
			get { return _refPmuId; }
		}

		public PmuComparisonAnalyzer( int pmuId, int refPmuId )
		{
			_pmuId = pmuId;
			_refPmuId = refPmuId;
		}

		public IEnumerable<IAnalysisResult> Analyze( FrameGetter data )
		{
			// Analyze is an iterator, so neither fetching nor comparing happens until the caller
			// enumerates the results. ToArray copies each stream so it can be sorted and searched
			// repeatedly.
			var pmuFrames = data.Invoke( _pmuId ).ToArray();
			var refPmuFrames = data.Invoke( _refPmuId ).ToArray();

			pmuFrames.Sort( p => p.Timestamp );
			refPmuFrames.Sort( p => p.Timestamp );

			foreach ( var left in pmuFrames )
			{
				// This is a linear scan of the reference array for every left frame. A left frame
				// with no exact timestamp match produces no result. If several reference frames
				// share a timestamp, only the first is used.
				var right = refPmuFrames.FirstOrDefault( m => m.Timestamp == left.Timestamp );

				if ( right != null )
					yield return CompareFrame( left, right );
			}
		}

		protected abstract IAnalysisResult CompareFrame( IPreprocessedFrame left, IPreprocessedFrame right );
	}
}
