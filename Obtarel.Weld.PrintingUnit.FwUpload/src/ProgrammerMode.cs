/*
 * Flag set of programmer modes; Quiet and Expert may combine.
 */
using System;

namespace Obtarel.Weld.PrintingUnit.FwUpload
{
    [Flags]
    public enum ProgrammerMode
    {
        Undefined = 0,
        Quiet = 1,
        Expert = 2,
    }
}
