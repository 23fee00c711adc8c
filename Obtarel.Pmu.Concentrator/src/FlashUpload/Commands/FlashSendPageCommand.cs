/*
 * Builds one page-upload frame that carries raw data bytes. The frame is an 11-character "PS"
 * header, its CRC as four hex digits, the data unchanged, a "PE" end marker, and a CRC over
 * everything before it. The frame is built once in the constructor, and GetBytes returns that
 * array for any port.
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
    class FlashSendPageCommand : IPortCommand
    {
        private readonly IFlashPageInfo _pageInfo;
        private readonly byte[] _data;
        private readonly byte[] _cmdBytes;

        public FlashSendPageCommand(IFlashPageInfo page, byte[] data)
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
            // The size is 15 header bytes, the data, 2 for "PE" and 4 for the final CRC. A
            // 256-byte page gives 15 + 256 + 6 = 277 bytes, against 531 for the hex-text frame.
            var buffer = new byte[15 + _data.Length + 6];
            var offset = 0;
            var cmd = ("PS{0}{1:X4}{2:X4}".FormatWith(_pageInfo.Type.GetLocationSymbol(), _pageInfo.PageStart, _pageInfo.PageSize)).ToAsciiArray();
            // The header is "PS", one location symbol, and the start and size as four hex digits
            // each, for 11 characters.
            System.Array.Copy(cmd, buffer, 11);
            offset += 11;
            var crc1 = "{0:X4}".FormatWith(CrcCCITT.Calculate(buffer, 0, offset)).ToAsciiArray();
            System.Array.Copy(crc1, 0, buffer, offset, 4);
            offset += 4;
            System.Array.Copy(_data, 0, buffer, offset, _data.Length);
            offset += _data.Length;
            var cmdEnd = "PE".ToAsciiArray();
            System.Array.Copy(cmdEnd, 0, buffer, offset, 2);
            offset += 2;
            // The final CRC runs over the header, the header CRC, the data and "PE", so the end
            // marker is covered too.
            var crc2 = "{0:X4}".FormatWith(CrcCCITT.Calculate(buffer, 0, offset)).ToAsciiArray();
            System.Array.Copy(crc2, 0, buffer, offset, 4);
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
            // Parses the trailing four ASCII hex digits, the final CRC, back into a number for the
            // log text.
            var crcInts = _cmdBytes.AsIndexable().Skip(_cmdBytes.Length - 4).Take(4);
            var crc = crcInts.ToHexUInt16(0);
            return "FlashSendPageAscii [Page:{0}/0x{1:X4},PageSize:{2}blk,DataSize:{3:0}kB,MsgCrc:{4:X4}]".FormatWith(_pageInfo.Type.GetLocationSymbol(), _pageInfo.PageStart, _pageInfo.PageSize, _data.Length / 1024d, crc);
        }
    }
}
