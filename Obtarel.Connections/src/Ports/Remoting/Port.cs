/*
 * Exposes a remote object, reached through .NET Remoting over a TCP client channel, as a port that
 * reads and writes byte buffers. A nested client builds the proxy from the configuration's URL on
 * first use and caches it, and Open, ClearBuffers, ReadData and WriteData all go through that
 * cached proxy. Failures during creation, Open or ReadData drop the proxy and unregister the
 * channel, so the next access builds it anew. Open and Close set the open flag that IsOpen
 * reports.
 */
using log4net;
using System;

namespace Obtarel.Connections.Ports.Remoting
{
    public class Port : IPort
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(Port));
        private readonly Configuration _config;

        /// <summary>
        /// Owns the cached proxy; a null cache means the next GetInstance call tries to connect
        /// again.
        /// </summary>
        private class RemotingClient
        {
            private readonly Configuration _config;
            private ObtarelLcdRemoting.IPQSimulatedHandshake _instance;

            public RemotingClient(Configuration config)
            {
                _config = config;
            }

            public bool IsClientAvailable => GetInstance() != null;

            public ObtarelLcdRemoting.IPQSimulatedHandshake GetInstance()
            {
                if (_instance == null)
                {
                    _instance = CreateInstance();
                }
                return _instance;
            }

            /// <summary>
            /// Registers the TCP client channel only when none with its name exists, since
            /// registering a name twice throws, then asks Activator for a proxy at the configured
            /// URL. On any exception it logs, tears down via Stop and returns null, leaving the
            /// cache empty.
            /// </summary>
            private ObtarelLcdRemoting.IPQSimulatedHandshake CreateInstance()
            {
                try
                {
                    System.Runtime.Remoting.Channels.IChannel channel =
                        new System.Runtime.Remoting.Channels.Tcp.TcpClientChannel();
                    if (
                        System.Runtime.Remoting.Channels.ChannelServices.GetChannel(channel.ChannelName) ==
                        null)
                        System.Runtime.Remoting.Channels.ChannelServices.RegisterChannel(channel, false);
                    var remoting =
                        (ObtarelLcdRemoting.IPQSimulatedHandshake)
                            Activator.GetObject(typeof (ObtarelLcdRemoting.IPQSimulatedHandshake), _config.RemotingUrl);
                    return remoting;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    Stop();
                    return null;
                }
            }

            /// <summary>
            /// Unregisters the channel named "tcp" if present, ignoring any error, and always
            /// clears the cached proxy.
            /// </summary>
            public void Stop()
            {
                try
                {
                    System.Runtime.Remoting.Channels.IChannel channel =
                        System.Runtime.Remoting.Channels.ChannelServices.GetChannel("tcp");
                    if (channel != null)
                        System.Runtime.Remoting.Channels.ChannelServices.UnregisterChannel(channel);
                }
                catch
                {
                }
                _instance = null;
            }
        }
        private RemotingClient _remotingClient;

        public IConfiguration Config => _config;

        IPortConfiguration IPort.Config => _config;

        private readonly object _lock = new object();
        /// <summary>
        /// Volatile so IsOpen, which reads it without the lock, sees the latest value.
        /// </summary>
        private volatile bool _open;

        public Port(Configuration config)
        {
            _config = config;
            _remotingClient = new RemotingClient(_config);
        }

        public bool IsRemotingClientAvailable => _remotingClient.IsClientAvailable;

        public PortType PortType => PortType.Remoting;

        public void Open()
        {
            lock (_lock)
            {
                // Availability only means a proxy was built; ClearBuffers below is the first real
                // call to the remote side, and if it fails the port is marked closed and the proxy
                // discarded.
                _open = _remotingClient.IsClientAvailable;
                if (_open)
                {
                    try
                    {
                        _remotingClient.GetInstance().ClearBuffers();
                        return;
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex);
                        _open = false;
                        _remotingClient.Stop();
                        return;
                    }
                }
                Log.Warn("No clients available for remoting");
            }
        }

        public void Close()
        {
            try
            {
                _remotingClient.Stop();
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            _open = false;
        }


        public bool IsOpen => _open;

        public void ClearBuffers()
        {
            _remotingClient.GetInstance().ClearBuffers();
        }

        public byte[] ReadData()
        {
            try
            {
                var simulationData = _remotingClient.GetInstance().ReadBuffer();
                // A null result or a null buffer both yield PortHelper.EmptyBuffer, so callers
                // never get null; a failing call closes the port and also returns the empty
                // buffer.
                return simulationData?.Buffer ?? PortHelper.EmptyBuffer;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                Close();
                return PortHelper.EmptyBuffer;
            }
        }

        public void WriteData(byte[] data)
        {
            // As with ClearBuffers, a failure of the remote call reaches the caller and the port
            // stays marked open.
            _remotingClient.GetInstance().ExecuteCommand(data);
        }

        public static string[] GetProcessNames()
        {
            return new string[] { "OBTARELSimulator" };
        }

        public override string ToString()
        {
            return "Remoting (simulator)";
        }
    }
}
