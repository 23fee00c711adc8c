/*
 * Bit flags: Unfinished is bit 0 (1) and Recovered is bit 1 (2). Every other name aliases one of
 * these, so a value of 3 sets both.
 */
using System;

namespace Obtarel.Weld.Entities {
    [Flags]
    public enum RecordFlags {
        None = 0,
        Unfinished = 1 << 0,
        Recovered = 1 << 1,
        Running = Unfinished,
        Undecided = Recovered,
        Incomplete = Unfinished,
        IsUnfinished = Unfinished,
    }
}
