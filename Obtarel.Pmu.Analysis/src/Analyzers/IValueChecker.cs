/*
 * Checks one timestamped value, with its previous timestamp and processing flags, returning an
 * analysis result.
 */
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.Analyzers
{
    public interface IValueChecker
    {
        IAnalysisResult CheckValue(double value, long timestamp, long previousTimestamp, ProcessingFlags flags);
    }

}
