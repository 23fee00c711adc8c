/*
 * Declares a long counter for each table name, which can be read, incremented, and given an entry
 * if the name has none.
 */
using Obtarel.Core;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
    public interface ITableVersionRepo : IRepo<TableVersion>
    {
        long GetCurrentVersion(string tableName);
        void IncrementVersion(string tableName);
        void EnsureEntryExists(string tableName);
    }
}
