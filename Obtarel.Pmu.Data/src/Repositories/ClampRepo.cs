/*
 * Repository for Clamp entities that adds nothing beyond BaseRepo, built on the given session
 * wrapper.
 */
using System.Linq.Expressions;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Pmu.Entities;


namespace Obtarel.Pmu.Data.Repositories
{
    internal class ClampRepo : BaseRepo<Clamp>, IClampRepo
    {
        public ClampRepo(NhSessionWrapper nhRepo) : base(nhRepo)
        {
        }
    }
}
