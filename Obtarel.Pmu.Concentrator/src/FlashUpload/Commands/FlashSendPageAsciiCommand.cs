/*
 * Builds one page-upload frame that carries the page data as hex text. The frame is an
 * 11-character "PX" header, a CRC of that header, the hex data, and a CRC over everything before
 * it; each CRC is four uppercase hex digits. The frame is built once in the constructor, and
 * GetBytes hands back that same array whatever port is passed.
 */
using System.Collections.Generic;
using Obtarel.Checksums;
using Obtarel.Collections;
using Obtarel.Connections.Commands;
using Obtarel.Connections.Ports;
using Obtarel.Extensions;
using Obtarel.Pmu.Concentrator.Watchdog;

namespace Obtarel.Pmu.Concentrator.FlashUpload.Commands
{
    class FlashSendPageAsciiCommand : IPortCommand
    {
        private readonly IFlashPageInfo _pageInfo;
        private readonly byte[] _data;
        private readonly byte[] _cmdBytes;

        public FlashSendPageAsciiCommand(IFlashPageInfo page, byte[] data)
        {
            _pageInfo = page;
            _data = data;
            _cmdBytes = GetBytesInternal();
        }

        public byte[] GetBytes(IPort port)
        {
            return _cmdBytes;
        }

        private byte[] GetBytesInternal()
        {
            // The size is 11 header bytes, 4 for the header CRC, two hex characters per data byte
            // and 4 for the final CRC. A 256-byte page gives 15 + 512 + 4 = 531 bytes.
            var buffer = new byte[15 + (_data.Length * 2) + 4];
            var offset = 0;
            var cmd = ("PX{0}{1:X4}{2:X4}".FormatWith(_pageInfo.Type.GetLocationSymbol(), _pageInfo.PageStart, _pageInfo.PageSize)).ToAsciiArray();
            // "PX", one location symbol and two four-digit hex fields make 11 characters, so
            // exactly that many are copied.
            System.Array.Copy(cmd, buffer, 11);
            offset += 11;
            var crc1 = "{0:X4}".FormatWith(CrcCCITT.Calculate(buffer, 0, offset)).ToAsciiArray();
            System.Array.Copy(crc1, 0, buffer, offset, 4);
            offset += 4;
            var pageStr = _data.ToHexString().ToAsciiArray();
            System.Array.Copy(pageStr, 0, buffer, offset, pageStr.Length);
            offset += pageStr.Length;
            // The final CRC covers the header, the header CRC and the hex data, which is the first
            // offset bytes, but not itself.
            var final = "{0:X4}".FormatWith(CrcCCITT.Calculate(buffer, 0, offset)).ToAsciiArray();
            System.Array.Copy(final, 0, buffer, offset, 4);
            offset += 4;
            return buffer;
        }

        public IEnumerable<IPortCommandOption> Options
        {
            get
            {
                yield return CommandOptions.CanSendDuringFlashUpload;
            }
        }

        public override string ToString()
        {
            // Reads the last four bytes, the final CRC text, back as a hex number, so the log line
            // shows the value that was sent.
            var crcInts = _cmdBytes.AsIndexable().Skip(_cmdBytes.Length - 4).Take(4);
            var crc = crcInts.ToHexUInt16(0);
            return "FlashSendPageAscii [Page:{0}/0x{1:X4},PageSize:{2}blk,DataSize:{3:0}kB,MsgCrc:{4:X4}]".FormatWith(_pageInfo.Type.GetLocationSymbol(), _pageInfo.PageStart, _pageInfo.PageSize, _data.Length / 1024d, crc);
        }
    }
}
