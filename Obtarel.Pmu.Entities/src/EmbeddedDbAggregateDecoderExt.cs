/*
 * Defines timestamped min/avg/max aggregate records and a channel that pairs a sequence of them
 * with its value definition. WeightedTimestampedAggregateValues extends
 * TimestampedAggregateValues, which extends ScalarAggregateValues. Each layer adds data: first a
 * timestamp, then cache flags and GPS quality. The constructors pass min, avg and max down the
 * chain. A flag helper decides whether a cached block counts as usable.
 */
using System;
using Obtarel.Collections;

namespace Obtarel.Pmu.Entities
{
    public static class AggregateCacheFlagsExt
    {
        /// <summary>
        /// True only when Processed is set and InvalidBlock is clear, and the mask ignores all
        /// other bits. For example, Processed|InvalidBlock keeps both bits and fails the equality,
        /// and no flags at all masks to zero and also fails.
        /// </summary>
        public static bool IsValidCacheBlock(this AggregateCacheFlags @this)
            => (@this & (AggregateCacheFlags.Processed | AggregateCacheFlags.InvalidBlock)) == AggregateCacheFlags.Processed;
    }

    public class WeightedTimestampedAggregateValues : TimestampedAggregateValues
    {
        readonly AggregateCacheFlags _flags;
        public AggregateCacheFlags Flags => _flags;

        readonly AggregateGpsQuality _gps;
        public AggregateGpsQuality Gps => _gps;

        public WeightedTimestampedAggregateValues(long timestamp, AggregateCacheFlags flags, AggregateGpsQuality gps, double min, double avg, double max)
            : base(timestamp, min, avg, max)
        {
            _flags = flags;
            _gps = gps;
        }

        /// <summary>
        /// The #.## format prints at most two decimals and no leading zero, so 0.5 prints as .5 and
        /// 0 prints as an empty string.
        /// </summary>
        public override string ToString()
            => $"T:{this.Timestamp.ToDateTimeUtc()},F:{Flags},G:{Gps},Min:{Min:#.##},Avg:{Avg:#.##},Max:{Max:#.##}";
    }

    public class TimestampedAggregateValues : ScalarAggregateValues, ITimestamped
    {
        readonly long _timestamp;

        public long Timestamp => _timestamp;

        public TimestampedAggregateValues(long timestamp, double min, double avg, double max)
            : base(min, avg, max)
        {
            _timestamp = timestamp;
        }

        public override string ToString()
            => $"T:{this.Timestamp.ToDateTimeUtc()},Min:{Min:#.##},Avg:{Avg:#.##},Max:{Max:#.##}";

    }

    /// <summary>
    /// Stores the given indexable and definition exactly as passed, with no null checks.
    /// </summary>
    public class AggregateChannel
    {
        readonly IIndexable<WeightedTimestampedAggregateValues> _values;
        public IIndexable<WeightedTimestampedAggregateValues> Values => _values;

        readonly ValueDefinition _valueDefinition;
        public ValueDefinition ValueDefinition => _valueDefinition;

        public AggregateChannel(IIndexable<WeightedTimestampedAggregateValues> values, ValueDefinition def)
        {
            _values = values;
            _valueDefinition = def;
        }
    }
}
