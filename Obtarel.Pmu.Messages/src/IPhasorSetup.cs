/*
 * Read-only contract for a device type, an optional configuration change counter, flags for which
 * quantity groups are included, and the voltage and current quantity configurations.
 */
using System;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Messages
{
    /// <summary>
    /// Represents settings for phasor configuration, and device identification.
    /// </summary>
    [CLSCompliant(false)]
    public interface IPhasorSetup
    {
        PmuProperties DeviceType { get; }
        ushort? ConfigChangeCounter { get; }

        bool VoltagesIncluded { get; }
        bool CurrentsIncluded { get; }
        bool NeutralsIncluded { get; }

        QuantityConfiguration VoltageSetup { get; }
        QuantityConfiguration CurrentSetup { get; }
    }
}
