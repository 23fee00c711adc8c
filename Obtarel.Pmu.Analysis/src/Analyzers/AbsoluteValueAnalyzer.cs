/*
 * Checks one preprocessed frame against a rule. The constructor builds a getter for the rule's
 * left value and a checker for the rule, and each frame's value goes to the checker with its
 * timestamps and flags.
 */
using Obtarel.Pmu.Analysis.Preprocessing;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.Analyzers
{
	public class AbsoluteValueAnalyzer : SinglePmuFrameAnalyzer
	{
		private readonly AnalysisRule _rule;
		private readonly IValueGetter _getter;
		private readonly IValueChecker _checker;

		public AbsoluteValueAnalyzer(AnalysisRule rule) : base(rule.LeftValue.PmuId)
		{
			_rule = rule;

			_getter = ValueGetter.CreateFor(rule.LeftValue);
			_checker = ValueChecker.CreateFor(rule);
		}

		protected override IAnalysisResult AnalyzeSingleFrame(IPreprocessedFrame f)
		{
			double value = _getter.GetValue(f);

			return _checker.CheckValue(value, f.Timestamp, f.PreviousTimestamp, f.Flags);
		}
	}
}
