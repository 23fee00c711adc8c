namespace Obtarel.Connections.Ports
{
    /// <summary>
    /// Port COnfiguration.
    /// </summary>
    /// <threadsafety instance="true" static="static"/>
    public interface IPortConfiguration
    {
        /// <summary>
        ///  Gets the BaudRate.
        /// </summary>
        int BaudRate { get; }

        /// <summary>
        /// Gets the Port Name.
        /// </summary>
        string PortName { get; }
    }  
}
