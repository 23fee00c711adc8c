/*
 * Checks IntelHexFileParser against short hand-made Intel HEX texts. Parse joins the lines with
 * CRLF and parses them from an in-memory ASCII stream. The tests cover how data and address
 * records map to regions, records longer than 127 bytes, and malformed input.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Obtarel.Flash.Parsers;
using Xunit;

namespace Obtarel.Flash.Tests
{
    public class IntelHexFileParserTests
    {
        private static IFlashData Parse(params string[] lines)
        {
            var text = string.Join("\r\n", lines);
            return new IntelHexFileParser(new StreamReader(new MemoryStream(Encoding.ASCII.GetBytes(text)))).Parse();
        }

        [Fact]
        public void Parse_DataAndAddressRecordsWithGap_GivesRegionsAtTheirAddresses()
        {
            var data = Parse(
                ":0400000001020304F2",
                ":02000800AABB91", // 4 bytes after the first record: merged, the gap filled with zeros
                ":020000040001F9", // extended linear address 0x0001xxxx
                ":020010001122BB",
                ":020000023000CC", // extended segment address 0x3000 (x16)
                ":02000400334483",
                ":00000001FF");

            // Region starts follow from the records. 0x0001 << 16 plus 0x10 gives 0x10010, and the
            // segment 0x3000 times 16 plus 4 gives 0x30004.
            Assert.Equal(new uint[] { 0x0, 0x10010, 0x30004 }, data.Regions.Select(r => r.StartAddress));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 0, 0, 0, 0, 0xAA, 0xBB }, data.Regions[0].Data);
            Assert.Equal(new byte[] { 0x11, 0x22 }, data.Regions[1].Data);
            Assert.Equal(new byte[] { 0x33, 0x44 }, data.Regions[2].Data);
        }

        [Fact]
        public void Parse_RecordOfMoreThan127Bytes_KeepsAllItsData()
        {
            // 128 data bytes, so the count byte 0x80 has its top bit set.
            var bytes = Enumerable.Range(0, 0x80).Select(i => (byte)i).ToArray();
            // The checksum sums the count byte and the data. The address and type bytes are zero
            // and add nothing.
            var sum = 0x80 + bytes.Sum(b => b);
            var data = Parse(":80000000" + string.Concat(bytes.Select(b => b.ToString("X2"))) + ((byte)-sum).ToString("X2"), ":00000001FF");

            Assert.Equal(bytes, data.Regions.Single().Data);
        }

        [Fact]
        public void Parse_MalformedLine_IsReported()
        {
            // The first call fails on a non-hex character in a data record. The second fails on a
            // record that promises 4 data bytes but ends after 3, with no checksum.
            Assert.Throws<FormatException>(() => Parse(":0400000001020304F2", ":04001000010G0304F2"));
            Assert.Throws<FormatException>(() => Parse(":04001000010203"));
        }
    }
}
