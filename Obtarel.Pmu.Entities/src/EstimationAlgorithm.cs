/*
 * Estimation algorithms 0 to 5, long-name aliases for four of them, then further algorithms
 * numbered 6 to 11.
 */
namespace Obtarel.Pmu.Entities
{
    public enum EstimationAlgorithm
    {
        MPencil = 0,
        Prony = 1,
        LS = 2,
        RecProny = 3,
        RecLS = 4,
        FFT = 5,

        MatrixPencil = MPencil,
        RecursiveProny = RecProny,
        RecursiveLS = RecLS,
        Fourier = FFT,
        K_Prony = 6,
        Music = 7,
        Nlm = 8,
        OpenTsdbWinAvg = 9,
        Rapid = 10,
        VectFitting = 11,
    }
}
