using System;

namespace Obtarel.Connections.Commands
{
    /// <summary>
    /// The pieces of a command that are counted in its length information.
    /// </summary>
    [Flags]
    public enum LengthIncludes
    {
        /// <summary>
        /// Only the data is counted.
        /// </summary>
        Data = 0,
        /// <summary>
        /// The cookie is counted.
        /// </summary>
        Cookie = 1,
        /// <summary>
        /// The length field itself is counted.
        /// </summary>
        Length = 2,
        /// <summary>
        /// The CRC is counted.
        /// </summary>
        Crc = 4,
        /// <summary>
        /// Cookie, length and CRC are counted.
        /// </summary>
        All = 7,
        /// <summary>
        /// The supplied length counts the data and the CRC.
        /// </summary>
        LengthSupplied = Crc
    }
}
