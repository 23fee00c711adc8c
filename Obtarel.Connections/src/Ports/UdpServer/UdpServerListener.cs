/*
 * Keeps one shared UDP listener per port and local address, which opens a socket on each matching
 * IPv4 adapter and keeps one asynchronous receive pending per socket. Each received datagram is
 * copied out of a pooled buffer and passed first to the handlers registered for its sender
 * address, then to the NewUdpPacketReceived event; only then is the next receive posted. Instances
 * come from GetInstance and leave the registry when disposed, so a later GetInstance for the same
 * key builds a fresh one. Open, Close and socket bookkeeping share _lock, and Send goes out
 * through a single adapter socket.
 */
using log4net;
using Obtarel.Collections;
using Obtarel.Connections.Ports.TcpServer;
using Obtarel.Connections.Ports.UdpBroadcast;
using Obtarel.Connections.Ports.UdpClientPort;
using Obtarel.Extensions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Obtarel.Connections.Ports.UdpServer
{
    /// <summary>
    /// Construction is protected, so code outside subclasses gets instances through GetInstance.
    /// </summary>
    public class UdpServerListener : IUdpListener, IDisposable
    {
        #region Factory Instance implementation

        private static readonly ILog Log = LogManager.GetLogger(typeof(UdpServerListener));

        private static readonly object _managersLock = new object();
        private static Dictionary<Tuple<int, IPAddress>, UdpServerListener> _managers = new Dictionary<Tuple<int, IPAddress>, UdpServerListener>();

        /// <summary>
        /// Returns the existing instance for this port and address, or creates, registers and
        /// subscribes a new one. The returned listener is not opened, so callers still call Open.
        /// </summary>
        public static UdpServerListener GetInstance(int port, IPAddress ipaddress)
        {
            lock (_managersLock)
            {
                Tuple<int, IPAddress> key = Tuple.Create(port,ipaddress);

                return _managers.GetOrCreate(key, () =>
                {
                    return CreateAndAttach(port, ipaddress);
                });
            }
        }

        private static UdpServerListener CreateAndAttach(int port, IPAddress ipaddress)
        {
            var result = new UdpServerListener(port, ipaddress);
            Attach(result);
            return result;
        }

        private static void Attach(UdpServerListener listener)
        {
            // Subscribing to Disposed is what lets the registry drop the instance; without it a
            // disposed listener would keep being handed out.
            listener.Disposed += listener_Disposed;
        }

        private static void Detach(UdpServerListener listener)
        {
            listener.Disposed -= listener_Disposed;
        }

        /// <summary>
        /// Runs on whichever thread calls Dispose. Removing the key and unsubscribing under the
        /// registry lock keeps the registry consistent with concurrent GetInstance calls.
        /// </summary>
        private static void listener_Disposed(object sender, EventArgs e)
        {
            lock (_managersLock)
            {
                var listener = sender as UdpServerListener;
                _managers.Remove(Tuple.Create(listener.PortNumber, listener.IPAddress));
                Detach(listener);
            }
        }

        #endregion

        #region Private members

        private readonly object _lock = new object();
        private bool _connected;
        /// <summary>
        /// One socket wrapper per local adapter address, keyed by that address. Entries are added
        /// in CreateUdpListeners and removed by the wrapper's Closed event.
        /// </summary>
        private ConcurrentDictionary<IPAddress, UdpClientInfo> _udpClients = new ConcurrentDictionary<IPAddress, UdpClientInfo>();
        /// <summary>
        /// Handlers per remote sender address. Each list is locked on itself while it is changed or
        /// walked, so registration and dispatch from different threads do not interleave.
        /// </summary>
        private readonly ConcurrentDictionary<IPAddress, List<Action<UdpServerListener, UdpPacket>>> _clientListeners = new ConcurrentDictionary<IPAddress, List<Action<UdpServerListener, UdpPacket>>>();
        private readonly int _port;
        private readonly IPAddress _ipAddress;

        private bool _disposed;

        private string _id;
        #endregion

        #region Public properties

        public bool Connected
        {
            get { return _connected; }
        }

        public int PortNumber
        {
            get { return _port; }
        }

        public IPAddress IPAddress
        {
            get { return _ipAddress; }
        }
        #endregion

        protected UdpServerListener(int port, IPAddress ipaddress)
        {
            _port = port;
            _ipAddress = ipaddress;
        }

        /// <summary>
        /// Start listening on the udp port.
        /// </summary>
        public virtual void Open()
        {
            // Already open means no new sockets. Otherwise CreateUdpListeners closes any leftover
            // sockets before opening new ones.
            if (_connected)
            {
                return;
            }
            //Opening UDP port
            CreateUdpListeners();
        }

        /// <summary>
        /// Called only while _lock is held. Closing each wrapper raises its Closed event, whose
        /// handler re-enters _lock on the same thread and removes the entry. Enumerating a
        /// ConcurrentDictionary tolerates that removal, and the Clear afterwards catches anything
        /// left.
        /// </summary>
        private void CloseAllListeners()
        {
            if (_udpClients.Count > 0)
            {
                foreach (var kv in _udpClients)
                {
                    var client = kv.Value;
                    CloseSingleUdpSocket(client);
                }

                _udpClients.Clear();
            }

            // Per-sender handlers are dropped as well, so after Close callers must register again
            // before packets are routed to them.
            _clientListeners.Clear();
            _connected = false;
        }

        public virtual void Close()
        {
            lock (_lock)
            {
                Log.Info("Closing");
                CloseAllListeners();
            }
        }

        /// <summary>
        /// Gets the local addresses this udp listener opens sockets on: every non-loopback local address
        /// for IPAddress.Any, the loopback address for IPAddress.Loopback, otherwise the local addresses
        /// in the same /24 subnet as the given ip address.
        /// </summary>
        /// <remarks>
        /// This is an extremely important method to keep stable! in all realistic use-cases calling this from the udp client
        /// when an answer has arrived should return only the network interface where that answer came in, we don't want
        /// answers to reach all interfaces that we forged a request for as well!
        /// </remarks>
        protected virtual IEnumerable<IPAddress> GetNetworkInterfacesForListening()
        {
            if (_ipAddress.Equals(IPAddress.Any))
            {
                // we want only network connections
                return UdpBroadcastListener.GetLocalAddresses().Where(x => !x.Equals(IPAddress.Loopback));
            }
            if (_ipAddress.Equals(IPAddress.Loopback))
            {
                return IPAddress.Loopback.Yield();
            }

            IPAddress subnet = new IPAddress(new byte[] { 255, 255, 255, 0 });
            return UdpBroadcastListener.GetLocalAddresses().Where(i => i.IsInSameSubnet(_ipAddress, subnet));
        }

        private void CreateUdpListeners()
        {
            lock (_lock)
            {
                if (_udpClients.Count > 0)
                {
                    CloseAllListeners();
                }

                {
                    foreach (var i in GetNetworkInterfacesForListening())
                    {
                        // The wrapper's constructor creates and binds the socket, so a bind
                        // failure throws out of Open before _connected is set.
                        var client = new UdpClientInfo(this, i);
                        // Subscribing before Open means a socket that fails right away still
                        // removes itself from _udpClients.
                        client.Closed += udpClientInfo_Closed;

                        _udpClients[i] = client;
                        client.Open();
                    }
                }
                // Set even when no adapter matched and no socket was opened; Connected then reads
                // true while nothing receives.
                _connected = true;
            }
        }

        /// <summary>
        /// Raised from UdpClientInfo.Close, either during CloseAllListeners or from the receive
        /// path after a socket fault. The latter runs on an I/O thread, hence the lock.
        /// </summary>
        private void udpClientInfo_Closed(UdpClientInfo obj)
        {
            Log.Info("Udp client listener closed: " + obj.NetworkAdapterIp);
            lock (_lock)
            {
                _udpClients.TryRemove(obj.NetworkAdapterIp);
            }
        }

        private void CloseSingleUdpSocket(UdpClientInfo client)
        {
            if (client == null) return;

            client.Close();
        }

        /// <summary>
        /// Called when a new udp is received on the udp port.
        /// </summary>
        public event Action<IUdpListener, UdpPacket> NewUdpPacketReceived;

        /// <summary>
        /// Called every time we receive a new UDP packet on our port
        /// </summary>
        protected virtual void OnNewUdpPacketReceived(UdpPacket p)
        {
            Log.Debug("Received packet: ", p);

            // Routing uses only the sender's address, not its port, so every handler registered
            // for that address sees every datagram from it.
            List<Action<UdpServerListener, UdpPacket>> listeners = _clientListeners.GetOrDefault(p.Endpoint.SourceAddress);

            if (listeners != null)
            {
                // Handlers run while the list is locked, so a handler must not add or remove
                // handlers for the same address. On the same thread the lock is re-entered, and
                // changing the list during the foreach throws, which Item_Completed then logs.
                lock (listeners)
                {
                    foreach (var h in listeners)
                    {
                        h(this, p);
                    }
                }
            }

            // Raised for every packet, after the per-address handlers, whether or not any handler
            // matched.
            NewUdpPacketReceived?.Invoke(this, p);
        }

        #region IDisposable implementation

        ~UdpServerListener()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                Close();

                _disposed = true;

                // Raising Disposed triggers listener_Disposed, which removes this instance from
                // the shared registry.
                OnDisposed();
            }
        }

        protected virtual void OnDisposed()
        {
            Disposed?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler Disposed;

        #endregion

        public override string ToString()
        {
            if (_id == null)
            {
                lock (_lock)
                {
                    if (_id == null)
                    {
                        // Built once on first use. The four GUID characters tell apart instances
                        // on the same port in logs, e.g. UdpServerListener[Port=5000,ID=3f2a].
                        _id = "UdpServerListener[Port={0},ID={1}]".FormatWith(_port, Guid.NewGuid().ToString().Substring(0, 4));
                    }
                }
            }
            return _id;
        }


        /// <summary>
        /// Send a UDP datagram to the peer.
        /// </summary>
        /// <param name="data">The data to send.</param>
        public void Send(IPAddress targetIp, int targetPort, byte[] data)
        {
            // With no open sockets the data is dropped silently.
            if (_udpClients.Count == 0)
            {
                return;
            }
            // Uses the socket of whichever adapter the dictionary enumerates first, so with
            // several adapters the target address does not choose the outgoing adapter.
            var client = _udpClients.First().Value;
            Log.Info("Sending ", data.Length.ToString(), "B to remote address ", targetIp.ToString(), ":", targetPort.ToString(), " over adapter ", client.NetworkAdapterIp.ToString());
            client.UdpServer.Send(data, data.Length, new IPEndPoint(targetIp, targetPort));
        }

        internal void RegisterListener(IPAddress ip, Action<UdpServerListener,UdpPacket> handler)
        {
            Log.Info("Registering udp listener "+ip+":"+PortNumber);
            // The list for an address is created on first registration and kept after its last
            // handler is unregistered, until Close clears all lists.
            List<Action<UdpServerListener, UdpPacket>> listeners = _clientListeners.GetOrCreate(ip, x => new List<Action<UdpServerListener,UdpPacket>>());
            lock (listeners)
            {
                listeners.Add(handler);
            }
        }

        internal void UnregisterListener(IPAddress ip, Action<UdpServerListener, UdpPacket> handler)
        {
            Log.Info("Unregistering udp listener " + ip + ":" + PortNumber);
            // List.Remove drops one matching occurrence of the delegate; unregistering a handler
            // that was never added leaves the list unchanged.
            List<Action<UdpServerListener, UdpPacket>> listeners = _clientListeners.GetOrDefault(ip);
            if (listeners == null)
            {
                Log.Warn("UnregisterListener called, but there are no listeners for this ip address!");
                return;
            }
            lock (listeners)
            {
                listeners.Remove(handler);
            }
        }
        /// <summary>
        /// Owns one socket bound to one adapter address and the parent's port, and runs its receive
        /// loop with pooled SocketAsyncEventArgs.
        /// </summary>
        private class UdpClientInfo
        {
            readonly SAEAPool _saeaPool;
            readonly UdpServerListener _parent;
            readonly IPAddress _networkAdapterIp;
            readonly UdpClient _udpServer;

            /// <summary>
            /// Volatile because Close may run on the caller's thread while completions run on I/O
            /// threads. Once it is set, ReceiveNext posts no further receive and Close returns
            /// early.
            /// </summary>
            volatile bool _stopRequest;

            public UdpServerListener Parent { get { return _parent; } }
            public IPAddress NetworkAdapterIp { get { return _networkAdapterIp; } }
            public UdpClient UdpServer { get { return _udpServer; } }

            /// <summary>
            /// Disposing the socket makes the pending ReceiveFromAsync complete with an error,
            /// which ends the loop in Item_Completed. The Closed event then removes this wrapper
            /// from the parent.
            /// </summary>
            public void Close()
            {
                if (_stopRequest)
                    return;
                _stopRequest = true;
                Log.Info("Closing udp listener at network interface ", _networkAdapterIp, ", port ", _parent.PortNumber);
                _udpServer.Close();
                Log.Info("Done");
                OnClosed();
            }

            void OnClosed()
            {
                Closed?.Invoke(this);
            }
            public event Action<UdpClientInfo> Closed;

        public UdpClientInfo(UdpServerListener parent, IPAddress networkAdapterIp)
            {
                _parent = parent;
                _networkAdapterIp = networkAdapterIp;
                _udpServer = UdpClientHelper.CreateUdpServer(_parent.PortNumber, networkAdapterIp);
                _saeaPool = SAEAPool.GetInstance(1024);
            }

            public void Open()
            {
                ReceiveNext();
            }

            /// <summary>
            /// Exactly one receive is outstanding per socket: a new one is posted only after the
            /// previous completion has been handled.
            /// </summary>
            void ReceiveNext()
            {
                if (!_stopRequest)
                {
                    var receiveArgs = BorrowReceiveArgs();
                    // ReceiveFromAsync needs an endpoint of the socket's address family here. On
                    // completion it holds the sender's address and port.
                    receiveArgs.RemoteEndPoint = new IPEndPoint(_networkAdapterIp, _parent.PortNumber);

                    Log.Debug("Waiting for next UDP packet at ", _networkAdapterIp, ":", _parent.PortNumber);
                    bool willRaiseEvent = _udpServer.Client.ReceiveFromAsync(receiveArgs);
                    // False means the receive finished synchronously and no Completed event will
                    // fire, so the completion is handled on a thread pool thread.
                    if (!willRaiseEvent)
                    {
                        System.Threading.ThreadPool.QueueUserWorkItem(_ => Item_Completed(_udpServer.Client, receiveArgs));
                    }
                }
            }

            /// <summary>
            /// Each borrow adds the Completed handler and each return removes it, so a pooled
            /// instance never carries a handler from a previous owner.
            /// </summary>
            SocketAsyncEventArgs BorrowReceiveArgs()
            {
                var receiveArgs = _saeaPool.Pop();
                receiveArgs.Completed += Item_Completed;
                return receiveArgs;
            }

            void ReturnReceiveArgs(SocketAsyncEventArgs saea)
            {
                saea.Completed -= Item_Completed;
                saea.RemoteEndPoint = null;
                _saeaPool.Push(saea);
            }

            private void Item_Completed(object sender, SocketAsyncEventArgs e)
            {
                try
                {
                    Log.Debug("Received UDP packet at port", _parent.PortNumber);
                    // After a connection reset the next receive is posted; any other socket error
                    // closes this socket. This is also the path taken when Close disposes the socket.
                    if (e.SocketError != SocketError.Success)
                    {
                        var socketError = e.SocketError;
                        Log.Error("Socket error: ", socketError);
                        ReturnReceiveArgs(e);
                        if (socketError == SocketError.ConnectionReset)
                            ReceiveNext();
                        else
                            Close();
                        return;
                    }

                    // An empty datagram posts the next receive first, then returns these args to
                    // the pool.
                    if (e.BytesTransferred == 0)
                    {
                        //connection closed
                        ReceiveNext();
                        ReturnReceiveArgs(e);
                        return;
                    }

                    //OK, receive data
                    var buffer = new ArraySegment<byte>(e.Buffer, e.Offset, e.Count);
                    var remoteEndpoint = (IPEndPoint)e.RemoteEndPoint;
                    UdpEndpoint endPoint = new UdpEndpoint(remoteEndpoint.Address, remoteEndpoint.Port, _networkAdapterIp, _parent.PortNumber);

                    // The payload is copied out before the args go back to the pool, because the
                    // pooled buffer may be reused by the next receive.
                    byte[] data = new byte[e.BytesTransferred];
                    Buffer.BlockCopy(buffer.Array, buffer.Offset, data, 0, e.BytesTransferred);

                    ReturnReceiveArgs(e);
                    UdpPacket packet = new UdpPacket(endPoint, data);

                    try
                    {
                        Log.Debug("Notifying UDP parent");
                        // Exceptions from handlers are logged and swallowed, so one failing
                        // subscriber does not stop the receive loop.
                        _parent.OnNewUdpPacketReceived(packet);
                    }
                    catch (Exception ex)
                    {
                        //if this throws, we want to surface the exception and continue
                        Log.Error(ex);
                    }
                    // Posted only after the handlers return. Handlers for one socket therefore run
                    // one at a time, and a slow handler delays the next datagram on that adapter.
                    ReceiveNext();
                }
                catch (SocketException se)
                {
                    // Any other fault closes this socket and removes it from the parent, while the
                    // parent's other adapter sockets keep running.
                    if (!se.Message.Contains("WSACancelBlockingCall"))
                    {
                        Log.Error(se);
                    }
                    else
                    {
                        Log.Info("UdpClient closed, ending worker thread");
                    }
                    //Always close a socket on these events
                    Close();
                }
                catch (Exception e2)
                {
                    Log.Error("Unexpected error: " + e2);
                    Close();
                }
            }
        }


    }
}
