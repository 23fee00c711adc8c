/*
 * Drives the host side of the printing-unit bus against Unit instances on loopback. The pinger
 * collects the units that answer a broadcast ping. FlashLoader programs a unit from an Intel-HEX
 * file, either through the broadcast port or through LateEchoPort, which hands it a stale reply in
 * place of the second page's answer. The parsers unwrap framed replies and read the OK and error
 * replies. WriteHexAtInternalRange and HexRecord write the HEX file the loader tests read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Obtarel.Collections;
using Obtarel.Connections.Ports;
using Obtarel.Flash.Wizard.Controls;
using Obtarel.Parsing;
using Obtarel.Weld.Entities;
using Obtarel.Weld.PrintingUnit.FwUpload.Commands;
using Obtarel.Weld.PrintingUnit.FwUpload.Parsers;
using PrintingUnit;
using Xunit;
using BroadcastPort = Obtarel.Connections.Ports.UdpBroadcast.Port;

namespace Obtarel.Weld.PrintingUnit.FwUpload.Tests
{
    /// <summary>
    /// The host's side of the printing-unit bus against stand-in units, all on 127.0.0.1: every
    /// broadcast is sent from the loopback address, so it stays on the loopback interface. Each
    /// test has its own UDP port, as xunit may run them side by side.
    /// </summary>
    public class PrintingUnitUploadTests
    {
        /// <summary>
        /// Given to the pinger as its NetworkAdapters, so the ping goes out only from 127.0.0.1.
        /// </summary>
        private static readonly IIndexable<IPAddress> Loopback = new[] { IPAddress.Loopback }.AsIndexable();

        [Fact]
        public async Task PingListsEveryUnitThatAnswersOnce()
        {
            // Both units listen on this test's port 18199, so a single broadcast reaches both of
            // them.
            using (var first = new Unit("11111111", IPAddress.Loopback, 18199))
            using (var second = new Unit("22222222", IPAddress.Loopback, 18199))
            using (var port = new BroadcastPort(IPAddress.Broadcast, 18199))
            using (var pinger = new PrinterUnitPinger(port, 300, 3) { NetworkAdapters = Loopback })
            {
                var responded = new List<string>();
                // The handler may be raised off the test thread, so the list is locked. A count of
                // 2 means each unit raised it only once.
                pinger.NewUnitResponded += unit => { lock (responded) responded.Add(unit.SerialNumber); };
                port.Open();

                var result = await pinger.GetResultAsync(state => { });

                // Answers can arrive in either order, so the serials are sorted before comparing.
                Assert.Equal(new[] { "11111111", "22222222" }, result.Value.Select(u => u.SerialNumber).OrderBy(s => s));
                Assert.Equal(2, responded.Count);
                Assert.All(result.Value, u => Assert.Equal(IPAddress.Loopback, u.LocalIPAddress));
                Assert.All(result.Value, u => Assert.Equal(0x0101, u.BootloaderFW));
            }
        }

        [Fact]
        public async Task LoaderReflashesTheUnitWithTheBytesOfTheHexFile()
        {
            // The image has 1000 bytes, where byte i is (i*7+3) mod 256; for example, i=40 gives
            // 283, which becomes 27. Neighbouring pages differ, so a page written to the wrong
            // place changes the flash comparison.
            var image = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7 + 3)).ToArray();
            var hexFile = WriteHexAtInternalRange(image);
            using (var unit = new Unit("12345678", IPAddress.Loopback, 18299))
            {
                var target = new PrinterUnitInfo { SerialNumber = "12345678", LocalIPAddress = IPAddress.Loopback };
                var port = PortNotifier.CreateNotifierFor(new BroadcastPort(IPAddress.Broadcast, 18299), 1);
                // The task gets "success" or the error message. TrySetResult keeps only the first
                // outcome.
                var outcome = new TaskCompletionSource<string>();
                using (var loader = new FlashLoader(port, Connections.SimplePortWrapper.DummyCommListener.Instance,
                           DummyMapView.Instance, new BasicFlashSettings(() => hexFile, () => target)))
                {
                    loader.Success += (s, e) => outcome.TrySetResult("success");
                    loader.Error += (s, e) => outcome.TrySetResult(e.Message);
                    loader.LoaderStart();

                    // The result is raced against a 30-second delay, so a loader that never
                    // finishes fails Assert.Same instead of hanging the test.
                    Assert.Same(outcome.Task, await Task.WhenAny(outcome.Task, Task.Delay(30000)));
                    Assert.Equal("success", outcome.Task.Result);
                }

                Assert.True(unit.Programmed);
                // Only the first 1000 flash bytes are compared, since the image covers no more.
                Assert.Equal(image, unit.Flash.Take(image.Length));
            }
            File.Delete(hexFile);
        }

        [Fact]
        public async Task LoaderResendsAPageThatIsAnsweredWithTheEchoOfAnotherPage()
        {
            var image = Enumerable.Range(0, 1000).Select(i => (byte)(i * 5 + 1)).ToArray();
            var hexFile = WriteHexAtInternalRange(image);
            using (var unit = new Unit("12345678", IPAddress.Loopback, 18499))
            {
                var target = new PrinterUnitInfo { SerialNumber = "12345678" };
                var outcome = new TaskCompletionSource<string>();
                using (var loader = new FlashLoader(PortNotifier.CreateNotifierFor(new LateEchoPort(unit), 1),
                           Connections.SimplePortWrapper.DummyCommListener.Instance, DummyMapView.Instance,
                           new BasicFlashSettings(() => hexFile, () => target)))
                {
                    loader.Success += (s, e) => outcome.TrySetResult("success");
                    loader.Error += (s, e) => outcome.TrySetResult(e.Message);
                    loader.LoaderStart();

                    Assert.Same(outcome.Task, await Task.WhenAny(outcome.Task, Task.Delay(30000)));
                    Assert.Equal("success", outcome.Task.Result);
                }

                // Matching flash shows the page lost to the stale echo was resent and written.
                Assert.Equal(image, unit.Flash.Take(image.Length));
            }
            File.Delete(hexFile);
        }

        [Fact]
        public void WrapperCheckingRejectsAFrameWithABadCrcAndUnwrapsAGoodOne()
        {
            using (var unit = new Unit("12345678", IPAddress.Loopback, 18399))
            {
                // Answer returns the unit's framed reply to a ping that carries network id 5; the
                // parsed info must give 5 back.
                var reply = unit.Answer(new PingCommand(5).GetBytes(null));

                var good = new ConfigParserWrapper().Parse(reply.AsIndexable());
                Assert.Equal(ParserResultType.Success, good.Type);
                Assert.Equal("12345678", good.Value.SerialNo);
                var info = new PingResponseParser().Parse(good.Value.Data);
                Assert.Equal(ParserResultType.Success, info.Type);
                Assert.Equal(5, info.Value.NetworkId);
                Assert.Equal(0xA001, info.Value.FWBuildRaw);

                // Flipping the low bit of byte 20 corrupts the frame. The config wrapper reports
                // InvalidCrc, while the common wrapper rejects the same bytes as UnsupportedData.
                reply[20] ^= 1;
                Assert.Equal(ParserResultType.InvalidCrc, new ConfigParserWrapper().Parse(reply.AsIndexable()).Type);
                Assert.Equal(ParserResultType.UnsupportedData, new CommonParserWrapper().Parse(reply.AsIndexable()).Type);
            }
        }

        [Fact]
        public void UnitErrorRepliesCarryTheirCodeToTheLoader()
        {
            // OK replies are the bare words. Error replies append hex digits, so "CRCER1A2B" gives
            // code 0x1A2B and "PROGER0001" gives 1. An unknown suffix such as "PROGXX" is
            // UnsupportedData.
            var crcOk = new CrcCheckResponseParser().Parse(Bytes("CRCOK"));
            var crcError = new CrcCheckResponseParser().Parse(Bytes("CRCER1A2B"));
            var progOk = new FinalizeResponseParser().Parse(Bytes("PROGOK"));
            var progError = new FinalizeResponseParser().Parse(Bytes("PROGER0001"));

            Assert.True(crcOk.Value.Success);
            Assert.False(crcError.Value.Success);
            Assert.Equal(0x1A2B, crcError.Value.ErrorCode);
            Assert.True(progOk.Value.Success);
            Assert.False(progError.Value.Success);
            Assert.Equal(1, progError.Value.ErrorCode);
            Assert.Equal(ParserResultType.UnsupportedData, new FinalizeResponseParser().Parse(Bytes("PROGXX")).Type);
        }

        /// <summary>
        /// Carries each frame straight to the unit and its answer back; the second page is lost
        /// once, and the unit's late echo of the page before it comes in its place.
        /// </summary>
        private class LateEchoPort : IPort
        {
            private readonly Unit _unit;
            /// <summary>
            /// WriteData queues one reply per frame, and ReadData hands the replies out in order. A
            /// concurrent queue is used because reads and writes may come from different threads.
            /// </summary>
            private readonly System.Collections.Concurrent.ConcurrentQueue<byte[]> _replies = new System.Collections.Concurrent.ConcurrentQueue<byte[]>();
            /// <summary>
            /// The previous reply, which is queued again for the lost page.
            /// </summary>
            private byte[] _lastReply;
            /// <summary>
            /// Counts the PAGE frames written so far.
            /// </summary>
            private int _pages;

            public LateEchoPort(Unit unit) { _unit = unit; }
            public PortType PortType => PortType.Mock;
            public IPortConfiguration Config => null;
            public bool IsOpen { get; private set; }
            public void Open() => IsOpen = true;
            public void Close() => IsOpen = false;
            public void ClearBuffers() { }
            /// <summary>
            /// ReadData returns an empty array when no reply is waiting.
            /// </summary>
            public byte[] ReadData() => _replies.TryDequeue(out var reply) ? reply : new byte[0];

            public void WriteData(byte[] data)
            {
                // Frames must be at least 22 bytes long; GetString throws for a shorter one. Bytes
                // 18 to 21 are checked for the ASCII text "PAGE".
                var isPage = Encoding.ASCII.GetString(data, 18, 4) == "PAGE";
                // Because of &&, _pages is counted only for page frames. On page 1 the unit
                // answers. On page 2 the previous reply is queued again and the unit never sees
                // the frame. On page 3, the resend, the unit answers normally.
                _lastReply = isPage && ++_pages == 2 ? _lastReply : _unit.Answer(data);
                _replies.Enqueue(_lastReply);
            }
        }

        private static IIndexable<byte> Bytes(string text) => Encoding.ASCII.GetBytes(text).AsIndexable();

        /// <summary> An Intel-HEX file that puts the image at 0xC40000, where the unit's flash starts. </summary>
        private static string WriteHexAtInternalRange(byte[] image)
        {
            // A type-4 record sets the upper 16 address bits to 0x00C4, so each data record's
            // 16-bit address is offset by 0xC40000.
            var lines = new List<string> { HexRecord(4, 0, new byte[] { 0x00, 0xC4 }) };
            // 1000 bytes make 62 full 16-byte records and a final record of 8 bytes. Each record's
            // address is its offset i, and even the last, 992, fits in 16 bits.
            for (int i = 0; i < image.Length; i += 16)
                lines.Add(HexRecord(0, i, image.Skip(i).Take(16).ToArray()));
            // The standard end-of-file record.
            lines.Add(":00000001FF");
            // GetTempFileName creates an empty file, which WriteAllLines then overwrites.
            var path = Path.GetTempFileName();
            File.WriteAllLines(path, lines);
            return path;
        }

        private static string HexRecord(byte type, int address, byte[] payload)
        {
            // Record layout: byte count, address high byte, address low byte, record type, then
            // the payload.
            var bytes = new List<byte> { (byte)payload.Length, (byte)(address >> 8), (byte)address, type };
            bytes.AddRange(payload);
            // The checksum is the negated byte sum truncated to a byte, so all bytes including it
            // sum to 0 mod 256. For the type-4 record, 02+00+00+04+00+C4 = 0xCA (202), and 256-202
            // = 0x36.
            bytes.Add((byte)-bytes.Sum(b => b));
            // BitConverter writes uppercase hex pairs separated by dashes, and removing the dashes
            // gives the HEX line body.
            return ":" + BitConverter.ToString(bytes.ToArray()).Replace("-", "");
        }
    }
}
