/*
 * Estimates how fast a 0 to 100 progress value rises and how long remains. UpdateProgress accepts
 * a sample only after the wait interval has passed since the last accepted one, and feeds the rate
 * per second to a PT1Filter. TimeRemaining divides the percent still to go by the filtered speed.
 */
using System;
using Obtarel.Extensions;
using Obtarel.MathExt.Filters;

namespace Obtarel.Diagnostics
{
    public class ProgressUpdateHelper
    {
        private readonly double _secondsToWait;
        private double _previousProgress;
        private readonly PT1Filter _speedPT1;
        private DateTime _lastAccessTime = DateTime.MinValue;
        private DateTime _progressUpdateTime = DateTime.MinValue;

        public ProgressUpdateHelper(double secondsToWaitBeforeUpdating = 1, double speedFilterTau = 10)
        {
            _secondsToWait = secondsToWaitBeforeUpdating;
            _speedPT1 = new PT1Filter(speedFilterTau, double.NaN);
        }

        public void UpdateProgress(double progress)
        {
            // Values under 0.001 are ignored entirely, so a job sitting at zero does not set the
            // baseline time.
            if (progress < 0.001)
            {
                return;
            }

            progress = progress.LimitTo(0, 100);
            
            DateTime nowTime = TimeProvider.UtcNow;

            if (_progressUpdateTime == DateTime.MinValue)
            {
                _progressUpdateTime = nowTime;
                _previousProgress = progress;
            }

            // Right after the baseline is set the difference is 0 and the call returns, unless the
            // wait is 0 or less; then 0/0 gives NaN, which is rejected below.
            double timeDiffInSec = (nowTime - _progressUpdateTime).TotalSeconds;
            if (timeDiffInSec < _secondsToWait)
            {
                return;
            }

            // Progress 20 and then 30 two seconds later gives 5 per second. Falling progress gives
            // a negative rate, which is not fed to the filter.
            double estimatedSpeedOfProgress = (progress - _previousProgress) / timeDiffInSec;
            if (estimatedSpeedOfProgress >= 0  && !double.IsInfinity(estimatedSpeedOfProgress) && !double.IsNaN(estimatedSpeedOfProgress))
            {
                _speedPT1.Process(estimatedSpeedOfProgress, timeDiffInSec);
            }

            // The baseline moves even when the rate was rejected, so measuring restarts from the
            // new value.
            _progressUpdateTime = nowTime;
            _previousProgress = progress;
        }

        public double UpdateSpeed => _speedPT1.Value;

        public TimeSpan TimeRemaining
        {
            get
            {
                double currentSpeed = UpdateSpeed;
                if (currentSpeed <= 0.00001 || double.IsNaN(currentSpeed))
                {
                    return TimeSpan.MaxValue;
                }

                double currentProgress = _previousProgress;
                // Uses the last accepted sample, not the latest call: 40 done at 2 per second
                // gives 30 seconds.
                return TimeSpan.FromSeconds((100 - currentProgress) / currentSpeed);
            }
        }

        public string TimeRemainingString
        {
            get
            {
                TimeSpan timeRemaining = TimeRemaining;
                if (timeRemaining > TimeSpan.FromDays(30))
                {
                    return Resources.CalculatingTimeRemaining;
                }
                if (timeRemaining <= TimeSpan.FromSeconds(1))
                {
                    return Resources.LessThanASecond;
                }
                return timeRemaining.ToDurationString(false);
            }
        }

        public bool IsUpdateNecessary
        {
            get
            {
                DateTime timeNow = TimeProvider.UtcNow;
                // The first read returns true because MinValue lies far in the past. The equality
                // test lets repeated reads at the same instant all return true.
                if (_lastAccessTime == timeNow || (timeNow - _lastAccessTime).TotalSeconds >= _secondsToWait)
                {
                    _lastAccessTime = timeNow;
                    return true;
                }
                return false;
            }
        }
    }
}
