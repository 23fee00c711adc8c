/*
 * Maps a PMU id and a moment in time to an immutable key whose integer date tag packs year, month
 * and a sub-month slot, and whose Name always comes from GetName in the constructor. Create turns
 * a timestamp into a tag through GetDateTag. The Next and Previous methods move the tag by one
 * period, and FromRange walks those steps between two timestamps. TryParse reads a name back by
 * fixed character offsets. Every key keeps its IPmuTimeKeyManager, whose Interval and prefixes
 * control how the key is named and stepped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Obtarel.Pmu.Data.Partitioning
{
    public class PmuTimePartitionKey : IPartitionKey, IEquatable<PmuTimePartitionKey>
    {
        /// <summary>
        /// Parent Partitioning Manager
        /// </summary>
        public IPmuTimeKeyManager Parent { get; private set; }

        /// <summary>
        /// If true, storage will be automatically created for the partition
        /// </summary>
        public bool CreateIfNeeded { get; private set; }

        /// <summary>
        /// If TRUE, the database is assumed to be at normal "stateless" readonly level (no operations at all assumed)
        /// </summary>
        public bool IsStateless { get; private set; }

        /// <summary>
        /// Partition name
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// PMU identificator
        /// </summary>
        public int PmuId { get; private set; }

        /// <summary>
        /// Date tag in format YYYYMMDD. Day component is set according to partitioning interval:
        /// for month, day is always 00, otherwise 01 .. 04
        /// </summary>
        public int DateTag { get; private set; }

        /// <summary>
        /// Create a time partition key for specified time
        /// </summary>
        /// <param name="keyMgr">PMU Key Manager</param>
        /// <param name="pmuId">PMU ID</param>
        /// <param name="timestamp">Target Timestamp</param>
        /// <param name="createIfNeeded">If true, storage will be automatically created for the partition</param>
        public static PmuTimePartitionKey Create(IPmuTimeKeyManager keyMgr, int pmuId, long timestamp, bool createIfNeeded, bool stateless = false)
        {
            // The timestamp is converted by ToDateTimeUtc, and the date tag is taken from that
            // DateTime's Year, Month and Day, so the period is chosen by that date.
            int datetag = GetDateTag(timestamp.ToDateTimeUtc(), keyMgr.Interval);
            return new PmuTimePartitionKey(keyMgr, pmuId, datetag, createIfNeeded, stateless);
        }

        /// <summary>
        /// Get a partition name for specified time interval
        /// </summary>
        /// <param name="keyMgr">PMU Key Manager</param>
        /// <param name="pmuId">PMU ID</param>
        public static string GetName(IPmuTimeKeyManager keyMgr, int pmuId, int tag)
        {
            // The tag is split by integer division. For example, 20240302 gives year 2024, month 3
            // and slot 2.
            int year = tag / 10000;
            int month = tag % 10000 / 100;

            string baseName = null;

            // The upper 16 bits of the id choose the naming form. For example, 0x00030007 gives highWord
            // = 3 and station 7, which produces the alternative prefix followed by "00007_00003".
            // An id below 65536 uses the plain prefix and a five-digit number.
            int highWord = (pmuId >> 16) & 0xFFFF;

            if (highWord == 0)
            {
                baseName = string.Format("{0}{1:00000}", keyMgr.DataBasePrefix, pmuId);
            }
            else
            {
                int station = pmuId & 0xFFFF;
                baseName = string.Format("{0}{1:00000}_{2:00000}", keyMgr.DataBaseAlternativePrefix, station, highWord);
            }

            switch (keyMgr.Interval)
            {
                case PartitionInterval.Month:
                    // Monthly names end in "_YYYY_MM", for example "_2024_03". The slot digits of
                    // the tag are ignored here.
                    return baseName + string.Format("_{0:0000}_{1:00}", year, month);

                case PartitionInterval.Week:
                    int week = tag % 100;
                    return baseName + string.Format("_{0:0000}_{1:00}_{2:00}", year, month, week);

                default:
                    throw new NotSupportedException(string.Format("Unsupported partition interval: {0}", keyMgr.Interval));
            }
        }

        /// <summary>
        /// Keys are never modified after construction, so a different IsStateless value means a new
        /// key. The same instance is returned when the flag already matches.
        /// </summary>
        public PmuTimePartitionKey Stateless(bool stateless)
        {
            if (IsStateless != stateless)
            {
                return new PmuTimePartitionKey(Parent, PmuId, DateTag, CreateIfNeeded, stateless);
            }

            return this;
        }

        /// <summary>
        /// Get a partition for next time interval
        /// </summary>
        public static PmuTimePartitionKey NextWeek(PmuTimePartitionKey old)
        {
            if (old.Parent.Interval != PartitionInterval.Week)
            {
                throw new InvalidOperationException(string.Format("NextWeek called for {0}", old));
            }

            int tag = old.DateTag;

            int year = tag / 10000;
            int month = tag % 10000 / 100;
            int week = tag % 100;

            // A slot past 4 rolls into slot 1 of the next month, and month 13 rolls into the next
            // year. For example, 20241204 becomes 20250101.
            week += 1;
            if (week == 5)
            {
                week = 1;
                month += 1;
            }

            if (month == 13)
            {
                month = 1;
                year += 1;
            }

            tag = year * 10000 + month * 100 + week;

            return new PmuTimePartitionKey(old.Parent, old.PmuId, tag, old.CreateIfNeeded, old.IsStateless);
        }

        /// <summary>
        /// Get a partition for previous time interval
        /// </summary>
        public static PmuTimePartitionKey PreviousWeek(PmuTimePartitionKey old)
        {
            if (old.Parent.Interval != PartitionInterval.Week)
            {
                throw new InvalidOperationException(string.Format("PreviousWeek called for {0}", old));
            }
      
            int tag = old.DateTag;

            int year = tag / 10000;
            int month = tag % 10000 / 100;
            int week = tag % 100;

            // Slot 0 wraps to slot 4 of the previous month, and month 0 wraps to December of the
            // previous year. For example, 20240101 becomes 20231204.
            week -= 1;
            if (week == 0)
            {
                week = 4;
                month -= 1;
            }

            if (month == 0)
            {
                month = 12;
                year -= 1;
            }

            tag = year * 10000 + month * 100 + week;

            return new PmuTimePartitionKey(old.Parent, old.PmuId, tag, old.CreateIfNeeded, old.IsStateless);
        }

        /// <summary>
        /// Get a partition for next time interval
        /// </summary>
        public static PmuTimePartitionKey NextMonth(PmuTimePartitionKey old)
        {
            if (old.Parent.Interval != PartitionInterval.Month)
            {
                throw new InvalidOperationException(string.Format("NextMonth called for {0}", old));
            }

            int tag = old.DateTag;

            int year = tag / 10000;
            int month = tag % 10000 / 100;

            month += 1;

            if (month == 13)
            {
                month = 1;
                year += 1;
            }

            // Monthly tags always keep 00 in the slot digits, which matches what GetDateTag
            // produces for the Month interval.
            tag = year * 10000 + month * 100;

            return new PmuTimePartitionKey(old.Parent, old.PmuId, tag, old.CreateIfNeeded, old.IsStateless);
        }

        /// <summary>
        /// Get a partition for previous time interval
        /// </summary>
        public static PmuTimePartitionKey PreviousMonth(PmuTimePartitionKey old)
        {
            if (old.Parent.Interval != PartitionInterval.Month)
            {
                throw new InvalidOperationException(string.Format("PreviousMonth called for {0}", old));
            }

            int tag = old.DateTag;

            int year = tag / 10000;
            int month = tag % 10000 / 100;

            month -= 1;

            if (month == 0)
            {
                month = 12;
                year -= 1;
            }

            tag = year * 10000 + month * 100;
        
            return new PmuTimePartitionKey(old.Parent, old.PmuId, tag, old.CreateIfNeeded, old.IsStateless);
        }

        /// <summary>
        /// Get a partition for next time interval
        /// </summary>
        public PmuTimePartitionKey NextInterval()
        {
            // Every interval other than Month goes to NextWeek, which throws
            // InvalidOperationException unless the interval is Week.
            if (Parent.Interval != PartitionInterval.Month)
            {
                return NextWeek(this);
            }

            return NextMonth(this);
        }

        /// <summary>
        /// Get a partition for previous time interval
        /// </summary>
        public PmuTimePartitionKey PreviousInterval()
        {
            if (Parent.Interval != PartitionInterval.Month)
            {
                return PreviousWeek(this);
            }
            return PreviousMonth(this);
        }

        /// <summary>
        /// Both ends are inclusive. Tags compare in time order because year*10000 + month*100 +
        /// slot only grows as time goes forward. For example, with weekly partitions, 5 to 20 March
        /// yields 20240301, 20240302 and 20240303. If the start falls after the end, the loop
        /// yields nothing. Yielded keys never request storage creation.
        /// </summary>
        internal static IEnumerable<PmuTimePartitionKey> FromRange(IPmuTimeKeyManager keyMgr, int pmuId, long startTicks, long endTicks)
        {
            PmuTimePartitionKey startPartition = Create(keyMgr, pmuId, startTicks, false, false);
            PmuTimePartitionKey endPartition = Create(keyMgr, pmuId, endTicks, false, false);

            while (startPartition.DateTag <= endPartition.DateTag)
            {
                yield return startPartition;
                startPartition = startPartition.NextInterval();
            }
        }

        /// <summary>
        /// Walks the same partitions as FromRange but starts from the end timestamp's partition and
        /// steps backward until it passes the start's partition.
        /// </summary>
        internal static IEnumerable<PmuTimePartitionKey> FromRangeDescending(IPmuTimeKeyManager keyMgr, int pmuId, long startTicks, long endTicks)
        {
            PmuTimePartitionKey startPartition = Create(keyMgr, pmuId, startTicks, false, false);
            PmuTimePartitionKey endPartition = Create(keyMgr, pmuId, endTicks, false, false);

            while (endPartition.DateTag >= startPartition.DateTag)
            {
                yield return endPartition;
                endPartition = endPartition.PreviousInterval();
            }
        }

        /// <summary>
        /// The alternative prefix is tested first, so a name that starts with both prefixes is read
        /// in the alternative form. Only the total length is checked before parsing. The separator
        /// characters are skipped by offset and never compared. A name rejected by IsNullOrEmpty
        /// returns false and leaves result null.
        /// </summary>
        public static bool TryParse(string name, IPmuTimeKeyManager keyMgr, out PmuTimePartitionKey result)
        {
            result = null;
            if (name.IsNullOrEmpty())
            {
                return false;
            }

            // "YYYY_MM" has 7 characters and "YYYY_MM_WW" has 10. These counts plus the id part
            // give the exact length a name must have.
            int datePartLength = keyMgr.Interval == PartitionInterval.Month ? "YYYY_MM".Length : "YYYY_MM_WW".Length;

            if (name.StartsWith(keyMgr.DataBaseAlternativePrefix, StringComparison.Ordinal))
            {
                // The id part here is "SSSSS_WWWWW_", which is 12 characters. Year, month and slot
                // therefore start at offsets 12, 17 and 20 after the prefix.
                if (name.Length != 12 + datePartLength + keyMgr.DataBaseAlternativePrefix.Length)
                {
                    return false;
                }

                var sanitized = name.Substring(keyMgr.DataBaseAlternativePrefix.Length);

                ushort f2 = ushort.Parse(sanitized.Substring(0, 5), NumberStyles.Integer);
                ushort f3 = ushort.Parse(sanitized.Substring(6, 5), NumberStyles.Integer);
                // This rebuilds the id by putting the second number back into the upper 16 bits,
                // which reverses the split done in GetName.
                int id = (f3 << 16) | f2;

                int year = int.Parse(sanitized.Substring(12, 4), NumberStyles.Integer);
                int month = int.Parse(sanitized.Substring(17, 2), NumberStyles.Integer);
                int day = keyMgr.Interval == PartitionInterval.Week ? int.Parse(sanitized.Substring(20, 2), NumberStyles.Integer) : 0;
                int datetag = year * 10000 + month * 100 + day;

                // Parsed keys never request storage creation and are not stateless. Their Name is
                // rebuilt by GetName rather than copied from the input.
                result = new PmuTimePartitionKey(keyMgr, id, datetag, false, false);
                return true;
            }
            else if (name.StartsWith(keyMgr.DataBasePrefix, StringComparison.Ordinal))
            {
                // The id part here is five digits plus an underscore, so year, month and slot
                // start at offsets 6, 11 and 14.
                if (name.Length != 6 + datePartLength + keyMgr.DataBasePrefix.Length)
                {
                    return false;
                }

                var sanitized = name.Substring(keyMgr.DataBasePrefix.Length);

                int id = int.Parse(sanitized.Substring(0, 5), NumberStyles.Integer);
                int year = int.Parse(sanitized.Substring(6, 4), NumberStyles.Integer);
                int month = int.Parse(sanitized.Substring(11, 2), NumberStyles.Integer);
                int day = keyMgr.Interval == PartitionInterval.Week ? int.Parse(sanitized.Substring(14, 2), NumberStyles.Integer) : 0;
                int datetag = year * 10000 + month * 100 + day;

                result = new PmuTimePartitionKey(keyMgr, id, datetag, false, false);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Date tag in format YYYYMMDD. Day component is set according to partitioning interval:
        /// for month, day is always 00, otherwise 01 .. 04
        /// </summary>
        public static int GetDateTag(DateTime timestamp, PartitionInterval interval)
        {
            switch (interval)
            {
                case PartitionInterval.Month:
                    return timestamp.Year * 10000 + timestamp.Month * 100;

                case PartitionInterval.Week:
                    // For example, 17 March 2024 falls in slot 3, which gives 20240303.
                    int w = GetPseudoWeek(timestamp.Day);
                    return timestamp.Year * 10000 + timestamp.Month * 100 + w;

                default:
                    throw new NotSupportedException(string.Format("Unsupported partition interval: {0}", interval));
            }
        }

        /// <summary>
        /// Compute number of pseudo-week (1 .. 4, eight days each, the last one takes the rest of the month) for a partition name
        /// </summary>
        private static int GetPseudoWeek(int day)
        {
            // Shifting the day to a zero base makes each slot cover eight days. Days 1–8 give 1,
            // 9–16 give 2, 17–24 give 3, and 25–31 give (24..30)/8 + 1 = 4. Because a month has at
            // most 31 days, the slot never exceeds 4.
            day--;
            return day / 8 + 1;
        }


        /// <summary>
        /// Create a partition object from PMU ID and date tag
        /// </summary>
        public PmuTimePartitionKey(IPmuTimeKeyManager parent, int pmuId, int datetag, bool createIfNeeded, bool stateless = false)
        {
            PmuId = pmuId;
            DateTag = datetag;
            // Name is computed before Parent is assigned, so it is built from the parent argument.
            // An interval other than Month or Week makes GetName throw here, so such a key cannot
            // be constructed.
            Name = GetName(parent, PmuId, datetag);
            Parent = parent;
            CreateIfNeeded = createIfNeeded;
            IsStateless = stateless;
        }

        #region IEquatable<PmuTimePartitionKey> Implementation

        public bool Equals(PmuTimePartitionKey other)
        {
            if (other is null)
                return false;
            if (ReferenceEquals(this, other))
                return true;

            // CreateIfNeeded is not compared, so two keys that differ only in that flag are equal.
            // Parent is compared through the interface type, which means reference identity.
            return PmuId == other.PmuId && DateTag == other.DateTag && Name == other.Name && Parent == other.Parent && IsStateless == other.IsStateless;
        }

        #endregion

        #region IPartitionKey Implementation

        public override bool Equals(object other)
        {
            return this.Equals(other as PmuTimePartitionKey);
        }

        public override int GetHashCode()
        {
            // Only fields that Equals also compares go into the hash, so equal keys always produce
            // equal hashes.
            int hash = Name != null ? (7210949 + Name.GetHashCode()) : 0;
            hash = (hash * 7215323) + PmuId;
            hash = (hash * 7215323) + DateTag;
            return hash;
        }

        #endregion

        public override string ToString()
        {
            // The exception messages of the Next and Previous methods include this text.
            return string.Format("PmuTimePartKey {0} {1} PMU#{2} Tag:{3}", Parent.Interval, Name, PmuId, DateTag);
        }

        #region operators

        public static bool operator ==(PmuTimePartitionKey a, PmuTimePartitionKey b)
        {
            // A null left operand is checked here so that Equals is never called on null. A null
            // right operand is handled inside Equals, which returns false.
            if (a is null)
                return b is null;

            return a.Equals(b);
        }

        public static bool operator !=(PmuTimePartitionKey a, PmuTimePartitionKey b)
        {
            if (a is null)
                return !(b is null);

            return !(a.Equals(b));
        }

        #endregion
    }
}
