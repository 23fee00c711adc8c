/*
 * Declares queries and writes for mode events, matched by device id, long quantity, byte mode
 * number and a time range of longs.
 */
using System.Collections.Generic;
using Obtarel.Collections;
using Obtarel.Core;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
    public interface IModeEventRepo : IRepo<ModeEvent>
    {
        IEnumerable<ModeEvent> FindMatchingEvents(int pmuId, long quantity, byte modeNo, Range<long> timerange);

        IEnumerable<ModeEvent> FindByTimeRange(Range<long> timeRange);

        void SaveOrMerge(ModeEvent evt);

        /// <summary>
        /// Each GetRepoFor method returns the same interface, so filters on modes, quantities and
        /// devices can be chained before a query.
        /// </summary>
        IModeEventRepo GetRepoForModes(IList<int> modes);
        IModeEventRepo GetRepoForQuantities(IList<long> quantities);
        IModeEventRepo GetRepoForPmus(IList<int> devices);
    }
}
