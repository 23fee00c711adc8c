/*
 * Produces trend data for a time range: it holds the definitions to process, derives options from
 * settings and expands definitions. It also supplies a multi-channel calculator, plus measurements
 * read from the database for ordered PMUs or as actual multi-channel values.
 */
using System;
using System.Collections.Generic;
using Obtarel.Collections;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Analysis.Trends
{
    public interface ITrendDataGenerator
    {
        List<ValueDefinition> DefinitionsToProcess { get; }
        TrendAnalysisOptions GetAnalysisOptions(TrendDataGeneratorSettings reqParams);

        IEnumerable<ValueDefinition> CreateValueDefs(IBasicGeneratorSettings settings,
            IEnumerable<ValueDefinition> defs);

        MultipleChannelCalculator CreateMultipleChannelCalculator(Range<long> timeRange);
        IEnumerable<IPmuMeasurement> GetMeasurementsDb(Range<long> timeRange, IEnumerable<int> orderedPmus);

        IEnumerable<MultipleChannelCalculator.MultipleChannelMeasurements> GetActualValues(Range<long> timeRange);
    }
}
