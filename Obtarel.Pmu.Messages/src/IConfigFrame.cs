/*
 * Read-only view of a configuration frame's time base and phasor configuration list.
 */
using System;
using System.Xml.Serialization;

namespace Obtarel.Pmu.Messages
{
    [CLSCompliant(false)]
    public interface IConfigFrame
    {
        UInt24 TimeBase { get; }

        PhasorConfigurationCollection PhasorsConfig { get; }
    }
}
