/*
 * Gives one shared, reference-counted listener per IP address and port number, built on the
 * UdpServerListener for that port. Open and Close count users: the first Open registers for
 * packets from the address and for the server's Disposed event, and the last Close unregisters
 * both. Packets are forwarded as NewUdpPacketReceived only while the listener is open, whereas
 * Send goes straight to the server in any state.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Log4NetExt = Obtarel.Log4NetExt;
using log4net;
using Obtarel.Connections.Ports.UdpBroadcast;
using Obtarel.Extensions;

namespace Obtarel.Connections.Ports.UdpServer
{
    class UdpClientListener: IUdpListener
    {
        private readonly UdpServerListener _udpServer;
        private volatile bool _isOpen;
        private int _openCount;
        private readonly object _openLock = new object();

        private static readonly object _managersLock = new object();

        /// <summary>
        /// Keyed by address and port and used only under _managersLock in GetInstance; an instance
        /// built directly with the constructor is not in it.
        /// </summary>
        private static Dictionary<Tuple<IPAddress, Int32>, UdpClientListener> _managers =
            new Dictionary<Tuple<IPAddress, Int32>, UdpClientListener>();

        public static UdpClientListener GetInstance(IPAddress iPAddress, Int32 port)
        {
            lock (_managersLock)
            {
                return _managers.GetOrCreate(Tuple.Create(iPAddress, port), ()=>new UdpClientListener(iPAddress, port));
            }
        }

        private readonly IPAddress _ipAddress;
        private readonly int _portNo;
        private static readonly ILog Log = LogManager.GetLogger(typeof(UdpClientListener));

        /// <summary>
        /// Only looks up the shared server; nothing is registered until Open.
        /// </summary>
        public UdpClientListener(IPAddress ip, Int32 portNo)
        {
            _udpServer = UdpServerListener.GetInstance(portNo, ip);
            _ipAddress = ip;
            _portNo = portNo;
        }

        private void Attach()
        {
            _udpServer.Disposed += UdpServer_Disposed;
            _udpServer.RegisterListener(_ipAddress, UdpServer_NewUdpPacketReceived);
        }


        private void Detach()
        {
            _udpServer.Disposed -= UdpServer_Disposed;
            _udpServer.UnregisterListener(_ipAddress, UdpServer_NewUdpPacketReceived);
        }

        private void UdpServer_NewUdpPacketReceived(UdpServerListener udpListener, UdpPacket packet)
        {
            // Drops packets that arrive while no user has the listener open.
            if (!_isOpen)
                return;
            OnNewUdpPacketReceived(packet);
        }

        public event Action<IUdpListener, UdpPacket> NewUdpPacketReceived;

        protected virtual void OnNewUdpPacketReceived(UdpPacket p)
        {
            Log4NetExt.Debug(Log, "Received packet: ", p);
            NewUdpPacketReceived?.Invoke(this, p);
        }

        private void UdpServer_Disposed(object sender, EventArgs e)
        {
            lock (_openLock)
            {
                // Caps the count at one so the following Close unregisters in one step, however
                // many users had opened it: three opens give 1, then 0 and Detach. Close takes
                // _openLock again, which Monitor allows on the same thread.
                _openCount = Math.Min(_openCount, 1);
                Close();
            }
        }
        
        public void Open()
        {
            lock (_openLock)
            {
                if (_openCount++ != 0)
                    return;
                _isOpen = true;
                // Only the first Open registers; later Opens share the same registration.
                Attach();
            }
        }

        public void Close()
        {
            lock (_openLock)
            {
                // Extra Close calls are ignored, so the count never goes negative.
                if (_openCount == 0)
                    return;
                if (--_openCount != 0)
                    return;
                _isOpen = false;
                Detach();
            }
        }

        public bool Connected
        {
            get { return _isOpen; }
        }

        public int PortNumber { get { return _portNo; } }

        public void Send(IPAddress ip, Int32 port, byte[] data)
        {
            _udpServer.Send(ip, port, data);
        }

        /// <summary>
        /// Releases one open reference, not all of them.
        /// </summary>
        public void Dispose()
        {
            Close();
        }
    }
}
