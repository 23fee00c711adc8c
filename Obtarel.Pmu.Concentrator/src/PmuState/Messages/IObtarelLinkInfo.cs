/*
 * Read-only id, firmware, mode, serial number and modem functions reported for a link device.
 */
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Concentrator.PmuState.Messages
{
    public interface IObtarelLinkInfo
    {
        int PmuId { get; }
        IFwVersion FwVersion { get; }
        PmuMode Mode { get; }
        string SerialNumber { get; }
        ModemFunctions Functions { get; }
    }
}
