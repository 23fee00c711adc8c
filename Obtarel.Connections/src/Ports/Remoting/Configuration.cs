/*
 * Holds the settings for a port reached through .NET Remoting, where one TCP port number, 4242 by
 * default, is the only setting.
 */
using System;

namespace Obtarel.Connections.Ports.Remoting
{
    [Serializable]
    public class Configuration : IConfiguration, IPortConfiguration
    {
        private int _portNumber = 4242;

        public int PortNumber
        {
            get { return _portNumber; }
            set { _portNumber = value; }
        }

        /// <summary>
        /// Always targets localhost, and the port number is the only variable part of the URL.
        /// </summary>
        public string RemotingUrl => string.Format("tcp://localhost:{0}/IPQSimulatedHandshake", _portNumber);

        #region Serial Port Impl : Bauds

        public int BaudRate => 0;

        #endregion

        #region Serial Port Impl : PortName

        public string PortName => _portNumber.ToString();

        #endregion
    }
}
