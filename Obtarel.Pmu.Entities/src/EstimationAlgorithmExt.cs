/*
 * Reports whether an estimation algorithm is RecLS or RecProny; every other value gives false.
 */
namespace Obtarel.Pmu.Entities
{
    public static class EstimationAlgorithmExt
    {
        public static bool IsRecursive(this EstimationAlgorithm @this)
        {
            return @this == EstimationAlgorithm.RecLS || @this == EstimationAlgorithm.RecProny;
        }
    }
}
