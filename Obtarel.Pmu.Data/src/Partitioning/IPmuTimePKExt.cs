/*
 * Returns a key whose stateless flag matches the argument, building a new key with the same
 * parent, device, date tag and create flag only when the flag differs.
 */
using System;

namespace Obtarel.Pmu.Data.Partitioning
{


    public static class IPmuTimePKExt
    {
        public static PmuTimePartitionKey Stateless(this PmuTimePartitionKey @this, Boolean stateless)
        {
            if (@this.IsStateless != stateless)
            {
                return new PmuTimePartitionKey(@this.Parent, @this.PmuId, @this.DateTag, @this.CreateIfNeeded, stateless);
            }
            return @this;
        }
    }
}
