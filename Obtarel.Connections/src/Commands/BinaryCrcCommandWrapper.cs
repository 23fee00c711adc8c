using System;
using System.Collections.Generic;
using Obtarel.Connections.Ports;
using Obtarel.Checksums;
using Obtarel.Conversion;
using Obtarel.Extensions;

namespace Obtarel.Connections.Commands
{
    /// <summary>
    /// Wraps commands with a binary cookie and binary CRC suffix.
    /// </summary>
    /// <threadsafety instance="true" static="false"/>
    /// <threadsafety cref="WrappedCommand" instance="false" static="false"/>
    public class BinaryCrcCommandWrapper
    {
        private readonly byte[] _cookieBytes;
        /// <summary>
        /// This holds the bytes added to the data length in the length field. The CRC and the
        /// length each count two bytes because both are written as 16-bit binary values.
        /// </summary>
        private readonly int _lengthInfoModifier;

        /// <summary>
        /// Initializes a new instance of the <see cref="BinaryCrcCommandWrapper"/> class.
        /// </summary>
        /// <param name="cookie">The cookie bytes to use for the command.</param>
        /// <param name="lengthIncludes">The options for what pieces of the command to include in the length. </param>
        public BinaryCrcCommandWrapper(byte[] cookie, LengthIncludes lengthIncludes)
        {
            this._cookieBytes = cookie;
            this._lengthInfoModifier = 0;
            if ((lengthIncludes & LengthIncludes.Crc) > 0)
            {
                this._lengthInfoModifier += 2;
            }
            if ((lengthIncludes & LengthIncludes.Length) > 0)
            {
                this._lengthInfoModifier += 2;
            }
            if ((lengthIncludes & LengthIncludes.Cookie) > 0)
            {
                // The cookie is counted by its byte length, so this throws on a null cookie only
                // when Cookie is included.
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
            // For example, with a cookie of 2 bytes, data of 5 bytes and All, the length is 5 + 2
            // + 2 + 2 = 11.
            var length = dataLength + this._lengthInfoModifier;

            // The layout is the cookie, a two-byte length, the data, then a two-byte CRC. An empty
            // cookie and empty data give a 4-byte frame.
            var wrappedBytes = new byte[this._cookieBytes.Length + 2 + dataLength + 2];
            //Copy leading cookie
            var wrappedIndex = 0;
            for (int i = 0; i < this._cookieBytes.Length; wrappedIndex++, i++)
            {
                wrappedBytes[wrappedIndex] = this._cookieBytes[i];
            }

            //Copy command length
            LittleEndian.CopyBytes(length, wrappedBytes, wrappedIndex);
            wrappedIndex += 2;

            //Copy Data
            System.Array.Copy(innerData, 0, wrappedBytes, wrappedIndex, dataLength);
            wrappedIndex += dataLength;

            //Append CRC
            LittleEndian.CopyBytes(CrcCCITT.Calculate(wrappedBytes, 0, wrappedIndex), wrappedBytes, wrappedIndex);
            wrappedIndex += 2;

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
        /// An <see cref="IPortCommand"/> which uses a <see cref="BinaryCrcCommandWrapper"/> to wrap another command.
        /// </summary>
        /// <threadsafety instance="false" static="false"/>
        public class WrappedCommand : IPortCommand
        {
            private readonly BinaryCrcCommandWrapper _wrapper;
            private readonly IPortCommand _innerCmd;

            /// <summary>
            /// Initializes a new instance of the <see cref="WrappedCommand"/> class.
            /// </summary>
            /// <param name="wrapper">The wrapper to use.</param>
            /// <param name="innerCmd">The command to wrap.</param>
            public WrappedCommand(BinaryCrcCommandWrapper wrapper, IPortCommand innerCmd)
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
            public IEnumerable<IPortCommandOption> Options
            {
                get { return this._innerCmd.Options; }
            }

            /// <summary>
            /// Gets a string that represents the object.
            /// </summary>
            /// <returns>A sting representing the wrapped command and wrapper.</returns>
            public override string ToString()
            {
                // The cookie bytes are shown as ASCII text.
                return "Wrapper[cookie:{0},inner:({1})]".FormatWith(this._wrapper._cookieBytes.ToAsciiString(), this._innerCmd.ToString());
            }
        }
    }
}
