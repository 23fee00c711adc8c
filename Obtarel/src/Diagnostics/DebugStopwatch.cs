/*
 * Times a named operation from construction to Dispose, reporting the start and finish through an
 * output action and passing the elapsed milliseconds to a callback.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using log4net;

namespace Obtarel.Diagnostics
{
    public partial class DebugStopwatch : IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof (DebugStopwatch));

        private readonly Stopwatch _sw;
        private readonly Action<string> _output;
        private readonly Action<double> _finalCallback;
        private readonly string _description;

        /// <summary>
        /// Passes a no-op elapsed callback, so only the output action receives the result.
        /// </summary>
        public DebugStopwatch(Action<string> outputAction, string desc)
            : this(outputAction, d => { }, desc)
        {
        }

        public DebugStopwatch(Action<string> outputAction, Action<double> elapsedMsAction, string desc)
        {
            _description = desc;
            _output = outputAction;
            _finalCallback = elapsedMsAction;

            _output?.Invoke("Started profiling operation \"" + desc + "\"");

            // The stopwatch starts after the start message is sent, so sending that message is not
            // counted in the measured time.
            _sw = Stopwatch.StartNew();
        }

        public TimeSpan Elapsed => _sw.Elapsed;

        public static IDisposable Create(string step) => new DebugStopwatch(step);

        ~DebugStopwatch()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The finalizer path reports nothing; only an explicit Dispose stops the timer and
            // reports.
            if(!disposing)
                return;

            _sw.Stop();
            var elapsedMs = _sw.Elapsed.TotalMilliseconds;
            // For example, 1234.56 ms is formatted as "1,234.6 ms" whatever the current culture.
            _output?.Invoke(string.Format(CultureInfo.InvariantCulture, "Running {0} took {1:#,##0.0} ms", _description, elapsedMs));
            _finalCallback?.Invoke(elapsedMs);

            GC.SuppressFinalize(this);
        }
    }
}
