/*
 * Analyzes preprocessed frames, fetched per PMU id through the supplied delegate, and yields
 * analysis results.
 */
using System.Collections.Generic;
using Obtarel.Pmu.Analysis.Preprocessing;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.Analyzers
{
    public interface IDataAnalyzer
    {
        IEnumerable<IAnalysisResult> Analyze(FrameGetter data);
    }
}
