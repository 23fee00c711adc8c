/*
 * Pairs a partition key with its owning manager and reads the partition's metadata flags through
 * that manager on each access. Type, ToString, Equals and GetHashCode all go through that lookup,
 * and equality needs both the same Type and an equal key.
 */
using System;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Data.Partitioning
{
    public class PartitionInfo<T> : IEquatable<PartitionInfo<T>> where T : IPartitionKey
    {
        public PartitionInfo(IPartitionManager<T> parent, T key)
        {
            if (key == null) 
                throw new ArgumentNullException("key");

            this.Parent = parent;
            this.Key = key;
        }

        public IPartitionManager<T> Parent { get; private set; }

        public T Key { get; private set; }

        public PartitionType Type
        {
            get
            {
                // Missing metadata yields flags 0, so the result is PartitionType cast from 0.
                return (PartitionType) GetMetaFlags(DbMetaKey.PartitionType);
            }
        }

        public long GetMetaFlags(string property, long defaultValue = 0L)
        {
            var dbm = Parent.GetMetadata(Key).GetOrDefault(property);
            return dbm == null ? defaultValue : dbm.Flags;
        }

        /// <summary>
        /// Any non-zero flag value counts as true (flags 4 gives true); defaultValue is used only
        /// when there is no entry.
        /// </summary>
        public bool GetMetaBool(string property, bool defaultValue = false)
        {
            DbMeta dbm = Parent.GetMetadata(Key).GetOrDefault(property);
            if (dbm == null)
                return defaultValue;
            if (dbm.Flags != 0)
                return true;
            return false;
        }

        public override string ToString()
        {
            return string.Format("{0}/{1}", Type, this.Key);
        }

        /// <summary>
        /// The same key object returns this; any other key goes through the manager, which can
        /// create the database for a key that has CreateIfNeeded set.
        /// </summary>
        internal PartitionInfo<T> ChangeKey(T newkey)
        {
            if (ReferenceEquals(newkey, this.Key))
            {
                return this;
            }
            
            return Parent.GetPartition(newkey);
        }

        public bool Equals(PartitionInfo<T> other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            if (this.Type == other.Type)
            {
                return this.Key.Equals(other.Key);
            }

            return false;
        }

        public override bool Equals(object other)
        {
            var p = other as PartitionInfo<T>;

            return this.Equals(p);
        }

        public override int GetHashCode()
        {
            // Combines the key and Type hashes, and the products wrap on overflow in C#'s default
            // unchecked context; equal instances share Key and Type, so they hash alike.
            return 15523867*this.Key.GetHashCode() + 20903291*this.Type.GetHashCode();
        }
    }
}
