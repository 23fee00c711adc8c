/*
 * A cloneable per-PMU setting with a long creation time; CloneWithNewDate returns a setting that
 * carries the given creation time.
 */
using System;

namespace Obtarel.Pmu.Entities
{
    public interface ITimeRangeSetting : ICloneable
    {
        int PmuId { get; }
        long DateCreated { get; }
        ITimeRangeSetting CloneWithNewDate(long newDateCreated);
    }
}
