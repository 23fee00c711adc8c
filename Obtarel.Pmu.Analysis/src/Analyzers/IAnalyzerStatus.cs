/*
 * Exposes one rule's tracked state: its first, current and peak results, the current issue status,
 * and UTC start and end times.
 */
using System;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.Analyzers
{
    public interface IAnalyzerStatus
    {
        AnalysisRule Rule { get; }
        IAnalysisResult FirstResult { get; set; }
        IAnalysisResult CurrentResult { get; set; }
        IAnalysisResult PeakResult { get; set; }
        IssueStatus CurrentStatus { get; }
        DateTime UtcTimeStarted { get; }
        DateTime UtcTimeEnded { get; }
    }
}
