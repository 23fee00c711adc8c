/*
 * Builds a binary frame for a port: the ASCII cookie, the total frame length as four hex digits,
 * the raw payload, and a CRC-CCITT of all preceding bytes as four hex digits.
 */
using System;
using System.Collections.Generic;

using Obtarel.Connections.Commands;
using Obtarel.Connections.Ports;
using Obtarel.Collections;
using Obtarel.Checksums;
using Obtarel.Extensions;

namespace Obtarel.Weld.Communication.Commands
{
    public abstract class BinaryCommandWrapper : IPortCommand
    {
        protected abstract byte[] GetActualMessage();
        public virtual string Cookie { get { return Config.MessageCookie; } }
        public virtual IEnumerable<IPortCommandOption> Options { get { yield break; } }

        public byte[] GetBytes(IPort port)
        {
            byte[] payLoad = this.GetActualMessage();
            // The frame is eight header bytes, then the payload, then four CRC digits, so a
            // 10-byte payload gives 22, written as "0016".
            int fullLength = 8 + payLoad.Length + 4;
            byte[] result = new byte[fullLength];

            this.Cookie.ToAsciiArray().CopyTo(result, 0);
            "{0:X4}".FormatWith(fullLength).ToAsciiArray().CopyTo(result, 4);
            payLoad.CopyTo(result, 8);

            UInt16 crc = CrcCCITT.Calculate(result, 0, 8 + payLoad.Length);
            "{0:X4}".FormatWith(crc).ToAsciiArray().CopyTo(result, 8 + payLoad.Length);
            
            return result;
        }
    }
}
