using Obtarel.Collections;

namespace Obtarel.Pmu.Analysis.Preprocessing
{
    public interface IPreprocessedPowerValues
    {
        /// <summary>Phase (currents already inserted into vectors)
        /// </summary>
        IIndexable<PreprocessedValue<double>> Phase { get; }
        /// <summary>
        /// Sum over the phases.
        /// </summary>
        PreprocessedValue<double> Total { get; }
    }
}
