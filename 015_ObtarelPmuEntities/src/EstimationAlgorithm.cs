namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// Mode estimation method. MPencil is the default value 0.
    /// </summary>
    public enum EstimationAlgorithm
    {
        MPencil = 0,
        Prony = 1,
        LS = 2,
        RecProny = 3,
        RecLS = 4,
        FFT = 5
    }
}
