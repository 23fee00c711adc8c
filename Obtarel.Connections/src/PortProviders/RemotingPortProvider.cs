/*
 * Supplies the remoting port once a remoting client is present, relying on the base class to call
 * GetAvailablePort repeatedly until it returns a port that is open.
 */
using Obtarel.Connections.Ports;
using Obtarel.Connections.Ports.Remoting;

namespace Obtarel.Connections.PortProviders
{
    public class RemotingPortProvider : PollUntilAvailablePortProvider
    {
        private readonly Port _remotingPort = new Port(new Configuration());

        public RemotingPortProvider() : base(false) { }

        /// <summary>
        /// Reuses one _remotingPort across attempts. It returns null when the client is absent,
        /// when Open throws, or when the port still isn't open.
        /// </summary>
        protected override IPort GetAvailablePort()
        {
            if (_remotingPort.IsRemotingClientAvailable == false)
                return null;

            try
            {
                _remotingPort.Open();
            }
            catch
            {
                return null;
            }

            return
                _remotingPort.IsOpen
                    ? _remotingPort 
                    : null;
        }
    }
}
