/*
 * Builds graph results for request parameters, polling a cancellation callback and using an
 * optional profiler; ValidateParams checks the parameters against user restrictions on allowed
 * PMUs, hidden currents and the allowed date range, optionally with custom definition creation.
 */
using System;
using System.Collections.Generic;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.Trends
{
    public interface ITrendGraph
    {
        void SetProfiler(Func<string, IDisposable> profiler);

        GraphResults GetGraphs(TrendGraph.RequestParams reqParams, Func<bool> cancelRequested);

        string ValidateParams(TrendGraph.RequestParams reqParams, IUserRestrictions restrictions,
            Func<TrendGraph.RequestParams, IEnumerable<ValueDefinition>> customCreateDefs = null);
    }

    public interface IUserRestrictions
    {
        bool IsPmuAllowed(int pmu);
        int[] HideCurrentForPmus { get; }
        Obtarel.Collections.Range<DateTime> AllowedRange { get; }
    }
}
