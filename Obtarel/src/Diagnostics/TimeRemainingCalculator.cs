/*
 * Estimates how long a smoothed reading needs to reach a target value. Each Update passes the
 * sample through one filter, then computes the average slope from the very first sample to now,
 * and passes that slope through a second filter. A throttled copy of the slope is published only
 * after the configured interval has passed, so GetTimeRemaining changes at most once per interval
 * while PeekTimeRemaining always uses the newest slope. Timestamps are in ticks, so every rate is
 * stored per tick and converted only in RateOfChange.
 */
using System;
using Obtarel.MathExt.Filters;

namespace Obtarel.Diagnostics
{
    public class TimeRemainingCalculator
    {
        private readonly FilterHelper _voltageFilter;
        private readonly FilterHelper _rateFilter;

        /// <summary>
        /// Minimum gap in ticks between refreshes of _publicRateOfChange.
        /// </summary>
        private long _updateRateInTicks;
        private long? _lastUpdateTime;

        /// <summary>
        /// The first accepted sample is the fixed reference point; every slope is measured from it,
        /// not from the previous sample.
        /// </summary>
        private long? _initialTime;
        private double? _initialValue;

        private double? _currentValue;
        private double? _currentRateOfChange;
        /// <summary>
        /// Throttled copy of _currentRateOfChange, read by GetTimeRemaining; stays null until one
        /// full interval has passed after the first sample.
        /// </summary>
        private double? _publicRateOfChange;

        public TimeRemainingCalculator(double inputTau, double rateTau, double rateOfUpdateInSeconds)
        {
            _voltageFilter = new PT1Filter(inputTau, 0d).UseInternalTimeTracking();
            _rateFilter = new PT1Filter(rateTau, 0d).UseInternalTimeTracking();
            // For example, 0.5 seconds becomes 5,000,000 ticks.
            _updateRateInTicks = (long)(rateOfUpdateInSeconds * TimeSpan.TicksPerSecond);
        }

        public void Update(double newValue, long newTimestamp)
        {
            // NaN samples are dropped before the filter sees them and change no state.
            if (double.IsNaN(newValue)) return;

            // The first sample only primes the filter and stores the raw value, and no rate exists
            // yet, so both time-remaining calls return TimeSpan.MaxValue until a second sample
            // arrives.
            if (_initialTime == null)
            {
                _voltageFilter.Process(newValue, newTimestamp);
                _initialTime = newTimestamp;
                _lastUpdateTime = newTimestamp;
                _initialValue = newValue;
                _currentValue = newValue;
            }
            else
            {
                var filteredValue = _voltageFilter.Process(newValue, newTimestamp);
                // The filtered value is used unless the filter returns NaN, in which case the raw
                // sample is kept.
                if (!double.IsNaN(filteredValue))
                    newValue = filteredValue;

                _currentValue = newValue;

                var timeDelta = (newTimestamp - _initialTime.Value); // delta in ticks
                if (timeDelta == 0) return;
                var valueDelta = newValue - _initialValue.Value;
                // Average change per tick since the first sample. A timestamp equal to the first
                // one returns above, so timeDelta is never zero here.
                var rateOfChange = valueDelta / timeDelta;

                _currentRateOfChange = _rateFilter.Process(rateOfChange, newTimestamp);

                var timeSinceLastChange = newTimestamp - _lastUpdateTime.Value;
                // Example with a 1 second interval and samples every 0.3 seconds: the check first
                // passes at the 1.2 second sample, which then becomes the new reference for the
                // next interval.
                if (timeSinceLastChange >= _updateRateInTicks)
                {
                    _publicRateOfChange = _currentRateOfChange;
                    _lastUpdateTime = newTimestamp;
                }
            }
        }

        public double? RateOfChange
        {
            get
            {
                if (_currentRateOfChange.HasValue)
                    return _currentRateOfChange.Value * TimeSpan.TicksPerSecond;

                return null;
            }
        }

        public TimeSpan PeekTimeRemaining(double targetValue)
        {
            return GetTimeRemaining(targetValue, _currentRateOfChange);
        }

        public TimeSpan GetTimeRemaining(double targetValue)
        {
            return GetTimeRemaining(targetValue, _publicRateOfChange);
        }

        private TimeSpan GetTimeRemaining(double targetValue, double? rateOfChange)
        {
            // A missing or zero rate means the target is never reached, reported as
            // TimeSpan.MaxValue.
            if (rateOfChange == null || Math.Abs(rateOfChange.Value) <= double.Epsilon)
                return TimeSpan.MaxValue;

            // if target is lower than current value and rate of change is positive
            // there is no way that the value would ever decrease down to the target
            var distance = targetValue - _currentValue.Value;
            var sign = Math.Sign(rateOfChange.Value);
            // A distance of exactly zero has sign 0, so it also returns MaxValue even when the
            // value already sits on the target.
            if (sign != Math.Sign(distance))
                return TimeSpan.MaxValue;

            // Distance divided by a per-tick rate gives ticks. A distance of -0.5 at -1e-8 per
            // tick gives 5e7 ticks, which is 5 seconds; the cast to long drops any fraction.
            var result = distance / rateOfChange.Value;

            return TimeSpan.FromTicks((long)result);
        }
    }
}
