/*
 * Listens for UDP broadcasts on one port on all interfaces. A dedicated worker thread blocks in
 * Receive and raises NewUdpPacketReceived for each non-empty datagram. One instance per port is
 * shared through GetInstance and removed from the registry when disposed. The Connected setter
 * raises Started and Stopped on each change, so opening, closing and the worker's exit all report
 * through it. Closing the socket is what unblocks Receive and ends the worker. Static helpers list
 * the active IPv4 local addresses that UdpServerListener uses to pick adapters.
 */
using log4net;
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace Obtarel.Connections.Ports.UdpBroadcast
{
    public class UdpBroadcastListener : IDisposable
    {
        #region Factory instance implementation

        private static readonly ILog Log = LogManager.GetLogger(typeof(UdpBroadcastListener));

        private static readonly object _managersLock = new object();
        /// <summary>
        /// Keyed by port only and guarded by _managersLock; listener_Disposed removes the entries.
        /// </summary>
        private static Dictionary<int, UdpBroadcastListener> _managers = new Dictionary<int, UdpBroadcastListener>();

        /// <summary>
        /// Returns the shared instance for this port, creating and registering one if needed. The
        /// instance does not listen until Open is called.
        /// </summary>
        public static UdpBroadcastListener GetInstance(int port)
        {
            lock (_managersLock)
            {
                return _managers.GetOrCreate(port, () =>
                {
                    return CreateAndAttach(port);
                });
            }
        }

        private static UdpBroadcastListener CreateAndAttach(int port)
        {
            var result = new UdpBroadcastListener(port);
            Attach(result);
            return result;
        }

        private static void Attach(UdpBroadcastListener listener)
        {
            listener.Disposed += new EventHandler(listener_Disposed);
        }

        private static void Detach(UdpBroadcastListener listener)
        {
            listener.Disposed -= listener_Disposed;
        }

        private static void listener_Disposed(object sender, EventArgs e)
        {
            lock (_managersLock)
            {
                var listener = sender as UdpBroadcastListener;
                // The entry is found by listener, so only this listener's own entry is removed.
                foreach (var pair in _managers)
                {
                    if (pair.Value == listener)
                    {
                        _managers.Remove(pair.Key);
                        break;
                    }
                }
                Detach(listener);
            }
        }

        #endregion

        #region Private members

        private readonly object _lock = new object();
        private bool _connected;
        private int _port;
        private UdpClient _udpClient;
        private Thread _workerThread;
        /// <summary>
        /// Read by the worker loop and written by closing code on other threads; the worker's
        /// finally block resets it.
        /// </summary>
        private bool _stopRequest;
        private bool _disposed;

        private string _id;
        #endregion
        #region Constructor

        private UdpBroadcastListener(int port)
        {
            _port = port;
        }
        #endregion

        #region Properties

        /// <summary>
        /// The setter raises Started on a change to true and Stopped on a change to false. Setting
        /// the same value raises nothing.
        /// </summary>
        public bool Connected
        {
            get
            {
                return _connected;
            }
            set
            {
                if (_connected == value)
                    return;
                _connected = value;
                if (_connected)
                {
                    OnListenerStarted();
                }
                else
                {
                    OnListenerStopped();
                }
            }
        }

        public virtual int PortNumber
        {
            get
            {
                return _port;
            }
            // Changing the port while connected rebuilds the socket on the new port. While closed,
            // the new port only takes effect at the next Open. The registry entry moves to the new
            // port.
            set
            {   //Ok to change port after Open() call.
                if (_port != value)
                {
                    lock (_managersLock)
                    {
                        UdpBroadcastListener registered;
                        if (_managers.TryGetValue(_port, out registered) && registered == this)
                        {
                            _managers.Remove(_port);
                            _managers[value] = this;
                        }
                    }
                    _port = value;
                    if (this.Connected)
                    {
                        CreateSocket();
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Start listening on the udp port.
        /// </summary>
        public virtual void Open()
        {
            if (_connected)
                return;
            CreateSocket();
        }

        public virtual void Close()
        {
            lock (_lock)
            {
                Log.Info("Closing");
                if (_udpClient != null)
                {
                    CloseSocket(_udpClient);
                    _udpClient = null;
                }
            }
        }

        private void CreateSocket()
        {
            lock (_lock)
            {
                if (_udpClient != null)
                {
                    CloseSocket(_udpClient);
                }

                // Binding by port alone listens on every local interface. EnableBroadcast allows
                // sending to broadcast addresses.
                _udpClient = new UdpClient(_port);
                _udpClient.EnableBroadcast = true;
                _udpClient.DontFragment = true;
                StartListening(_udpClient);
            }
        }

        private void StartListening(UdpClient client)
        {
            lock (_lock)
            {
                if (_workerThread != null && _workerThread.IsAlive)
                {
                    _stopRequest = true;
                    CloseSocket(client);
                }

                // Raises Started, if the flag was false, before the worker thread exists.
                Connected = true;

                // Start looping on a new thread.
                _workerThread = ThreadManager.CreateAndStart(StartWorkerLoop, "UdpListener worker loop");
            }
        }

        /// <summary>
        /// Runs on the worker thread until a stop is requested, Connected turns false or the socket
        /// is closed.
        /// </summary>
        private void StartWorkerLoop()
        {
            try
            {
                while (!_stopRequest && Connected)
                {
                    // Receive overwrites this with the sender's address and port.
                    var anyone = new IPEndPoint(IPAddress.Any, _port);

                    // Closing the socket makes Receive throw, which is how the loop normally ends.
                    byte[] udpData = _udpClient.Receive(ref anyone); // blocks here

                    if (udpData.Length == 0)
                        continue;

                    // The local address is IPAddress.Any because the socket is bound to all
                    // interfaces.
                    var endpoint = new UdpEndpoint(
                        anyone.Address, anyone.Port,
                        IPAddress.Any, _port);
                    var packet = new UdpPacket(endpoint, udpData);
                    Log.Debug("Udp packet received: ", packet.ToString());

                    OnNewUdpPacketReceived(packet);
                }
            }
            catch (SocketException se)
            {
                // The cancelled call (Interrupted; Mono words it differently) is the expected
                // result of closing the socket. Any other socket error is logged and rethrown on
                // the worker thread.
                if (!se.Message.Contains("WSACancelBlockingCall") && se.SocketErrorCode != SocketError.Interrupted)
                {
                    Log.Error(se);
                    throw;
                }
                else
                {
                    Log.Info("UdpClient closed");
                }
            }
            catch (Exception e)
            {
                Log.Error("Unexpected error: " + e);
                throw;
            }
            finally
            {
                // Runs on every exit, so Connected turns false and Stopped is raised from the
                // worker thread.
                _stopRequest = false;
                Connected = false;
            }
        }

        private void CloseSocket(UdpClient client)
        {
            if (client == null)
                return;
            Log.Info("Closing port ", ToString());

            _stopRequest = true;
            client.Close();
            // Waits up to 30 seconds for the worker to leave Receive after the close.
            _workerThread.Join(30000);
            if (_workerThread.IsAlive)
            {
                Log.Error("Worker thread still alive after joining");
                _workerThread.Abort();
                _stopRequest = false;
            }
            // Raises Stopped here if the worker's finally block has not already done so.
            Connected = false;
            
            Log.Info("Done");
        }

        public event Action<UdpBroadcastListener> Started;
        protected virtual void OnListenerStarted()
        {
            Started?.Invoke(this);
        }

        public event Action<UdpBroadcastListener> Stopped;
        protected virtual void OnListenerStopped()
        {
            Stopped?.Invoke(this);
        }

        /// <summary>
        /// Called when a new udp is received on the udp broadcast port.
        /// </summary>
        public event Action<UdpBroadcastListener, UdpPacket> NewUdpPacketReceived;
        /// <summary>
        /// Called every time we receive a new UDP packet on our port
        /// </summary>
        protected virtual void OnNewUdpPacketReceived(UdpPacket p)
        {
            Log.Debug("Received packet: ", p);
            NewUdpPacketReceived?.Invoke(this, p);
        }
        #region IDisposable implementation

        ~UdpBroadcastListener()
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

                // Disposed leads listener_Disposed to remove this port from the registry.
                OnDisposed();
            }
        }

        protected virtual void OnDisposed()
        {
            Disposed?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler Disposed;
        #endregion

        /// <summary>
        /// Gets a formatted string containing infos about the UdpBroadcastListener.
        /// </summary>
        public override string ToString()
        {
            if (_id == null)
            {
                lock (_lock)
                {
                    if (_id == null)
                    {
                        // Built once per instance and cached; CloseSocket puts it in its log line.
                        _id = "UdpBroadcastListener[Port={0},ID={1}]".FormatWith(_port, Guid.NewGuid().ToString().Substring(0, 4));
                    }
                }
            }
            return _id;
        }

        #region Static Helpers

        /// <summary>
        /// Only interfaces whose operational status is Up are listed, and the loopback interface,
        /// which Mono on Linux reports as Unknown.
        /// </summary>
        public static IIndexable<NetworkInterface> GetActiveNetworkInterfaces()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(i => i.OperationalStatus == OperationalStatus.Up || i.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                .ToArray()
                .AsIndexable();
        }

        /// <summary>
        /// Returns the distinct IPv4 unicast addresses of active interfaces, including loopback
        /// when its interface is up. IPv6 addresses are left out.
        /// </summary>
        public static IIndexable<IPAddress> GetLocalAddresses()
        {
            return GetActiveNetworkInterfaces()
                .Select(i => i.GetIPProperties())
                .SelectMany(i => i.UnicastAddresses)
                .Select(i => i.Address)
                .Where(i => i.AddressFamily == AddressFamily.InterNetwork)
                .Distinct()
                .ToArray()
                .AsIndexable();
        }
        #endregion
    }
}
