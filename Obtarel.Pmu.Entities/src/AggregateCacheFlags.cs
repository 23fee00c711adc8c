/*
 * Bit flags for the state of a cached aggregate. The first five names hold the distinct values,
 * and every later name is an alias of one of them.
 */
using System;

namespace Obtarel.Pmu.Entities
{
    [Flags]
    public enum AggregateCacheFlags
    {
        None = 0,
        Processed = 1,
        IncompleteBlock = 2,
        InvalidBlock = 4,
        Compressed = 8,

        HasData = Processed,
        IsInvalid = InvalidBlock,
        /// <summary>
        /// IsNaN is zero, so HasFlag(IsNaN) is true for every value.
        /// </summary>
        IsNaN = None,
        FrameExistedAndHadData = Processed,
        IncompleteFrame = IncompleteBlock,
        InvalidFrame = InvalidBlock,
        DataCompressed = Compressed,
    }
}
