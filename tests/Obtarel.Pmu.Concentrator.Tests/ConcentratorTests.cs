/*
 * Checks storage end to end and firmware upload progress. The first test starts a PMU process and
 * counts the phasor rows stored in that PMU's monthly partition. The second checks the arithmetic
 * of UploadState's progress in process, without the service.
 */
using System;
using MySqlConnector;
using Obtarel.Pmu.Concentrator.FlashUpload;
using Xunit;

namespace Obtarel.Pmu.Concentrator.Tests
{
    [Collection("Service")]
    public class ConcentratorTests
    {
        private const int PmuId = 77;
        private readonly ServiceFixture _fixture;

        public ConcentratorTests(ServiceFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Returns 0 instead of throwing while the partition schema does not exist yet, so it can
        /// be polled from the start.
        /// </summary>
        private static long StoredPhasors(MySqlConnection conn, string partition, long since)
        {
            try
            {
                var command = new MySqlCommand($"SELECT COUNT(*) FROM `{partition}`.PhasorMeasurement WHERE ReportedTicks > @since", conn);
                command.Parameters.AddWithValue("@since", since);
                return Convert.ToInt64(command.ExecuteScalar());
            }
            catch (MySqlException)
            {
                return 0; // the partition is created with the first saved batch
            }
        }

        [Fact]
        public void StoresWhatAConnectedPmuSends()
        {
            var cfg = new NHibernate.Cfg.Configuration().Configure();
            var server = new MySqlConnectionStringBuilder(cfg.GetProperty("connection.connection_string"));
            // The partition name is built from the configured schema before it is cleared. A
            // schema X gives X_P00077_ followed by year and month.
            var partition = $"{server.Database}_P{PmuId:00000}_{DateTime.UtcNow:yyyy_MM}";
            // Clearing the schema lets the connection query the partition schema by its full name.
            server.Database = "";
            using (var conn = new MySqlConnection(server.ConnectionString))
            {
                conn.Open();
                // Ticks taken before the device starts, so only rows written in this run count.
                var since = DateTime.UtcNow.Ticks;

                var device = _fixture.StartDevice(PmuId);
                try
                {
                    // The wait's result is not asserted here. The check below repeats the count,
                    // so a failure names the partition.
                    ServiceFixture.WaitFor(() => StoredPhasors(conn, partition, since) > 0);

                    Assert.NotNull(_fixture.Service.Pdc.GetPipeline(PmuId));
                    Assert.True(StoredPhasors(conn, partition, since) > 0, "no phasors stored in " + partition);
                }
                finally
                {
                    device.Kill();
                }
            }
        }

        [Fact]
        public void FirmwareUploadProgressStaysAtZeroUntilAPageIsConfirmed()
        {
            var state = new UploadState();
            // Two 16-byte pages at offsets 0 and 16. Progress stays 0 after both are added, and
            // taking one of the two off the output queue gives 0.5.
            var first = new FlashPageInfo(FlashMemoryLocation.Internal, 0, 16);
            state.AddPage(first);
            state.AddPage(new FlashPageInfo(FlashMemoryLocation.Internal, 16, 16));
            Assert.Equal(0, state.Progress);

            state.RemovePageFromOutputQueue(first);
            Assert.Equal(0.5, state.Progress);
        }
    }
}
