/*
 * Vector data for a quantity: indexable per-phase vectors plus positive, negative and zero
 * symmetry components.
 */
using Obtarel.Collections;

namespace Obtarel.Pmu.Analysis.Preprocessing
{
    public interface IPreprocessedValues
    {
        IIndexable<VectorData> Phase { get; }
        VectorData PositiveSymmetry { get; }
        VectorData NegativeSymmetry { get; }
        VectorData ZeroSymmetry { get; }
    }
}
