/*
 * Flags for how the programmer runs, with Undefined as zero and Quiet as a single bit.
 */
using System;

namespace Obtarel.FirmwareUpload
{
    [Flags]
    public enum ProgrammerMode
    {
        Undefined,
        Quiet = 0x0001,
        ModeGo = 0x0002

    }
}
