/*
 * Byte-sized enum telling whether phasor values are rectangular or polar.
 */
using System;

namespace Obtarel.Pmu.Messages
{
    [Serializable]
    public enum CoordinateFormat : byte
    {
        Rectangular = 0,
        Polar = 1,
    }
}
