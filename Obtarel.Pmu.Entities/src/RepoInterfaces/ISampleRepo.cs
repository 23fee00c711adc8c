/*
 * Declares sample reads for one device over a time window. The window is given either as Unix
 * seconds with an optional nanosecond offset and duration, or as a Range of longs.
 */
using System.Collections.Generic;
using Obtarel.Collections;
using Obtarel.Core;
using Obtarel.MathExt;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
    public interface ISampleRepo : IRepo<Sample>
    {
        IEnumerable<Sample> GetSamplesForRange(int pmuId, uint startTimeUnix, long? startOffsetNs, long? durationNs);
        IEnumerable<Sample> GetSamplesForRange(int pmuId, Range<long> timeRange);
        
        /// <summary>
        /// Returns an array of Point lists. The optional start and end are in milliseconds, while
        /// the duration is in seconds.
        /// </summary>
        List<Point>[] LoadChannels(int pmu, uint startTime, long durationInSec, double? startMs, double? endMs);
    }
}
