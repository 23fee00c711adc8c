/*
 * Exposes Customer entities through the shared BaseRepo operations on the given session wrapper,
 * and adds no queries of its own.
 */
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
    internal class CustomerRepo : BaseRepo<Customer>, ICustomerRepo
    {
        public CustomerRepo(NhSessionWrapper sessionWrapper)
            : base(sessionWrapper)
        {
        }
    }
}
