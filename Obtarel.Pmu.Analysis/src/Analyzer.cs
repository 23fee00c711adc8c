/*
 * Chooses the analyzer for a rule: absolute-value analysis without a RightValue, pairwise
 * subtraction with one.
 */
using Obtarel.Pmu.Analysis.Analyzers;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis {
	public static class Analyzer {
		public static IDataAnalyzer CreateFor(AnalysisRule rule) {
			if ((object)rule.RightValue == null) {
				return new AbsoluteValueAnalyzer(rule);
			}
			else {
				return new PairSubtractAnalyzer(rule);
			}
		}
	}
}
