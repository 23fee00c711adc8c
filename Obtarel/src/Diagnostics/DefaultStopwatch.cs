/*
 * Passes Start, Stop and Elapsed to one owned System.Diagnostics.Stopwatch, so elapsed time adds
 * up across repeated Start and Stop pairs.
 */
using System;
using System.Diagnostics;

namespace Obtarel.Diagnostics {
    public class DefaultStopwatch : IStopwatch {
        public void Start() {
            _sw.Start();
        }

        public void Stop() {
            _sw.Stop();
        }

        public TimeSpan Elapsed => _sw.Elapsed;

        private readonly Stopwatch _sw = new Stopwatch();
    }
}
