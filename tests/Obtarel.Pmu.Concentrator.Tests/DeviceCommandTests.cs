/*
 * Drives PMU processes from a console-side MessageClient through the running service. The tests
 * cover a firmware upload from an Intel HEX file that WriteHex creates, a read, change and
 * write-back of the device configuration, and waveform requests checked against the PMU's output
 * and the service's waveform repository. The local trigger table test runs without the service,
 * and the configuration test starts by comparing a request built two ways. IsOnline holds the
 * service tests back until the PMU's pipeline is valid and its functionality known.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Flash;
using Obtarel.Flash.Parsers;
using Obtarel.Parsing;
using Obtarel.Pmu.Concentrator.DevicePipeline;
using Obtarel.Pmu.Concentrator.LocalTriggering.Commands;
using Obtarel.Pmu.Concentrator.LocalTriggering.Parsers;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.Concentrator.RemoteConfig.Commands;
using Obtarel.Pmu.Concentrator.RemoteConfig.Messages;
using Obtarel.Pmu.Concentrator.RemoteConfig.Parsers;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Pmu.Remoting;
using Obtarel.Pmu.Remoting.DTOs;
using Obtarel.Pmu.Remoting.UserCommands;
using Obtarel.Threading;
using Xunit;

namespace Obtarel.Pmu.Concentrator.Tests
{
    /// <summary>
    /// Console commands that the stand-in PMU answers through the service: they go in through a
    /// MessageClient as the console sends them.
    /// </summary>
    [Collection("Service")]
    public class DeviceCommandTests
    {
        private readonly ServiceFixture _fixture;

        public DeviceCommandTests(ServiceFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void FirmwareUploadLeavesTheHexFilesBytesOnThePmu()
        {
            const int pmuId = 100;
            var hex = Path.Combine(_fixture.Folder, "firmware.hex");
            var received = Path.Combine(_fixture.Folder, "received.hex");
            // A 4096-byte image where byte i is the low byte of i·7 + i/256. For example, i = 300
            // gives 2101, stored as 0x35.
            var image = Enumerable.Range(0, 4096).Select(i => (byte) (i * 7 + i / 256)).ToArray();
            WriteHex(hex, 0xC04000, image);
            var written = false;
            // The PMU writes what it receives to received.hex and prints Firmware written when
            // done; the callback sets the flag from the output thread.
            var device = _fixture.StartDevice(pmuId, "out=" + received, line => written |= line.Contains("Firmware written"));
            var client = new MessageClient("127.0.0.1", _fixture.ConsolePort);
            try
            {
                client.Start();
                Assert.True(ServiceFixture.WaitFor(() => client.IsConnected && IsOnline(pmuId)), "no link or the PMU is not online");

                client.Dispatcher.Dispatch(new UserCommandDTO(pmuId,
                    new StartFlashUploadCommand(FlashUploadDeviceType.Pmu, new FwVersion(2, 0, 49, false, "trunk"), hex)));

                Assert.True(ServiceFixture.WaitFor(() => written), "the PMU did not finish the upload");
                // Both files are parsed back into their single region, so the comparison checks
                // the start address and bytes, not the files' text.
                Func<string, IFlashRegion> read = file =>
                {
                    using (var reader = new StreamReader(file))
                        return new IntelHexFileParser(reader).Parse().GetSingleRegion();
                };
                var expected = read(hex);
                var actual = read(received);
                Assert.Equal(expected.StartAddress, actual.StartAddress);
                Assert.Equal(expected.Data, actual.Data);
            }
            finally
            {
                client.Dispose();
                device.Kill();
            }
        }

        [Fact]
        public void LocalTriggerTableReadFromThePmuGoesBackWithItsVoltage()
        {
            // EVCONF, counter 1, 63.5 V in tenths, eight empty limit pairs, CRC: exactly the parser's Length
            var text = ("EVCONF01027B" + string.Concat(Enumerable.Repeat("00000000", 8))).AppendCrcCCITT();
            var parsed = new LocalTriggerTableParser().Parse(text.ToAsciiArray().AsIndexable());

            Assert.Equal(ParserResultType.Success, parsed.Type);
            Assert.Equal(8, parsed.Value.Triggers.Count);
            // The command rebuilt from the parsed table must start with the same leading text it
            // was parsed from.
            Assert.StartsWith("EVCONF01027B", new SendLocalTriggerTableCommand(parsed.Value).CommandText);
        }

        [Fact]
        public void ConfigurationIsReadAndWrittenBack()
        {
            // A configuration request built by DeviceConfigCommand, with no data, must give the
            // same bytes the serializer makes for a request message.
            Assert.Equal(new DeviceConfigCommand(new DeviceConfigSerialNoTokenizer(), null).GetBytes(null),
                new DeviceConfigSerializer().Serialize(DeviceConfigTokens.CreateRequestMessage(0xFF)).ToArray());

            const int pmuId = 101;
            var device = _fixture.StartDevice(pmuId, "fw=1400");
            var answers = new System.Collections.Concurrent.ConcurrentQueue<DeviceConfigTxRxUserCommand>();
            var client = new MessageClient("127.0.0.1", _fixture.ConsolePort);
            client.Dispatcher.AddConsumer(DelegateConsumer.From<UserCommandDTO>(a =>
            {
                if (a.PmuId == pmuId && a.Command is DeviceConfigTxRxUserCommand answer)
                    answers.Enqueue(answer);
            }));
            // Runs one command and polls for its result. Each round sends QueryReadStatus, waits
            // 300 ms and looks for a status answer that is Done or an error. The queue is then
            // emptied so the next run cannot see this run's answers.
            Func<DeviceCfgCommandType, DeviceConfig, DeviceConfigTxRxUserCommand> run = (type, config) =>
            {
                client.Dispatcher.Dispatch(new UserCommandDTO(pmuId, new DeviceConfigTxRxUserCommand("test", pmuId, type) { Config = config }));
                DeviceConfigTxRxUserCommand done = null;
                Assert.True(ServiceFixture.WaitFor(() =>
                {
                    client.Dispatcher.Dispatch(new UserCommandDTO(pmuId, new DeviceConfigTxRxUserCommand("test", pmuId, DeviceCfgCommandType.QueryReadStatus)));
                    Thread.Sleep(300);
                    done = answers.LastOrDefault(x => x.Type == DeviceCfgCommandType.QueryReadStatus && (x.Status == "Done" || x.IsError));
                    return done != null;
                }), "no answer to " + type);
                Assert.False(done.IsError, done.Status);
                while (answers.TryDequeue(out _)) { }
                return done;
            };
            try
            {
                client.Start();
                // Besides the link and online state, the PMU must report SupportsRemoteConfig
                // before any configuration command is sent.
                Assert.True(ServiceFixture.WaitFor(() => client.IsConnected && IsOnline(pmuId)
                    && _fixture.Service.Pdc.GetPipeline(pmuId).GetDataStore().PmuContext.Capabilities.SupportsRemoteConfig), "no link or no remote configuration");

                var read = run(DeviceCfgCommandType.Read, null);
                // The PMU starts at a nominal 230. Writing 240 and reading it back checks that the
                // write took effect on the device.
                Assert.Equal(230m, read.Config.Meas.UNominal);

                read.Config.Meas.UNominal = 240m;
                run(DeviceCfgCommandType.Write, read.Config);
                Assert.Equal(240m, run(DeviceCfgCommandType.Read, null).Config.Meas.UNominal);
            }
            finally
            {
                client.Dispose();
                device.Kill();
            }
        }

        [Fact]
        public void WaveformAskedForTwiceIsAnsweredFromTheStoreAndALaterOneStillGoesOut()
        {
            const int pmuId = 102;
            var asked = new System.Collections.Concurrent.ConcurrentQueue<string>();
            // A second two seconds ahead of now, counted from the fixture's epoch.
            var first = (uint) (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - ServiceFixture.EpochUnixTime + 2); // a second the PMU measures and holds
            var device = _fixture.StartDevice(pmuId, "fw=1400", line => { if (line.Contains("WAVINF")) asked.Enqueue(line); });
            var client = new MessageClient("127.0.0.1", _fixture.ConsolePort);
            // Asks for blocks 0 to 3 on all channels of the waveform at the given counter.
            Action<uint> request = counter => client.Dispatcher.Dispatch(new UserCommandDTO(pmuId, new WaveformRangeRequestUserCommand
                { MessageCounter = counter, FromBlock = 0, ToBlock = 3, RequestedChannels = WaveformRangeRequestUserCommand.AllChannels }));
            // Counts the PMU's output lines for a WAVINF of that counter. The colon keeps counter
            // 12 from matching 123.
            Func<uint, int> times = counter => asked.Count(line => line.Contains("WAVINF " + counter + ":"));
            // True once the service's repository holds a finished request for this PMU and
            // counter.
            Func<uint, bool> stored = counter =>
            {
                using (var session = _fixture.Service.Pdc.RepoFactory.OpenSession())
                    return session.GetRepo<IWaveformRequestRepo>().FindRequest(pmuId, counter)?.Finished == true;
            };
            try
            {
                client.Start();
                // Also waits until the requested second lies more than two seconds in the past.
                Assert.True(ServiceFixture.WaitFor(() => client.IsConnected && IsOnline(pmuId)
                    && _fixture.Service.Pdc.GetPipeline(pmuId).GetDataStore().PmuContext.Capabilities.SupportsWaveforms
                    && DateTimeOffset.UtcNow.ToUnixTimeSeconds() - ServiceFixture.EpochUnixTime > first + 2), "no link or no waveforms");

                request(first);
                Assert.True(ServiceFixture.WaitFor(() => stored(first)), "the waveform was not stored");
                // The repeat of first is expected to be answered from the stored waveform, while
                // first + 1 is new and must reach the PMU.
                request(first);
                request(first + 1);
                Assert.True(ServiceFixture.WaitFor(() => times(first + 1) == 1), "the later waveform did not go out");
                // Checked after first + 1 has gone out, and that request was dispatched after the
                // repeat, so a second WAVINF for first would already be counted.
                Assert.Equal(1, times(first));
            }
            finally
            {
                client.Dispose();
                device.Kill();
            }
        }

        private bool IsOnline(int pmuId)
        {
            // Online here means the PMU has a pipeline, the pipeline is valid and the PMU's
            // functionality is known.
            var pipeline = _fixture.Service.Pdc.GetPipeline(pmuId);
            return pipeline != null && pipeline.IsValid() && pipeline.GetDataStore().PmuContext.IsFunctionalityKnown();
        }

        /// <summary>
        /// Writes an Intel HEX file: a type-4 record with the upper 16 address bits, data records
        /// of up to 16 bytes with the lower 16 bits as offset, and a type-1 end record. Each
        /// checksum is the two's complement of the line's byte sum. For example, the end record 00
        /// 00 00 01 sums to 1 and gets FF, giving :00000001FF. Only one type-4 record is written,
        /// so the data must stay within one 64 KiB segment.
        /// </summary>
        private static void WriteHex(string file, uint address, byte[] data)
        {
            using (var writer = new StreamWriter(file))
            {
                Action<ushort, byte, byte[]> record = (offset, type, bytes) =>
                {
                    var line = new[] { (byte) bytes.Length, (byte) (offset >> 8), (byte) offset, type }.Concat(bytes).ToArray();
                    writer.WriteLine(":" + string.Concat(line.Select(b => b.ToString("X2"))) + ((byte) -line.Sum(b => b)).ToString("X2"));
                };
                // For 0xC04000 this record carries 00 C0, and the data offsets start at 0x4000.
                record(0, 4, new[] { (byte) (address >> 24), (byte) (address >> 16) });
                for (var i = 0; i < data.Length; i += 16)
                    record((ushort) (address + i), 0, data.Skip(i).Take(16).ToArray());
                record(0, 1, new byte[0]);
            }
        }
    }
}
