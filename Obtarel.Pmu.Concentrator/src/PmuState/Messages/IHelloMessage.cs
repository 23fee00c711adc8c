/*
 * Read-only fields of a device hello message: message type, PMU id, firmware, grid frequency,
 * mode, properties and serial number.
 */
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Concentrator.PmuState.Messages
{
    public interface IHelloMessage
    {
        string MessageType { get; }               
        int PmuId { get; }
        IFwVersion FwVersion { get; }
        int GridFrequency { get; }
        PmuMode Mode { get; }
        PmuProperties PmuProperties { get; }
        string SerialNumber { get; }
    }
}
