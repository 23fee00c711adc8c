/*
 * Runs end-to-end checks of the concentrator service against PmuDevice processes launched through
 * the shared ServiceFixture. Each check watches the device's output lines and polls the MariaDB
 * server directly with MySqlConnector. Every check uses its own PMU id in the 80s, so the per-PMU
 * databases it queries, named from the common database plus the id and month, hold only its own
 * rows. Export checks insert ExportRequest and DeviceRequest rows by SQL, poll until both carry
 * the finished status, and cancel the device request in finally. The card-image check builds an
 * SD-card file, registers it in the disk-data settings and removes it afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MySqlConnector;
using Obtarel.Checksums;
using Obtarel.Conversion;
using Obtarel.Pmu.DiskData;
using Obtarel.Pmu.Entities;
using Xunit;

namespace Obtarel.Pmu.Concentrator.Tests
{
    /// <summary>
    /// The service's supervision of its devices (PMU ids 80-89): recovery of dropped packets, the
    /// receive watchdog and reconnect, and export requests served from the device or an SD-card image.
    /// </summary>
    [Collection("Service")]
    public class SupervisionTests
    {
        private readonly ServiceFixture _fixture;
        /// <summary>
        /// Its Database is the common database name; the per-PMU database names are built from it,
        /// and Open clears it on a copy.
        /// </summary>
        private readonly MySqlConnectionStringBuilder _server;

        public SupervisionTests(ServiceFixture fixture)
        {
            _fixture = fixture;
            // The connection string is the one NHibernate's default configuration holds, so the
            // queries reach the same server and common database as the service.
            _server = new MySqlConnectionStringBuilder(new NHibernate.Cfg.Configuration().Configure().GetProperty("connection.connection_string"));
        }

        /// <summary>
        /// Names the per-PMU month database as common name, _P, the id padded to five digits, then
        /// year and month of the time passed in, so PMU 80 gives &lt;common&gt;_P00080_ followed by
        /// yyyy_MM.
        /// </summary>
        private string Partition(int pmuId, DateTime time) => $"{_server.Database}_P{pmuId:00000}_{time:yyyy_MM}";

        private MySqlConnection Open()
        {
            // The copy has no default database, so every query must qualify its tables with a
            // database name; that lets one connection reach the common database and every per-PMU
            // one.
            var server = new MySqlConnectionStringBuilder(_server.ConnectionString) { Database = "" };
            var conn = new MySqlConnection(server.ConnectionString);
            conn.Open();
            return conn;
        }

        private static long Query(MySqlConnection conn, string sql, params object[] values)
        {
            try
            {
                var command = new MySqlCommand(sql, conn);
                for (var i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                var result = command.ExecuteScalar();
                return result == null || result is DBNull ? 0 : Convert.ToInt64(result);
            }
            catch (MySqlException)
            {
                return 0; // a partition is created with the first saved batch
            }
        }

        /// <summary>An export request with one device request for the PMU and the ticks; returns the device request's id.</summary>
        private long RequestExport(MySqlConnection conn, int pmuId, long startTicks, long endTicks, int fps)
        {
            var db = _server.Database;
            // Both inserts and the final SELECT must run in this order on the same connection: in
            // the second insert LAST_INSERT_ID() is the new ExportRequest's id, and in the SELECT
            // it is the new DeviceRequest's id.
            Query(conn, $"INSERT INTO `{db}`.ExportRequest (Name, StartTicks, EndTicks, Fps, AdminColumns, AllowInvalidGPSSignal, ShouldCollect, ShouldCreateArchive, Status, TimeRequested, IsCanceled) VALUES ('test', @p0, @p1, @p2, 0, 0, 1, 0, 0, UTC_TIMESTAMP(), 0)", startTicks, endTicks, fps);
            Query(conn, $"INSERT INTO `{db}`.DeviceRequest (ParentRequest_id, NetworkID, Status, TimeRequested, IsCanceled) VALUES (LAST_INSERT_ID(), @p0, 0, UTC_TIMESTAMP(), 0)", pmuId);
            return Query(conn, "SELECT LAST_INSERT_ID()");
        }

        private bool RequestDone(MySqlConnection conn, long deviceRequestId)
        {
            // A request counts as done only when the device request and its parent export request
            // both have every bit of AllDownloadFinished set; other status bits may be set as
            // well.
            var done = (long)RequestStatus.AllDownloadFinished;
            return Query(conn, $"SELECT COUNT(*) FROM `{_server.Database}`.DeviceRequest d JOIN `{_server.Database}`.ExportRequest e ON e.Id = d.ParentRequest_id WHERE d.Id = @p0 AND (d.Status & @p1) = @p1 AND (e.Status & @p1) = @p1", deviceRequestId, done) > 0;
        }

        private void CancelRequest(MySqlConnection conn, long deviceRequestId)
        {
            // Only the device request is flagged; the tests call this in finally, so a request
            // left unfinished by a failed wait is still marked canceled.
            Query(conn, $"UPDATE `{_server.Database}`.DeviceRequest SET IsCanceled = 1 WHERE Id = @p0", deviceRequestId);
        }

        [Fact]
        public void StoresTheDroppedPacketsTheServiceAsksFor()
        {
            const int pmuId = 80;
            var partition = Partition(pmuId, DateTime.UtcNow);
            var dropped = new List<long>();
            using (var conn = Open())
            {
                // The device is started with drop=3 and reports each packet it leaves out of the
                // stream on a line; the handler runs on the process's output thread, hence the
                // lock around the shared list.
                var device = _fixture.StartDevice(pmuId, "drop=3", line =>
                {
                    var left = Regex.Match(line, @"Packet (\d+) left out of the stream");
                    if (left.Success)
                        lock (dropped) dropped.Add(long.Parse(left.Groups[1].Value));
                });
                try
                {
                    // Waits up to one minute for a first drop, then the default three minutes for
                    // the service to get that counter again and store it with the ReceivedLater
                    // bit set.
                    Assert.True(ServiceFixture.WaitFor(() => { lock (dropped) return dropped.Count > 0; }, 1), "the stand-in dropped no packet");
                    long counter;
                    lock (dropped) counter = dropped[0];
                    var later = (long)PacketStatus.ReceivedLater;
                    Assert.True(ServiceFixture.WaitFor(() => Query(conn, $"SELECT COUNT(*) FROM `{partition}`.MeasurementPacket WHERE MessageCounter = @p0 AND (Status & @p1) <> 0", counter, later) > 0),
                        $"dropped packet {counter} not stored as received later in {partition}");
                }
                finally
                {
                    // Killed here as soon as the test ends; the fixture's Dispose kills any device
                    // still running only after all tests are over.
                    device.Kill();
                }
            }
        }

        [Fact]
        public void ReconnectsAfterTheWatchdogDropsASilentLinkAndKeepsTheDeviceRows()
        {
            const int pmuId = 81;
            var partition = Partition(pmuId, DateTime.UtcNow);
            var lines = new List<string>();
            var timeouts = 0;
            // The event is raised on the service's shared Pdc for every device pipeline, so only
            // timeouts of this PMU are counted.
            DevicePipeline.PipelineEventHandler<Watchdog.TimeoutEventArgs> onTimeout = (pipeline, e) => { if (pipeline.PmuId == pmuId) timeouts++; };
            var settings = Settings.Current.CommMonitor;
            var timeout = settings.WatchdogTimeout;
            // Settings.Current is shared with the running service and the other tests, so the old
            // timeout is kept and restored in finally; it is lowered before the device is started.
            settings.WatchdogTimeout = 8;
            _fixture.Service.Pdc.ReceiveWatchdogTimeout += onTimeout;
            using (var conn = Open())
            {
                // With silent-after=3 the device goes quiet and logs "Silent from now on"; its
                // later "connecting again" line shows that the service dropped the link.
                var device = _fixture.StartDevice(pmuId, "silent-after=3", line => { lock (lines) lines.Add(line); });
                Func<string, bool> logged = text => { lock (lines) return lines.Any(l => l.Contains(text)); };
                try
                {
                    Assert.True(ServiceFixture.WaitFor(() => logged("Silent from now on"), 1), "the stand-in did not go silent");
                    Assert.True(ServiceFixture.WaitFor(() => logged("connecting again"), 1), "the service did not drop the silent link");
                    Assert.True(timeouts > 0, "no receive watchdog timeout for PMU " + pmuId);
                    // Rows stored before the reconnect are counted first, so only rows added after
                    // it let the next wait pass.
                    var before = Query(conn, $"SELECT COUNT(*) FROM `{partition}`.MeasurementPacket");
                    Assert.True(ServiceFixture.WaitFor(() => Query(conn, $"SELECT COUNT(*) FROM `{partition}`.MeasurementPacket") > before), "no data stored after the reconnect");

                    // Exactly one PmuDevice row for the network id means the reconnect reused the
                    // device's row instead of adding another; its measurement group must also
                    // still be there.
                    Assert.Equal(1, Query(conn, $"SELECT COUNT(*) FROM `{_server.Database}`.PmuDevice WHERE NetworkID = @p0", pmuId));
                    Assert.True(Query(conn, $"SELECT COUNT(*) FROM `{_server.Database}`.MeasurementGroup WHERE PmuId = @p0", pmuId) > 0, "no measurement group");
                }
                finally
                {
                    device.Kill();
                    // The handler and the timeout are undone even when an assertion fails, because
                    // the same service goes on to serve the remaining tests.
                    _fixture.Service.Pdc.ReceiveWatchdogTimeout -= onTimeout;
                    settings.WatchdogTimeout = timeout;
                }
            }
        }

        [Fact]
        public void FetchesTheMissingPacketsOfAnExportRequestFromTheDevice()
        {
            const int pmuId = 82;
            var partition = Partition(pmuId, DateTime.UtcNow);
            // The counters database, <common>_CMAP00082, holds a FrameInfo row per message counter
            // with its reported ticks.
            var counters = $"{_server.Database}_CMAP{pmuId:00000}";
            using (var conn = Open())
            {
                var device = _fixture.StartDevice(pmuId);
                long request = 0;
                try
                {
                    var stored = $"SELECT COUNT(*) FROM `{partition}`.MeasurementPacket WHERE MessageCounter BETWEEN @p0 AND @p1";
                    // what this run of the stand-in measured: it holds nothing older
                    var since = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - ServiceFixture.EpochUnixTime;
                    // Counter 0 is the fixture's epoch, so since is the counter of the current
                    // second: 1000 s after the epoch gives 1000. Only packets from this run, with
                    // counters from there up to uint.MaxValue, count towards the 15.
                    Assert.True(ServiceFixture.WaitFor(() => Query(conn, stored, since, uint.MaxValue) >= 15), "the device's packets were not stored");
                    // Five counters from ten below the newest are removed: a newest of 1020 gives
                    // first 1010 and last 1014.
                    var first = Query(conn, $"SELECT MAX(MessageCounter) - 10 FROM `{partition}`.MeasurementPacket");
                    var last = first + 4;
                    // the range is lost from the database
                    Query(conn, $"DELETE FROM `{partition}`.PhasorMeasurement WHERE ParentPacket_id IN (SELECT ReportedTicks FROM `{partition}`.MeasurementPacket WHERE MessageCounter BETWEEN @p0 AND @p1)", first, last);
                    Query(conn, $"DELETE FROM `{partition}`.MeasurementPacket WHERE MessageCounter BETWEEN @p0 AND @p1", first, last);
                    Query(conn, $"DELETE FROM `{counters}`.FrameInfo WHERE MessageCounter BETWEEN @p0 AND @p1", first, last);
                    Assert.Equal(0, Query(conn, stored, first, last));

                    // The export window starts at the reported ticks of counter first - 3, which
                    // was kept, and runs ten seconds at 10 fps, so it covers the five deleted
                    // counters; with first 1010 it starts at counter 1007.
                    var start = Query(conn, $"SELECT ReportedTicks FROM `{counters}`.FrameInfo WHERE MessageCounter = @p0", first - 3);
                    request = RequestExport(conn, pmuId, start, start + TimeSpan.TicksPerSecond * 10, 10);

                    Assert.True(ServiceFixture.WaitFor(() => RequestDone(conn, request)), "the export request was not marked done");
                    // All five deleted counters must be back, fetched from the device while it is
                    // still connected.
                    Assert.Equal(5, Query(conn, stored, first, last));
                }
                finally
                {
                    device.Kill();
                    CancelRequest(conn, request);
                }
            }
        }

        /// <summary>
        /// A card image as the PMU's firmware build 695 writes it: the header block in slot 0, the
        /// packet of counter c (two frames, four voltage phasors) in slot c % 16 + 1.
        /// </summary>
        private static string CreateCardImage(ushort pmuId, uint firstCounter, uint lastCounter)
        {
            // Seventeen 512-byte slots: slot 0 holds the header and slots 1 to 16 hold one packet
            // each.
            const int slotSize = 512;
            const uint capacity = 16;
            var image = new byte[(capacity + 1) * slotSize];
            // The header is 456 zero bytes with fields written at fixed offsets by BitConverter,
            // then its CRC-CCITT appended by LittleEndian, 458 bytes in all.
            var header = new List<byte>(new byte[456]);
            void Put(int offset, byte[] value) { for (var i = 0; i < value.Length; i++) header[offset + i] = value[i]; }
            Put(184, BitConverter.GetBytes(pmuId));
            Put(248, BitConverter.GetBytes(lastCounter));
            Put(252, BitConverter.GetBytes(firstCounter));
            Put(309, new byte[] { 1 });
            Put(328, BitConverter.GetBytes((ushort)695));
            Put(452, BitConverter.GetBytes(capacity));
            LittleEndian.AppendBytes(CrcCCITT.Calculate(header.ToArray(), 0, header.Count), header);
            header.CopyTo(image);
            for (var counter = firstCounter; counter <= lastCounter; counter++)
            {
                // Each packet is 78 bytes: a 20-byte head carrying the PMU id, the counter and a
                // time of counter + epoch seconds, then 16 fixed bytes, two 20-byte frames and a
                // 2-byte CRC.
                var data = new List<byte> { 0xCC, 0x01 };
                LittleEndian.AppendBytes(pmuId, data);
                LittleEndian.AppendBytes((ushort)0x0702, data);
                LittleEndian.AppendBytes(counter, data);
                LittleEndian.AppendBytes(0u, data);
                LittleEndian.AppendBytes(counter + ServiceFixture.EpochUnixTime, data);
                LittleEndian.AppendBytes((ushort)4, data);
                data.AddRange(new byte[] { 1, 0, 0, 0, 1, 0, 0, 0, 0x10, 0x00, 0x00, 0x30, 0x02, 0x00, 0x00, 0x00 });
                for (var f = 0; f < 2; f++)
                {
                    LittleEndian.AppendBytes((ushort)0, data);
                    // The last of the eight values is the counter cut to 16 bits, so packets
                    // differ in their frame data; the frame index follows it.
                    foreach (var value in new short[] { 23000, -100, 0, 23010, -23020, 5, 12, (short)counter })
                        LittleEndian.AppendBytes(value, data);
                    LittleEndian.AppendBytes((short)f, data);
                }
                LittleEndian.AppendBytes(CrcCCITT.Calculate(data.ToArray(), 0, data.Count), data);
                // Counter c lands at byte (c % 16 + 1) * 512, so slot 0 is never overwritten;
                // counter 37 goes to slot 6 at byte 3072. Counters 16 apart share a slot and the
                // later one overwrites the earlier, so a range longer than 16 loses packets.
                data.CopyTo(image, (int)((counter % capacity + 1) * slotSize));
            }
            // The file goes to the temp folder with a GUID in its name; the caller deletes it.
            var path = Path.Combine(Path.GetTempPath(), "sdcard-" + pmuId + "-" + Guid.NewGuid().ToString("N") + ".bin");
            File.WriteAllBytes(path, image);
            return path;
        }

        [Fact]
        public void ImportsAnSdCardImageForAnExportRequest()
        {
            const int pmuId = 83;
            using (var conn = Open())
            {
                // the PMU has been connected before: it has its measurement group and counters
                var device = _fixture.StartDevice(pmuId);
                Assert.True(ServiceFixture.WaitFor(() => Query(conn, $"SELECT COUNT(*) FROM `{_server.Database}_CMAP{pmuId:00000}`.FrameInfo") > 0), "the device's packets were not stored");
                // The device is killed once it has stored anything, so the card is the only source
                // for the requested range.
                device.Kill();

                // eight seconds from half an hour ago, on the card only
                var first = (uint)(DateTimeOffset.UtcNow.AddMinutes(-30).ToUnixTimeSeconds() - ServiceFixture.EpochUnixTime);
                var last = first + 7;
                // The partition is taken from the first card packet's time, not from now, since
                // half an hour ago can fall in the previous month.
                var time = DateTimeOffset.FromUnixTimeSeconds(first + ServiceFixture.EpochUnixTime).UtcDateTime;
                var partition = Partition(pmuId, time);
                var path = CreateCardImage(pmuId, first, last);
                long request = 0;
                try
                {
                    // SdFile reads the image to build its CardInfo and is closed before the
                    // settings are saved; the card entry stays in the DiskData settings until
                    // finally removes every card of this PMU.
                    using (var file = new SdFile(path))
                        DiskData.Settings.Current.LocalCards.Add(file.CardInfo);
                    DiskData.Settings.Save();
                    // The ticks of first and first + 7 s bound all eight card counters.
                    request = RequestExport(conn, pmuId, time.Ticks, time.AddSeconds(7).Ticks, 50);

                    Assert.True(ServiceFixture.WaitFor(() => RequestDone(conn, request)), "the export request was not marked done");
                    // Each of the eight counters must be stored from the card.
                    Assert.Equal(8, Query(conn, $"SELECT COUNT(*) FROM `{partition}`.MeasurementPacket WHERE MessageCounter BETWEEN @p0 AND @p1", first, last));
                }
                finally
                {
                    CancelRequest(conn, request);
                    DiskData.Settings.Current.LocalCards.RemoveAll(c => c.PmuID == pmuId);
                    DiskData.Settings.Save();
                    File.Delete(path);
                }
            }
        }
    }
}
