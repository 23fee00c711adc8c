using Obtarel;
using Obtarel.Extensions;

namespace Obtarel.Connections.Ports
{
    /// <summary>
    /// Any port used for receiving or sending messages.
    /// </summary>
    public interface IPort
    {
        /// <summary>
        /// Gets type of port.
        /// </summary>
        PortType PortType { get;  }
        
        /// <summary>
        /// Gets the configuration for the port.
        /// </summary>
        IPortConfiguration Config { get; }
        
        /// <summary>
        /// Opens the port.
        /// </summary>
        void Open ();
        
        /// <summary>
        /// Closes the port.
        /// </summary>
        void Close();
        
        /// <summary>
        /// Gets a value indicating whether the port is open.
        /// </summary>
        bool IsOpen { get;  }

        /// <summary>
        /// Clears both the input and output buffers.
        /// </summary>
        void ClearBuffers (); 

        /// <summary>
        /// Reads the data.
        /// </summary>
        /// <returns>The data which was read.</returns>
        byte[] ReadData();

        /// <summary>
        /// Write the data.
        /// </summary>
        /// <param name="data">The data.</param>
        void WriteData (byte[] data);
	}
}
