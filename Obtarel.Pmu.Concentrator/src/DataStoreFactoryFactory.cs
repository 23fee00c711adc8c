/*
 * Exposes one static helper that builds a DataStoreFactory over the given repository factory.
 */
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Concentrator
{
    public class DataStoreFactoryFactory
    {
        public static IDataStoreFactory CreateDataStoreFactory(IRepoFactory repoFactory)
        {
            return new DataStoreFactory(repoFactory);
        }
    }
}
