/*
 * Exercises the NHibernate data layer against a MariaDB server. The fixture drops every database
 * whose name starts with the common database's name, recreates the common one empty and lets
 * SessionManager build its schema once for the whole class. Tests save packets, groups, setups,
 * events and requests through repositories from the shared factory, then read them back, mostly in
 * a new session. Each test uses its own PMU ids, so rows left by one do not change the counts
 * another expects. Packet times sit around a month boundary so that storage splits across monthly
 * partitions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MySqlConnector;
using Obtarel.Collections;
using Obtarel.Pmu.Data.Configuration;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Xunit;

namespace Obtarel.Pmu.Data.Tests
{
    /// <summary>
    /// Starts the data layer as the service does, on a MariaDB server from which this program's
    /// databases were dropped first (the common one is made empty again).
    /// </summary>
    public class DataLayerFixture
    {
        public IRepoFactory Factory { get; }

        public DataLayerFixture()
        {
            var cfg = new NHibernate.Cfg.Configuration().Configure();
            var server = new MySqlConnectionStringBuilder(cfg.GetProperty("connection.connection_string"));
            var common = server.Database;
            // Cleared so the connection opens without a default database, since the common one may
            // not exist yet.
            server.Database = "";
            using (var conn = new MySqlConnection(server.ConnectionString))
            {
                conn.Open();
                var names = new List<string>();
                using (var cmd = new MySqlCommand("SELECT schema_name FROM information_schema.schemata WHERE schema_name LIKE @p", conn))
                {
                    // The pattern common% also matches the per-PMU databases whose names start
                    // with the common name, so all of them are dropped.
                    cmd.Parameters.AddWithValue("p", common + "%");
                    using (var reader = cmd.ExecuteReader())
                        while (reader.Read())
                            names.Add(reader.GetString(0));
                }
                foreach (var name in names)
                    new MySqlCommand($"DROP DATABASE `{name}`", conn).ExecuteNonQuery();
                new MySqlCommand($"CREATE DATABASE `{common}`", conn).ExecuteNonQuery();
            }

            SessionManager.Initialize();
            // After the drop the common database is empty, so the schema is created here; a valid
            // schema is left as it is.
            if (!SessionManager.Instance.IsCommonDatabaseValid())
                SessionManager.Instance.CreateCommonDbSchema();
            Factory = new DefaultRepoFactory();
        }
    }

    /// <summary>
    /// IClassFixture runs the fixture once for all tests of the class, so they share the reset
    /// databases.
    /// </summary>
    public class DataLayerTests : IClassFixture<DataLayerFixture>
    {
        private const long Second = TimeSpan.TicksPerSecond;
        // One second before a month boundary, so three packets a second apart span two partitions.
        private static readonly long T0 = new DateTime(2024, 1, 31, 23, 59, 59, DateTimeKind.Utc).Ticks;
        private readonly IRepoFactory _factory;

        public DataLayerTests(DataLayerFixture fixture)
        {
            _factory = fixture.Factory;
        }

        /// <summary>
        /// The counter is 100 plus whole seconds after T0, so T0 gives 100 and T0 + 1 s gives 101.
        /// Frame i sits i tenths of a second into the packet, with a voltage of 230 + i and the PMU
        /// id as its second component, so frames and PMUs can be told apart on reading.
        /// </summary>
        private static MeasurementPacket Packet(int pmuId, long ticks, int frames) =>
            new MeasurementPacket(pmuId, new Entities.Timestamp(ticks, 100 + (ticks - T0) / Second, ticks, 0, GpsStatus.ReliableTimeSync), PacketStatus.ReceivedLater,
                Enumerable.Range(0, frames).Select(i => new PhasorMeasurement(ticks, i * (int)(Second / 10),
                    new[] { new VectorValue(QuantityType.Voltage, 1, 230f + i, pmuId) },
                    new[] { new ScalarValue(QuantityType.MeasuredFrequency, 0, 50.0) },
                    new DigitalChannel64x[0], 0, 0)).ToList());

        private void Save(params MeasurementPacket[] packets)
        {
            using (var s = _factory.OpenSession())
                s.GetRepo<IMeasurementPacketRepo>().SaveOrUpdateIfSmallerResolutionExists(packets);
        }

        /// <summary>
        /// Packets at T0, T0 + 1 s and T0 + 2 s, counters 100 to 102; the first falls in one month,
        /// the other two in the next.
        /// </summary>
        private static IEnumerable<MeasurementPacket> ThreePackets(int pmuId, int frames) =>
            Enumerable.Range(0, 3).Select(i => Packet(pmuId, T0 + i * Second, frames));

        [Fact]
        public void StartsOnAFreshServerAndCreatesMonthPartitions()
        {
            Assert.True(SessionManager.Instance.IsCommonDatabaseValid());

            // Each Ensure call creates one partition for the month, so PMU 801 ends with one of
            // each kind.
            SessionManager.Instance.EnsureMeasPartitionExists(801, new DateTime(2023, 5, 10));
            SessionManager.Instance.EnsureMiscDataPartitionExists(801, new DateTime(2023, 5, 10));

            Assert.Single(SessionManager.Instance.GetAllMeasPartitions(801));
            Assert.Single(SessionManager.Instance.GetAllMiscDataPartitions(801));
        }

        [Fact]
        public void StoresPacketsOfTwoPmusAcrossAMonthAndReadsThemBack()
        {
            Save(ThreePackets(901, 5).Concat(ThreePackets(902, 5)).ToArray());
            // The same packets again at a coarser resolution leave the finer rows in place.
            Save(ThreePackets(901, 2).ToArray());

            var range = new Range<long>(T0, T0 + 2 * Second);
            using (var s = _factory.OpenSession())
            {
                var repo = s.GetRepo<IMeasurementPacketRepo>();
                var packets = repo.GetPackets(new[] { 901, 902 }, range, true).ToList();
                // Six packets, three per PMU, each still holding the five frames saved first.
                Assert.Equal(6, packets.Count);
                Assert.All(packets, p => Assert.Equal(5, p.Measurements.Count));
                // PMU 901's packets span the month boundary, so they are stored in two partitions.
                Assert.Equal(2, SessionManager.Instance.GetAllMeasPartitions(901).Count());
                // Counter 101 is the packet at T0 + 1 s.
                Assert.Equal(T0 + Second, s.GetRepo<IFrameInfoRepo>().FindByCounter(902, 101).ReportedTicks);

                var phasors = repo.GetPhasors(new[] { 901, 902 }, range, 50, FrameExportOptions.None).ToList();
                // Six packets of five frames give 30 rows; the highest voltage of PMU 902 is 230 +
                // 4.
                Assert.Equal(30, phasors.Count);
                Assert.Equal(234f, phasors.Where(p => p.PmuId == 902).Max(p => p.U1real));
                Assert.All(phasors, p => Assert.Equal(p.PmuId, p.U1imag));

                Assert.Equal(T0 + 2 * Second, repo.GetNewestRealtimeTimestamp(901));
                Assert.Equal(range, repo.GetExistingRange(901, new Range<long>(T0 - 60 * Second, T0 + 60 * Second)));
                // At 5 fps every stored second is complete; at 10 fps each second holds only half
                // its frames, so T0 + 2 s is reported missing.
                Assert.Empty(repo.GetMissingRanges(901, 5, T0, T0 + 2 * Second));
                Assert.Contains(repo.GetMissingRanges(901, 10, T0, T0 + 2 * Second), r => r.Contains(T0 + 2 * Second));

                repo.MarkInvalid(new[] { 901 }, T0, T0);
                // Marking T0 to T0 invalid removes the first packet's five frames of PMU 901 from
                // the export: 15 - 5 = 10.
                Assert.Equal(10, repo.GetPhasors(new[] { 901 }, range, 50, FrameExportOptions.None).Count());
            }
        }

        [Fact]
        public void AnEmptyTimeRangeReturnsNothing()
        {
            var never = new Range<long>(new DateTime(2001, 1, 1).Ticks, new DateTime(2001, 1, 2).Ticks);
            using (var s = _factory.OpenSession())
            {
                var repo = s.GetRepo<IMeasurementPacketRepo>();
                Assert.Empty(repo.GetPackets(new[] { 903 }, never, true));
                Assert.Empty(repo.GetPhasors(new[] { 903 }, never, 50, FrameExportOptions.None));
                Assert.Null(repo.GetExistingRange(903, never));
                // With nothing stored, the whole window is one missing range and no existing range
                // is found.
                Assert.Equal(new[] { never }, repo.GetMissingRanges(903, 50, never.Start, never.End));
                Assert.Empty(s.GetRepo<ISampleRepo>().GetSamplesForRange(903, UnixTimeTag.DateTimeUTCToUnixTimeNoMs(never.Start), null, null));
            }
        }

        [Fact]
        public void LostCountersWithNoTimeAreNoAnchorOfAnEarlierMissingRange()
        {
            // Counters 110 to 112, lost: the PMU no longer held them, so they carry no time.
            Save(Enumerable.Range(110, 3).Select(c => new MeasurementPacket(906, new Entities.Timestamp(c, 0, 0, GpsStatus.Fault),
                PacketStatus.Invalid, new PhasorMeasurement[0])).Concat(ThreePackets(906, 5)).ToArray());

            using (var s = _factory.OpenSession())
            {
                // Counter 100 sits at T0, so at one counter a second the window T0 - 60 s to T0 -
                // 50 s maps to counters 40 to 50; the time-less counters 110 to 112 do not shift
                // it.
                Assert.Equal(new[] { new Range<uint>(40, 50) },
                    s.GetRepo<IFrameInfoRepo>().GetMissingRanges(906, 5, T0 - 60 * Second, T0 - 50 * Second, () => false));
                // A window reaching back before counter 1 starts at counter 1.
                Assert.Equal(new[] { new Range<uint>(1, 50) },
                    s.GetRepo<IFrameInfoRepo>().GetMissingRanges(906, 5, T0 - 200 * Second, T0 - 50 * Second, () => false));
            }
        }

        [Fact]
        public void DevicesGroupsAndSetupsAreFoundByTimestamp()
        {
            var t1 = new DateTime(2024, 3, 1, 0, 0, 0, DateTimeKind.Utc);
            using (var s = _factory.OpenSession())
            {
                var devices = s.GetRepo<IPmuDeviceRepo>();
                // Asking twice for network id 904 must return the same device row, not create a
                // second.
                Assert.Equal(devices.GetOrCreatePmuDeviceByNetworkId(904).Id, devices.GetOrCreatePmuDeviceByNetworkId(904).Id);

                s.GetRepo<IMeasurementGroupRepo>().Save(new MeasurementGroup(904, t1) { Name = "first" });
                s.GetRepo<IMeasurementGroupRepo>().Save(new MeasurementGroup(904, t1.AddDays(1)) { Name = "second" });
                s.GetRepo<IMeasurementSetupRepo>().Save(new MeasurementSetup(904, t1) { NominalVoltage = new FixedDecimal3(230.0) });
            }
            using (var s = _factory.OpenSession())
            {
                var groups = s.GetRepo<IMeasurementGroupRepo>();
                // A group applies from its start time until the next one starts: one hour after t1
                // finds "first", two days after finds "second".
                Assert.Equal("first", groups.GetMeasurementGroupForTimestamp(904, t1.AddHours(1).Ticks).Name);
                Assert.Equal("second", groups.GetMeasurementGroupForTimestamp(904, t1.AddDays(2).Ticks).Name);
                var setups = s.GetRepo<IMeasurementSetupRepo>();
                Assert.Equal(230.0, setups.GetMeasurementSetupForTimestamp(904, t1.AddHours(1).Ticks).NominalVoltage.ToDoubleNoUnit());
                // Before the start time of the only setup no setup applies, so the lookup gives
                // null.
                Assert.Null(setups.GetMeasurementSetupForTimestamp(904, t1.AddHours(-1).Ticks));
            }
        }

        [Fact]
        public void CachedEstimationSettingsAreFoundByIdWhenOnlyTheDatabaseHasThem()
        {
            var settings = new EstimationSettings { EstOrder = 906, EstWindow = 60, NominalValue = 50.0 };
            using (var s = _factory.OpenSession())
                s.GetRepo<IEstimationSettingsRepo>().Save(settings);
            // The settings are saved through a session repository and then found through the
            // self-managed cached repository, which has to read them from the database.
            Assert.Equal(settings, _factory.GetSelfManagedRepo<ICachedEstimationSettingsRepo>().FindById(settings.Id));
        }

        [Fact]
        public void EventsExportsAndDeviceRequestsAreSavedAndQueried()
        {
            var start = new DateTime(2024, 4, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;
            using (var s = _factory.OpenSession())
            {
                s.GetRepo<IEventRepo>().Save(new Event { PmuId = 905, TimeStarted = start, Duration = Second, Quantity = QuantityType.Voltage });
                var export = new ExportRequest { Name = "export", StartTicks = start, EndTicks = start + Second, Status = RequestStatus.Requested };
                export.AddDeviceRequest(new DeviceRequest { NetworkID = 905, Status = RequestStatus.Requested });
                s.GetRepo<IExportRequestRepo>().Save(export);
            }
            using (var s = _factory.OpenSession())
            {
                Assert.Equal(905, s.GetRepo<IEventRepo>().FindByTimeRange(new Range<long>(start, start + Second)).Single().PmuId);
                // The event lasts one second from start, so a window that begins two seconds later
                // finds nothing.
                Assert.Empty(s.GetRepo<IEventRepo>().FindByTimeRange(new Range<long>(start + 2 * Second, start + 3 * Second)));
                Assert.Contains(s.GetRepo<IExportRequestRepo>().GetAllNonFinishedRequests(), r => r.Name == "export" && r.DeviceRequests.Count == 1);
                // Status Requested counts as not finished, so the new export and its device
                // request for 905 are returned by the non-finished queries.
                Assert.Equal(905, s.GetRepo<IExportRequestRepo>().GetNextNonFinishedExportRequest(905).NetworkID);
                Assert.Contains(s.GetRepo<IDeviceRequestRepo>().GetAllNonFinishedRequests(), r => r.NetworkID == 905);
            }
        }
    }
}
