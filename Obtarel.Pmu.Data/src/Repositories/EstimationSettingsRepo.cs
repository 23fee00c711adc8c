using System.Linq;
using NHibernate.Linq;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
    internal class EstimationSettingsRepo : BaseRepo<EstimationSettings>, IEstimationSettingsRepo, IEstimationSettId
    {
        private static readonly object _createLock = new object();

        public EstimationSettingsRepo(NhSessionWrapper wrapper)
            : base(wrapper)
        {
        }

        /// <summary>
        /// Narrows candidates in the database by the four scalar fields, then uses Equals for a
        /// full comparison in memory; returns null when nothing matches.
        /// </summary>
        public long? GetId(EstimationSettings transient)
        {
            // naive implementation (better solution will require more detailed comparer to write predicate)
            int win = transient.EstWindow;
            var algo = transient.EstAlgorithm;
            int ord = transient.EstOrder;
            int dec = transient.Decimation;

            foreach(var entity in Session.Query<EstimationSettings>().Where(c =>
                c.EstWindow == win &&
                c.EstAlgorithm == algo &&
                c.EstOrder == ord &&
                c.Decimation == dec))
            {
                if(entity.Equals(transient))
                {
                    // If settings already exist in database,
                    // we do not need to create new entry, return id of existent one
                    return entity.Id;
                }
            }

            return null;
        }

        /// <summary>
        /// Double-checked creation: the second lookup under the lock prevents two threads in this
        /// process from saving duplicate settings. The lock is static, so it is shared across repo
        /// instances but does not cover other processes.
        /// </summary>
        public long GetOrCreateId(EstimationSettings transient)
        {
            long? id = GetId(transient);

            if(id == null)
            {
                lock(_createLock)
                {
                    id = GetId(transient);

                    if(id == null)
                    {
                        // If we have not found settings above,
                        // we should save new settings to repository
                        Session.Save(transient);
                        // Relies on Save assigning the Id to the transient entity.
                        id = transient.Id;
                    }
                }
            }

            return id.Value;
        }

        public EstimationSettings FindById(long id)
        {
            return Session.Query<EstimationSettings>().FirstOrDefault(e => e.Id == id);
        }
    }
}
