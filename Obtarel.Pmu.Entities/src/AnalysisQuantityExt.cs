namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// Groups of quantities and processings that the analysis treats alike.
    /// </summary>
    public static partial class AnalysisQuantityExt
    {
        public static bool IsQuantityHarmonic(this QuantityType q) => q == QuantityType.VoltageHarmonic || q == QuantityType.CurrentHarmonic;

        public static bool IsQuantityTHD(this QuantityType q) => q == QuantityType.VoltageTHD || q == QuantityType.CurrentTHD;

        /// <summary>
        /// The base quantity of a harmonic or THD quantity; any other quantity is returned as it is.
        /// </summary>
        public static QuantityType ToNonHarmonic(this QuantityType q)
        {
            switch (q)
            {
                case QuantityType.VoltageHarmonic:
                case QuantityType.VoltageTHD:
                    return QuantityType.Voltage;
                case QuantityType.CurrentHarmonic:
                case QuantityType.CurrentTHD:
                    return QuantityType.Current;
                default:
                    return q;
            }
        }

        /// <summary>
        /// The mode values that Prony estimation gives.
        /// </summary>
        public static bool IsProny(this AnalysisProcessing p) => p >= AnalysisProcessing.PronyAmplitude && p <= AnalysisProcessing.PronyDamping;

        /// <summary>
        /// Processings that combine phasors of several channels.
        /// </summary>
        public static bool IsVectorMath(this AnalysisProcessing p) => p == AnalysisProcessing.VectorAdd || p == AnalysisProcessing.VectorSubtract || p == AnalysisProcessing.VectorMean;
    }
}
