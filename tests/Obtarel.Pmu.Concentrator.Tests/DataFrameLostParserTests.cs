/*
 * Builds an FN answer by hand, as ASCII text followed by its CRC-CCITT. It checks that
 * DataFrameLostParser turns it into one lost packet per message counter in the range, each with
 * the same status flags and the PmuId of the context it was given.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Obtarel.Checksums;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Parsing;
using Obtarel.Pmu.Concentrator.PacketTracking.Parsers;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.Entities;
using Xunit;

namespace Obtarel.Pmu.Concentrator.Tests
{
    public class DataFrameLostParserTests
    {
        [Fact]
        public void AnFnAnswerGivesTheLostPacketsWithTheirStatus()
        {
            // FN, flags 0x03, lost packets 0x10 to 0x12, CRC-CCITT
            var data = new List<byte>(Encoding.ASCII.GetBytes("FN030000001000000012"));
            // The CRC covers all the ASCII bytes and is appended little-endian after the text.
            LittleEndian.AppendBytes(CrcCCITT.Calculate(data.ToArray(), 0, data.Count), data);

            var parser = new DataFrameLostParser(new PmuContext(9) { ReceivedAnyValidData = true });
            var result = parser.Parse(data.ToArray().AsIndexable());

            Assert.Equal(ParserResultType.Success, result.Type);
            var packets = result.Value.ToList();
            // The range is inclusive at both ends, so 0x10 to 0x12 yields three packets.
            Assert.Equal(new ulong[] { 0x10, 0x11, 0x12 }, packets.Select(p => (ulong)p.Timestamp.MessageCounter));
            Assert.All(packets, p => Assert.Equal(PacketStatus.TooOld | PacketStatus.Invalid | PacketStatus.SchmittWaveError | PacketStatus.CurrentOutOfRange, p.Status));
            Assert.All(packets, p => Assert.Equal(9, p.PmuId));
        }
    }
}
