/*
 * Marks a type that exposes an integer PMU device id.
 */
namespace Obtarel.Pmu.Entities
{
    public interface IContainsPmuDeviceId
    {
        int DeviceId { get; }
    }

    
}
