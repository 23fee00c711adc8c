using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// The service holds the static settings and a data layer shared by the process:
// one service runs for all tests, one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obtarel.Pmu.Concentrator.Tests
{
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    /// <summary>
    /// The concentrator started once with fresh settings in a temporary folder and a free device port;
    /// tests start stand-in PMUs (stubs/PmuDevice) against it.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        private readonly List<Process> _devices = new List<Process>();

        public ServiceFixture()
        {
            Folder = Path.Combine(Path.GetTempPath(), "concentrator-test-" + Guid.NewGuid().ToString("N"));
            Obtarel.Pmu.Data.Settings.Load(Path.Combine(Folder, "data.config"));
            Settings.Load(Path.Combine(Folder, "concentrator.config"));
            Settings.Current.CommMonitor.DevicePort = FreePort();
            Settings.Current.CommMonitor.ConsolePort = FreePort();
            Settings.Current.Misc.MinutesToDelayPairComparison = 0.25; // the event analysis trails the stored data by 15 s
            Service = new ConcentratorService();
            Service.Start();
        }

        public const uint EpochUnixTime = 1577836800; // the stand-in's message counter 0

        public string Folder { get; }
        public ConcentratorService Service { get; }
        public int DevicePort => Settings.Current.CommMonitor.DevicePort;
        public int ConsolePort => Settings.Current.CommMonitor.ConsolePort;

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static bool WaitFor(Func<bool> condition, int minutes = 3)
        {
            var deadline = DateTime.UtcNow.AddMinutes(minutes);
            while (!condition() && DateTime.UtcNow < deadline)
                Thread.Sleep(200);
            return condition();
        }

        /// <summary>
        /// Starts a stand-in PMU on the service's device port; its output lines go to <paramref name="output"/>.
        /// </summary>
        public Process StartDevice(int pmuId, string options = "", Action<string> output = null)
        {
            var bin = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            var root = bin;
            while (!File.Exists(Path.Combine(root.FullName, "Obtarel.sln")))
                root = root.Parent;
            var exe = Path.Combine(root.FullName, "stubs", "PmuDevice", "bin", bin.Parent.Name, "net48", "PmuDevice.exe");
            var device = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" port={DevicePort} pmu-id={pmuId} {options}")
                { UseShellExecute = false, RedirectStandardOutput = true });
            device.OutputDataReceived += (sender, e) =>
            {
                if (e.Data != null)
                    output?.Invoke(e.Data);
            };
            device.BeginOutputReadLine();
            lock (_devices)
                _devices.Add(device);
            return device;
        }

        public void Dispose()
        {
            lock (_devices)
                _devices.ForEach(d => { if (!d.HasExited) d.Kill(); });
            Service.Stop();
        }
    }
}
