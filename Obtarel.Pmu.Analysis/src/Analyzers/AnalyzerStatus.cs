/*
 * Holds the event state for one rule: issue status, first, current and peak results, and start and
 * end times. Clone and CopyFrom copy every property shallowly, so copies share the same rule and
 * result objects.
 */
using System;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.Analyzers
{
	public class AnalyzerStatus : IAnalyzerStatus
	{
		public AnalysisRule Rule { get; set; }
		public IssueStatus CurrentStatus { get; set; }
		public IAnalysisResult FirstResult { get; set; }
		public IAnalysisResult CurrentResult { get; set; }
		public IAnalysisResult PeakResult { get; set; }
		public DateTime UtcTimeStarted { get; set; }
		public DateTime UtcTimeEnded { get; set; }

		/// <summary>
		/// The tracker uses this to hand out snapshots and to split a finished event off from its
		/// live state.
		/// </summary>
		internal AnalyzerStatus Clone()
		{
			return new AnalyzerStatus
			{
				Rule = Rule,
				CurrentStatus = CurrentStatus,
				FirstResult = FirstResult,
				CurrentResult = CurrentResult,
				PeakResult = PeakResult,
				UtcTimeEnded = UtcTimeEnded,
				UtcTimeStarted = UtcTimeStarted,
			};
		}

		internal void CopyFrom(AnalyzerStatus analyzerStatus)
		{
			Rule = analyzerStatus.Rule;
			CurrentStatus = analyzerStatus.CurrentStatus;
			FirstResult = analyzerStatus.FirstResult;
			CurrentResult = analyzerStatus.CurrentResult;
			PeakResult = analyzerStatus.PeakResult;
			UtcTimeEnded = analyzerStatus.UtcTimeEnded;
			UtcTimeStarted = analyzerStatus.UtcTimeStarted;
		}
	}
}
