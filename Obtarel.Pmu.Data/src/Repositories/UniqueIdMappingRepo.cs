/*
 * Maps string values to numeric ids, storing each distinct value once. GetOrCreateId builds on
 * FindExistingId, which narrows the search by stored hash and then compares the full value.
 */
using System.Linq;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
    internal class UniqueIdMappingRepo : BaseRepo<UniqueIdMapping>, IUniqueIdMappingRepo
    {
        public UniqueIdMappingRepo(NhSessionWrapper wrapper) : base(wrapper)
        {
        }

        public long? FindExistingId(string value)
        {
            if (value.IsNullOrEmpty()) return null;
            var hash = UniqueIdMapping.CalculateHash(value);
            return Session.Query<UniqueIdMapping>().Where(map => map.Hash == hash && map.Value == value).Select(map => (long?)map.Id).FirstOrDefault();
        }

        /// <summary>
        /// Loops until a lookup finds the value or a save succeeds; only NonUniqueObjectException
        /// restarts the loop, and any other exception propagates. A null or empty value skips the
        /// lookup and goes straight to saving a new mapping.
        /// </summary>
        public long GetOrCreateId(string value)
        {
            while (true)
            {
                var found = FindExistingId(value);
                if (found != null)
                    return found.Value;
                
                var map = new UniqueIdMapping(value);
                try
                {
                    Save(map);
                    return map.Id;
                }
                catch (NHibernate.NonUniqueObjectException)
                {
                    // Concurrently somewhere a new entry was created. Just re-loop and find the created entry.
                    continue;
                }
            }
        }
    }
}
