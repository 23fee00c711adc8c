namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// Processing applied to a channel before analysis. Values are numbered, so keep existing
    /// numbers fixed.
    /// </summary>
    public enum AnalysisProcessing
    {
        Actual = 0,
        LowPass = 1,
        ActualMinusLowPass = 2,
        RateOfChange = 3,
        Acceleration = 4,
        ZeroOffset = 5,
        AccelerationBessel = 6,
        Inertia = 7,
        InertiaAlternative = 8,
        VectorAdd = 9,
        VectorSubtract = 10,
        ScalarAdd = 11,
        VectorMean = 12,
        PronyAmplitude = 13,
        PronyPhase = 14,
        PronyZeta = 15,
        PronyFreq = 16,
        PronyEnergy = 17,
        PronyDamping = 18,
        DcBlock = 19,

        // Names used by the other parts.
        None = Actual,
        NoProcessing = Actual,
        Passthrough = Actual,
        Plain = Actual,
        Lpf = LowPass,
        LowPassFiltered = LowPass,
        Hpf = ActualMinusLowPass,
        HighPassFiltered = ActualMinusLowPass,
        Derivate = RateOfChange,
        DerivativeHarmonics = RateOfChange,
        DerivativeNoisy = 20,
        DerivativeHarmonicsNoisy = 21,
        Magnitude = PronyAmplitude,
        Phase = PronyPhase,
        PhasorZeta = PronyZeta,
        Frequency = PronyFreq,
        Energy = PronyEnergy,
        PhasorSigma = PronyDamping,
        PronyFilteredSignal = DcBlock,
        ModeAmplitude = PronyAmplitude,
        ModePhase = PronyPhase,
        ModeFrequency = PronyFreq,
        ModeSigma = PronyDamping,
    }
}
