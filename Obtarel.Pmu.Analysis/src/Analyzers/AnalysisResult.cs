using System;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.Analyzers
{
    /// <summary>
    /// The outcome of checking one value against a rule.
    /// </summary>
    public class AnalysisResult : IAnalysisResult
    {
        public AnalysisResultType Type { get; set; }
        public ProcessingFlags Flags { get; set; }
        public double Value { get; set; }
        public double AbsError { get; set; }
        public DateTime TimeExaminedUTC { get; set; }
        public DateTime? PreviousTimeExaminedUTC { get; set; }
    }
}
