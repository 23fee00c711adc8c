/*
 * Declares shedding event lookup by time range. GetNonHiddenRepo returns the same interface, so
 * the time query can run on that view.
 */
using System.Collections.Generic;
using Obtarel.Collections;
using Obtarel.Core;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
    public interface ISheddingEventRepo : IRepo<SheddingEvent>
    { 
        ISheddingEventRepo GetNonHiddenRepo();
        IEnumerable<SheddingEvent> FindByTimeRange(Range<long> range);
    }
}
