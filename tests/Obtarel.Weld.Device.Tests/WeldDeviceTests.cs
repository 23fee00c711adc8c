/*
 * Runs the configurator's device procedures through the FTDI port against one welding device
 * shared by the whole class. StartDevice puts the device's port into FTD2XX_TCP_PORT before any
 * provider is made. Provider picks the device name containing "pq". Run waits up to 60 seconds for
 * each procedure, checks the result type and disposes the procedure. Tests share the device state,
 * so the table test seeds and reads Device.Tables directly.
 */
using System;
using System.Linq;
using Obtarel.Async;
using Obtarel.Collections;
using Obtarel.Connections.PortProviders;
using Obtarel.Connections.Ports;
using Obtarel.Weld.Communication.Procedures;
using Obtarel.Weld.Entities;
using Xunit;
using FtdiPort = Obtarel.Connections.Ports.Ftdi.Port;

namespace Obtarel.Weld.Device.Tests
{
    // The device jobs as the configurator runs them: the FTDI port, through the D2XX driver
    // stand-in, to the welding device stand-in on loopback.
    public class WeldDeviceTests
    {
        /// <summary>
        /// A static readonly initializer runs once, before the first use, so every test talks to
        /// the same started device.
        /// </summary>
        private static readonly WeldDevice.Device Device = StartDevice();

        private static WeldDevice.Device StartDevice()
        {
            var device = new WeldDevice.Device(0);
            device.Start();
            Environment.SetEnvironmentVariable("FTD2XX_TCP_PORT", device.Port.ToString());
            return device;
        }

        private static IPortProvider Provider()
        {
            // Single throws unless exactly one device name contains "pq", ignoring case.
            var name = FtdiPort.GetDeviceNames().Single(n => n.ToLower().Contains("pq"));
            return PortProviderFactory.GetPortProvider(PortType.Ftdi, name, "921600");
        }

        private static T Run<T>(ICancellableFSM<T> procedure, PRType expected)
        {
            // The cast throws InvalidCastException for a procedure that is not IDisposable, before
            // the procedure runs.
            using ((IDisposable) procedure)
            {
                var task = procedure.GetResultAsync(state => { });
                Assert.True(task.Wait(TimeSpan.FromSeconds(60)));
                Assert.Equal(expected, task.Result.Type);
                return task.Result.Value;
            }
        }

        private static IIndexable<RecordListEntry> RecordList() =>
            Run(new RecordListDownloadProcedure(Provider()), PRType.Success).Items;

        [Fact]
        public void RecordList_IsDownloadedWithItsExtendedHeaders()
        {
            var list = RecordList();

            // Eight entries are expected. Index 5 is a WF1 waveform entry, and entry 7 carries
            // pass "8" in its extended header.
            Assert.Equal(8, list.Length);
            Assert.Equal(RecordType.Weld, list[0].RecordType);
            Assert.Equal(RecordType.WF1, list[5].RecordType);
            Assert.Equal(2, list[1].TorchNumber);
            Assert.Equal("Torch 2", list[1].ExtendedInfo.ChannelName);
            Assert.Equal("8", list[7].ExtendedInfo.Pass);
        }

        [Fact]
        public void SelectedRecords_AreDownloadedAndParsed()
        {
            // Native numbers 4 to 6 inclusive select three entries. The records are expected back
            // in that order as IP, waveform, IP.
            var entries = RecordList().Where(e => e.RecordNumberNative >= 4 && e.RecordNumberNative <= 6).ToArray();

            var records = Run(new RecordDownloadProcedure(Provider(), entries), PRType.Success).Items;

            Assert.Equal(3, records.Length);
            var ip = Assert.IsType<IpRecord>(records[0]);
            Assert.Equal(4, ip.Blocks.Length);
            Assert.Equal("PASS: 5", Assert.IsType<TextBlock>(ip.Blocks[3]).Text);
            var waveform = Assert.IsType<WaveformRecord>(records[1]);
            Assert.Equal(2, waveform.Series.Length);
            Assert.IsType<IpRecord>(records[2]);
        }

        [Fact]
        public void Tables_AreClearedAndWrittenRowByRow()
        {
            // Table 3 is seeded with one row so the test can show that the procedure clears tables
            // it does not write: key 3 must be gone afterwards.
            Device.Tables[3] = new System.Collections.Generic.SortedDictionary<int, string[]> { { 0, new[] { "old" } } };
            // Table number 2 has two rows of code and name.
            var welders = new Table(2, new[] { new[] { "W-01", "Jöhn Smith" }, new[] { "W-02", "Ann Lee" } }
                .Select(r => r.AsIndexable()).ToArray().AsIndexable());

            Run(new WriteTableProcedure(new ITable[] { welders }, Provider()), PRType.Success);

            Assert.False(Device.Tables.ContainsKey(3));
            // "Jöhn Smith" is expected to arrive as "John Smith", so the write path turns ö into a
            // plain o.
            Assert.Equal(new[] { "W-01", "John Smith" }, Device.Tables[2][0]);
            Assert.Equal(new[] { "W-02", "Ann Lee" }, Device.Tables[2][1]);
        }
    }
}
