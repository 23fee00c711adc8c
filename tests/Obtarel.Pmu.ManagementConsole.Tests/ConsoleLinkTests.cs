/*
 * Drives the management console against a MessageServer on a loopback port. The first test runs
 * MainForm with Settings pointing at that port, pushes PMU states and a block map through the
 * server's dispatcher, and waits on the form's controls. The second feeds states straight into a
 * PmuCommandsProvider and reads the firmware upload commands it offers. WaitFor polls while
 * pumping window messages, and ServiceLinkTests reuses it.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Obtarel.Collections;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.ManagementConsole.Commands;
using Obtarel.Pmu.Remoting;
using Obtarel.Pmu.Remoting.DTOs;
using Obtarel.Pmu.Remoting.UserCommands;
using Obtarel.Threading;
using Obtarel.WinForms.Controls;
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
            // Port 0 lets the OS pick a free port. The listener is stopped at once so the server
            // or client can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        internal static bool WaitFor(Func<bool> condition, int seconds = 10)
        {
            // Polls every 50 ms until the condition holds or the time is up, and returns false on
            // timeout.
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end) {
                // The form lives on this thread, so its pending window messages must be processed
                // here for its updates to happen while the test waits.
                Application.DoEvents();
                if (condition()) return true;
                Thread.Sleep(50);
            }
            return false;
        }

        private static RealTimeState State(int id, PmuProperties properties, DeviceFunctions functions = DeviceFunctions.None)
        {
            // One status for one device, already in the packet mode and with the packet mode as
            // its target.
            return new RealTimeState(new[] { new StatusData { DeviceId = id, DeviceName = "PMU " + id, CurrentMode = PmuMode.ObtarelPacket,
                TargetMode = PmuMode.ObtarelPacket, PmuProperties = properties, DeviceFunctions = functions } });
        }

        [Fact]
        public void LiveStatusShowsThePmuAndDetailsAsksForItsCommMap()
        {
            var port = FreePort();
            // A fresh settings file per run, so the form connects only to this test's port.
            Settings.Load(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml"));
            Settings.Current.PdcMessagingPort = port;
            using (var server = new MessageServer("test", port))
            using (var form = new MainForm())
            {
                var requests = new BlockingCollection<BlockMapRequestDTO>();
                // Collects the block map requests that the form sends to the server.
                server.Dispatcher.AddConsumer(DelegateConsumer.From<BlockMapRequestDTO>(requests.Add));
                form.Show();
                var mainTabs = form.Controls.OfType<TabControl>().Single();
                var pmuTabs = mainTabs.TabPages.Cast<TabPage>().Single(t => t.Text == "Details").Controls.OfType<CustomTabControl>().Single();
                // The state is sent again on each poll, so a state sent before the form's client
                // connected does not decide the outcome.
                Assert.True(WaitFor(() => { server.Dispatcher.Dispatch(State(5, PmuProperties.ObtarelRackPMU_R2)); return pmuTabs.TabCount == 1; }));
                // The PMU's tab carries its device id in Tag.
                Assert.Equal(5, pmuTabs.TabPages[0].Tag);

                // Selecting main tab 1 is what makes the form ask for the block map of PMU 5.
                mainTabs.SelectedIndex = 1;
                Assert.True(WaitFor(() => requests.TryTake(out var request) && request.DeviceId == 5));
                // A map from 0 to 100 holding one range, 10 to 20, received on time at 50 fps.
                var range = new StatusRange<PacketInfo>(Range.Create<uint>(10, 20), new PacketInfo(PacketStatus.ReceivedOnTime, new Fps(50), 1000));
                server.Dispatcher.Dispatch(new BlockMapResponseDTO(5, Range.Create<uint>(0, 100), new IStatusRange<PacketInfo>[] { range }.AsIndexable()));
                var map = pmuTabs.TabPages[0].Controls[0].Controls[0].Controls.OfType<BlockMap<PacketInfo>>().Single();
                // The answer has been applied once the map view exists and spans the whole 0 to
                // 100 range.
                Assert.True(WaitFor(() => map.MapView != null && map.MapView.TotalMapRange.End == 100));
            }
        }

        [Fact]
        public void FirmwareUploadIsOfferedOnlyForTheDeviceFamilyOfThePmu()
        {
            var hex = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "_v1.2.3.hex");
            File.WriteAllText(hex, ":00000001FF");
            var file = new FwVersionParser(FlashUploadDeviceType.PmuR2, hex);
            // No server listens on this port, and the client is not started; the provider only
            // needs the client object.
            using (var client = new MessageClient("127.0.0.1", FreePort()))
            {
                // Every device family gets the same version getter, so which uploads appear
                // depends only on the PMU's status.
                var provider = new PmuCommandsProvider(client, file.GetVersion, file.GetVersion, file.GetVersion, file.GetVersion, file.GetVersion, file.GetVersion, () => false);
                string[] Uploads(RealTimeState state)
                {
                    provider.ConsumeItem(state);
                    var admin = provider.GetCommands(state.Statuses[0].DeviceId).OfType<PmuCommandCollection>().Single();
                    // A name "Start X flash upload" gives X: Substring skips the 6 characters of
                    // "Start " and stops before " flash upload".
                    return admin.Children.Select(c => c.Name).Where(n => n != null && n.StartsWith("Start "))
                        .Select(n => n.Substring(6, n.IndexOf(" flash upload") - 6)).ToArray();
                }

                Assert.Equal(new[] { "OBTAREL PMU-R1F (R2)" }, Uploads(State(3, PmuProperties.ObtarelRackPMU_R2)));
                // The RX device function turns an R2 rack PMU into the RX family.
                Assert.Equal(new[] { "OBTAREL PMU-RX" }, Uploads(State(4, PmuProperties.ObtarelRackPMU_R2, DeviceFunctions.ObtarelPmuRX)));
                Assert.Equal(new[] { "PMU (handheld/R1/RP)" }, Uploads(State(5, PmuProperties.ObtarelPMU_Portable_or_RackV1)));
                // A PMU with OBTARELLink is offered both uploads, in this order.
                Assert.Equal(new[] { "PMU (handheld/R1/RP)", "STERLINK (handheld+OBTARELLink)" }, Uploads(State(6, PmuProperties.ObtarelPMUWithObtarelLink)));
                // a PMU whose status has not come yet gets its admin menu, without uploads
                Assert.DoesNotContain(provider.GetCommands(8).OfType<PmuCommandCollection>().Single().Children, c => c.Name != null && c.Name.StartsWith("Start "));
            }
        }
    }
}
