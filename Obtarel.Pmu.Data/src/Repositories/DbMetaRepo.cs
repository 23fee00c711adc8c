/*
 * Reads DbMeta rows through the base repository's session: one row by database name and key, every
 * row, or one database's rows keyed by MetaKey.
 */
namespace Obtarel.Pmu.Data.Repositories
{
    using System.Collections.Generic;
    using System.Linq;

    using Obtarel.Pmu.Entities;
    using Obtarel.Pmu.Entities.RepoInterfaces;

    internal class DbMetaRepo : BaseRepo<DbMeta>, IDbMetaRepo
    {
        public DbMetaRepo(NhSessionWrapper wrapper)
            : base(wrapper)
        {
        }

        public DbMeta Get(string dbname, string key)
        {
            // Gives null when no row matches both the name and the key.
            return this.Session.Query<DbMeta>().Where(m => m.DbName == dbname && m.MetaKey == key).FirstOrDefault();
        }

        public IReadOnlyList<DbMeta> GetAll()
        {
            return this.Session.Query<DbMeta>().ToList();
        }
        public IReadOnlyDictionary<string, DbMeta> GetForDb(string dbname)
        {
            // ToDictionary throws if two rows of the same database share a MetaKey; an unknown
            // name gives an empty dictionary.
            return this.Session.Query<DbMeta>().Where(m => m.DbName == dbname).ToDictionary(m => m.MetaKey);
        }
    }
}
