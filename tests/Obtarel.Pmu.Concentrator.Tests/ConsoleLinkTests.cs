using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Obtarel.Pmu.Remoting;
using Obtarel.Pmu.Remoting.DTOs;
using Obtarel.Pmu.Remoting.UserCommands;
using Obtarel.Threading;
using Xunit;

// Each test starts the service, which holds the console's port and the static settings
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obtarel.Pmu.Concentrator.Tests
{
    [Collection("Console link")]
    public class ConsoleLinkTests
    {
        private const int PmuId = 78;

        private static bool WaitFor(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddMinutes(3);
            while (!condition() && DateTime.UtcNow < deadline)
                Thread.Sleep(200);
            return condition();
        }

        [Fact]
        public void ConsoleCommandReachesThePmuAndStatusComesBack()
        {
            var dir = Path.Combine(Path.GetTempPath(), "concentrator-test-" + Guid.NewGuid().ToString("N"));
            Obtarel.Pmu.Data.Settings.Load(Path.Combine(dir, "data.config"));
            Settings.Load(Path.Combine(dir, "concentrator.config"));
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Settings.Current.CommMonitor.DevicePort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var service = new ConcentratorService();
            service.Start();
            var bin = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            var root = bin;
            while (!File.Exists(Path.Combine(root.FullName, "Obtarel.sln")))
                root = root.Parent;
            var exe = Path.Combine(root.FullName, "stubs", "PmuDevice", "bin", bin.Parent.Name, "net48", "PmuDevice.exe");
            var device = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" port={Settings.Current.CommMonitor.DevicePort} pmu-id={PmuId}")
                { UseShellExecute = false, RedirectStandardOutput = true });
            var hellosAnswered = 0;
            device.OutputDataReceived += (sender, e) =>
            {
                if (e.Data != null && e.Data.Contains("HELLO? answered"))
                    Interlocked.Increment(ref hellosAnswered);
            };
            device.BeginOutputReadLine();

            var answers = new ConcurrentQueue<UserCommandDTO>();
            var states = new ConcurrentQueue<RealTimeState>();
            var client = new MessageClient("127.0.0.1", 49032);
            client.Dispatcher
                .AddConsumer(DelegateConsumer.From<UserCommandDTO>(answers.Enqueue))
                .AddConsumer(DelegateConsumer.From<RealTimeState>(states.Enqueue));
            try
            {
                client.Start();
                Assert.True(WaitFor(() => client.IsConnected && service.Pdc.GetPipeline(PmuId) != null), "no link or no pipeline");
                Thread.Sleep(3000); // the service drops a HELLO? sent within 2 s of the last one
                var before = hellosAnswered;

                client.Dispatcher.Dispatch(new UserCommandDTO(PmuId, new RequestHelloUserCommand()));

                Assert.True(WaitFor(() => hellosAnswered > before), "the PMU got no HELLO?");
                Assert.True(WaitFor(() => answers.Any(a => a.PmuId == PmuId && a.Command is RequestHelloUserCommand)), "no answer");
                Assert.True(WaitFor(() => states.Any(s => s.Statuses.Any(d => d.DeviceId == PmuId))), "no live status of the PMU");
            }
            finally
            {
                client.Dispose();
                device.Kill();
                service.Pdc.Stop(); // not the whole service: its data layer is shared by the process, and the next test starts another
            }
        }
    }
}
