/*
 * Describes a request to invalidate cached data over a time span and exposes its two bounds as a
 * Range.
 */
using Obtarel.Collections;

namespace Obtarel.Pmu.Entities
{
    public class CacheInvalidationRequest
    {
        public long Id { get; set; }

        public long FromTime { get; set; }
        public long ToTime { get; set; }

        public Range<long> TimeRange
        {
            // A new Range is built on each read from the current FromTime and ToTime, so later
            // changes to either bound show up.
            get => Range.Create(FromTime, ToTime); 
        }
    }
}
