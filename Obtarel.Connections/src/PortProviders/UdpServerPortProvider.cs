/*
 * Routes packets from one UDP listener to one virtual port per remote endpoint. A static registry
 * gives out one provider per (port, address) pair and drops it when the provider raises Disposed.
 * After Start subscribes to the listener, each incoming packet goes to the UdpClientPort for its
 * endpoint. The first packet from an endpoint creates that port, opens it and announces it through
 * NewPortAvailable. Writes on a port go back through the listener to the endpoint's source address
 * and port, and closing a port removes it, so a later packet from that endpoint creates a new one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using log4net;
using Obtarel.Connections.Ports;
using Obtarel.Connections.Ports.UdpBroadcast;
using Obtarel.Connections.Ports.UdpServer;
using Obtarel.Extensions;

namespace Obtarel.Connections.PortProviders
{
    /// <summary>
    /// This is the opposite of the UdpClient... The UdpServer will
    /// open a port to listen to EXTERNAL clients
    /// </summary>
    public class UdpServerPortProvider : IPortProvider, IDisposable
    {
        /// <summary>
        /// Guards the registry below, which is keyed by port number and address; Tuple equality
        /// compares both parts by value.
        /// </summary>
        private static readonly object _managersLock = new object();
        private static Dictionary<Tuple<int, IPAddress>, UdpServerPortProvider> _managers = new Dictionary<Tuple<int, IPAddress>, UdpServerPortProvider>();

        public static UdpServerPortProvider GetInstance(int port, IPAddress ipaddress)
        {
            // A null address becomes IPAddress.Any, so GetInstance(5000, null) and
            // GetInstance(5000, IPAddress.Any) share one key and one provider.
            ipaddress = ipaddress ?? IPAddress.Any;

            // The lock is held across both lookup and creation, so callers asking for the same key
            // at once see one consistent registry.
            lock (_managersLock)
            {
                var key = Tuple.Create(port, ipaddress);
                return _managers.GetOrCreate(key, () => CreateAndAttach(port, ipaddress));
            }
        }

        private static UdpServerPortProvider CreateAndAttach(int port, IPAddress ipaddress)
        {
            var newListener = new UdpServerPortProvider(port, ipaddress);
            // Hooking Disposed is what later removes this provider from the registry.
            Attach(newListener);
            return newListener;
        }

        private static void Attach(UdpServerPortProvider listener)
        {
            listener.Disposed += listener_Disposed;
        }

        private static void Detach(UdpServerPortProvider listener)
        {
            listener.Disposed -= listener_Disposed;
        }

        /// <summary>
        /// Removes the entry by the provider's own stored port and address, which is already
        /// normalized, so the key matches the one GetInstance used.
        /// </summary>
        private static void listener_Disposed(object sender, EventArgs e)
        {
            lock (_managersLock)
            {
                var sock = sender as UdpServerPortProvider;
                _managers.Remove(Tuple.Create(sock._portNumber, sock._ipaddress));
                Detach(sock);
            }
        }

        private readonly IUdpListener _udpListener;
        /// <summary>
        /// Serializes port creation and removal; the packet handler reads _ports without it, and
        /// CreateNewUdpClientPort checks again under the lock.
        /// </summary>
        private readonly object _portsLock = new object();
        private readonly ConcurrentDictionary<UdpEndpoint, UdpClientPort> _ports = new ConcurrentDictionary<UdpEndpoint, UdpClientPort>();
        private readonly IPAddress _ipaddress;
        private readonly int _portNumber;
        /// <summary>
        /// The empty default handler lets Dispose raise the event without a null check.
        /// </summary>
        public event EventHandler Disposed = (a, b) => {};
        private readonly object _disposeLock = new object();
        private bool _disposed = false;
        private static readonly ILog Log = LogManager.GetLogger(typeof(UdpServerPortProvider));
        private volatile bool _isRunning = false;

        internal UdpServerPortProvider(int port, IPAddress ipaddress)
        {
            _portNumber = port;
            _ipaddress = ipaddress;
            // The constructor does not subscribe to the listener, so no packets arrive until Start
            // is called.
            _udpListener = UdpServerListener.GetInstance(port, ipaddress);
        }

        void Attach()
        {
            if (_udpListener != null)
                _udpListener.NewUdpPacketReceived += _udpListener_NewUdpPacketReceived;
        }

        void Detach()
        {
            if (_udpListener != null)
                _udpListener.NewUdpPacketReceived -= _udpListener_NewUdpPacketReceived;
        }

        /// <summary>
        /// Does a lock-free lookup first and only falls back to the locked create path when the
        /// endpoint is unknown.
        /// </summary>
        private void _udpListener_NewUdpPacketReceived(IUdpListener source, UdpPacket data)
        {
            UdpClientPort portToSend = null;

            if (!_ports.TryGetValue(data.Endpoint, out portToSend))
                portToSend = (UdpClientPort) CreateNewUdpClientPort(data.Endpoint, data);
            
            // The object casts force a reference comparison, so the packet is dropped unless its
            // AdapterAddress is the very instance stored on the port's endpoint. When this call
            // has just built the port from this packet, they are the same object and the check
            // passes.
            if ((object)portToSend.Endpoint.AdapterAddress != (object)data.Endpoint.AdapterAddress)
            {
                Log.Info("Received packet from {0}, but different adapter from expected ({1})".FormatWith(data.Endpoint, portToSend.Endpoint));
                return;
            }

            // Data for a port that has been closed but is still in the table is discarded without
            // a log entry.
            if (portToSend.IsOpen)
                portToSend.EnqueueRxData(data.Data);
        }

        /// <summary>
        /// The packet that triggered creation is kept as the port's InitPacket.
        /// </summary>
        public IPort CreateNewUdpClientPort(UdpEndpoint udpEndpoint, UdpPacket packet)
        {
            UdpClientPort portToSend = null;

            lock (_portsLock)
            {
                if (!_ports.TryGetValue(udpEndpoint, out portToSend))
                {
                    Log.Info("New UDP endpoint detected: " + udpEndpoint);
                    portToSend = new UdpClientPort(udpEndpoint, packet);
                    portToSend.PortClosed += Port_Closed;
                    portToSend.TxDataReceived += Port_TxDataReceived;
                    // The port is opened and stored before NewPortAvailable is raised, so
                    // subscribers can write to it at once and GetAllAvailablePorts already lists
                    // it.
                    portToSend.Open();
                    _ports[udpEndpoint] = portToSend;

                    OnNewPortAvailable(portToSend);
                }
            }

            return portToSend;
        }

        /// <summary>
        /// Unhooks both events so a closed port is no longer tied to this provider, then removes it
        /// by endpoint. A second Close of the same port only logs.
        /// </summary>
        private void Port_Closed(IPort sender, EventArgs args)
        {
            lock (_portsLock)
            {
                var port = sender as UdpClientPort;
                Log.Info("Closing: " + port);
                port.PortClosed -= Port_Closed;
                port.TxDataReceived -= Port_TxDataReceived;

                UdpClientPort removed;
                if (!_ports.TryRemove(port.Endpoint, out removed))
                    Log.Info("Port ", port.ToString(), " was already removed");
            }
        }

        private void Port_TxDataReceived(UdpClientPort sender, byte[] data)
        {
            // Replies always go to the remote side's source address and port, through the same
            // listener that received its packets.
            _udpListener.Send(sender.Endpoint.SourceAddress, sender.Endpoint.SourcePort, data);
        }

        public IList<INotifyPort> GetAllAvailablePorts()
        {
            // Returns a snapshot, so ports added or removed later do not change the returned list.
            return (from p in _ports select p.Value).ToList<INotifyPort>();
        }
        
        [DebuggerStepThrough]
        protected virtual void OnNewPortAvailable(INotifyPort port)
        {
            // Without a subscriber, the port is still created and kept; only an error is logged.
            if (NewPortAvailable != null)
                NewPortAvailable(this, port);
            else
                Log.Error("New port available, but no one is listening to UdpPortProvider.OnNewPortAvailable!");
        }

        [Description("Raised when NewPortAvailable.")]
        public event Action<IPortProvider, INotifyPort> NewPortAvailable;

        /// <summary>
        /// A port without a buffer: received data is pushed out through NewDataReceived, and writes
        /// are handed to the provider through TxDataReceived.
        /// </summary>
        public class UdpClientPort : INotifyPort, IPort, IDisposable
        {
            private readonly UdpEndpoint _endpoint;
            private readonly Configuration _config;
            private readonly UdpPacket _initPacket;
            private readonly string _guid;

            public UdpEndpoint Endpoint { get { return _endpoint; } }
            public UdpPacket InitPacket { get { return _initPacket; } }

            public event Action<UdpClientPort, byte[]> TxDataReceived = (a, b) => { };

            public UdpClientPort(UdpEndpoint endpoint, UdpPacket packet)
            {
                // A label used in logs and ToString, made of the first 8 characters of a new GUID
                // plus the endpoint.
                _guid = "UdpClientPort[{0}/{1}]".FormatWith(Guid.NewGuid().ToString().Substring(0, 8), endpoint);
                _endpoint = endpoint;
                _initPacket = packet;
                // PortName is the remote source port number as text.
                _config = new Configuration
                {
                    PortName = endpoint.SourcePort.ToString(),
                    Endpoint = endpoint
                };
                Log.Info(_guid, "Created new instance");
            }

            public PortType PortType
            {
                get { return PortType.UdpServer; }
            }
            
            public void Open()
            {
                Log.Info(_guid, "Opening");
                _isOpen = true;
            }

            /// <summary>
            /// Raising PortClosed is what makes the provider remove this port, and it is raised on
            /// every call.
            /// </summary>
            public void Close()
            {
                Log.Info(_guid, "Closing");
                _isOpen = false;
                OnPortClosed(EventArgs.Empty);
            }

            private volatile bool _isOpen = false;
            public bool IsOpen { get { return _isOpen; } }

            public void ClearBuffers()
            {
            }

            /// <summary>
            /// While open this always returns an empty array, because data only arrives through
            /// NewDataReceived.
            /// </summary>
            public byte[] ReadData()
            {
                if (!_isOpen)
                    throw new System.InvalidOperationException(_guid + "Port is closed");

                // we don't poll, we only receive
                return new byte[0];
            }

            public void WriteData(byte[] data)
            {
                if (!_isOpen)
                    throw new System.InvalidOperationException(_guid + "Port is closed");

                // Throws when closed; otherwise the provider's handler sends the bytes at once on
                // the calling thread.
                TxDataReceived(this, data);
            }

            public void EnqueueRxData(byte[] data)
            {
                // Nothing is queued: handlers run on the calling thread.
                OnNewDataReceived(data);
            }

            public override string ToString()
            {
                return _guid;
            }

            protected virtual void OnNewDataReceived(byte[] data)
            {
                // Copying the delegate to a local prevents a race where the last handler
                // unsubscribes between the null check and the call.
                var t = NewDataReceived;

                if (t != null)
                {
                    Log.Debug(_guid, "NewDataReceived");
                    t(this, new DataEventArgs(data));
                }
                else
                    Log.Warn(ToString(), " received data but no one was handling NewDataReceived");
            }

            public event EventHandler<DataEventArgs> NewDataReceived;

            [DebuggerStepThrough]
            protected virtual void OnPortClosed(EventArgs e)
            {
                var handler = PortClosed;
                if (handler != null) handler(this, e);
            }

            [Description("Raised when PortClosed.")]
            public event PortClosedEventHandler PortClosed;

            public IPortConfiguration Config
            {
                get {
                    return _config;
                }
            }

            public void Dispose()
            {
                Dispose(true);
            }

            protected virtual void Dispose(bool disposing)
            {
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// A finalizer call (disposing false) does nothing. The check inside the lock ensures only
        /// one thread stops the provider and sets _disposed, so Disposed is raised once, and
        /// outside _disposeLock.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed || !disposing)
                return;

            lock (_disposeLock)
            {
                if (_disposed)
                    return;

                // Stop only unsubscribes; ports already created stay open and remain in _ports.
                Stop();
                _disposed = true;
            }

            Disposed(this, EventArgs.Empty);
        }

        public void Start()
        {
            // Subscribing before opening the listener means packets received once it is open
            // already reach the handler.
            Attach();
            _udpListener.Open();
            _isRunning = true;
        }

        public void Stop()
        {
            _isRunning = false;
            // The listener is not closed here; only this provider's subscription is removed.
            Detach();
        }

        public bool IsActive
        {
            // Reflects the last Start or Stop; Dispose also makes it false through Stop.
            get { return _isRunning; }
        }
    }
}
