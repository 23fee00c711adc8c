/*
 * Keeps one version counter per table name, which GetCurrentVersion reads and IncrementVersion
 * bumps. EnsureEntryExists creates the row at version 0, and that row must exist before increments
 * have any effect, because the bulk update only changes rows already present.
 */
using System;
using System.Data;
using System.Linq;
using Obtarel.Data.NHibernate;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
    internal class TableVersionRepo : BaseRepo<TableVersion>, ITableVersionRepo
    {
        public TableVersionRepo(NhSessionWrapper wrapper) : base(wrapper)
        {
        }

        public long GetCurrentVersion(string tableName)
        {
            var tableVersion = Session.Query<TableVersion>().Where(t => t.TableName == tableName).FirstOrDefault();
            // A missing row reads as version 0, the same value a freshly created entry starts
            // with.
            return tableVersion?.Version ?? 0;
        }

        public void IncrementVersion(string tableName)
        {
            IncrementVersion(Session, tableName);
        }

        /// <summary>
        /// Runs a single bulk HQL update in a serializable transaction so the read-and-add happens
        /// inside the database; the static form lets callers pass a different session.
        /// </summary>
        internal static void IncrementVersion(IRepositorySession session, string tableName)
        {
            session.WithinTransaction(IsolationLevel.Serializable, () =>
            {
                var query = "update TableVersion set Version = Version + 1 where TableName = :tableName";
                session.NhSession.CreateQuery(query).SetParameter("tableName", tableName).ExecuteUpdate();
            });
        }

        public void EnsureEntryExists(string tableName)
        {
            try
            {
                var exists = Session.Query<TableVersion>().Where(t => t.TableName == tableName).Any();
                if (!exists)
                {
                    Session.Save(new TableVersion(tableName, 0));
                }
            }
            catch (Exception)
            {
                // Ignore concurrent entry insert. Worst case all caches are invalidated.
            }
        }

    }
}
