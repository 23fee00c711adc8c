/*
 * Wraps either a plain value or a cache entry behind a shared Id, so readers get the value through
 * one call. When built from an entry, reads are routed through that entry, with the owner passed
 * along for locking. When built from a value, the value goes straight to the callback. Equality
 * and hashing use only the Id.
 */
using System;

namespace Obtarel.Caching
{
    public struct BorrowedCacheItem<K, V> : IWithId<K>, IEquatable<IWithId<K>>
        where K : IEquatable<K>
        where V : class, IWithId<K>
    {
        private readonly object _lockProvider;
        private readonly V _item;
        private readonly ICacheItem<K, V> _cacheItem;
        private readonly K _id;
        public K Id => this._id;

        public void AtomicReadValue(Action<V> readfn)
        {
            if (_item != null)
            {
                readfn(_item);
            }
            else
            {
                _cacheItem.AtomicReadValue(readfn, _lockProvider);
            }
        }

        public BorrowedCacheItem(object parent, ICacheItem<K, V> cacheItem)
        {
            _lockProvider = parent;
            _cacheItem = cacheItem;
            _id = cacheItem.Id;
            _item = null;
        }

        public BorrowedCacheItem(V item)
        {
            _lockProvider = null;
            _cacheItem = null;
            _id = item.Id;
            _item = item;
        }

        public bool Equals(IWithId<K> other)
        {
            // Only another BorrowedCacheItem with an equal Id matches; any other IWithId
            // implementation with the same Id compares unequal.
            return (other is BorrowedCacheItem<K, V> otherItem && otherItem.Id.Equals(Id));
        }

        public override bool Equals(object other)
        {
            return (other is BorrowedCacheItem<K, V> otherItem && otherItem.Id.Equals(Id));            
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }
    }
}
