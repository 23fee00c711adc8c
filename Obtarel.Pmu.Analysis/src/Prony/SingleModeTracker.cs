/*
 * Follows one oscillation mode across successive Prony results. GetModeDistance scores a candidate
 * against the last raw mode and three first-order filters for frequency, magnitude and sigma.
 * Update takes a matched mode or null, SkipStep records a step without a match, and ReInit
 * restarts the tracker on a new mode. Active and skipped step counters decide IsActive, and
 * IsVisible also needs enough active steps to cover CyclesToHide periods at the configured frame
 * rate.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Obtarel.Extensions;
using Obtarel.MathExt.Filters;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.Prony
{
    public sealed class SingleModeTracker
    {
        private static readonly log4net.ILog Log = Logger.Get<ModeTracker>();

        private readonly int _id;
        private bool _isActive;
        private int _skippedSteps;
        private int _activeSteps;

        private PronyMode _last;
        private readonly Queue<PronyMode> _queue = new Queue<PronyMode>();

        private PT1Filter _freqFilt;
        private PT1Filter _magFilt;
        private PT1Filter _sigmaFilt;

        private long _lastActiveTime;

        private readonly ModeTrackerOptions _options;
        private readonly ProbabilityThresholds _thresholds;

        public int Id => _id;

        /// <summary>
        /// The queue holds at most ModeQueueLength modes, so once full this returns the oldest one,
        /// lagging the newest by ModeQueueLength - 1 steps.
        /// </summary>
        public PronyMode CurrentMode
            => _queue.Count < _options.ModeQueueLength
                ? PronyMode.NaN
                : _queue.Peek();

        public PronyMode LastMode => _last;

        public double Frequency => _freqFilt.Value;

        public double Magnitude => _magFilt.Value;

        public int SkippedSteps => _skippedSteps;

        public int ActiveSteps => _activeSteps;

        public SingleModeTracker(ModeTrackerOptions options, int id, PronyMode mode)
        {
            _options = options;
            _thresholds = options.Thresholds ?? ProbabilityThresholds.Default10FPS;

            _id = id;
            SetMode(mode);

            // Starting at the threshold means a single SkipStep before any match already exceeds
            // it and keeps the tracker inactive.
            _skippedSteps = _options.InactiveStepsThreshold;
            _activeSteps = 0;

            // Seeded with the first mode's values so Frequency and Magnitude are defined before
            // any Update.
            _freqFilt = new PT1Filter(5.0, mode.Freq);
            _magFilt = new PT1Filter(5.0, mode.Magnitude);
            _sigmaFilt = new PT1Filter(3.0, mode.Sigma);
        }

        private void SetMode(PronyMode mode)
        {
            _last = mode;

            if (_queue.Count >= _options.ModeQueueLength)
                _queue.Dequeue();

            _queue.Enqueue(mode);
        }

        /// <summary>
        /// Calculates the 'distance' between this tracker's pron mode and another mode, based on time since last match, frequency,
        /// oscillation magnitude and sigma.
        /// </summary>
        /// <param name="timestamp">timestamp of the 'other' mode.</param>
        /// <param name="freq">eigenfrequency Hz of the 'other' mode</param>
        /// <param name="mag">oscillation magnitude of the 'other' mode</param>
        /// <param name="sigma">sigma magnitude of the 'other' mode</param>
        /// <param name="relaxed">relaxed or strict check. Relaxed-check is for reactivating a tracker who failed to match some steps already</param>
        /// <returns>Zero for a perfect match, 1.0 for a bad match, >= 1e10 for a definitely wrong match.</returns>
        public double GetModeDistance(long timestamp, double freq, double mag, double sigma, bool relaxed)
        {
            // Seconds since the last successful Update, clamped to 0..30; before any Update
            // _lastActiveTime is 0, so this is 30.
            var cyclesSLA = ((timestamp - _lastActiveTime) / (double) TimeSpan.TicksPerSecond).LimitTo(0, 30);

            if (Log.IsDebugEnabled)
                Log.Debug($"T{_id} F{_freqFilt.Value:0.0} GetModeDistance({timestamp.AsDTString()}, freq {freq:0.0}, mag {mag:0.0}, sigma {sigma:0.0}, relaxed {relaxed})");

            if (!relaxed)
            {
                var freqDelta = Math.Abs(freq - _last.Freq);
                var freqFDelta = Math.Abs(freq - _freqFilt.Value);
                if (Log.IsDebugEnabled)
                    Log.Debug($" .. freqDelta = {freqDelta}, freqFDelta = {freqFDelta}");
                // Strict matching weights the last raw frequency twice as much as the filtered
                // one: last 1.0, filtered 0.7, candidate 1.0 gives (0 + 0.3) / 3 = 0.1.
                freqDelta = (2.0 * freqDelta + 1.0 * freqFDelta) / 3;

                if (freqDelta >= _thresholds.MaxFreq)
                {
                    if (Log.IsDebugEnabled)
                        Log.Debug($"   -> freqDelta >= {_thresholds.MaxFreq}");
                    return 1e10;
                }

                var magRatio = Math.Abs(mag - _magFilt.Value) / _magFilt.Value;
                if (Log.IsDebugEnabled)
                    Log.Debug($" .. magRatio = {magRatio}");
                if (magRatio > _thresholds.MaxMag)
                {
                    if (Log.IsDebugEnabled)
                        Log.Debug($"   -> magRatio >= {_thresholds.MaxMag}");
                    return 1e10;
                }

                var sigDelta = Math.Abs(sigma - _sigmaFilt.Value);
                if (Log.IsDebugEnabled)
                    Log.Debug($" .. sigDelta = {sigDelta}");
                if (sigDelta > _thresholds.MaxSigma)
                {
                    if (Log.IsDebugEnabled)
                        Log.Debug($"   -> sigDelta >= {_thresholds.MaxSigma}");
                    return 1e10;
                }

                var distance = 0.0;
                distance += freqDelta / _thresholds.MaxFreq;
                distance += _thresholds.MagFactor * magRatio;
                distance += _thresholds.SigmaFactor * sigDelta;

                // Staleness penalty of about 0.0008 up to 0.05, since the elapsed seconds are
                // floored at 0.5.
                distance += 0.05 * (cyclesSLA.LimitTo(0.5, 30) / 30);

                // With 30 or fewer active steps 0.035 is subtracted, shrinking linearly to nothing
                // at 100 or more.
                distance -= 0.05 - 0.05 * (ActiveSteps.LimitTo(30, 100) / 100.0);

                if (Log.IsDebugEnabled)
                    Log.Debug($"   -> distance = {distance}");

                return distance;
            }
            else
            {
                var freqDelta = Math.Abs(freq - _last.Freq);
                var freqFDelta = Math.Abs(freq - _freqFilt.Value);

                // Limits widen from 2x to 3x the strict thresholds as the time since the last
                // match grows to 30 seconds.
                var cycleSlack = 2.0 + cyclesSLA / 30;

                var freqMaxDelta = _thresholds.MaxFreq * cycleSlack;

                // Relaxed matching flips the weighting toward the filtered frequency, which
                // changes less while the tracker is skipping.
                freqDelta = (1.0 * freqDelta + 2.0 * freqFDelta) / 3;

                if (freqDelta >= freqMaxDelta)
                    return 1e10;

                var magRatio = Math.Abs(mag - _magFilt.Value) / _magFilt.Value;
                if (magRatio > _thresholds.MaxMag * cycleSlack)
                    return 1e10;

                var sigDelta = Math.Abs(sigma - _sigmaFilt.Value);
                if (sigDelta > _thresholds.MaxSigma * cycleSlack)
                    return 1e10;

                // Base offset of 0.1; magnitude and sigma count half as much as in the strict
                // branch.
                var distance = 0.1
                    + freqDelta / _thresholds.MaxFreq
                    + _thresholds.MagFactor * magRatio * 0.5
                    + _thresholds.SigmaFactor * sigDelta * 0.5
                    + 0.05 * (cyclesSLA / 30);

                // Clamped from 0 here, so the subtraction ranges from 0.05 at zero active steps
                // down to 0 at 100.
                distance -= 0.05 - 0.05 * (ActiveSteps.LimitTo(0, 100) / 100.0);

                return distance;
            }
        }

        /// <summary>
        /// Called once per step with no match; the first few skips each cost one active step, and
        /// the tracker goes inactive once skips exceed InactiveStepsThreshold or active steps fall
        /// below ActiveStepsThreshold.
        /// </summary>
        public void SkipStep()
        {
            _skippedSteps++;

            if (_isActive && _activeSteps > 0 && _skippedSteps < Math.Min(_options.ActiveStepsThreshold, _options.InactiveStepsThreshold))
                _activeSteps--;

            if (_skippedSteps > _options.InactiveStepsThreshold || (_isActive && _activeSteps < _options.ActiveStepsThreshold))
                _isActive = false;
        }

        public void Update(long timestamp, PronyMode next)
        {
            // A missing or NaN mode pushes NaN into the queue and counts as a skip; _isActive is
            // cleared first so SkipStep takes no active step away.
            if (next == null || next.Freq.IsNaN())
            {
                SetMode(PronyMode.NaN);
                _isActive = false;
                SkipStep();
                return;
            }

            _lastActiveTime = timestamp;
            // A match is worth two active steps and removes up to two skipped steps, never going
            // below zero.
            _activeSteps += 2;
            _isActive = true;

            if (_skippedSteps > 0) _skippedSteps--;
            if (_skippedSteps > 0) _skippedSteps--;

            SetMode(next);

            // The filters take the new values with a step argument of 1.0 per match.
            _freqFilt.Process(next.Freq, 1.0);
            _magFilt.Process(next.Magnitude, 1.0);
            _sigmaFilt.Process(next.Sigma, 1.0);
        }

        public void ReInit(long timestamp, PronyMode mode)
        {
            // The filters take the new mode here with a step argument of 1e10, then again with 1.0
            // through the Update call at the end.
            _freqFilt.Process(mode.Freq, 1.0e10);
            _magFilt.Process(mode.Magnitude, 1.0e10);
            _sigmaFilt.Process(mode.Sigma, 1.0e10);

            // Update below removes two, so with a threshold of 10 the tracker restarts at 8
            // skipped steps.
            _skippedSteps = _options.InactiveStepsThreshold;

            // Update below adds two, so 25 active steps become 15 and then 17.
            if (_activeSteps > 10)
                _activeSteps -= 10;
            else
                _activeSteps = 0;

            // 10,000,000 ticks is one second, so the queue is cleared when the gap reaches one
            // second per queued mode: 5 entries and a 5 s gap clears it.
            if (timestamp - _lastActiveTime >= 10_000_000 * _queue.Count())
                _queue.Clear();

            // Cleared here and set again by Update, which also stamps _lastActiveTime and queues
            // the mode.
            _isActive = false;
            Update(timestamp, mode);
        }

        public override string ToString()
        {
            var state = _isActive ? "ACTIVE" : "(inactive)";
            var isvis = IsVisible ? "VISIBLE" : "(hidden)";
            return $"Tracker T{_id} F{_freqFilt.Value:0.0} {_last}, [skip:{_skippedSteps},act:{_activeSteps}] - {state} {isvis}";
        }

        internal bool IsActive => _isActive;

        internal bool IsVisible => _isActive && _activeSteps >= StepsToHide;

        /// <summary>
        /// One oscillation period in frames times CyclesToHide, at least 10: at 10 fps, 0.5 Hz and
        /// 3 cycles this is 60 active steps, about 30 matches.
        /// </summary>
        internal double StepsToHide
        {
            get
            {
                if (!_freqFilt.Value.IsNaN())
                    return Math.Max(_thresholds.Fps * (1.0 / _freqFilt.Value) * _options.CyclesToHide, 10);

                return 10;
            }
        }
    }
}
