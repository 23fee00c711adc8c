using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Obtarel.Pmu.ManagementConsole.Commands;
using Obtarel.Pmu.Remoting;
using Obtarel.Pmu.Remoting.DTOs;
using Obtarel.Pmu.Remoting.UserCommands;
using Obtarel.Threading;
using Xunit;

namespace Obtarel.Pmu.ManagementConsole.Tests
{
    /// <summary>
    /// The console against a concentrator's MessageServer on loopback.
    /// </summary>
    public class ConsoleLinkTests
    {
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static bool WaitFor(Func<bool> condition)
        {
            var end = DateTime.UtcNow.AddSeconds(10);
            while (DateTime.UtcNow < end) {
                Application.DoEvents();
                if (condition()) return true;
                Thread.Sleep(50);
            }
            return false;
        }

        [Fact]
        public void MainWindowConnectsToTheConcentratorFromTheSettings()
        {
            var port = FreePort();
            Settings.Load(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml"));
            Settings.Current.PdcMessagingPort = port;
            using (var server = new MessageServer("test", port))
            using (var form = new MainForm())
            {
                form.Show();
                var status = form.Controls.OfType<StatusStrip>().Single().Items[0];
                Assert.True(WaitFor(() => status.Text.StartsWith("Connected")), status.Text);
            }
        }

        [Fact]
        public void ContextMenuCommandReachesTheConcentrator()
        {
            var port = FreePort();
            using (var server = new MessageServer("test", port))
            using (var client = new MessageClient("127.0.0.1", port))
            {
                var commands = new BlockingCollection<UserCommandDTO>();
                server.Dispatcher.AddConsumer(DelegateConsumer.From<UserCommandDTO>(commands.Add));
                var connected = new ManualResetEventSlim();
                client.Connected += c => connected.Set();
                client.Start();
                Assert.True(connected.Wait(10000));

                new UserCommandWrapper(7, "Send HELLO? message", true, client.Dispatcher, () => new RequestHelloUserCommand()).Execute(new GuiContext());

                Assert.True(commands.TryTake(out var received, 10000));
                Assert.Equal(7, received.PmuId);
                Assert.IsType<RequestHelloUserCommand>(received.Command);
            }
        }
    }
}
