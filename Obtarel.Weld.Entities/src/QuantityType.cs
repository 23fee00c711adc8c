/*
 * Measured quantity of a channel, from Unknown (0) through Frequency (3).
 */
using ProtoBuf;

namespace Obtarel.Weld.Entities {
    public enum QuantityType {
        Unknown = 0,
        Voltage,
        Current,
        Frequency
    }
}
