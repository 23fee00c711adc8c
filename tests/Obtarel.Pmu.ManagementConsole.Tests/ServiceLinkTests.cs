/*
 * Runs console components against the concentrator service held by the shared ServiceFixture. Each
 * test starts a PMU process through StartDevice and kills it in a finally block. One test opens
 * MainForm and waits for the device's tab. Another reads, edits, writes and rereads the device
 * configuration through RemoteConfigTabs and config commands. The third sends HELLO? from
 * PmuCommandsProvider and counts the answers in the device's output. xUnit runs the tests of the
 * "Service" collection one at a time, so they do not compete for the one service.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Obtarel.Pmu.Concentrator.Tests;
using Obtarel.Pmu.Concentrator.DevicePipeline;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.ManagementConsole.Commands;
using Obtarel.Pmu.ManagementConsole.Controls;
using Obtarel.Pmu.Remoting;
using Obtarel.Pmu.Remoting.DTOs;
using Obtarel.Pmu.Remoting.UserCommands;
using Obtarel.Threading;
using Xunit;

namespace Obtarel.Pmu.ManagementConsole.Tests
{
    /// <summary>
    /// The console against the concentrator service (its Pdc on the console port) with a stand-in PMU.
    /// </summary>
    [Collection("Service")]
    public class ServiceLinkTests
    {
        /// <summary>
        /// Shared across the collection; it supplies the console port, the service, a folder and
        /// the device processes.
        /// </summary>
        private readonly ServiceFixture _fixture;

        public ServiceLinkTests(ServiceFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void MainWindowShowsTheServicesPmu()
        {
            // Each test uses its own PMU id, so its device and tab are told apart from those of
            // the other tests.
            var device = _fixture.StartDevice(122);
            // Console settings live in the fixture folder and point at the service's console port.
            Settings.Load(Path.Combine(_fixture.Folder, "console.xml"));
            Settings.Current.PdcMessagingPort = _fixture.ConsolePort;
            try
            {
                using (var form = new MainForm())
                {
                    form.Show();
                    var status = form.Controls.OfType<StatusStrip>().Single().Items[0];
                    var pmuTabs = form.Controls.OfType<TabControl>().Single().TabPages.Cast<TabPage>()
                        .Single(t => t.Text == "Details").Controls[0] as TabControl;
                    // Waits up to 120 s for both the connection and the tab with Tag 122. Equals
                    // is needed because Tag is an object holding a boxed int. The last status text
                    // is the failure message.
                    Assert.True(ConsoleLinkTests.WaitFor(() => status.Text.StartsWith("Connected")
                        && pmuTabs.TabPages.Cast<TabPage>().Any(t => Equals(t.Tag, 122)), 120), status.Text);
                }
            }
            finally
            {
                // Killed in finally, so a failed wait does not leave the device running.
                device.Kill();
            }
        }

        [Fact]
        public void RemoteConfigurationReadChangedAndWrittenIsReadBackChanged()
        {
            const int pmuId = 123;
            // The argument "fw=1400" is passed to the device when it starts.
            var device = _fixture.StartDevice(pmuId, "fw=1400");
            // Only config answers for this PMU are queued; Run picks out its own by reason.
            var answers = new ConcurrentQueue<DeviceConfigTxRxUserCommand>();
            using (var client = new MessageClient("127.0.0.1", _fixture.ConsolePort))
            using (var form = new Form())
            {
                var tabs = new RemoteConfigTabs { NoWindowOnError = true };
                form.Controls.Add(tabs);
                form.Show();
                client.Dispatcher.AddConsumer(DelegateConsumer.From<UserCommandDTO>(a =>
                {
                    if (a.PmuId == pmuId && a.Command is DeviceConfigTxRxUserCommand answer)
                        answers.Enqueue(answer);
                }));
                // Consumers are added before Start, so no answer arrives unhandled.
                client.Start();
                // as the console's remote configuration form: the command, then status requests until it is done
                DeviceConfig Run(DeviceCfgCommandType type, DeviceConfig config)
                {
                    var reason = "test/" + type + "/" + System.DateTime.UtcNow.Ticks; // tells the status answers of this command from earlier ones
                    // The command itself; its result is collected through the status requests
                    // below.
                    client.Dispatcher.Dispatch(new UserCommandDTO(pmuId, new DeviceConfigTxRxUserCommand(reason, pmuId, type) { Config = config }));
                    DeviceConfigTxRxUserCommand done = null;
                    Assert.True(ServiceFixture.WaitFor(() =>
                    {
                        // A status request is sent on every poll, and answers get 300 ms to arrive
                        // before the queue is searched.
                        client.Dispatcher.Dispatch(new UserCommandDTO(pmuId, new DeviceConfigTxRxUserCommand(reason, pmuId, DeviceCfgCommandType.StatusReq)));
                        Thread.Sleep(300);
                        // Only a status answer for this command at 100 percent progress ends the
                        // wait, and LastOrDefault takes the latest one.
                        done = answers.LastOrDefault(x => x.Reason == reason && x.Type == DeviceCfgCommandType.StatusReq && x.Progress == 100);
                        return done != null;
                    }), "no answer to " + type);
                    // A finished command can still fail; its status text becomes the failure
                    // message.
                    Assert.False(done.IsError, done.Status);
                    return done.Config;
                }
                try
                {
                    // The pipeline may not exist yet, in which case ?. yields null and the pattern
                    // fails. The wait ends once the PMU's context is known and offers remote
                    // configuration.
                    Assert.True(ServiceFixture.WaitFor(() => client.IsConnected
                        && _fixture.Service.Pdc.GetPipeline(pmuId)?.GetDataStore().PmuContext is IPmuContext context
                        && context.IsFunctionalityKnown() && context.Capabilities.SupportsRemoteConfig), "no link or no remote configuration");

                    // Reading first fills the tabs with the device's current values, so the config
                    // written below starts from them.
                    tabs.WriteToGui(Run(DeviceCfgCommandType.ReadReq, null));
                    ((NumericUpDown) tabs.Controls.Find("tbUnominal", true).Single()).Value = 240;
                    tabs.Controls.Find("tbDeviceIP", true).Single().Text = "192.168.1.101";
                    Run(DeviceCfgCommandType.WriteReq, tabs.ReadFromGui());

                    // A fresh read shows whether the written values reached the device.
                    var readBack = Run(DeviceCfgCommandType.ReadReq, null);
                    Assert.Equal(240m, readBack.Meas.UNominal);
                    Assert.Equal("192.168.1.101", readBack.Ethernet.Ip.ToString());
                }
                finally
                {
                    device.Kill();
                }
            }
        }

        [Fact]
        public void HelloFromTheContextMenuReachesThePmuAndItsAnswerComesBack()
        {
            // Counts the lines in the device's output that report an answered HELLO?. Interlocked
            // keeps each increment atomic, since the output callback may run on another thread.
            var hellosAnswered = 0;
            var device = _fixture.StartDevice(121, output: line =>
            {
                if (line.Contains("HELLO? answered"))
                    Interlocked.Increment(ref hellosAnswered);
            });
            var answers = new ConcurrentQueue<UserCommandDTO>();
            using (var client = new MessageClient("127.0.0.1", _fixture.ConsolePort))
            {
                var provider = new PmuCommandsProvider(client, () => null, () => null, () => null, () => null, () => null, () => null, () => false);
                // The provider consumes RealTimeState, so its commands follow the PMU's online
                // state. Answers to user commands are queued separately.
                client.Dispatcher.AddConsumer<RealTimeState>(provider).AddConsumer(DelegateConsumer.From<UserCommandDTO>(answers.Enqueue));
                client.Start();
                // The command is looked up again on each call rather than kept.
                IPmuCommand Hello() => provider.GetCommands(121).Single(c => c.Name == "Send HELLO? message");
                try
                {
                    // Enabled is the sign that the console sees the PMU as online.
                    Assert.True(ServiceFixture.WaitFor(() => Hello().Enabled), "the PMU is not online in the console");
                    // Counting from here on means only answers to this test's sends pass the
                    // check.
                    var before = hellosAnswered;

                    // the service drops a HELLO? within 2 s of the last one, so it is sent again until one passes
                    Assert.True(ServiceFixture.WaitFor(() =>
                    {
                        Hello().Execute(new GuiContext());
                        // 2.5 s is longer than the 2 s in which the service drops a repeat, so the
                        // next send can pass.
                        Thread.Sleep(2500);
                        return hellosAnswered > before;
                    }), "the PMU got no HELLO?");
                    // The service's answer comes back to the console as a RequestHelloUserCommand
                    // for PMU 121.
                    Assert.True(ServiceFixture.WaitFor(() => answers.Any(a => a.PmuId == 121 && a.Command is RequestHelloUserCommand)), "no answer");
                }
                finally
                {
                    device.Kill();
                }
            }
        }
    }
}
