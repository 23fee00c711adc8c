/*
 * Marks a type that exposes an integer PMU id.
 */
namespace Obtarel.Pmu.Entities
{
    public interface IHasPmuId
    {
        int PmuId { get; }
    }
}
