/*
 * Exposes the generic base repository for Contact entities through IContactRepo.
 */
namespace Obtarel.Pmu.Data.Repositories
{
    using Entities;
    using Entities.RepoInterfaces;

    internal class ContactRepo : BaseRepo<Contact>, IContactRepo
	{
        public ContactRepo(NhSessionWrapper sessionWrapper)
            : base(sessionWrapper)
		{
		}
	}
}
