/*
 * Holds the settings of a TCP client port: address, port number and open timeout. It can also
 * build them from an ip:port text. Unlike the serial and remoting configurations, it implements
 * only IPortConfiguration.
 */
using System;

namespace Obtarel.Connections.Ports.TcpClient
{
    [Serializable]
    public class Configuration : IPortConfiguration
    {
        #region Network Properties

        private string _ipAddress = "127.0.0.1";

        public string IpAddress
        {
            get { return _ipAddress; }
            set { _ipAddress = value; }
        }

        private int _ipPort = 8000;

        public int IpPort
        {
            get { return _ipPort; }
            set { _ipPort = value; }
        }

        #endregion

        #region Serial Port Impl : Bauds

        public int BaudRate => 0;

        #endregion

        #region Serial Port Impl : PortName

        /// <summary>
        /// Joins address and port with a colon, the same form ParseIpAndPort reads back.
        /// </summary>
        public string PortName => "{0}:{1}".FormatWith(_ipAddress, _ipPort);

        #endregion

        #region Serial Port Impl: Lifecycle (Open/Close)

        /// <summary>
        /// Timeout in milliseconds, 5000 by default.
        /// </summary>
        private int _openTimeoutMs = 5000;

        public int OpenTimeoutMs
        {
            get { return _openTimeoutMs; }
            set { _openTimeoutMs = value; }
        }

        #endregion

        internal static Configuration ParseIpAndPort(string portName)
        {
            if (portName.IsNullOrEmpty())
                throw new ArgumentException("portName (ip:port) invalid");

            // Splits at the first colon, so for "host:8000" the address is "host" and the port
            // 8000; text without a colon throws.
            var ipPortIndex = portName.IndexOf(":", System.StringComparison.Ordinal);
            if (ipPortIndex < 0 || ipPortIndex >= portName.Length)
                throw new ArgumentException("portName (ip:port) invalid");
            var port = portName.Substring(ipPortIndex + 1).ConvertTo<int>();
            // A null conversion result is rejected as an invalid port number.
            if(port == null)
                throw new ArgumentException("port number invalid");

            var ipPortConfig = new Configuration()
            {
                IpAddress = portName.Substring(0, ipPortIndex),
                IpPort = port.Value,
            };
            return ipPortConfig;
        }
    }
}
