/*
 * Caches a value getter by timestamp. Repeated calls for the same timestamp return the stored
 * value without asking the parent again, so one computation can feed several users.
 */
using System;
using Obtarel.Pmu.Analysis.SimpleProcessing;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.ChannelGetters
{
    /// <summary>
    ///     Getter caching last returned value. To not compute it twice
    /// </summary>
    class KeepLastValueGetter: ISimpleValueGetter
    {
        private readonly ISimpleValueGetter _parent;
        private double _previousValue;
        /// <summary>
        /// Because the cache starts at the largest tick count, the first call reaches the parent
        /// unless it carries exactly that timestamp.
        /// </summary>
        private long _previousTimestamp = DateTime.MaxValue.Ticks;

        public KeepLastValueGetter(ISimpleValueGetter parent)
        {
            this._parent = parent;
        }

        public double GetValue(IMeasurement measurement)
        {
            // Only the timestamp is compared, so two different measurements with the same
            // timestamp both get the first one's value.
            if (measurement.Timestamp != _previousTimestamp)
            {
                _previousValue = _parent.GetValue(measurement);
                _previousTimestamp = measurement.Timestamp;
            }

            return _previousValue;
        }

        internal static KeepLastValueGetter Create(ISimpleValueGetter parent)
        {
            return new KeepLastValueGetter(parent);
        }

        public override string ToString()
        {
            return $"KeepLastVal({_parent})";
        }
    }
}
