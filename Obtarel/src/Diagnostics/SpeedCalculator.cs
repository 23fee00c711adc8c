/*
 * Estimates speed from progress samples the same way as ProgressUpdateHelper. It accepts any
 * progress value without a lower cutoff or range limit, builds its filter from the tau alone, and
 * can be reset.
 */
using System;
using Obtarel.MathExt.Filters;

namespace Obtarel.Diagnostics
{
    /// <summary>
    /// Calculates job speed by filtering <see cref="UpdateProgress"/> calls.
    /// </summary>
    public class SpeedCalculator
    {
        private readonly double _secondsToWait;
        private double _previousProgress;
        private readonly PT1Filter _speedPT1;
        private DateTime _lastAccessTime = DateTime.MinValue;
        private DateTime _progressUpdateTime = DateTime.MinValue;

        public SpeedCalculator(double secondsToWaitBeforeUpdating = 1, double speedFilterTau = 10)
        {
            _secondsToWait = secondsToWaitBeforeUpdating;
            _speedPT1 = new PT1Filter(speedFilterTau);
        }

        public void UpdateProgress(double progress)
        {
            DateTime nowTime = TimeProvider.UtcNow;

            // The first call after construction or Reset only sets the baseline, which replaces
            // the NaN left by Reset before any rate is computed.
            if (_progressUpdateTime == DateTime.MinValue)
            {
                _progressUpdateTime = nowTime;
                _previousProgress = progress;
            }

            double timeDiffInSec = (nowTime - _progressUpdateTime).TotalSeconds;
            if (timeDiffInSec < _secondsToWait)
            {
                return;
            }

            // A rise from 10 to 16 over 3 seconds gives 2 per second. Negative, infinite and NaN
            // rates are skipped, yet the baseline still advances.
            double estimatedSpeedOfProgress = (progress - _previousProgress) / timeDiffInSec;
            if (estimatedSpeedOfProgress >= 0 &&
                !double.IsInfinity(estimatedSpeedOfProgress) &&
                !double.IsNaN(estimatedSpeedOfProgress))
            {
                _speedPT1.Process(estimatedSpeedOfProgress, timeDiffInSec);
            }

            _progressUpdateTime = nowTime;
            _previousProgress = progress;
        }

        public double UpdateSpeed => _speedPT1.Value;

        public void Reset()
        {
            _previousProgress = double.NaN;
            _progressUpdateTime = DateTime.MinValue;
            _lastAccessTime = DateTime.MinValue;
            // The filter step spans 50 filter time constants, which is 500 seconds with the
            // default tau of 10.
            _speedPT1.Process(_previousProgress, _speedPT1.Tau * 50);
        }
    }
}
