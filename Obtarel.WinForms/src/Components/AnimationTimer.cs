/*
 * Plays a looping frame animation using a Windows Forms timer, with a stopwatch that runs from
 * construction to measure real time. The timer only decides how often Tick is raised. Each tick
 * works out the frame from stopwatch time since the last start, so late ticks never slow the
 * animation. Disposal, whether direct or through the timer's own Disposed event, detaches handlers
 * once under a lock.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace Obtarel.WinForms.Components
{
    public class AnimationTimer : IDisposable
    {
        private readonly Timer _timer = new Timer();
        private readonly Stopwatch _stopwatch = new Stopwatch();
        private double _fps;
        private int _frameCount;
        private double _previousElapsed;
        private double _elapsedAtReset;
        private bool _disposed;
        private readonly object _disposeLock = new object();

        public double Fps
        {
            get { return _fps; }
            set
            {
                if (value == _fps) return;

                // The interval is 20 ms shorter than one frame so ticks come at least as often as
                // frames: at 30 fps, 1000/30 - 20 = 13.3 is cast to 13 ms, and from 50 fps up it
                // is clamped to 1 ms.
                double timerInterval = 1000d / value - 20;
                if (timerInterval < 1)
                {
                    timerInterval = 1;
                }

                _fps = value;
                // After disposal only the stored rate changes, and the disposed timer is left
                // alone.
                if (!_disposed)
                {
                    _timer.Interval = (int)timerInterval;
                }
            }
        }

        /// <summary>
        /// Must be positive, because Timer_Tick uses it as a modulo divisor.
        /// </summary>
        public int FrameCount
        {
            get { return _frameCount; }
            set
            {
                if (value == _frameCount) return;
                _frameCount = value;
            }
        }

        private void RaiseTick(double actualElapsedMs, int frameToShow)
        {
            Tick?.Invoke(this, actualElapsedMs, frameToShow);
        }

        public event Action<AnimationTimer, double, int> Tick;

        public void Start()
        {
            // The baseline is reset only when stopped, so calling Start again does not restart the
            // sequence.
            if (!_timer.Enabled)
            {
                _elapsedAtReset = _stopwatch.ElapsedMilliseconds;
                _previousElapsed = 0;
            }
            _timer.Start();
        }

        public void Stop()
        {
            _timer.Stop();
        }

        public bool Enabled
        {
            get { return _timer.Enabled; }
            set
            {
                if (!_timer.Enabled)
                {
                    _elapsedAtReset = _stopwatch.ElapsedMilliseconds;
                    _previousElapsed = 0;
                }
                _timer.Enabled = value;
            }
        }

        public AnimationTimer(double fps = 30, int frameCount = 30)
        {
            Fps = fps;
            FrameCount = frameCount;
            AttachHandlers();
            _stopwatch.Start();
        }

        private void AttachHandlers()
        {
            _timer.Tick += Timer_Tick;
            _timer.Disposed += Timer_Disposed;
        }

        private void DetachHandlers()
        {
            _timer.Tick -= Timer_Tick;
            _timer.Disposed -= Timer_Disposed;
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            double actualElapsedMs = 0;
            double elapsedMs = _stopwatch.ElapsedMilliseconds - _elapsedAtReset;
            double deltaFrame = 1000d / _fps;
            // At 30 fps, 500 ms gives round(500 / 33.33) = 15, and 1000 ms gives 30 % 30 = 0, so
            // the sequence wraps.
            int frame = (int)Math.Round(elapsedMs / deltaFrame) % _frameCount;

            // The first tick after a start has no earlier time and reports 0 ms.
            if (_previousElapsed > 0)
            {
                actualElapsedMs = elapsedMs - _previousElapsed;
            }
            _previousElapsed = elapsedMs;

            RaiseTick(actualElapsedMs, frame);
        }

        private void Timer_Disposed(object sender, EventArgs e)
        {
            Dispose();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed || !disposing) return;

            lock (_disposeLock)
            {
                if (_disposed) return;

                // Handlers are detached before disposal so the timer's Disposed event does not
                // call back into this method.
                DetachHandlers();
                _timer.Dispose();
                _disposed = true;
            }
        }
    }
}
