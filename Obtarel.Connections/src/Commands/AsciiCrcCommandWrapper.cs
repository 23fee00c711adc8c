using System;
using Obtarel.Connections.Ports;
using Obtarel.Checksums;
using System.Globalization;

namespace Obtarel.Connections.Commands
{
    /// <summary>
    /// Wraps commands with an ASCII cookie and ASCII CRC suffix.
    /// </summary>
    /// <threadsafety instance="false" static="false"/>
    /// <threadsafety cref="WrappedCommand" instance="false" static="false"/>
    public class AsciiCrcCommandWrapper
    {
        private readonly string _cookie;
        private readonly byte[] _cookieBytes;
        /// <summary>
        /// This holds the characters added to the data length in the length field. The CRC and the
        /// length each count four because both are written as four ASCII hex digits.
        /// </summary>
        private readonly int _lengthInfoModifier;

        /// <summary>
        /// Initializes a new instance of the <see cref="AsciiCrcCommandWrapper"/> class.
        /// </summary>
        /// <param name="cookie">The cookie to use for the command. This will be converted using ASCII encoding.</param>
        /// <param name="lengthIncludes">The options for what pieces of the command to include in the length. </param>
        public AsciiCrcCommandWrapper(string cookie, LengthIncludes lengthIncludes)
        {
            this._cookie = cookie;
            this._cookieBytes = cookie.ToAsciiArray();
            this._lengthInfoModifier = 0;
            if ((lengthIncludes & LengthIncludes.Crc) > 0)
            {
                this._lengthInfoModifier += 4;
            }
            if ((lengthIncludes & LengthIncludes.Length) > 0)
            {
                this._lengthInfoModifier += 4;
            }
            if ((lengthIncludes & LengthIncludes.Cookie) > 0)
            {
                // This uses the string length of the cookie, which matches its byte count only
                // when each character maps to one ASCII byte.
                this._lengthInfoModifier += cookie.Length;
            }
        }

        /// <summary>
        /// Wraps command with a cookie and CRC suffix.
        /// </summary>
        /// <param name="innerCommand">The command to wrap</param>
        /// <param name="port">Port on which comamnd will be sent</param>
        /// <returns>data for a command wrapped with cookie and CRC.</returns>
        public byte[] GetWrappedData(IPortCommand innerCommand, IPort port)
        {
            return this.GetWrappedData(innerCommand.GetBytes(port));
        }

        /// <summary>
        /// Wraps command with a cookie and CRC suffix.
        /// </summary>
        /// <param name="innerData">The command bytes to wrap.</param>
        /// <returns>data for a command wrapped with cookie and CRC.</returns>
        public byte[] GetWrappedData(byte[] innerData)
        {
            var dataLength = innerData.Length;
            // For example, with the cookie "B1BA", data of 10 bytes and All, the length is 10 + 4
            // + 4 + 4 = 22, written as "0016".
            var length = dataLength + this._lengthInfoModifier;
            // The buffer size assumes the length and the CRC are each exactly four characters. A
            // length above 0xFFFF formats as five digits and no longer fits.
            var wrappedBytes = new byte[this._cookieBytes.Length + 4 + dataLength + 4];
            
            //Copy leading cookie
            var wrappedIndex = 0;
            for (int i = 0; i < this._cookieBytes.Length; wrappedIndex++, i++)
            {
                wrappedBytes[wrappedIndex] = this._cookieBytes[i];
            }

            //Copy command length
            byte[] lengthBytes = length.ToString("X4", CultureInfo.InvariantCulture).ToAsciiArray();
            for (int i = 0; i < lengthBytes.Length; wrappedIndex++, i++)
            {
                wrappedBytes[wrappedIndex] = lengthBytes[i];
            }

            //Copy Data
            Array.Copy(innerData, 0, wrappedBytes, wrappedIndex, dataLength);
            wrappedIndex += dataLength;

            //Append CRC
            var crcBytes = CrcCCITT.Calculate(wrappedBytes, 0, wrappedIndex).ToString("X4", CultureInfo.InvariantCulture).ToAsciiArray();
            for (int i = 0; i < crcBytes.Length; wrappedIndex++, i++)
            {
                wrappedBytes[wrappedIndex] = crcBytes[i];
            }

            return wrappedBytes;
        }

        /// <summary>
        /// Wraps the command object with an instance of <see cref="WrappedCommand"/>.
        /// </summary>
        /// <param name="cmd">The command to wrap.</param>
        /// <returns>A wrapped command.</returns>
        public IPortCommand WrapCommand(IPortCommand cmd)
        {
            return new WrappedCommand(this, cmd);
        }

        /// <summary>
        /// An <see cref="IPortCommand"/> which uses a <see cref="AsciiCrcCommandWrapper"/> to wrap another command.
        /// </summary>
        /// <threadsafety instance="false" static="false"/>
        public class WrappedCommand : IPortCommand
        {
            private readonly AsciiCrcCommandWrapper _wrapper;
            private readonly IPortCommand _innerCmd;

            /// <summary>
            /// Initializes a new instance of the <see cref="WrappedCommand"/> class.
            /// </summary>
            /// <param name="wrapper">The wrapper to use.</param>
            /// <param name="innerCmd">The command to wrap.</param>
            public WrappedCommand(AsciiCrcCommandWrapper wrapper, IPortCommand innerCmd)
            {
                this._wrapper = wrapper;
                this._innerCmd = innerCmd;
            }

            /// <summary>
            /// Gets the data for the command wrapped in a cookie and CRC.
            /// </summary>
            /// <returns>The wrapped data.</returns>
            public byte[] GetBytes(IPort port)
            {
                return this._wrapper.GetWrappedData(this._innerCmd, port);
            }
            public System.Collections.Generic.IEnumerable<IPortCommandOption> Options
            {
                get { return this._innerCmd.Options; }
            }

            /// <summary>
            /// Gets a string that represents the object.
            /// </summary>
            /// <returns>A sting representing the wrapped command and wrapper.</returns>
            public override string ToString()
            {
                // This shows the cookie string rather than its bytes.
                return "Wrapper[cookie:{0},inner:({1})]".FormatWith(this._wrapper._cookie, this._innerCmd.ToString());
            }
        }
    }
}
