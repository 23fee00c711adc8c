/*
 * Combines hello data, link info, GPS location and device functions into one read-only view.
 */
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Concentrator.PmuState.Messages
{
    public interface IPmuStateInfo
    {
        IHelloMessage CommState { get; }
        IObtarelLinkInfo ObtarelLinkInfo { get; }
        GpsLocation GpsLocation { get; }
        DeviceFunctionsInfo Functions { get; }
    }
}
