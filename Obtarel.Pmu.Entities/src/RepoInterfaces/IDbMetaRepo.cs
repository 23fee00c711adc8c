/*
 * Metadata entries read all at once, as one database's map keyed by string, or by database name
 * and key.
 */
using System.Collections.Generic;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
	public interface IDbMetaRepo : IRepo<DbMeta>
	{
		IReadOnlyList<DbMeta> GetAll();
		IReadOnlyDictionary<string, DbMeta> GetForDb(string dbname);
		DbMeta Get(string dbname, string key);
	}
}
