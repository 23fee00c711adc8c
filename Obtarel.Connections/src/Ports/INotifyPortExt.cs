namespace Obtarel.Connections.Ports
{
    public static class INotifyPortExt
    {
        /// <summary>
        /// Retrieves the timeout for a port in ms
        /// </summary>
        public static int GetRecommendedTimeoutInMs(this IPort port)
        {
            switch (port.PortType)
            {
                case PortType.Mock:
                    return 3600*1000;
                case PortType.TcpServer:
                case PortType.TcpClient:
                    return 15000;
                default:
                    return 6000;
            }
        }

        /// <summary>
        /// Unwraps notifiers back to the polled port; see <see cref="PortNotifier.GetActualPort"/>.
        /// </summary>
        public static IPort GetActualPort(this INotifyPort port)
        {
            return PortNotifier.GetActualPort(port);
        }
    }
}
