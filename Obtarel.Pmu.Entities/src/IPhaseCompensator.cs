/*
 * Takes a vector value and returns a processed vector value.
 */
namespace Obtarel.Pmu.Entities
{
    public interface IPhaseCompensator
    {
        VectorValue Process(VectorValue vector);
    }
}
