/*
 * Hands out one data store per device id, lists all stores and closes them; the internal variant
 * returns the internal store type.
 */
using System.Collections.Generic;

namespace Obtarel.Pmu.Concentrator
{
    public interface IDataStoreFactory
    {
        IDataStore CreateForPmu(int id);
        IList<IDataStore> GetAllStores();
        void Close();
    }

    internal interface IDataStoreFactoryInternal : IDataStoreFactory
    {
        IDataStoreInternal CreateForPmuInternal(int id);
    }
}
