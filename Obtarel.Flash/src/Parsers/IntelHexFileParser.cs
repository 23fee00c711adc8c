/*
 * Reads Intel HEX text line by line, turning each data record into a FlashRegion and dropping all
 * other lines. Extended segment and extended linear address records update two fields, which later
 * data records combine with their 16-bit offset. Lines must therefore be processed in file order,
 * and one instance serves one pass over the reader. Reading continues to the end of the stream
 * rather than stopping at an end-of-file record, and Parse then merges nearby regions.
 */
using System.IO;
using Obtarel.Parsing;

namespace Obtarel.Flash.Parsers
{
    public class IntelHexFileParser : IFlashFileParser
    {
        private class HexSegments
        {
            public const byte DATA = 0x00;
            public const byte EOF = 0x01;
            public const byte EXT_SEG_ADDR = 0x02;
            public const byte EXT_LIN_ADDR = 0x04;
            public const byte START_LIN_ADDR = 0x05;
        }

        private readonly StreamReader _streamReader;

        public IntelHexFileParser(StreamReader streamReader)
        {
            _streamReader = streamReader;
        }

        public IFlashData Parse()
        {
            // Regions separated by at most 256 bytes are combined into one, with the gap bytes
            // left zero.
            return GetFlashData().MergeAdjacentRegions(256);
        }

        private IFlashData GetFlashData()
        {
            var fData = new FlashData();
            var line = _streamReader.ReadLine();
            while (line != null)
            {
                var region = GetRegion(line);
                if (region != FlashRegion.Empty)
                {
                    fData.Add(region);
                }
                line = _streamReader.ReadLine();
            }
            return fData;
        }

        private IFlashRegion GetRegion(string line)
        {
            // region lines start with a colon
            if (line.Length == 0 || line[0] != ':')
            {
                return FlashRegion.Empty;
            }
            int dataLength;
            uint address;
            byte recordType;
            byte[] data;

            var ba = FastHexParser.StringToByteArray(line, 1, 2);
            // Each byte takes two hex digits, so the byte count is doubled to get a character
            // count.
            dataLength = ba[0] * 2;

            ba = FastHexParser.StringToByteArray(line, 3, 4);
            address = (uint)ba[0] << 8;
            address |= ba[1];

            ba = FastHexParser.StringToByteArray(line, 7, 2);
            recordType = ba[0];

            data = FastHexParser.StringToByteArray(line, 9, dataLength);
            switch (recordType)
            {
                case HexSegments.EXT_LIN_ADDR:
                    _currentRecordType = HexSegments.EXT_LIN_ADDR;
                    // These become the upper 16 bits of later addresses; for example, data 00 01
                    // with offset 0x0800 gives 0x00010800.
                    _baseFlashAddress = (uint)data[0] << 24;
                    _baseFlashAddress |= (uint)data[1] << 16;
                    return FlashRegion.Empty;

                case HexSegments.EXT_SEG_ADDR:
                    _currentRecordType = HexSegments.EXT_SEG_ADDR;
                    _baseFlashAddress = (uint)data[0] << 8;
                    _baseFlashAddress |= data[1];
                    return FlashRegion.Empty;

                case HexSegments.DATA:
                    switch (_currentRecordType)
                    {
                        case HexSegments.EXT_SEG_ADDR:
                            // The address is the segment base times 16 plus the offset, so base
                            // 0x1000 with offset 0x0020 gives 0x00010020.
                            address = (_baseFlashAddress << 4) + address;
                            break;
                        case HexSegments.EXT_LIN_ADDR:
                            address = _baseFlashAddress | address;
                            break;
                    }
                    return new FlashRegion(address, data);

                default:
                    return FlashRegion.Empty;
            }
        }

        /// <summary>
        /// Starts as DATA, so data records that come before any address record keep their raw
        /// 16-bit address.
        /// </summary>
        private int _currentRecordType = HexSegments.DATA;
        private uint _baseFlashAddress = 0x00;
    }
}
