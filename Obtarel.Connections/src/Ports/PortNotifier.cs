/*
 * Turns a port that can only be read on demand into a notifying port by polling it on a timer.
 * Each tick reads whatever the port has, stages it in a byte queue and raises the data event with
 * everything queued. A tick that finds the port no longer open closes the notifier, which stops
 * the timer and raises the closed event. The timer starts only when construction or Open leaves
 * the underlying port open. The static factories return already-notifying ports unchanged, and
 * GetActualPort unwraps nested notifiers back to the polled port.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Timers;

namespace Obtarel.Connections.Ports
{
    /// <summary> Helps POLL waiting ports to post <see cref="NewDataReceived"/> events. </summary>
    public class PortNotifier : INotifyPort, IDisposable
    {
        /// <summary>
        /// Used as the poll frequency when none is given; 30 lies inside the 1 to 100 range the
        /// constructor enforces.
        /// </summary>
        private static readonly int DefaultPollDelay = 30;

        /// <summary> Timer for poll. </summary>
        private readonly Timer _pollTimer;

        /// <summary> The actual port. </summary>
        private readonly IPort _actualPort;

        /// <summary> True if disposed. </summary>
        private volatile bool _disposed;

        /// <summary>
        /// Creates a notifier for the given port, if needed. Ports that are not "notifying" ports will need special
        /// handling.
        /// </summary>
        /// <param name="port">            The port. </param>
        /// <param name="pollFrequency">   The poll frequency. </param>
        /// <returns>
        /// Existing notifying ports as is (nothing required), or a new <see cref="PortNotifier"/> that attaches as a
        /// "notifier" to the given port.
        /// </returns>
        public static INotifyPort CreateNotifierFor(IPort port, int pollFrequency)
        {
            // A port that already raises its own events is returned as is, so pollFrequency has no
            // effect for it.
            if (port is INotifyPort)
                return (INotifyPort)port;
            return new PortNotifier(port, pollFrequency);
        }

        /// <summary>
        /// Creates a notifier for the given port, if needed. Ports that are not "notifying" ports will need special
        /// handling.
        /// </summary>
        /// <param name="port">            The port. </param>
        /// <returns>
        /// Existing notifying ports as is (nothing required), or a new <see cref="PortNotifier"/> that attaches as a
        /// "notifier" to the given port.
        /// </returns>
        public static INotifyPort CreateNotifierFor(IPort port)
        {
            if (port is INotifyPort)
                return (INotifyPort)port;
            return new PortNotifier(port);
        }

        /// <summary> Return the actual port. </summary>
        /// <param name="notifyPort"> The notify port. </param>
        /// <returns> The underlying port. </returns>
        public static IPort GetActualPort(INotifyPort notifyPort)
        {
            // Unwraps a notifier one level, then recurses while the wrapped port is itself a
            // PortNotifier. For example, a notifier around a notifier around port P returns P. Any
            // other INotifyPort is returned unchanged.
            notifyPort.ThrowIfNull("notifyPort");
            var notifier = notifyPort as PortNotifier;

            if (notifier != null)
            {
                var port = notifier._actualPort;
                if (port is PortNotifier)
                    return GetActualPort((PortNotifier)port);
                return port;
            }
            return notifyPort;
        }

        private PortNotifier(IPort port)
            : this(port, DefaultPollDelay)
        {
        }

        /// <summary>
        /// Filled by OnTick and emptied entirely by OnNewDataReceived, so each event carries every
        /// byte queued since the previous one.
        /// </summary>
        private readonly BinaryQueue _queue = new BinaryQueue(16384);

        private PortNotifier(IPort port, int pollFrequency)
        {
            port.ThrowIfNull("port");
            _actualPort = port;
            // The requested value passes through LimitTo(1, 100) before it becomes the timer
            // period, so the period stays between 1 and 100.
            _pollTimer = new Timer("PortNotifier-pollTimer", pollFrequency.LimitTo(1, 100), ConcurrencyMode.SkipIfBusy | ConcurrencyMode.NoWarningForSkippedEvents);
            AttachHandlers();

            // A port that is already open when wrapped starts polling at once; otherwise polling
            // waits for Open.
            if (IsOpen)
                _pollTimer.Start();
        }

        private void AttachHandlers()
        {
            _pollTimer.Elapsed += OnTick;
            _pollTimer.Disposed += TimerDisposed;
        }

        private void DetachHandlers()
        {
            _pollTimer.Elapsed -= OnTick;
            _pollTimer.Disposed -= TimerDisposed;
        }

        private void TimerDisposed(object sender, EventArgs e)
        {
        }

        private void OnTick(object sender, ElapsedEventArgs args)
        {
            // The underlying port cannot signal that it closed, so the close is detected here.
            // Close then stops the timer and raises PortClosed.
            if (!IsOpen)
            {
                Close();
                return;
            }

            var bytes = _actualPort.ReadData();

            // Empty reads raise no event, so listeners only hear from ticks that produced data.
            if (bytes.Length > 0)
            {
                _queue.Enqueue(bytes);
                OnNewDataReceived();
            }
        }

        ///<summary>
        /// Returns the port type of the underlying port.
        /// </summary>
        public PortType PortType
        {
            get
            {
                return _actualPort.PortType;
            }
        }

        /// <summary> Gets the port configuration. </summary>
        /// <value> The configuration. </value>
        public IPortConfiguration Config
        {
            get
            {
                return _actualPort.Config;
            }
        }

        /// <summary> Open the port. </summary>
        public void Open()
        {
            _actualPort.Open();
            // Checked after Open, so a port that fails to open without throwing does not start the
            // timer.
            if (IsOpen)
                _pollTimer.Start();
        }

        /// <summary> Close the port. </summary>
        public void Close()
        {
            // Always raises PortClosed, even if the port was already closed; closes detected by a
            // tick also arrive here.
            _actualPort.Close();
            _pollTimer.Stop();
            OnPortClosed(EventArgs.Empty);
        }

        /// <summary> Returns true if this port is open. </summary>
        public bool IsOpen
        {
            get
            {
                return _actualPort.IsOpen;
            }
        }

        /// <summary> Clears any and all port buffers. </summary>
        public void ClearBuffers()
        {
            _actualPort.ClearBuffers();
        }

        /// <summary> Returns the data. </summary>
        /// <returns> Available port data. </returns>
        public byte[] ReadData()
        {
            return _actualPort.ReadData();
        }

        /// <summary> Writes the data. </summary>
        /// <param name="data"> Raw binary data to send (buffered or immediate means to the device.). </param>
        public void WriteData(byte[] data)
        {
            _actualPort.WriteData(data);
        }

        /// <summary> Event queue for all listeners interested in NewDataReceived events. </summary>
        private event EventHandler<DataEventArgs> _newDataReceived;
        /// <summary>
        /// Raised when new data has been read from the port.
        /// </summary>
        [Description("Raised when NewDataReceived.")]
        public event EventHandler<DataEventArgs> NewDataReceived
        {
            add
            {
                // A handler already in the invocation list is ignored, so subscribing the same
                // delegate twice still delivers each buffer once.
                if ((_newDataReceived == null || !(_newDataReceived.GetInvocationList().Contains(value))))
                    _newDataReceived += value;
            }
            remove
            {
                _newDataReceived -= value;
            }
        }

        protected virtual void OnNewDataReceived()
        {
            // The argument is evaluated only when a handler exists. With no subscribers, the bytes
            // stay queued and arrive in the first event after someone subscribes.
            _newDataReceived?.Invoke(this, new DataEventArgs(_queue.DequeueAll()));
        }


        /// <summary> Event queue for all listeners interested in PortClosed events.</summary>
        [Description("Raised when PortClosed.")]
        public event PortClosedEventHandler PortClosed;

        [DebuggerStepThrough]
        protected virtual void OnPortClosed(EventArgs e)
        {
            PortClosed?.Invoke(this, e);
        }

        /// <summary>
        /// Dispose class instance.
        /// </summary>
        ~PortNotifier()
        {
            Dispose(false);
        }

        /// <summary>
        /// Dispose the class instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // _disposed is set before closing, so a repeated or finalizer call returns at once.
            // Exceptions from IsOpen or Close are swallowed, so the handlers and the timer are
            // still released afterwards.
            if (_disposed)
                return;
            try
            {
                _disposed = true;

                if (IsOpen)
                {
                    Close();
                }
            }
            catch
            {
            }

            // Only explicit disposal detaches the handlers and disposes the timer; the finalizer
            // path stops after closing the port.
            if (disposing)
            {
                DetachHandlers();
                _pollTimer.Dispose();
            }
        }

        public override string ToString()
        {
            return String.Concat(_actualPort, " (NotifyPort)");
        }
    }
}
