using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MySqlConnector;
using Xunit;

namespace Obtarel.Pmu.Concentrator.Tests
{
    public class ConcentratorTests
    {
        private const int PmuId = 77;

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static Process StartDevice(int port)
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            var configuration = dir.Parent.Name;
            while (!File.Exists(Path.Combine(dir.FullName, "Obtarel.sln")))
                dir = dir.Parent;
            var exe = Path.Combine(dir.FullName, "stubs", "PmuDevice", "bin", configuration, "net48", "PmuDevice.exe");
            return Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" port={port} pmu-id={PmuId}") { UseShellExecute = false, RedirectStandardOutput = true });
        }

        private static long StoredPhasors(MySqlConnection conn, string partition)
        {
            try
            {
                return Convert.ToInt64(new MySqlCommand($"SELECT COUNT(*) FROM `{partition}`.PhasorMeasurement", conn).ExecuteScalar());
            }
            catch (MySqlException)
            {
                return 0; // the partition is created with the first saved batch
            }
        }

        [Fact]
        public void StoresWhatAConnectedPmuSends()
        {
            var dir = Path.Combine(Path.GetTempPath(), "concentrator-test-" + Guid.NewGuid().ToString("N"));
            Obtarel.Pmu.Data.Settings.Load(Path.Combine(dir, "data.config"));
            Settings.Load(Path.Combine(dir, "concentrator.config"));
            Settings.Current.CommMonitor.DevicePort = FreePort();

            var cfg = new NHibernate.Cfg.Configuration().Configure();
            var server = new MySqlConnectionStringBuilder(cfg.GetProperty("connection.connection_string"));
            var partition = $"{server.Database}_P{PmuId:00000}_{DateTime.UtcNow:yyyy_MM}";
            server.Database = "";
            using (var conn = new MySqlConnection(server.ConnectionString))
            {
                conn.Open();
                new MySqlCommand($"DROP DATABASE IF EXISTS `{partition}`", conn).ExecuteNonQuery();

                var service = new ConcentratorService();
                service.Start();
                var device = StartDevice(Settings.Current.CommMonitor.DevicePort);
                try
                {
                    var deadline = DateTime.UtcNow.AddMinutes(3);
                    while (StoredPhasors(conn, partition) == 0 && DateTime.UtcNow < deadline)
                        Thread.Sleep(500);

                    Assert.NotNull(service.Pdc.GetPipeline(PmuId));
                    Assert.True(StoredPhasors(conn, partition) > 0, "no phasors stored in " + partition);
                }
                finally
                {
                    device.Kill();
                    service.Stop();
                }
            }
        }
    }
}
