/*
 * Binds a name, a partition interval and two database prefixes into one key manager, and hands
 * every key operation to static methods of PmuTimePartitionKey, passing itself as the manager.
 * Timestamps arrive as longs and are turned into UTC DateTime values with ToDateTimeUtc before a
 * date tag is computed, so the tag depends only on this manager's interval.
 */
using System;
using System.Collections.Generic;
using Obtarel.Collections;
using Obtarel.Extensions;

namespace Obtarel.Pmu.Data.Partitioning
{

    public class KeyManager : IPmuTimeKeyManager
    {
        public KeyManager(String name, PartitionInterval interval, String dbPrefix, String dbAltPrefix)
        {
            Name = name;
            Interval = interval;
            DataBasePrefix = dbPrefix;
            DataBaseAlternativePrefix = dbAltPrefix;
        }
        #region IPmuTimeKeyManager Members

        public String Name
        {
            get;
            private set;
        }

        public PartitionInterval Interval
        {
            get;
            private set;
        }

        public String DataBasePrefix
        {
            get;
            private set;
        }

        public String DataBaseAlternativePrefix
        {
            get;
            private set;
        }

        /// <summary>
        /// Converts the long timestamp to a UTC DateTime first, then lets the key type derive the
        /// tag for this manager's interval.
        /// </summary>
        public int GetDateTag(long timestamp)
        {
            var date = timestamp.ToDateTimeUtc();
            return PmuTimePartitionKey.GetDateTag(date, Interval);
        }

        /// <summary>
        /// A database name that TryParse rejects for this manager raises NotSupportedException
        /// instead of returning null, so callers always get a key or an exception.
        /// </summary>
        public PmuTimePartitionKey GetKey(String dbName)
        {
            PmuTimePartitionKey key = null;
            if (PmuTimePartitionKey.TryParse(dbName, this, out key))
            {
                return key;
            }
            throw new NotSupportedException(String.Format("Database not supported by this key manager: {0}", dbName));
        }

        public PmuTimePartitionKey GetKey(int pmuId, long timestamp, bool createIfNeeded, bool stateless = false)
        {
            return PmuTimePartitionKey.Create(this, pmuId, timestamp, createIfNeeded, stateless);
        }

        /// <summary>
        /// The descending flag only picks which enumeration to use; both range ends are passed
        /// through unchanged.
        /// </summary>
        public IEnumerable<PmuTimePartitionKey> GetKeys(int pmuId, Range<long> timeRange, Boolean descending = false)
        {
            if (!descending)
                return PmuTimePartitionKey.FromRange(this, pmuId,
                    timeRange.Start, timeRange.End);
            return PmuTimePartitionKey.FromRangeDescending(this, pmuId,
                timeRange.Start, timeRange.End);
        }
        #endregion
    }
}
