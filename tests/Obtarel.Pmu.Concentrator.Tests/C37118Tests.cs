/*
 * Exercises the concentrator's C37.118 side against the service held by ServiceFixture.
 * StartOutput registers an output for PMU 110 once per test run. The tests then talk to that
 * output over raw TCP with the library's frame serializers, read stored rows back through MySQL,
 * or add an analysis rule in the database. Frames are read by their 4-byte head (sync byte and
 * big-endian size), and commands go out as serialized command frames carrying the output's IDCODE
 * 111. The input and rule tests undo their additions in finally blocks, while the output, once
 * added, stays for later tests.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using MySqlConnector;
using Obtarel.Collections;
using Obtarel.Connections.Ports;
using Obtarel.Pmu.C37_118.Messages;
using Obtarel.Pmu.C37_118.Serializers;
using Obtarel.Pmu.Remoting;
using Obtarel.Pmu.Remoting.DTOs;
using Obtarel.Threading;
using Xunit;

namespace Obtarel.Pmu.Concentrator.Tests
{
    /// <summary>
    /// The concentrator's C37.118 side: its output to external PDCs, its input through the relay
    /// stand-in (stubs/C37118Relay) and the delayed event analysis of what it stores.
    /// </summary>
    [Collection("Service")]
    public class C37118Tests
    {
        private const int PmuId = 110;       // the stand-in PMU behind the output
        private const ushort PdcId = 111;    // the output's IDCODE, the input link's stream id
        private const int InputPmuId = 112;  // the PMU the input stores as
        private const int RulePmuId = 113;   // the stand-in PMU the analysis rule watches
        /// <summary>
        /// Static because xUnit builds a new instance for each test. A non-zero port marks that the
        /// output was already added and started, so later tests reuse it instead of adding a second
        /// PdcConnection.
        /// </summary>
        private static int _outputPort;
        private readonly ServiceFixture _fixture;

        public C37118Tests(ServiceFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// An output of PMU 110 on a loopback port, added to the settings the service runs with.
        /// </summary>
        private int StartOutput()
        {
            if (_outputPort == 0)
            {
                _outputPort = ServiceFixture.FreePort();
                // One TcpServer channel serves both data and configuration, so a single client
                // connection receives CFG, header and data frames.
                var channel = new Settings.PmuChannelConnection { PortType = PortType.TcpServer, IpAddress = IPAddress.Loopback, IpPort = _outputPort };
                Settings.Current.C37118.PdcConnections.Add(new Settings.PdcConnection(new Settings.PmuMapping(PmuId, PmuId))
                    { PdcId = PdcId, DataChannel = channel, ConfigChannel = channel });
                // InitOutputs runs after the settings change so that it picks up the new
                // connection; StartOutputs then opens it.
                _fixture.Service.C37118.InitOutputs();
                _fixture.Service.C37118.StartOutputs();
                // Starts the PMU 110 process whose measurements the output forwards.
                _fixture.StartDevice(PmuId);
            }
            // Runs on every call, not just the first, so each test waits for the pipeline of PMU
            // 110 before using the port.
            Assert.True(ServiceFixture.WaitFor(() => _fixture.Service.Pdc.GetPipeline(PmuId) != null), "PMU 110 not connected");
            return _outputPort;
        }

        /// <summary>
        /// Takes the connection string from the NHibernate configuration. Passing "" clears the
        /// default schema so queries can name a partition schema explicitly, while null keeps the
        /// configured one.
        /// </summary>
        private static MySqlConnection OpenDatabase(string database = null)
        {
            var cfg = new NHibernate.Cfg.Configuration().Configure();
            var server = new MySqlConnectionStringBuilder(cfg.GetProperty("connection.connection_string"));
            if (database != null)
                server.Database = database;
            var conn = new MySqlConnection(server.ConnectionString);
            conn.Open();
            return conn;
        }

        private static object Query(MySqlConnection conn, string sql, params object[] values)
        {
            var command = new MySqlCommand(sql, conn);
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("@p" + i, values[i]);
            return command.ExecuteScalar();
        }

        /// <summary>
        /// Reads one C37.118 frame. The first four bytes hold the sync byte and the big-endian
        /// FRAMESIZE, which counts the whole frame including those four bytes. With head bytes 2
        /// and 3 as 0x00 0x40, the frame is 64 bytes, and 60 more are read after the copied head.
        /// </summary>
        private static byte[] ReadFrame(Stream stream)
        {
            var head = new byte[4];
            ReadExactly(stream, head, 0, 4);
            Assert.Equal(0xAA, head[0]);
            var frame = new byte[(head[2] << 8) | head[3]];
            Array.Copy(head, frame, 4);
            ReadExactly(stream, frame, 4, frame.Length - 4);
            return frame;
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so this loops until count bytes have
        /// arrived. For example, asking for 60 and getting 40 then 20 ends after two reads. A read
        /// of 0 means the peer closed the link and fails the test instead of looping forever.
        /// </summary>
        private static void ReadExactly(Stream stream, byte[] buffer, int offset, int count)
        {
            for (int n; count > 0; offset += n, count -= n)
                Assert.True((n = stream.Read(buffer, offset, count)) > 0, "the output closed the link");
        }

        private static void Send(Stream stream, CommandType command)
        {
            // Builds a command frame with IDCODE 111, stamped with the current UTC time, and
            // serializes it against a default configuration for that id before writing all its
            // bytes.
            var frame = new FrameSerializer<CommandFrame>(new CommandFrameSerializer()).Serialize(new CommandFrame(PdcId, Obtarel.Pmu.C37_118.Messages.Timestamp.UtcNow, command), ConfigurationFrame.CreateDefault(PdcId));
            stream.Write(frame.ToArray(), 0, frame.Length);
        }

        [Fact]
        public void OutputSendsConfigurationAndTheStandInsPhasors()
        {
            var port = StartOutput();
            TcpClient client = null;
            // Retries the connect until the output's listener accepts. A refused connect throws
            // SocketException, which counts as not ready yet, and a client connected on an earlier
            // try is kept.
            Assert.True(ServiceFixture.WaitFor(() =>
            {
                try { return client?.Connected == true || (client = new TcpClient("127.0.0.1", port)).Connected; }
                catch (SocketException) { return false; }
            }), "no output on port " + port);
            using (client)
            {
                var stream = client.GetStream();
                // A 20 s read timeout makes a silent output fail the test with an IOException
                // instead of hanging it.
                stream.ReadTimeout = 20000;

                // CFG-2 has to come first: its parsed configuration is the context for parsing the
                // header, CFG-3 and data frames below.
                Send(stream, CommandType.SendCfgFrame2);
                var cfg = new FrameSerializer<ConfigurationFrame>(new ConfigurationFrameSerializer()).Deserialize(ReadFrame(stream).AsIndexable(), ConfigurationFrame.CreateDefault(PdcId));
                Assert.True(cfg.IsSuccess, "CFG-2 not parsed: " + cfg.Type);
                Assert.Equal(PdcId, cfg.Value.SourceId);
                // The output presents the single PMU 110 as one configuration cell under the
                // stream id 111.
                Assert.Equal(PmuId, cfg.Value.ConfigurationCells.Single().SourceId);

                Send(stream, CommandType.SendHeaderFrame);
                Assert.True(new FrameSerializer<HeaderFrame>(new HeaderFrameSerializer()).Deserialize(ReadFrame(stream).AsIndexable(), cfg.Value).IsSuccess, "header not parsed");
                Send(stream, CommandType.SendCfgFrame3);
                var cfg3 = new FrameSerializer<ConfigurationFrame>(new ConfigurationDetailedFrameSerializer()).Deserialize(ReadFrame(stream).AsIndexable(), cfg.Value);
                Assert.True(cfg3.IsSuccess, "CFG-3 not parsed: " + cfg3.Type);
                Assert.Equal(PmuId, cfg3.Value.ConfigurationCells.Single().SourceId);

                Send(stream, CommandType.EnableRealTimeData);
                var data = new FrameSerializer<DataFrame>(new DataFrameSerializer()).Deserialize(ReadFrame(stream).AsIndexable(), cfg.Value);
                Assert.True(data.IsSuccess, "data frame not parsed: " + data.Type);
                // The stand-in's first voltage and current at that time (stubs/PmuDevice Measure)
                var t = data.Value.Timestamp.UnixSecondOfCentury - ServiceFixture.EpochUnixTime + data.Value.Timestamp.FractionOfSecond;
                var phasors = data.Value.DataCells.Single().Phasors;
                Assert.Equal(230 + 3 * Math.Sin(2 * Math.PI * t / 60), phasors[0].Abs, 0.05);
                // The first current sits at half the phasor count, after the voltages: with 6
                // phasor channels it is index 3. At t = 75 its expected magnitude is 100 +
                // 20·sin(π/2) = 120, with a tolerance of 0.05.
                Assert.Equal(100 + 20 * Math.Sin(2 * Math.PI * t / 300), phasors[cfg.Value.ConfigurationCells[0].PhasorChannels.Count / 2].Abs, 0.05);

                // The console's status of the output: connected, with its cell
                var statuses = new ConcurrentQueue<C37118OutputStatusesDTO>();
                using (var console = new MessageClient("127.0.0.1", _fixture.ConsolePort))
                {
                    console.Dispatcher.AddConsumer(DelegateConsumer.From<C37118OutputStatusesDTO>(statuses.Enqueue));
                    console.Start();
                    // Status messages keep arriving, so the wait passes on any one that lists
                    // channel 111 as connected with exactly PMU 110 behind it.
                    Assert.True(ServiceFixture.WaitFor(() => statuses.Any(s => s.Channels.Any(c => c.SourceId == PdcId && c.Connected && c.Devices.SequenceEqual(new[] { PmuId })))), "no C37.118 output status");
                }
            }
        }

        [Fact]
        public void InputLinkFedByTheRelayStoresItsMeasurements()
        {
            var outputPort = StartOutput();
            // Measurements are stored in a schema per PMU and month. The id 112 is padded to
            // 00112, giving ALVEDEX_P00112_ followed by year and month.
            var partition = $"ALVEDEX_P{InputPmuId:00000}_{DateTime.UtcNow:yyyy_MM}";
            // Only rows reported after this tick count, so rows left from earlier runs cannot
            // satisfy the wait.
            var since = DateTime.UtcNow.Ticks;
            using (var conn = OpenDatabase())
            {
                // Removes any row left by an earlier run before inserting, so only this test's
                // link row for PMU 112 exists.
                Query(conn, "DELETE FROM C37linkConfig WHERE AlvedexPmuId = @p0", InputPmuId);
                Query(conn, "INSERT INTO C37linkConfig (AlvedexPmuId, IsEnabled, IsVirtual, IsHidden, DeviceType, StreamPmuId, CfgType, CfgIpAddress, CfgPort, DataType, DataIpAddress, DataPort, UseCoreSockets, Fps) " +
                    "VALUES (@p0, 1, 0, 0, 0, @p1, 0, '127.0.0.1', @p2, 0, '127.0.0.1', @p2, 1, 10)", InputPmuId, PdcId, outputPort);
                var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                // Climbs from the test binaries to the folder holding Obtarel.sln, which is the
                // base of the relay's path.
                while (!File.Exists(Path.Combine(root.FullName, "Obtarel.sln")))
                    root = root.Parent;
                // This is the name of the folder one level above the test binaries' folder. It is
                // reused in the relay's path so the relay comes from the matching build folder.
                var bin = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
                // The relay runs under mono, listening on 10000 + 112 = 10112 and reading from the
                // output's loopback port. Its standard output is captured rather than shown.
                var relay = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(root.FullName, "stubs", "C37118Relay", "bin", bin, "net48", "C37118Relay.exe")}\" listen={10000 + InputPmuId} source=127.0.0.1:{outputPort}")
                    { UseShellExecute = false, RedirectStandardOutput = true });
                try
                {
                    // InitInputs runs after the insert, so the new row is there when the inputs
                    // are set up.
                    _fixture.Service.C37118.InitInputs();
                    _fixture.Service.C37118.StartInputs();
                    using (var stored = OpenDatabase(""))
                        Assert.True(ServiceFixture.WaitFor(() =>
                        {
                            // U1real <> 0 requires real voltage values rather than empty rows. The
                            // query throws MySqlException while the partition schema is still
                            // missing.
                            try { return Convert.ToInt64(Query(stored, $"SELECT COUNT(*) FROM `{partition}`.PhasorMeasurement WHERE U1real <> 0 AND ReportedTicks > @p0", since)) > 0; }
                            catch (MySqlException) { return false; } // the partition comes with the first batch
                        }), "no phasors stored in " + partition);
                }
                finally
                {
                    // Stops the relay, removes the link row, then reruns InitInputs so the service
                    // sets its inputs up again without the row.
                    relay.Kill();
                    Query(conn, "DELETE FROM C37linkConfig WHERE AlvedexPmuId = @p0", InputPmuId);
                    _fixture.Service.C37118.InitInputs();
                }
            }
        }

        [Fact]
        public void FrequencyRuleOpensAnEventAndClosesItBackUnderTheThreshold()
        {
            using (var conn = OpenDatabase())
            {
                // The stand-in's frequency swings 50 Hz ± 0.05 over two minutes
                Query(conn, "INSERT INTO ValueDefinition (PmuId, Processing, PerUnitVoltage, Description, Quantity, VectorType, Property, PhaseNumber) VALUES (@p0, 0, 0, 'test frequency', 5, 0, 0, 0)", RulePmuId);
                // The rule compares against 50 in the HigherThan direction, runs online, and has
                // no threshold, hysteresis or start delay.
                Query(conn, "INSERT INTO AnalysisRule (Description, IsHidden, ShouldRunOnline, LeftValue_id, Comparing, ExpectedValue, ErrorThreshold, ValueHysteresis, TriggerStartDelay, TimeHysteresis, Direction, NativeAnalysisRuleType) " +
                    "VALUES ('test frequency over 50 Hz', 0, 1, LAST_INSERT_ID(), 0, 50, 0, 0, 0, 0, @p0, 0)", (int)Obtarel.Pmu.Entities.ThresholdDirection.HigherThan);
                // LAST_INSERT_ID now returns the rule's id, the last row inserted on this
                // connection.
                var rule = Convert.ToInt64(Query(conn, "SELECT LAST_INSERT_ID()"));
                var device = _fixture.StartDevice(RulePmuId);
                try
                {
                    // Counts events of this rule and PMU that belong to an EventGroup. The
                    // condition is appended to the SQL, so it must start with AND.
                    Func<string, long> events = condition => Convert.ToInt64(Query(conn, "SELECT COUNT(*) FROM Event e JOIN EventGroup g ON g.Id = e.EventGroup_id WHERE e.AnalysisRule_id = @p0 AND e.PmuId = @p1" + condition, rule, RulePmuId));
                    // The frequency is above 50 Hz for half of each swing, so an event has to
                    // open. The next wait needs it closed, with a duration and an end after its
                    // start, once the frequency falls back.
                    Assert.True(ServiceFixture.WaitFor(() => events("") > 0, 4), "no event opened");
                    Assert.True(ServiceFixture.WaitFor(() => events(" AND e.Duration IS NOT NULL AND e.TimeEnded > e.TimeStarted") > 0, 3), "the event was not closed");
                }
                finally
                {
                    device.Kill();
                    // The rule is switched off rather than deleted, so it stops producing events
                    // while it and its events stay in the database.
                    Query(conn, "UPDATE AnalysisRule SET ShouldRunOnline = 0 WHERE Id = @p0", rule);
                }
            }
        }
    }
}
