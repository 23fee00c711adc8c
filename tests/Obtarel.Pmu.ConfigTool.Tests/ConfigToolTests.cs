/*
 * Drives the config tool's WinForms window against a PmuDevice process listening on a free
 * loopback port, which the tool reaches as a TCP client set in freshly loaded settings. WithDevice
 * starts the process, opens the window, waits for its answer box to report the connection and
 * kills the process afterwards. The tests then click controls and poll the answer text while
 * pumping the message loop. One test also saves and reloads the settings to check that the command
 * history survives a restart.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Obtarel.Connections;
using Obtarel.Connections.Ports;
using Xunit;

namespace Obtarel.Pmu.ConfigTool.Tests
{
    /// <summary>
    /// The config tool's main window on a direct TCP link to the PMU stand-in.
    /// </summary>
    public class ConfigToolTests
    {
        /// <summary>
        /// Port 0 lets the OS pick a free loopback port; the listener is released at once, so the
        /// port is known to be free only at the moment it is read.
        /// </summary>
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
            // The build configuration is the name of the output folder's parent, read before dir
            // is walked up to the folder holding Obtarel.sln.
            var configuration = dir.Parent.Name;
            while (!File.Exists(Path.Combine(dir.FullName, "Obtarel.sln")))
                dir = dir.Parent;
            var exe = Path.Combine(dir.FullName, "stubs", "PmuDevice", "bin", configuration, "net48", "PmuDevice.exe");
            // With listen= the device process accepts the connection, since the tool connects as a
            // TCP client.
            return Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" listen={port}") { UseShellExecute = false, RedirectStandardOutput = true });
        }

        private static bool WaitFor(Func<bool> condition)
        {
            var end = DateTime.UtcNow.AddSeconds(20);
            while (DateTime.UtcNow < end)
            {
                // DoEvents runs the form's pending messages, so its controls update while the test
                // thread waits; the check repeats every 50 ms for up to 20 s.
                Application.DoEvents();
                if (condition()) return true;
                Thread.Sleep(50);
            }
            return false;
        }

        /// <summary>
        /// The text is escaped, so characters such as ? match literally.
        /// </summary>
        private static int Count(TextBox box, string text) => Regex.Matches(box.Text, Regex.Escape(text)).Count;

        /// <summary>Opens the window on the stand-in from the settings in the file and runs the test once it is connected.</summary>
        private static void WithDevice(string settingsFile, Action<ConfigToolForm, TextBox> test)
        {
            var port = FreePort();
            Settings.Load(settingsFile);
            Settings.Current.Connection = new ConnectionSettings(PortType.TcpClient, "127.0.0.1:" + port, "");
            var device = StartDevice(port);
            try
            {
                using (var form = new ConfigToolForm())
                {
                    form.Show();
                    // The only top-level TextBox is the answer log; Single throws if the form has
                    // none or several.
                    var answers = form.Controls.OfType<TextBox>().Single();
                    Assert.True(WaitFor(() => answers.Text.Contains("Connected to")), answers.Text);
                    test(form, answers);
                }
            }
            finally
            {
                device.Kill();
            }
        }

        [Fact]
        public void TypedCommandIsAnsweredAndKeptInTheHistory()
        {
            var settingsFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            WithDevice(settingsFile, (form, answers) =>
            {
                var cmdLine = form.Controls.OfType<Panel>().Single();
                cmdLine.Controls.OfType<ComboBox>().Single().Text = "HELLO?";
                cmdLine.Controls.OfType<Button>().Single().PerformClick();
                // the greeting on connect and the answer
                Assert.True(WaitFor(() => Count(answers, "HELLO0001") == 2), answers.Text);
            });

            // Saves to the file last loaded, the one WithDevice loaded, then reloads it into a new
            // window.
            Settings.Save();
            Settings.Load(settingsFile);
            using (var restarted = new ConfigToolForm())
            {
                var cmdText = restarted.Controls.OfType<Panel>().Single().Controls.OfType<ComboBox>().Single();
                Assert.Equal("HELLO?", cmdText.Text);
                Assert.Contains("HELLO?", cmdText.Items.Cast<string>());
            }
        }

        [Fact]
        public void ConfigurationWrittenIsReadBackChanged()
        {
            WithDevice(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml"), (form, answers) =>
            {
                var tools = form.Controls.OfType<ToolStrip>().Single().Items.Cast<ToolStripItem>();
                var deviceIp = (TextBox)form.Controls.Find("tbDeviceIP", true).Single();
                var do1 = (ComboBox)form.Controls.Find("cbDig1", true).Single();
                tools.Single(i => i.Text == "Read configuration").PerformClick();
                // Both configuration codes must be read once and the IP box filled before the
                // values are changed.
                Assert.True(WaitFor(() => Count(answers, "Configuration code 3 read") == 1 && Count(answers, "Configuration code 6 read") == 1 && deviceIp.Text.Length > 0), answers.Text);
                Assert.NotEqual("10.1.2.3", deviceIp.Text);
                Assert.Equal(0, do1.SelectedIndex);

                deviceIp.Text = "10.1.2.3";
                do1.SelectedIndex = 1;
                tools.Single(i => i.Text == "Write configuration").PerformClick();
                // A write is followed by the tool reading both codes back, so each count reaches
                // 2.
                Assert.True(WaitFor(() => Count(answers, "Configuration code 3 read") == 2 && Count(answers, "Configuration code 6 read") == 2), answers.Text);

                // The boxes are cleared first, so the last read can pass only if the device
                // returns the written values.
                deviceIp.Text = "";
                do1.SelectedIndex = 0;
                tools.Single(i => i.Text == "Read configuration").PerformClick();
                Assert.True(WaitFor(() => deviceIp.Text == "10.1.2.3" && do1.SelectedIndex == 1), answers.Text);
            });
        }
    }
}
