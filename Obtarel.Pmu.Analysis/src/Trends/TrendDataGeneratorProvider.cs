/*
 * Factory delegate that creates a trend data generator from settings and a profiler.
 */
using System;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Analysis.Trends
{
    public delegate ITrendDataGenerator
        TrendDataGeneratorProvider(TrendDataGeneratorSettings settings, Func<string, IDisposable> profiler);
}
