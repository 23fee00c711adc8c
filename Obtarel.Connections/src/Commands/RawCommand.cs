using System.Collections.Generic;
using System.Text;

using Obtarel.Collections;
using Obtarel.Connections.Ports;

namespace Obtarel.Connections.Commands
{
    /// <summary>
    /// Sends data as provided.
    /// </summary>
    /// <threadsafety instance="true" static="false"/>
    public class RawCommand : IPortCommand
    {
        /// <summary>
        /// The data that the command represents.
        /// </summary>
        public byte[] Data { get { return _data; } }

        /// <summary>
        /// Initializes a new instance of the <see cref="RawCommand"/> class.
        /// </summary>
        /// <param name="data">The data of the command (will not be copied)</param>
        /// <param name="commandOptions">options for the command.</param>
        public RawCommand(byte[] data, params IPortCommandOption[] commandOptions)
        {
            // The array is kept by reference, so changing it after construction changes what gets
            // sent.
            _data = data;
            // The params array is never null when called normally, so an empty set of options
            // allows wrapping.
            _options = commandOptions;
        }
        private readonly byte[] _data;
        private readonly IPortCommandOption[] _options;
        /// <summary>
        /// Gets the <see cref="Data"/> property.
        /// </summary>
        public byte[] GetBytes(IPort port)
        {
            // This returns the same array the caller passed, not a copy.
            return _data;
        }

        public IEnumerable<IPortCommandOption> Options
        {
            get { return _options;  }
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append("RawCommand [");
            sb.Append(_data.AsIndexable().ToAsciiSanitizedString());
            sb.Append("]");
            return sb.ToString();
        }
    }
}
