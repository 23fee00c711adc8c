/*
 * Writes a waiting text to the console, then turns a ConsoleSpinner on every tick of a named
 * background timer until it is disposed; disposal stops the timer and prints a closing text. One
 * lock is shared by the tick handler and Dispose, so stopping waits for any turn in progress, and
 * no turn can run after the disposed flag is set. The timer starts in the constructor, so spinning
 * begins at once and only Dispose ends it.
 */
namespace Obtarel.ConsoleExt
{
    using System;

    using Obtarel.Timers;

    /// <summary>
    /// Represents a <see cref="ConsoleSpinner"/> that spins in the background while other operations are going on.
    /// </summary>
    public class BackgroundConsoleSpinner : IDisposable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BackgroundConsoleSpinner"/> class.
        /// </summary>
        /// <param name="speed">
        /// The interval in ms between two Elapsed events.
        /// </param>
        /// <param name="waitingText">
        /// The text that is displayed in the console while the spinner spins.
        /// </param>
        /// <param name="doneText">
        /// The text that is displayed in the console, after the spinning of the spinner is done.
        /// </param>
        public BackgroundConsoleSpinner(int speed, string waitingText, string doneText)
        {
            Console.Write(waitingText);
            Console.Write(" ");
            
            _doneText = doneText;

            // The timer is started last, after _doneText is set. _spinner and _lock come from
            // field initializers, which run before this constructor body, so the first tick
            // already finds them.
            _timer = new Timer("BackgroundConsoleSpinner", speed, ConcurrencyMode.Skip);
            _timer.Elapsed += Timer_Elapsed;
            _timer.Start();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BackgroundConsoleSpinner"/> class with default parameters.
        /// </summary>
        public BackgroundConsoleSpinner()
            : this(70, "", "Done.")
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BackgroundConsoleSpinner"/> class with the specified waiting text.
        /// </summary>
        /// <param name="waitingText">
        /// The text that is displayed in the console while the spinner spins.
        /// </param>
        public BackgroundConsoleSpinner(string waitingText)
            : this(70, waitingText, "Done.")
        {
        }

        private readonly Timer _timer;
        private readonly ConsoleSpinner _spinner = new ConsoleSpinner();
        private readonly string _doneText;
        private readonly object _lock = new object();
        private volatile bool _disposed;

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (_lock)
            {
                // Ticks that arrive after Dispose has set the flag do nothing.
                if (!_disposed)
                {
                    _spinner.Turn();
                }
            }
        }

        ~BackgroundConsoleSpinner()
        {
            // Passing false skips every step in Dispose(bool), so finalization neither touches the
            // timer nor writes to the console.
            Dispose(false);
        }

        /// <inheritdoc />
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases all the resources used by this <see cref="BackgroundConsoleSpinner" />.
        /// </summary>
        /// <param name="disposing">
        /// True to release both managed and unmanaged resources; false to release only unmanaged resources.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                lock (_lock)
                {
                    // Taking _lock here waits until a running Turn completes, so the done text
                    // below never interleaves with a turn from this timer.
                    _timer.Stop();
                    _timer.Dispose();

                    _disposed = true;
                }

                // The done text is written outside the lock and only on explicit disposal; the
                // finalizer path prints nothing.
                Console.WriteLine(_doneText);
            }
        }
    }
}
