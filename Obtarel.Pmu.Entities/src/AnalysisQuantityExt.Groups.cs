namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// Further groups of quantities, vectors and processings that the trend analysis treats alike.
    /// </summary>
    public static partial class AnalysisQuantityExt
    {
        public static bool IsQuantityPower(this QuantityType q) => q == QuantityType.ActivePower || q == QuantityType.ReactivePower || q == QuantityType.Apparent
            || q == QuantityType.DevicePower || q == QuantityType.DeviceReactivePower;

        public static bool IsLoopImpedance(this QuantityType q) => q == QuantityType.LoopImpedancePhaseToEarth || q == QuantityType.LoopImpedancePhaseToPhase;

        /// <summary>
        /// Quantities read as they are stored; power, impedance and the values derived from the
        /// phases of several channels are calculated.
        /// </summary>
        public static bool IsDatabaseQuantity(this QuantityType q) => !(q == QuantityType.ActivePower || q == QuantityType.ReactivePower || q == QuantityType.Apparent
            || q == QuantityType.PowerFactor || q == QuantityType.Impedance || q.IsLoopImpedance() || q == QuantityType.Sfi || q == QuantityType.Rofi || q == QuantityType.CurrentSequence);

        public static bool IsSymmetry(this AnalysisVectorType v) => v == AnalysisVectorType.PosSym || v == AnalysisVectorType.NegSym || v == AnalysisVectorType.ZeroSym;

        public static bool IsInertia(this AnalysisProcessing p) => p == AnalysisProcessing.Inertia || p == AnalysisProcessing.InertiaAlternative;
    }
}
