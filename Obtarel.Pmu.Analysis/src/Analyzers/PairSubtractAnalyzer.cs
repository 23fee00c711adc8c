/*
 * Compares two PMUs frame by frame: the rule's comparer reduces each timestamp-matched pair to one
 * difference, and the rule's checker turns that difference into an analysis result.
 */
using Obtarel.Pmu.Analysis.Preprocessing;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.Analyzers
{
	public class PairSubtractAnalyzer : PmuComparisonAnalyzer
	{
		private readonly AnalysisRule _rule;
		private readonly ValueComparer _comparer;
		private readonly IValueChecker _checker;

		public PairSubtractAnalyzer( AnalysisRule rule ) : base( rule.LeftValue.PmuId, rule.RightValue.PmuId )
		{
			_rule = rule;

			_comparer = ValueComparer.CreateFor( rule );
			_checker = ValueChecker.CreateFor( rule );
		}

		protected override IAnalysisResult CompareFrame( IPreprocessedFrame left, IPreprocessedFrame right )
		{
			var diff = _comparer.GetDifference( left, right );

			// Both timestamps come from the left frame, while the flags of the two frames are
			// merged, so a flag set on either frame reaches the result.
			return _checker.CheckValue( diff, left.Timestamp, left.PreviousTimestamp, left.Flags | right.Flags );
		}
	}
}
