using Obtarel.Pmu.Analysis.Preprocessing;

namespace Obtarel.Pmu.Analysis.Analyzers
{
    /// <summary>Interface for getting value from preprocessed frame.
    /// </summary>
    public interface IValueGetter
    {
        /// <summary>
        /// Reads one scalar value out of an already preprocessed frame.
        /// </summary>
        double GetValue(IPreprocessedFrame frame);
    }
}
