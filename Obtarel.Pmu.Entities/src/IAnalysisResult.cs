/*
 * Read-only view of one analysis outcome: type, flags, value with absolute error, and UTC
 * examination times, the earlier one optional.
 */
using System;

namespace Obtarel.Pmu.Entities
{
    public interface IAnalysisResult
    {
        AnalysisResultType Type { get; }
        ProcessingFlags Flags { get; }
        double Value { get; }
        double AbsError { get; }
        DateTime TimeExaminedUTC { get; }
        DateTime? PreviousTimeExaminedUTC { get; }
    }
}
