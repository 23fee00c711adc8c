/*
 * Pairs a position in an SD file with the block info read there, as a mutable value type.
 */
using System;
using Obtarel.Collections;
using Obtarel.Core;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;

namespace Obtarel.Pmu.DiskData
{
    public struct SdFilePos
    {
        public UInt32 CurrentPos { get; set; }
        public SdFileBlockInfo BlockInfo { get; set; }
    }
}
