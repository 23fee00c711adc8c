/*
 * Declares lookup of alarm entries limited to an array of device ids and a time range of longs.
 */
using System.Collections.Generic;
using Obtarel.Collections;
using Obtarel.Core;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
    public interface IPmuAlarmEntryRepo : IRepo<PmuAlarmEntry>
    {
        IEnumerable<PmuAlarmEntry> FindForRange(int[] allowedDevices, Range<long> timeRange);
    }
}
