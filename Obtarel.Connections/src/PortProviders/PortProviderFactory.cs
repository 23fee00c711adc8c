/*
 * Builds port providers from a port type and a name string, and keeps a registry of live
 * server-style providers per (type, name) so a repeated request can find and dispose earlier ones.
 * Every public overload funnels into GetPortProvider(PortType, string, string). That method checks
 * the shared registry, then asks CreateNewPortProviderInstance for the concrete provider. Tracked
 * providers carry an InstantiationInfo recording where, when and on which thread they were
 * created. They leave the registry through a handler on their Disposed event.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using Obtarel.Collections;
using Obtarel.Connections.Ports;
using Obtarel.Connections.Ports.Mock;
using Obtarel.Connections.Ports.Remoting;
using Obtarel.Connections.Ports.TcpClient;
using Obtarel.Connections.Ports.TcpServer;
using Obtarel.Connections.Ports.UdpBroadcast;
using Obtarel.Connections.Ports.UdpServer;
using Obtarel.Extensions;
using log4net;

namespace Obtarel.Connections.PortProviders
{
    public static class PortProviderFactory
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(PortProviderFactory));
        /// <summary>
        /// Passed to GetOrAddSafe alongside _providers; no other code in this class locks on it.
        /// </summary>
        private static readonly object _dictLock = new object();
        /// <summary>
        /// Keyed by port type plus port name, e.g. (TcpServer, "5000"). A key's list is created on
        /// its first request and stays in the dictionary even after it empties. Entries are only
        /// ever added for the types IsServerPort accepts.
        /// </summary>
        private static readonly ConcurrentDictionary<Tuple<PortType, string>, SyncList<InstantiationInfo>> _providers = new ConcurrentDictionary<Tuple<PortType, string>, SyncList<InstantiationInfo>>();

        public static IPortProvider GetPortProvider(ConnectionSettings settings)
        {
            return GetPortProvider(settings.PortType, 
                                   settings.PortName, 
                                   settings.BaudRate);
        }

        /// <summary>
        /// The number becomes the port name through ToString, so 5000 here and "5000" in the string
        /// overload share one registry key.
        /// </summary>
        public static IPortProvider GetPortProvider(PortType port, int portNumber)
        {
            return GetPortProvider(port, portNumber.ToString(), null); // baud rate is ignored
        }

        //Port isn't deemed as a server port unless specified
        private static bool IsServerPort(PortType porttype)
        {
            // Only these three types are recorded in _providers by GetPortProvider; every other
            // type is created without being tracked.
            switch (porttype)
            {
                case PortType.TcpServer:
                case PortType.UdpServer:
                case PortType.Mock:
                    return true;
                default:
                    return false;
            }
        }

        public static IPortProvider GetPortProvider(PortType port, string portName, string baudRate = null)
        {
            var key = Tuple.Create(port, portName);
            var list = _providers.GetOrAddSafe(_dictLock, key, () => new SyncList<InstantiationInfo>());
            // Only server types are ever added, and UdpServer is excluded here, so in practice
            // only TcpServer and Mock requests dispose earlier instances. Several UdpServer
            // providers may coexist for one name.
            if (port != PortType.UdpServer && port != PortType.UdpClient && list.Count > 0)
            {
                Log.Error("WARNING! Existing port provider(s) of this type ({0}/{1}) has not been explicitly disposed!".FormatWith(port, portName));
                foreach (var inst in list)
                {
                    Log.Warn(" * " + inst + Environment.NewLine + "Instantiation stack trace: " + Environment.NewLine + inst.InstantiationStackTrace);
                    Log.Warn(" - this provider will now be automatically disposed!");
                    // Earlier instances are disposed before the replacement is created below.
                    inst.Provider.Dispose();
                }
                Log.Warn("Make sure that all port providers are disposed - otherwise they can continue polling ports in the background!");
            }

            var provider = CreateNewPortProviderInstance(port, portName, baudRate);
            if (IsServerPort(port))  //Check for a server port
            {
                var instInfo = new InstantiationInfo(provider);
                // The handler captures this exact InstantiationInfo, so disposing the provider
                // removes only its own entry from the key's list.
                provider.Disposed += (s, e) => list.Remove(instInfo);
                list.Add(instInfo);
            }
            return provider;
        }

        private static IPortProvider CreateNewPortProviderInstance(PortType port, string portName, string baudRate)
        {
            // TcpServer and UdpBroadcast read portName as a decimal port number; Convert.ToInt32
            // throws FormatException on text such as "COM3". UdpServer, UdpClient and TcpClient
            // split it with ParseIpAndPort and then IPAddress.Parse, which throws on a malformed
            // address.
            switch (port)
            {
                case PortType.Serial:
                    // The predicate accepts only a port whose name equals portName exactly;
                    // baudRate passes through unchanged and may be null.
                    return new SerialPortProvider(s => s == portName, baudRate);
                case PortType.Ftdi:
                    return new FtdiPortProvider(s => s == portName, baudRate);
                case PortType.Mock:
                    // Every Mock request wraps the same Port.Instance, so all Mock providers share
                    // one port.
                    return new ImmediatePortProvider(Ports.Mock.Port.Instance);
                case PortType.Remoting:
                    return new RemotingPortProvider();
                case PortType.TcpServer:
                    return new TcpServerPortProvider(TcpListener.GetInstance(Convert.ToInt32(portName)));
                case PortType.UdpBroadcast:
                    return new ImmediatePortProvider(new Ports.UdpBroadcast.Port(System.Net.IPAddress.Broadcast, Convert.ToInt32(portName)));
                case PortType.UdpServer:
                    Ports.TcpClient.Configuration udpServerConfig = Ports.TcpClient.Configuration.ParseIpAndPort(portName);
                    return new UdpServerPortProvider(udpServerConfig.IpPort, System.Net.IPAddress.Parse(udpServerConfig.IpAddress));
                case PortType.UdpClient:
                    Ports.TcpClient.Configuration udpClientConfig = Ports.TcpClient.Configuration.ParseIpAndPort(portName);
                    return new UdpClientPortProvider(System.Net.IPAddress.Parse(udpClientConfig.IpAddress), udpClientConfig.IpPort);
                case PortType.TcpClient:
                    Ports.TcpClient.Configuration tcpClientConfig = Ports.TcpClient.Configuration.ParseIpAndPort(portName);
                    // Passes true for shouldRestartPollingOnClose.
                    return new TcpClientPortProvider(System.Net.IPAddress.Parse(tcpClientConfig.IpAddress), tcpClientConfig.IpPort, true);
                default:
                    // Any PortType value without a case above fails here.
                    throw new NotImplementedException("Port {0} not yet implemented".FormatWith(port));
            }
        }

        /// <summary>
        /// Records where, when and on which thread a tracked provider was created. GetPortProvider
        /// logs this when it finds an undisposed predecessor.
        /// </summary>
        public class InstantiationInfo
        {
            private readonly IPortProvider _portProvider;
            private readonly string _instantiationStackTrace;
            private readonly DateTime _timeInstantiated;
            private readonly string _threadNo;

            public IPortProvider Provider { get { return _portProvider; } }
            public string InstantiationStackTrace { get { return _instantiationStackTrace; } }
            public DateTime TimeInstantiatedUTC { get { return _timeInstantiated; } }
            public string ThreadNo { get { return _threadNo; } }

            public InstantiationInfo(IPortProvider provider)
            {
                _portProvider = provider;
                // Skipping one frame leaves this constructor out, so the trace starts at its
                // caller. The true argument asks for file and line details where symbols allow.
                _instantiationStackTrace = new StackTrace(1, true).ToString();
                _timeInstantiated = TimeProvider.UtcNow;
                // Produces "[id][name]", e.g. "[7][Worker]"; the thread name goes through Coalesce
                // because unnamed threads have a null Name.
                _threadNo = "[{0}][{1}]".FormatWith(Thread.CurrentThread.ManagedThreadId, Thread.CurrentThread.Name.Coalesce());
            }

            public override string ToString()
            {
                // Reports the provider, its IsActive flag as Active or Inactive, and the UTC
                // creation time with five fractional-second digits.
                return "{0}, state: {1}, instantiated at {2:yyyy-MM-dd HH:mm:ss.fffff} UTC in thread {3}".FormatWith(
                    _portProvider,
                    _portProvider.IsActive ? "Active" : "Inactive",
                    _timeInstantiated,
                    _threadNo);
            }
        }
    }
}
