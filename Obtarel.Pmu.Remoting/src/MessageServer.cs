/*
 * Listens on a TCP port and serves one client at a time. Each connection accepted by the port
 * provider replaces the previous one as the PortProxy's parent, so the MessageDispatcher keeps a
 * single endpoint across clients. OnNewPortAvailable retargets the proxy, closes and detaches the
 * old port, attaches the new one, then dispatches a MessageServerInfoDTO with version and info
 * text. PortClosed from the current port clears it, and _swapLock, taken with a 30000 timeout,
 * serializes these swaps. Listening starts in the constructor; Dispose stops the dispatcher, the
 * listener and the current port in that order.
 */
using System;
using System.Linq;
using log4net;
using Obtarel.Connections.Ports;
using Obtarel.Connections.Ports.TcpServer;
using Obtarel.Connections.PortProviders;
using Obtarel.Pmu.Remoting.Dispatch;
using Obtarel.Pmu.Remoting.DTOs;
using Obtarel.Threading;

namespace Obtarel.Pmu.Remoting
{
    public class MessageServer : IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(MessageServer));

        private readonly string _serverName;
        private readonly int _portNo;

        private readonly TimedLock _swapLock = new TimedLock(typeof(MessageServer));
        private volatile INotifyPort _currentPort;
        private readonly PortProxy _portProxy;
        private readonly IPortProvider _serverPortProvider;
        private readonly MessageDispatcher _dispatcher;

        private volatile bool _disposed = false;

        public MessageServer(string name, int port)
        {
            name.ThrowIfNull(nameof(name));

            _serverName = name;
            _portNo = port;
            _currentPort = null;

            _portProxy = new PortProxy(_currentPort, PortProxy.ProxyOptions.RxFifoOutput | PortProxy.ProxyOptions.TxFifoInput | PortProxy.ProxyOptions.AutomaticReConnect);
            // The provider is started at the end of the constructor, after the handler and
            // dispatcher exist, so an early client finds both ready.
            _serverPortProvider = PortProviderFactory.GetPortProvider(PortType.TcpServer, port);
            _serverPortProvider.NewPortAvailable += new Action<IPortProvider, INotifyPort>(OnNewPortAvailable);
            _dispatcher = new MessageDispatcher(_portProxy);

            _serverPortProvider.Start();

            Log.Info("MessageServer started on port ", port.ToString());

        }

        public MessageDispatcher Dispatcher => _dispatcher;

        private void Attach(INotifyPort port)
        {
            if (port == null)
                return;

            Log.Info("Attaching..");
            port.PortClosed += new PortClosedEventHandler(port_PortClosed);
        }

        private void Detach(INotifyPort port)
        {
            if (port == null)
                return;

            Log.Info("Detaching..");
            port.PortClosed -= new PortClosedEventHandler(port_PortClosed);
        }

        private void port_PortClosed(IPort sender, EventArgs args)
        {
            using (_swapLock.Acquire(30000, Log))
            {
                Log.Info("Client ", sender.Coalesce(c => c.ToString()), " disconnected from ", _serverName, ":", _portNo.ToString());
                // Closes from ports that were already replaced are ignored, so a stale client's
                // disconnect cannot clear the newer current port.
                if (sender == _currentPort)
                {
                    Detach(sender as INotifyPort);
                    RemoveCurrentPort();
                }
            }
        }

        /// <summary>
        /// Closes, detaches and forgets the current port, and nulls the proxy's parent only while
        /// it still points at that port. Exceptions are logged, not thrown.
        /// </summary>
        private void RemoveCurrentPort()
        {
            try
            {
                Log.Info("Clearing current port instance...");
                using (_swapLock.Acquire(30000, Log))
                {
                    var port = _currentPort;
                    if (port != null)
                    {
                        if (port.IsOpen)
                            port.Close();
                        Detach(_currentPort);
                        _currentPort = null;
                    }
                    // When OnNewPortAvailable has already pointed the proxy at the new port, port
                    // differs from ParentPort and the new parent is kept.
                    if (port == _portProxy.ParentPort)
                    {
                        _portProxy.ParentPort = null;
                    }
                }
            }
            catch(Exception ex)
            {
                Log.Error( ex);
            }
        }

        private void OnNewPortAvailable(IPortProvider parent, INotifyPort newPort)
        {

            using (_swapLock.Acquire(30000, Log))
            {
                // A repeated notice for the port already in use is ignored.
                if (newPort == null || _currentPort == newPort)
                    return;

                Log.Info("New client connected to ", _serverName, ":", _portNo.ToString());

                Log.Info("Swapping proxy impl");
                // Order matters here. The proxy is retargeted before RemoveCurrentPort, whose
                // ParentPort check then leaves the new port in place, and _currentPort is set only
                // after the old port has been closed.
                _portProxy.ParentPort = newPort;

                RemoveCurrentPort();

                _currentPort = newPort;
                Attach(_currentPort);
                
            }

            // Sent outside the lock, through the proxy that now points at the new client.
            _dispatcher.Dispatch(new MessageServerInfoDTO()
            {
                Version = SvnInfo.FullVersion,
                Info = "ALVEDEX-PDC",
            });
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
        }

        void Dispose(bool disposing)
        {
            // A second call finds _disposed set and does nothing.
            if (_disposed) return;
            _disposed = true;

            _dispatcher.Stop();
            _serverPortProvider.Stop();
            RemoveCurrentPort();
        }

        #endregion
    }
}
