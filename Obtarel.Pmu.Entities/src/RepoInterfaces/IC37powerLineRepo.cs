/*
 * Power line repository with lookups by a left and right PMU id pair or by any one PMU id.
 */
using System.Collections.Concurrent;
using log4net;
using Obtarel.Collections;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Threading;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
    public interface IC37powerLineRepo : IRepo<C37powerLine>
    {
        C37powerLine GetByPmuPair(int left, int right);
        C37powerLine GetByAnyPmu(int pmuId);
    }
}
