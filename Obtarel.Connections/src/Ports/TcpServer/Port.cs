/*
 * Wraps an already connected socket as a port: the constructor starts an asynchronous receive loop
 * and a SocketStatusPoller. Each completed receive appends its bytes to _queue and raises
 * NewDataReceived, whose handler gets everything queued and leaves the queue empty; with no
 * handler the bytes wait for ReadData. Every send and received packet resets the poller's idle
 * time. Receive or send errors, a zero-byte read, or the poller's
 * SocketClosed all lead to Close, which runs once and raises PortClosed.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Net.Sockets;
using Obtarel.Collections;
using Obtarel.Connections.Ports;
using Obtarel.Extensions;
using Obtarel.Log4Net;
using Obtarel.Threading;

namespace Obtarel.Connections.Ports.TcpServer
{
    /// <summary>
    /// Basic communication Port.
    /// </summary>
    internal class Port : INotifyPort
    {
        private readonly GuidLog Log = GuidLog.Create<Port>();

        private readonly ISocketInfo _sock;

        private readonly SocketStatusPoller _statusPoller;

        /// <summary>
        /// Received bytes wait here between a receive completing and delivery to the listener or to
        /// ReadData; Close and ClearBuffers discard them.
        /// </summary>
        private readonly BinaryQueue _queue = new BinaryQueue(16384);

        /// <summary>
        /// Port name without special chars.
        /// </summary>
        private readonly string _portName;

        /// <summary>
        /// Stays true once Close has finished; _closeRequest is true only while Close runs. Both
        /// are tested so that a second Close, or a receive completing during Close, returns at
        /// once.
        /// </summary>
        private volatile bool _closed;

        private volatile bool _closeRequest;

        private readonly object _closeLock = new object();
        /// <summary>
        /// Gets Config.
        /// </summary>
        public IPortConfiguration Config
        {
            // Always null for this port type.
            get { return null; }
        }

        /// <summary>
        /// Port (tcp-socket) constructor.
        /// </summary>
        /// <param name="socket"></param>
        public Port(ISocketInfo socket)
        {
            socket.ThrowIfNull("socket");
            // Only a connected socket is accepted; otherwise the constructor logs and throws
            // before creating the poller.
            if (!socket.Connected)
            {
                Log.Error("Socket must be connected (Port ctor)");
                throw new InvalidOperationException("Socket must be connected");
            }

            _portName = socket.ToString();
            _statusPoller = new SocketStatusPoller(socket);

            AttachHandlers();

            // _sock must be set before WaitForData, because the receive can complete on another
            // thread and Close uses _sock.
            _sock = socket;
            WaitForData(_sock);

            // The poller starts last, after the first receive has been posted.
            _statusPoller.Start();

            Log.Debug("INotifyPort created for Socket: ", _portName);
        }

        private void AttachHandlers()
        {
            _statusPoller.SocketClosed += _statusPoller_SocketClosed;
        }

        private void DetachHandlers()
        {
            _statusPoller.SocketClosed -= _statusPoller_SocketClosed;
        }

        private void _statusPoller_SocketClosed(object sender, EventArgs<ISocketInfo> e)
        {
            Log.Info("Socket is closed or invalid (detected in status poller)");
            Close();
        }

        /// <summary>
        /// Start monitoring incomming data.
        /// </summary>
        private void WaitForData(ISocketInfo soc)
        {
            try
            {
                // If the socket is null or already disconnected no receive is posted, and the
                // receive loop ends here.
                if (soc.Socket != null && soc.Socket.Connected)
                {
                    // The ISocketInfo is passed as state so that OnPacketReceived uses the same
                    // socket and buffer.
                    soc.Socket.BeginReceive(soc.Buffer, 0, soc.Buffer.Length, SocketFlags.None, OnPacketReceived, soc);
                }
            }
            catch (SocketException se)
            {
                Log.Info(se);
                Close();
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                Close();
            }
        }

        /// <summary>
        /// Called when port contains data.
        /// </summary>
        /// <param name="asyn"></param>
        private void OnPacketReceived(IAsyncResult asyn)
        {
            try
            {
                ISocketInfo soc = (ISocketInfo)asyn.AsyncState;
                Log.Debug("OnPacketReceived from ", soc);
                // After Close the completion is dropped: EndReceive is not called and no further
                // receive is posted.
                if (_closeRequest || _closed)
                {
                    return;
                }
                if (!soc.Socket.Connected)
                {
                    Log.Info("Socket " + _portName + " is not connected anymore");
                    Close();
                    return;
                }
                int bytesRead = 0;
                // EndReceive and the enqueue run under the socket's SyncLock, the same lock
                // WriteData holds while sending.
                using (soc.SyncLock.Acquire(Log, "TcpServer.Port.OnPacketReceived"))
                {
                    bytesRead = soc.Socket.EndReceive(asyn);
                    if (bytesRead > 0)
                    {
                        _statusPoller.Reset();
                        // Only the first bytesRead bytes of the shared buffer are valid, and they
                        // go to the queue before the next receive reuses that buffer.
                        _queue.Enqueue(soc.Buffer, 0, bytesRead);
                    }
                }
                if (bytesRead > 0)
                {
                    Log.Debug(bytesRead, " bytes received, queue length is now ", _queue.Length);
                    try
                    {
                        // Handler exceptions are logged here so that one faulty listener does not
                        // end the receive loop.
                        OnNewDataReceived();
                    }
                    catch (Exception nex)
                    {
                        Log.Error("Error in NewDataRecieved event handler", nex);
                    }
                }
                else
                {
                    // A zero-byte read means the peer closed the connection, so the port is closed
                    // even while ISocketInfo still reports it connected.
                    Log.Info("Received empty packet on " + _portName + ", it is not connected anymore");
                    Close();
                    return;
                }

                _statusPoller.Reset();
                // Re-arms the receive, keeping exactly one receive pending at a time.
                WaitForData(soc);
            }
            catch (SocketException sex)
            {
                // Every exception type ends in Close; the separate catches only change the log
                // level.
                Log.Info("Error while receiving packet", sex);
                Close();
            }
            catch (ObjectDisposedException odex)
            {
                Log.Info("Error while receiving packet", odex);
                Close();
            }
            catch (Exception ex)
            {
                Log.Warn("Unhandled exception in Port.OnPacketReceived", ex);
                Close();
            }
        }

        /// <summary>
        /// Get port type.
        /// </summary>
        public PortType PortType
        {
            get
            {
                return PortType.TcpServer;
            }
        }

        /// <summary>
        /// There is no open operation for Tcp-X ports.
        /// </summary>
        public void Open()
        {
        }

        /// <summary>
        /// Close...
        /// </summary>
        public void Close()
        {
            // Later calls return here, including the nested call that arrives through the poller's
            // SocketClosed while the poller itself is closing the port.
            lock (_closeLock)
            {
                if (_closed || _closeRequest)
                    return;
                _closeRequest = true;
            }

            Log.Info("Closing " + _portName);
            try
            {
                // A failure while closing the socket is logged, and teardown continues.
                _sock.Close();
            }
            catch (Exception ex)
            {
                Log.Warn(ex);
            }

            DetachHandlers();
            // When Close came from the poller, this disposes the poller from inside its own check,
            // and the poller's later Dispose then returns early.
            _statusPoller.Dispose();

            _closed = true;
            _queue.Clear();
            // PortClosed is raised after the queue has been cleared, so listeners find no leftover
            // data.
            OnPortClosed(EventArgs.Empty);

            // _closed remains true, so clearing the request flag does not let Close run again.
            _closeRequest = false;
        }

        /// <summary>
        /// Raised when PortClosed.
        /// </summary>
        [Description("Raised when PortClosed.")]
        public event PortClosedEventHandler PortClosed;

        /// <summary>
        /// Is connected.
        /// </summary>
        public bool IsOpen
        {
            get
            {
                // Reflects the live socket state, not the _closed flag.
                return _sock.Connected;
            }
        }

        /// <summary>
        /// Clear buffers.
        /// </summary>
        public void ClearBuffers()
        {
            _queue.Clear();
        }

        public byte[] ReadData()
        {
            // OnNewDataReceived drains the whole queue for the listener, so a direct read while a
            // listener is attached takes bytes that listener never sees.
            if (_newDataReceived != null)
            {
                Log.Error("WARNING! Reading data directly from port means that some event subscribers will not receive all data!");
            }
            return _queue.DequeueAll();
        }

        /// <summary>
        /// Send data to port.
        /// </summary>
        /// <param name="data"></param>
        public void WriteData(byte[] data)
        {
            try
            {
                // Idle time is reset both before and after the blocking send, so a slow send is
                // not taken as idleness.
                _statusPoller.Reset();
                using (_sock.SyncLock.Acquire(Log, "TcpServer.Port.WriteData"))
                {
                    // After Close the data is dropped without an error.
                    if (!_closed)
                    {
                        _sock.Socket.Send(data);
                    }
                }
                _statusPoller.Reset();
            }
            catch (Exception ex)
            {
                // Any send failure closes the port, and the exception is not rethrown.
                Log.Warn(ex);
                Close();
            }
        }

        protected virtual void OnNewDataReceived()
        {
            var handler = _newDataReceived;

            if (handler == null)
            {
                Log.Warn(_sock.ToString(), " received data but no one was handling NewDataReceived");
            }
            else
            {
                // The handler gets every byte queued so far, possibly from several receives, and
                // the queue is left empty. With several listeners, they all share this one
                // DataEventArgs.
                handler(this, new DataEventArgs(_queue.DequeueAll()));
            }
        }

        /// <summary>Raised when NewDataReceived.</summary>
        private event EventHandler<DataEventArgs> _newDataReceived;

        /// <summary>Raised when NewDataReceived.</summary>
        [Description("Raised when NewDataReceived.")]
        public event EventHandler<DataEventArgs> NewDataReceived
        {
            add
            {
                // Attaching the same delegate twice is refused. A second, different listener is
                // accepted but logged as an error.
                if (_newDataReceived != null)
                {
                    if (_newDataReceived.GetInvocationList().Contains(value))
                    {
                        Log.Error(_sock, ": tried to register the same handler to NewDataReceived more than once\r\n", new System.Diagnostics.StackTrace());
                        return;
                    }

                    Log.Error(_sock, " <-- NewDataReceived already has other listeners");
                    _newDataReceived += value;

                    Log.Error(_sock, " <-- NewDataReceived now has multiple listeners: ", _newDataReceived.GetInvocationList().StringJoin(", "));
                }
                else
                {
                    _newDataReceived += value;
                    Log.Debug(_sock, " NewDataReceived handler attached");
                }
            }
            remove
            {
                // Removing a handler that was never attached leaves the list unchanged.
                _newDataReceived -= value;
                Log.Debug(_sock.ToString(), " NewDataReceived handler detached");
                if (_newDataReceived != null)
                {
                    Log.Debug("NewDataReceived still contains items: " + _newDataReceived.GetInvocationList().StringJoin(", "));
                }
            }
        }

        /// <summary>
        /// Raises the PortClosed event. 
        /// </summary>
        /// <param name="e">An EventArgs that contains the event data.</param>
        [System.Diagnostics.DebuggerStepThrough]
        protected virtual void OnPortClosed(EventArgs e)
        {
            PortClosed?.Invoke(this, e);
        }

        /// <summary>
        /// Destructor.
        /// </summary>
        ~Port()
        {
            Dispose(false);
        }

        /// <summary>
        /// Dispose.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Dispose. Override this in the child class.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // An explicit Dispose stops the poller and closes the socket without setting _closed
            // or raising PortClosed; the finalizer path does nothing.
            if (disposing)
            {
                _statusPoller.Dispose();
                _sock.Close();
            }
        }
        public override string ToString()
        {
            // _portName is the socket's ToString taken at construction.
            return "TCP server " + _portName;
        }
    }
}
