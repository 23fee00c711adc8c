/*
 * Stores byte data under string keys and looks blobs up by key, using a stored hash of the key to
 * narrow the query before comparing the full value. SaveOrUpdate drives the write path: it looks
 * for an existing blob through FindExistingBlob, updates it if one is found, and otherwise inserts
 * a new one, retrying when a concurrent insert collides.
 */
using System;
using System.Linq;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
    internal class BlobRepo : BaseRepo<Blob>, IBlobRepo
    {
        public BlobRepo(NhSessionWrapper wrapper) : base(wrapper)
        {
        }

        public long? FindExistingId(string key)
        {
            // A null or empty key never matches a stored blob, so the query is skipped.
            if (key.IsNullOrEmpty()) return null;
            var hash = Blob.CalculateHash(key);
            // The hash match narrows the search and the value match rules out different keys that
            // share a hash; null means no match.
            return Session.Query<Blob>().Where(map => map.Hash == hash && map.Value == key).Select(map => (long?)map.Id).FirstOrDefault();
        }

        public Blob FindExistingBlob(string key)
        {
            if (key.IsNullOrEmpty()) return null;
            var hash = Blob.CalculateHash(key);
            return Session.Query<Blob>().Where(b => b.Hash == hash && b.Value == key).FirstOrDefault();
        }

        /// <summary>
        /// Returns true when an existing blob was updated and false when a new one was inserted;
        /// after three collisions it throws.
        /// </summary>
        public bool SaveOrUpdate(string key, byte[] data)
        {
            var maxRetries = 3;
            for (int i = 0; i< maxRetries; ++i)
            {
                var blob = FindExistingBlob(key);
                if (blob != null)
                {
                    blob.Data = data;
                    Update(blob);
                    return true;
                }
                else
                {
                    var newBlob = new Blob(key, data);
                    try
                    {
                        Save(newBlob);
                        return false;
                    }
                    catch (NHibernate.NonUniqueObjectException)
                    {
                        // might happen simultaneously. Just retry.
                        continue;
                    }
                }
            }
            throw new InvalidOperationException($"Unable to update blob '{key}' after {maxRetries} retries"); // This should never happen.
        }
    }
}
