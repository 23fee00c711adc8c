/*
 * Supplies two client-side port providers. TcpClientPortProvider relies on the base class's
 * polling and builds a fresh TCP client port on each attempt until one opens.
 * UdpClientPortProvider needs no polling: its constructor opens a shared UdpServerListener, then
 * Start creates a single UdpClientPort and announces it through NewPortAvailable. That port sends
 * and receives only through the listener. When it raises PortClosed, the provider drops it and, if
 * still started with reconnecting enabled, recreates it on a pool thread.
 */
using System;
using System.Net;
using System.Net.Sockets;
using log4net;
using Obtarel.Connections.Ports;
using Obtarel.Connections.Ports.UdpBroadcast;
using Obtarel.Connections.Ports.UdpServer;
using Obtarel.Extensions;
using IPort = Obtarel.Connections.Ports.IPort;

namespace Obtarel.Connections.PortProviders
{
    public class TcpClientPortProvider : PollUntilAvailablePortProvider
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TcpClientPortProvider));

        private readonly IPAddress _ipAddress;
        private readonly int _portNumber;

        public TcpClientPortProvider(IPAddress address, int port, bool shouldRestartPollingOnClose) : base(shouldRestartPollingOnClose)
        {
            _ipAddress = address;
            _portNumber = port;
        }

        /// <summary>
        /// Each attempt builds a new port whose open wait is PollTimerTimeoutMs. On failure the
        /// half-built port is disposed and null is returned. Refused or timed-out sockets are
        /// swallowed silently, while any other exception is logged first. If the constructor itself
        /// throws, port is still null and nothing is disposed.
        /// </summary>
        protected override IPort GetAvailablePort()
        {
            Ports.TcpClient.Port port = null;
            try
            {
                port = new Ports.TcpClient.Port(new Ports.TcpClient.Configuration{ IpPort = _portNumber, IpAddress = _ipAddress.ToString(), OpenTimeoutMs = PollTimerTimeoutMs });
                port.Open();
            }
            catch (SocketException) // Connection/host refused (usually because it is closed) or "connection timed out" 
            {
                if (port != null)
                {
                    port.Dispose();
                    port = null;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                if (port != null)
                {
                    port.Dispose();
                    port = null;
                }
            }
            return port;
        }

        public override string ToString()
        {
            return "TcpClientPortProvider {0}:{1}".FormatWith(_ipAddress.ToString(), _portNumber);
        }
    }

    // A more straight-forward implementation of a UDP client.
    // The Udp Server can also be used as a client, but it has a lot of added complexity
    // by design, and it needs a constant receiver... So here is a port provider that
    // has a simple implementation of a "client", that's ready when created (you decide
    // when to call Open(), but you don't need to poll waiting for a device to appear.)
    internal class UdpClientPortProvider : IPortProvider, IDisposable
    {
        public UdpClientPortProvider(IPAddress targetIp, int portNo, bool reconnectSocketOnClose = true)
        {
            // The listener comes from UdpServerListener.GetInstance with portNo and targetIp and
            // is opened before any port exists.
            _listener = UdpServerListener.GetInstance(portNo, targetIp);
            _listener.Open();
            
            _ipAddress = targetIp;
            _portNo = portNo;
            _reconnectSocketOnClose = reconnectSocketOnClose;
        }

        public System.Collections.Generic.IList<INotifyPort> GetAllAvailablePorts()
        {
            throw new NotImplementedException();
        }

        public event Action<IPortProvider, INotifyPort> NewPortAvailable;
        protected void OnNewPortAvailable(INotifyPort port)
        {
            if (NewPortAvailable != null)
                NewPortAvailable(this, port);
        }

        public event EventHandler Disposed;
        protected void OnDisposed()
        {
            if (Disposed != null)
                Disposed(this, EventArgs.Empty);
        }

        /// <summary>
        /// Double-checked start. The unlocked test on the volatile _started skips the lock once
        /// started, and the second test inside the lock stops two racing callers from each creating
        /// a port.
        /// </summary>
        public void Start()
        {
            if (_started)
                return;

            lock (_startLock)
            {
                if (_started)
                    return;

                CreatePort();
                
                _started = true;
            }
        }

        /// <summary>
        /// The guard keeps a repeated call from replacing a live port. The new port subscribes to
        /// PortClosed before it is opened, and only then is it announced to NewPortAvailable
        /// subscribers.
        /// </summary>
        private void CreatePort()
        {
            if (_port != null)
                return;

            // Create port and fire event "if you need the port"
            _port = new UdpClientPort(this);
            // _ports holds just the current port here; ClosePort resets it to an empty list.
            _ports = new System.Collections.Generic.List<INotifyPort>{ _port };
            Attach(_port);
            if (_port.IsOpen == false)
                _port.Open();
            OnNewPortAvailable(_port);
        }

        private void Attach(UdpClientPort port)
        {
            if (port != null)
                port.PortClosed += port_PortClosed;
        }

        private void Detach(UdpClientPort port)
        {
            if (port != null)
                port.PortClosed -= port_PortClosed;
        }

        /// <summary>
        /// Runs on whichever thread closed the port, while that port still holds its own _openLock.
        /// ClosePort detaches this handler and forgets the port.
        /// </summary>
        void port_PortClosed(IPort sender, EventArgs args)
        {
            lock (_startLock)
            {
                ClosePort();
                // Port has been closed from the outside.
                // Reconnect if needed:
                if (_reconnectSocketOnClose && _started)
                {
                    System.Threading.ThreadPool.QueueUserWorkItem
                        (o =>
                            {
                                // After the 100 ms wait, _started is read again under the lock, so
                                // a Stop that ran in between prevents the port from being
                                // recreated.
                                System.Threading.Thread.Sleep(100);
                                lock (_startLock)
                                {
                                    if (_started) 
                                        CreatePort();
                                }
                            });
                }
            }
        }

        /// <summary>
        /// Uses the same double-checked pattern as Start. Stop detaches and drops the current port
        /// without calling its Close, so no PortClosed event reaches this provider and no reconnect
        /// is queued.
        /// </summary>
        public void Stop()
        {
            if (!_started)
                return;

            lock (_startLock)
            {
                if (!_started)
                    return;

                ClosePort();

                _started = false;
            }
        }

        private void ClosePort()
        {
            // Callers already hold _startLock; Monitor locks are reentrant, so taking it again
            // here does not block.
            lock (_startLock)
            {
                // Detaching first means a later PortClosed from the old port no longer calls back
                // into this provider.
                Detach(_port);
                _ports = new System.Collections.Generic.List<INotifyPort>();
                _port = null;
            }
        }

        /// <summary>
        /// Reflects Start and Stop only, not whether the current port is open.
        /// </summary>
        public bool IsActive { get { return _started; } }

        /// <summary>
        /// Disposed is raised even when the provider was never started, because Stop returns early
        /// without skipping OnDisposed.
        /// </summary>
        public void Dispose()
        {
            Stop();
            OnDisposed();
        }

        private readonly UdpServerListener _listener;
        private readonly IPAddress _ipAddress;
        private readonly int _portNo;
        private readonly bool _reconnectSocketOnClose;
        /// <summary>
        /// Marked volatile so the unlocked first checks in Start and Stop see the latest value.
        /// </summary>
        volatile bool _started;

        private UdpClientPort _port;
        private System.Collections.Generic.List<INotifyPort> _ports = new System.Collections.Generic.List<INotifyPort>();
        private readonly object _startLock = new object();

        /// <summary>
        /// A thin port over the parent's shared listener that owns no socket of its own. Opening
        /// registers for packets from the parent's target IP, and writing sends to that IP and port
        /// number.
        /// </summary>
        private class UdpClientPort : INotifyPort
        {
            /// <summary>
            /// The empty delegates mean raising either event never needs a null check.
            /// </summary>
            public event EventHandler<DataEventArgs> NewDataReceived = delegate { };
            public event PortClosedEventHandler PortClosed = delegate { };

            public UdpClientPort(UdpClientPortProvider parent)
            {
                _parent = parent;
            }

            public PortType PortType { get { return PortType.UdpClient; } }
            public IPortConfiguration Config
            {
                // No configuration object exists for this port, so callers get null.
                get { return null; }
            }

            /// <summary>
            /// Idempotent: a second Open while the port is open registers nothing more.
            /// </summary>
            public void Open()
            {
                lock (_openLock)
                {
                    if (_isOpen)
                        return;

                    Attach();
                    _isOpen = true;
                }
            }

            private void Attach()
            {
                _parent._listener.RegisterListener(_parent._ipAddress, OnUdpPacketReceived);
            }

            void OnUdpPacketReceived(UdpServerListener listener, UdpPacket packet)
            {
                NewDataReceived(this, new DataEventArgs(packet.Data));
            }

            void Detach()
            {
                _parent._listener.UnregisterListener(_parent._ipAddress, OnUdpPacketReceived);
            }

            /// <summary>
            /// PortClosed is raised inside _openLock, so the parent's handler, which takes
            /// _startLock, runs before Close returns.
            /// </summary>
            public void Close()
            {
                lock (_openLock)
                {
                    if (!_isOpen)
                        return;

                    Detach();
                    _isOpen = false;
                    PortClosed(this, EventArgs.Empty);
                }
            }

            public bool IsOpen { get { return _isOpen; } }
            public void ClearBuffers()
            {
            }

            /// <summary>
            /// Incoming data is delivered only through NewDataReceived; reads always return the
            /// empty buffer.
            /// </summary>
            public byte[] ReadData()
            {
                return PortHelper.EmptyBuffer;
            }

            /// <summary>
            /// Sends through the shared listener to the parent's IP and port number; it does not
            /// check _isOpen.
            /// </summary>
            public void WriteData(byte[] data)
            {
                _parent._listener.Send(_parent._ipAddress, _parent._portNo, data);
            }

            /// <summary>
            /// Disposing is the same as closing, so an open port raises PortClosed and can trigger
            /// the parent's reconnect.
            /// </summary>
            public void Dispose()
            {
                this.Close();
            }

            private volatile bool _isOpen;
            private readonly UdpClientPortProvider _parent;
            private readonly object _openLock = new object();

        }
    }
}
