/*
 * Narrows the parent's export requests to those whose UserId equals the id given at construction,
 * applying the filter each time entities are requested.
 */
using System.Linq;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
	internal class PerUserExportRequestRepo : FilteredExportRequestsRepo
	{
		private readonly string _userId;
		public string UserId => _userId;
		public PerUserExportRequestRepo(NhSessionWrapper sessionWrapper, IExportRequestRepo parent, string userId)
			: base(sessionWrapper, parent)
		{
			_userId = userId;
		}
		protected override IQueryable<ExportRequest> GetFilteredEntities()
			=> from e in GetAllParentEntities()
			   where e.UserId == UserId
			   select e;
	}
}
