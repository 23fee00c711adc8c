/*
 * Enumerates connection types; the single-letter and None members are aliases sharing the same
 * underlying values.
 */
namespace Obtarel.Weld.Entities {
    public enum ConnectionType {
        Unknown = 0,
        Normal,
        Pulse,
        Differential,
        None = Unknown,
        A = Normal,
        B = Pulse,
        D = Differential
    }
}
