/*
 * Checks the welding device protocol against byte-exact frames. Commands and replies travel as
 * "WMSG" frames with a hex length and a hex CRC-CCITT. Record lists and records are binary blocks
 * written little endian by BinaryWriter, each with its own CRC. The procedure tests answer each
 * written request from an event handler on the shared mock port. They check which requests were
 * sent, that a skipped block is asked for again, that a refused row is retried, and that a refused
 * table clear is a failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Obtarel.Async;
using Obtarel.Checksums;
using Obtarel.Collections;
using Obtarel.Connections.PortProviders;
using Obtarel.Connections.Ports;
using Obtarel.Parsing;
using Obtarel.Weld.Communication.Commands;
using Obtarel.Weld.Communication.Parsers;
using Obtarel.Weld.Communication.Procedures;
using Obtarel.Weld.Entities;
using Xunit;
using MockPort = Obtarel.Connections.Ports.Mock.Port;

namespace Obtarel.Weld.Communication.Tests
{
    public class WeldProtocolTests
    {
        // A device reply: WMSG, the length of the text and CRC, the text, the CRC-CCITT as hex.
        private static byte[] Frame(string text)
        {
            // The length counts the text and the 4 CRC digits. For "DLRC00030001" (12 characters)
            // it is 16, written "0010". The CRC covers every character before it.
            var frame = "WMSG{0:X4}{1}".FormatWith(text.Length + 4, text);
            return Encoding.ASCII.GetBytes(frame + CrcCCITT.Calculate(Encoding.ASCII.GetBytes(frame)).ToString("X4"));
        }

        private static byte[] Bytes(Action<BinaryWriter> write)
        {
            var stream = new MemoryStream();
            write(new BinaryWriter(stream));
            return stream.ToArray();
        }

        // Writes the CRC-CCITT of the bytes before it into the last two bytes, little endian.
        private static byte[] WithCrc(byte[] block)
        {
            BitConverter.GetBytes(CrcCCITT.Calculate(block, 0, block.Length - 2)).CopyTo(block, block.Length - 2);
            return block;
        }

        [Fact]
        public void CommandFrame_IsUnwrappedByWrapperParser_AndABadCrcIsRefused()
        {
            var frame = new RecordRequestCommand(3, 1).GetBytes(null);
            // The command text is 12 characters, so the length field is 0010, as Frame computes
            // it.
            Assert.Equal("WMSG0010DLRC00030001", Encoding.ASCII.GetString(frame, 0, 20));

            var result = new CommonWrapperParser().Parse(frame.AsIndexable());
            Assert.Equal(ParserResultType.Success, result.Type);
            Assert.Equal("DLRC00030001", result.Value.ToAsciiString());
            Assert.Equal(frame.Length, result.NextOffset);

            // Byte 12 lies inside the wrapped text, so only the CRC check can catch the change.
            frame[12] ^= 1;
            Assert.Equal(ParserResultType.CrcError, new CommonWrapperParser().Parse(frame.AsIndexable()).Type);
        }

        private static byte[] ListEntry(int recNo, ushort measType, ushort recType)
        {
            // Each entry is 32 bytes: a 2-byte CRC slot, then 30 bytes of fields. Start and stop
            // times are Unix seconds 60 s apart, and the trailing 400 is read back as FWBuildRaw.
            var entry = Bytes(w =>
            {
                w.Write((ushort) 0); w.Write((ushort) recNo); w.Write(measType); w.Write(recType);
                w.Write(1600000000u); w.Write(1600000060u); w.Write((ushort) 0); w.Write((ushort) 500);
                w.Write(0x1000u); w.Write(0x5000u); w.Write((ushort) 400); w.Write((ushort) 0xABCD);
            });
            // The CRC covers bytes 2 to 31 and goes into the slot at 0 to 1, low byte first.
            BitConverter.GetBytes(CrcCCITT.Calculate(entry, 2, 30)).CopyTo(entry, 0);
            return entry;
        }

        [Fact]
        public void RecordListBlock_IsParsedIntoEntries()
        {
            // torch 2, channel type 1, connection 1, weld records; the last one still running
            var data = Enumerable.Range(0, 8)
                .SelectMany(i => ListEntry(i, 0x1011, (ushort) (i == 7 ? 0x8100 : 0x0100)))
                .ToArray();

            var result = new RecordListParser().Parse(data.AsIndexable());

            Assert.Equal(ParserResultType.Success, result.Type);
            Assert.Equal(8, result.Value.Length);
            var first = result.Value[0];
            Assert.Equal(RecordType.IPRecord, first.RecordType);
            Assert.Equal(2, first.TorchNumber);
            Assert.Equal(ConnectionType.Normal, first.ConnectionType);
            Assert.Equal(ChannelType.AverageRectified, first.ChannelType);
            // 1600000060 s after the Unix epoch is 12:27:40 on that day. The 500 appears as
            // milliseconds.
            Assert.Equal(new DateTime(2020, 9, 13, 12, 27, 40, 500), first.StopTime);
            Assert.Equal((ushort) 400, first.FWBuildRaw);
            Assert.True(result.Value[7].IsUnfinished());
            // The unfinished last entry gets no stop time, so StopTime is DateTime.MinValue.
            Assert.Equal(DateTime.MinValue, result.Value[7].StopTime);
        }

        [Fact]
        public void RecordListEntry_FromTheSeventhOn_WithABadCrc_IsRefused()
        {
            var data = Enumerable.Range(0, 8).SelectMany(i => ListEntry(i, 0x1011, 0x0100)).ToArray();
            // Each entry starts with its CRC, so k * 32 flips the low CRC byte of the entry with
            // index k. Index 6 still parses; index 7 gives CrcError.
            data[6 * 32] ^= 1; // entries before the seventh are not checked
            Assert.Equal(ParserResultType.Success, new RecordListParser().Parse(data.AsIndexable()).Type);

            data[7 * 32] ^= 1;
            Assert.Equal(ParserResultType.CrcError, new RecordListParser().Parse(data.AsIndexable()).Type);
        }

        [Fact]
        public void Record_WithStartAndEndCookies_DataAndTextBlock_IsParsed()
        {
            var start = Bytes(w => { w.Write((ushort) 0xDAD0); w.Write((ushort) 5); w.Write(1600000000u); w.Write((ushort) 0); w.Write((ushort) 0x0100); });
            // The data block is 40 bytes: the cookie, time and header fields, then eight 16-bit
            // values, then a CRC slot that WithCrc fills. The first value comes back as U.RMS and
            // the last as I.Max.
            var data = WithCrc(Bytes(w =>
            {
                w.Write((ushort) 0xB0B0); w.Write(1600000001u); w.Write((ushort) 250); w.Write((ushort) 1000);
                w.Write((ushort) 1); w.Write((ushort) 0); w.Write(1500u); w.Write(42u);
                foreach (var value in new ushort[] { 230, 229, 200, 240, 100, 99, 90, 110 }) w.Write(value);
                w.Write((ushort) 0);
            }));
            // The 48-byte text block has the cookie byte 0xBA twice, the text from offset 4, and a
            // CRC in its last two bytes.
            var text = new byte[48];
            text[0] = text[1] = 0xBA;
            Encoding.ASCII.GetBytes("PASS: 2").CopyTo(text, 4);
            WithCrc(text);
            var end = new byte[] { 0xBA, 0xB1, 0, 0, 0, 0, 0, 0 };
            var source = start.Concat(data).Concat(text).Concat(end).ToArray();

            var entry = new RecordListEntry { RecordType = RecordType.IPRecord, FWBuildRaw = 400 };
            var result = new IPRecordParser(entry).Parse(source.AsIndexable());

            Assert.Equal(ParserResultType.Success, result.Type);
            Assert.Same(entry, result.Value.Header);
            var dataBlock = Assert.IsType<DataBlock>(result.Value.Blocks[0]);
            Assert.Equal(DataBlockType.SingleIP, dataBlock.Type);
            Assert.Equal(230m, dataBlock.U.RMS);
            Assert.Equal(110m, dataBlock.I.Max);
            Assert.Equal(1, dataBlock.ChannelNumber);
            var textBlock = Assert.IsType<TextBlock>(result.Value.Blocks[1]);
            Assert.Equal(TextBlockType.IpText, textBlock.Type);
            Assert.Equal("PASS: 2", textBlock.Text);
            Assert.Equal(1, textBlock.BlockNumber);

            // Source.Length - 8 is the first byte of the 8-byte end block, so the parser no longer
            // finds its cookie.
            source[source.Length - 8] = 0; // the end cookie is missing
            Assert.NotEqual(ParserResultType.Success, new IPRecordParser(entry).Parse(source.AsIndexable()).Type);
        }

        [Fact]
        public void BlockDownload_AsksAgainForABlockTheDeviceSkipped()
        {
            const int recNo = 4;
            var requested = new List<int>();
            // MockPort.Instance is shared by these tests, so each one attaches its device handler
            // and takes it off again in finally.
            var port = MockPort.Instance;
            EventHandler<DataEventArgs> device = (s, e) =>
            {
                // Bytes 0 to 7 of a request are "WMSG" and the length, so the command starts at 8,
                // and characters 8 to 11 of it are the hex block number.
                var request = Encoding.ASCII.GetString(e.Buffer, 8, 12); // DLRCrrrrbbbb
                var block = Convert.ToInt32(request.Substring(8, 4), 16);
                lock (requested) requested.Add(block);
                // asked for block 1, the device sends block 1 and then the short last block 3
                var blocks = block == 1 ? new[] { 1, 3 } : new[] { block };
                foreach (var b in blocks)
                {
                    var payload = new string((char) ('A' + b), b == 3 ? 100 : 16384);
                    port.EnqueueRxData(Frame("DLRC{0:X4}{1:X4}{2}".FormatWith(recNo, b, payload)));
                }
            };
            port.TxDataReceived += device;
            port.Open();
            try
            {
                using (var notifyPort = PortNotifier.CreateNotifierFor(port, 10))
                using (var downloader = new RecordDownloader(new DeviceInfo { FwBuildRaw = 400 }, recNo, notifyPort))
                {
                    var task = downloader.GetResultAsync(state => { });
                    Assert.True(task.Wait(TimeSpan.FromSeconds(30)));
                    Assert.Equal(PRType.Success, task.Result.Type);
                    // Block 2 was never sent after the first request. The downloader asks for it,
                    // still returns the blocks in order 1, 2, 3, and never asks for block 3.
                    Assert.Equal(new[] { 1, 2, 3 }, task.Result.Value.Select(b => b.BlockNumber).ToArray());
                    Assert.Equal(new[] { 1, 2 }, requested.Distinct().ToArray());
                    // Payload characters are 'A' plus the block number, so block 3 starts with
                    // 'D'.
                    Assert.Equal((byte) 'D', task.Result.Value[2].Data[0]);
                }
            }
            finally
            {
                // Removing the handler and clearing the buffers keeps this device's replies and
                // leftover data out of the next test on the shared port.
                port.TxDataReceived -= device;
                port.Close();
                port.ClearBuffers();
            }
        }

        [Fact]
        public void WriteTable_ARowTheDeviceRefusesOnce_IsSentAgainAndWritten()
        {
            var sent = new List<string>();
            var port = MockPort.Instance;
            EventHandler<DataEventArgs> device = (s, e) =>
            {
                // After the 8 header bytes, "WRTB" is followed by two digits for the table and two
                // for the row. Table 2, row 1 is "WRTB0201".
                var request = Encoding.ASCII.GetString(e.Buffer, 8, 8); // WRTBttrr
                lock (sent) sent.Add(request);
                // the first answer for row 1 is an error, the next ones are OK
                var refused = request == "WRTB0201" && sent.Count(r => r == request) == 1;
                port.EnqueueRxData(Frame(request + (refused ? "E0" : "OK")));
            };
            port.TxDataReceived += device;
            port.Open();
            try
            {
                var table = new Table(2, new[] { new[] { "W-01", "John" }, new[] { "W-02", "Ann" } }
                    .Select(r => r.AsIndexable()).ToArray().AsIndexable());
                using (var notifyPort = PortNotifier.CreateNotifierFor(port, 10))
                using (var sender = new WriteTableSender(table, notifyPort))
                {
                    var task = sender.GetResultAsync(state => { });
                    Assert.True(task.Wait(TimeSpan.FromSeconds(30)));
                    Assert.Equal(PRType.Success, task.Result.Type);
                    // Rows are numbered from 00. Row 01 goes out twice, once refused and once
                    // accepted, and nothing is sent after it.
                    Assert.Equal(new[] { "WRTB0200", "WRTB0201", "WRTB0201" }, sent);
                }
            }
            finally
            {
                port.TxDataReceived -= device;
                port.Close();
                port.ClearBuffers();
            }
        }

        [Fact]
        public void WriteTable_TheDeviceRefusesToClearTheTables_IsAFailure()
        {
            var sent = new List<string>();
            var port = MockPort.Instance;
            EventHandler<DataEventArgs> device = (s, e) =>
            {
                // Only the 4-character command name is kept. The INFO request gets a fixed reply,
                // and every other request gets an error.
                var request = Encoding.ASCII.GetString(e.Buffer, 8, 4);
                lock (sent) sent.Add(request);
                // the clear-table request gets an error reply: E, then error code 01
                port.EnqueueRxData(Frame(request == "INFO" ? "FW01901234" : request + "E0100"));
            };
            port.TxDataReceived += device;
            try
            {
                var table = new Table(2, new[] { new[] { "W-01", "John" } }.Select(r => r.AsIndexable()).ToArray().AsIndexable());
                using (var provider = PortProviderFactory.GetPortProvider(PortType.Mock, "weld"))
                using (var procedure = new WriteTableProcedure(new ITable[] { table }, provider))
                {
                    var task = procedure.GetResultAsync(state => { });
                    Assert.True(task.Wait(TimeSpan.FromSeconds(30)));
                    Assert.Equal(PRType.GotResultButError, task.Result.Type);
                    Assert.Equal(WTProcedureResult.CouldNotClearTable, task.Result.Value);
                    // With the clear refused, the procedure reports CouldNotClearTable and never
                    // sends a row write.
                    Assert.DoesNotContain("WRTB", sent);
                }
            }
            finally
            {
                port.TxDataReceived -= device;
                port.Close();
                port.ClearBuffers();
            }
        }
    }
}
