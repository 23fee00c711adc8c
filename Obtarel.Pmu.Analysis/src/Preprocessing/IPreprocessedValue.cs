/*
 * An actual value plus filtered variants, listed with double keys or fetched by tau.
 */
using System;
using System.Collections.Generic;

namespace Obtarel.Pmu.Analysis.Preprocessing
{
    public interface IPreprocessedValue<T>
    {
        T Actual { get; }
        IEnumerable<Tuple<double, T>> Filtered { get; }
        T GetFilteredValue(double tau);
    }
}
