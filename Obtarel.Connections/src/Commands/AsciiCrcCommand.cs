using System.Text;

using Obtarel.Extensions;

namespace Obtarel.Connections.Commands
{
    /// <summary>
    /// Represents a command that uses an ascii-based length prefix and crc suffix.
    /// </summary>
    /// <threadsafety instance="true" static="false"/>
    public abstract class AsciiCrcCommand : AsciiCommand
    {
        private readonly LengthIncludes _lengthIncludes;

        /// <summary>
        /// Gets the cookie for the command.
        /// </summary>
        /// <remarks>This must be able to survive conversion using <see cref="StringBuilderExt.AppendAsc(StringBuilder,string)"/>.</remarks>
        public abstract string Cookie { get; }

        /// <summary>
        /// Gets the data for the command.
        /// </summary>
        public abstract string Data { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="AsciiCrcCommand"/> class.
        /// </summary>
        /// <param name="lengthIncludes">The pieces to include in the length information.</param>
        public AsciiCrcCommand(LengthIncludes lengthIncludes = LengthIncludes.Crc)
        {
            this._lengthIncludes = lengthIncludes;
        }

        /// <summary>
        /// Gets the header ({cookie} {length} for the command using the values provided.
        /// </summary>
        /// <param name="cookie">length is counted after this point.</param>
        /// <param name="data">Between cookie and this this point is the length.</param>
        /// <returns>Cookie + Length of rest of command (including length itself and CRC).</returns>
        protected virtual string GetHeader(string cookie, string data)
        {
            // The length field counts four characters each for the CRC and the length because both
            // are written as four hex digits. With data "ABCDEF", cookie "XY" and All, the length
            // is 6 + 4 + 4 + 2 = 16, written as "XY0010".
            var length = data.Length;
            if ((this._lengthIncludes & LengthIncludes.Crc) > 0)
            {
                length += 4;
            }
            if ((this._lengthIncludes & LengthIncludes.Length) > 0)
            {
                length += 4;
            }
            if ((this._lengthIncludes & LengthIncludes.Cookie) > 0)
            {
                length += cookie.Length;
            }
            // X4 gives at least four hex digits; a length above 0xFFFF produces a longer field
            // than the four characters counted for it.
            return "{0}{1:X4}".FormatWith(cookie, length);
        }

        /// <summary>
        /// Gets the bytes for the command.
        /// </summary>
        protected override string GetCommandTextImpl()
        {
            var rv = new StringBuilder();
            var data = this.Data;
            // The header is used as a format string, so a cookie containing braces would be taken
            // as format items.
            rv.AppendFormat(this.GetHeader(this.Cookie, data));
            rv.Append(data);
            // The CRC is appended after the header and data, so it covers the cookie, the length
            // and the data.
            rv.AppendCrc();

            return rv.ToString();
        }
    }
}
