/*
 * Drives one PMU link from a WinForms window. Connect builds a port provider from the saved
 * connection. Each port it reports gets its received bytes queued onto the form's thread into
 * Receive. Receive splits the byte stream into parsed frames for Handle and leftover text for the
 * answer box. Handle fills _config, _answeredCodes and _lastScreen, which WriteConfig, the key
 * handler and CaptureScreen then use. A write only covers parts answered since the last
 * ReadConfig, so a read has to come first; firmware upload and connection edits tear the link down
 * and build it again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
using log4net;
using Obtarel.Collections;
using Obtarel.Connections.Commands;
using Obtarel.Connections.ConfigForms;
using Obtarel.Connections.PortProviders;
using Obtarel.Connections.Ports;
using Obtarel.Extensions;
using Obtarel.FirmwareUpload;
using Obtarel.Parsing;
using Obtarel.Pmu.Concentrator.Remote;
using Obtarel.Pmu.Concentrator.Remote.Commands;
using Obtarel.Pmu.Concentrator.Remote.Messages;
using Obtarel.Pmu.Concentrator.Remote.Parsers;
using Obtarel.Pmu.Concentrator.RemoteConfig.Commands;
using Obtarel.Pmu.Concentrator.RemoteConfig.Messages;
using Obtarel.Pmu.Concentrator.RemoteConfig.Parsers;
using Obtarel.Pmu.ManagementConsole.Controls;
using Obtarel.Pmu.Remoting.DTOs;

namespace Obtarel.Pmu.ConfigTool
{
    /// <summary>
    /// Main window: one direct link to a PMU from Settings.Connection, its remote screen and keys,
    /// its configuration, a command line and the firmware upload.
    /// </summary>
    public class ConfigToolForm : Form
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ConfigToolForm));
        /// <summary>
        /// Markers that Receive looks for, from index 1 on, to find where the next frame may start
        /// inside bytes that did not parse.
        /// </summary>
        private static readonly string[] Cookies = { "SCRN", "CFG" };
        /// <summary>
        /// Handle acts on the screens, configuration errors and configuration tokens taken from
        /// this parser's results.
        /// </summary>
        private readonly IParser<object> _parser = new CompositeParser<object>(new IParser<object>[]
            { new ScreenDataParser(), new DeviceConfigErrorParser(), new DeviceConfigSerializer() });
        private readonly RawToBitmapScreenConverter _screenConverter = new RawToBitmapScreenConverter();
        /// <summary>
        /// Bytes not yet consumed; Receive appends to the end and removes from the front, so a
        /// partial frame stays here until more data arrives.
        /// </summary>
        private readonly List<byte> _received = new List<byte>();
        /// <summary>
        /// Configuration codes parsed without error since the last ReadConfig; WriteConfig sends
        /// only these.
        /// </summary>
        private readonly HashSet<int> _answeredCodes = new HashSet<int>();
        private readonly RemoteConfigTabs _tabs = new RemoteConfigTabs { Dock = DockStyle.Fill };
        private readonly ComboBox _cmdText = new ComboBox { Dock = DockStyle.Fill };
        private readonly TextBox _answers = new TextBox { Dock = DockStyle.Bottom, Height = 100, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        /// <summary>
        /// A Windows Forms timer, so Tick runs on the form's thread like Receive.
        /// </summary>
        private readonly Timer _screenTimer = new Timer();
        /// <summary>
        /// Each tokenizer in Handle parses into this same object, so the parts of one read add up
        /// here.
        /// </summary>
        private DeviceConfig _config = DeviceConfig.CreateEmpty();
        /// <summary>
        /// The last uncompressed 320x240 screen; its ScreenCode goes with each key press, and
        /// CaptureScreen draws it.
        /// </summary>
        private IRawScreenInfo _lastScreen;
        private IPortProvider _provider;
        /// <summary>
        /// Null until the provider reports a port, and set back to null on PortClosed or
        /// Disconnect; Send drops commands while it is null.
        /// </summary>
        private INotifyPort _port;

        private static Settings Settings => Settings.Current;

        public ConfigToolForm()
        {
            Text = "PMU Configuration Tool";
            Size = new Size(1000, 800);
            _tabs.AdminMode = Settings.AdminMode;
            _tabs.UseOldScreenPanel = true;
            _tabs.UpdateControlVisibility();
            // Sends the key with the code of the screen it was pressed on (0 before any screen has
            // arrived), then asks for a new screen so the display follows the key.
            _tabs.PmuKeyClicked += (name, keyCode) =>
            {
                Send(new KeyPressCommand(new KeyInfo(keyCode, _lastScreen?.ScreenCode ?? 0)));
                Send(new ScreenRequestCommand(ScreenDataFormat.Uncompressed_320x240));
            };
            var tools = new ToolStrip();
            tools.Items.Add("Connection...", null, (s, e) => EditConnection());
            tools.Items.Add("Read configuration", null, (s, e) => ReadConfig());
            tools.Items.Add("Write configuration", null, (s, e) => WriteConfig());
            tools.Items.Add("Capture screen", null, (s, e) => CaptureScreen());
            tools.Items.Add("Upload firmware...", null, (s, e) => UploadFirmware());
            var sendButton = new Button { Text = "Send", Dock = DockStyle.Right };
            sendButton.Click += (s, e) => SendCmdText();
            AcceptButton = sendButton;
            var cmdLine = new Panel { Dock = DockStyle.Bottom, Height = 24 };
            cmdLine.Controls.AddRange(new Control[] { _cmdText, sendButton });
            Controls.AddRange(new Control[] { _tabs, cmdLine, _answers, tools });
            // ToArray<object> because Items.AddRange takes an object array.
            _cmdText.Items.AddRange(Settings.CmdTextHistory.ToArray<object>());
            _cmdText.Text = Settings.LastCmdText;
            // Seconds to milliseconds: the default of 2 gives 2000.
            _screenTimer.Interval = (int)(Settings.ScreenRefreshIntervalInSec * 1000);
            _screenTimer.Tick += (s, e) =>
            {
                // Polls only while the LCD screen is the active view.
                if (_tabs.LcdScreenIsActive)
                    Send(new ScreenRequestCommand(ScreenDataFormat.Uncompressed_320x240));
            };
            // Connecting in Load means the window handle already exists when port events call
            // BeginInvoke.
            Load += (s, e) => { Connect(); _screenTimer.Start(); };
            FormClosed += (s, e) => Disconnect();
        }

        private void Connect()
        {
            Text = "PMU Configuration Tool - " + Settings.Connection;
            _provider = PortProviderFactory.GetPortProvider(Settings.Connection);
            _provider.NewPortAvailable += (provider, port) =>
            {
                // BeginInvoke queues Receive on the form's thread, so _received and the controls
                // are touched there in arrival order.
                port.NewDataReceived += (s, e) => BeginInvoke(new Action<byte[]>(Receive), e.Buffer);
                // Clearing the field makes Send stop writing to the closed port.
                port.PortClosed += (s, e) => _port = null;
                _port = port;
                BeginInvoke(new Action<string>(ShowAnswer), "Connected to " + port);
                // What the device sent before the handler was attached (its greeting) waits in the port.
                BeginInvoke(new Action<byte[]>(Receive), port.ReadData());
            };
            _provider.Start();
        }

        private void Disconnect()
        {
            // Both fields are cleared so Send ignores commands and a later Connect starts from a
            // new provider.
            _port?.Close();
            _provider?.Dispose();
            _port = null;
            _provider = null;
        }

        private void EditConnection()
        {
            using (var dialog = new ConnectionDialog(Settings.Connection, new[] { PortType.Serial, PortType.Ftdi, PortType.TcpClient }))
            {
                // Cancel keeps the current link; on OK the link is rebuilt from
                // Settings.Connection.
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
            }
            Disconnect();
            Connect();
        }

        private void Send(IPortCommand command)
        {
            // A local copy, so a PortClosed that clears _port after the null check cannot leave a
            // null to write to.
            var port = _port;
            if (port == null)
                return;
            Log.Info("TX: " + command);
            port.WriteData(command.GetBytes(port));
        }

        private void SendCmdText()
        {
            var text = _cmdText.Text;
            if (text.IsNullOrEmpty())
                return;
            Settings.LastCmdText = text;
            // Remove then Insert(0) keeps one entry per text, latest first: history [b, a] after
            // sending a becomes [a, b].
            Settings.CmdTextHistory.Remove(text);
            Settings.CmdTextHistory.Insert(0, text);
            _cmdText.Items.Remove(text);
            _cmdText.Items.Insert(0, text);
            // Sets the text again after the Items edits, which can change what the box shows.
            _cmdText.Text = text;
            ShowAnswer("> " + text);
            // The typed text goes out as raw ASCII bytes.
            Send(new RawCommand(text.ToAsciiArray()));
        }

        private void ShowAnswer(string text)
        {
            _answers.AppendText(text + Environment.NewLine);
        }

        /// <summary>
        /// Takes the device's screens and configuration frames from the received bytes; what is
        /// neither is an answer to the command line.
        /// </summary>
        private void Receive(byte[] data)
        {
            _received.AddRange(data);
            while (_received.Count > 0)
            {
                var result = _parser.Parse(_received.AsIndexable());
                // Part of a frame: the buffer is kept as it is until more bytes come.
                if (result.Type == ParserResultType.NotEnoughData)
                    return;
                if (result.Success())
                {
                    // NextOffset is the length of the parsed frame, which is dropped before its
                    // value is handled.
                    _received.RemoveRange(0, result.NextOffset);
                    Handle(result.Value);
                    continue;
                }
                // Bytes that neither parse nor wait for more are shown as text up to the next
                // marker. Searching from index 1 keeps a marker at position 0 from giving a length
                // of 0 and looping forever. With "OK\r\nSCRN…", next is 4, "OK\r\n" is shown, and
                // the loop parses again from the marker; with no later marker, the whole buffer is
                // shown. The text index is used as a byte count.
                var text = _received.AsIndexable().ToAsciiString();
                var next = Cookies.Select(c => text.IndexOf(c, 1, StringComparison.Ordinal)).Where(i => i > 0).DefaultIfEmpty(text.Length).Min();
                _received.RemoveRange(0, next);
                ShowAnswer(text.Substring(0, next).ToAsciiSanitizedString());
            }
        }

        private void Handle(object message)
        {
            switch (message)
            {
                // Screens in any other format match no case and are dropped.
                case IRawScreenInfo screen when screen.Format == ScreenDataFormat.Uncompressed_320x240:
                    _lastScreen = screen;
                    _tabs.DisplayOldScreenData(screen.Data);
                    break;
                case DeviceConfigError error:
                    // X8 prints the flags as eight hex digits, for example 0x00000004.
                    ShowAnswer("The device refused configuration code " + error.Code + ", error flags 0x" + error.ErrorFlags.ToString("X8"));
                    break;
                case DeviceConfigTokens tokens:
                    // An unknown code yields no tokenizer, and so a null result below.
                    var tokenizer = TokenizerFactory.GetTokenizerByCode(tokens.Code);
                    var result = tokenizer?.ParseTokens(_config, tokens.Tokens);
                    // Both an unknown code and a failed parse end up here; with a null result the
                    // message part is empty.
                    if (result == null || !result.Success())
                    {
                        ShowAnswer("Invalid configuration code " + tokens.Code + ": " + result?.Message);
                        break;
                    }
                    _answeredCodes.Add(tokens.Code);
                    // Mobile, Alvedex and the serial number are written in admin mode only, as the console keeps them behind its "allow" box.
                    _tabs.EnableDigitals = _config.Digitals != null;
                    _tabs.EnableGPRSSettings = Settings.AdminMode && _config.Mobile != null;
                    _tabs.EnableAlvedexSettings = Settings.AdminMode && _config.Alvedex != null;
                    // The whole accumulated configuration is written to the tabs, not only the
                    // part just read.
                    _tabs.UpdateControlVisibility();
                    _tabs.WriteToGui(_config);
                    ShowAnswer("Configuration code " + tokens.Code + " read");
                    break;
            }
        }

        /// <summary>
        /// Asks for every configuration part; the device answers the parts it has.
        /// </summary>
        private void ReadConfig()
        {
            // A fresh config and a cleared code set, so the next write covers only what this
            // device answers now.
            _config = DeviceConfig.CreateEmpty();
            _answeredCodes.Clear();
            // Every tokenizer for the type of each DeviceConfig property gets one command. The
            // command carries no configuration here, whereas WriteConfig passes one.
            foreach (var tokenizer in typeof(DeviceConfig).GetProperties().SelectMany(p => TokenizerFactory.GetAllTokenizersByMessageType(p.PropertyType)))
                Send(new DeviceConfigCommand(tokenizer, null));
        }

        /// <summary>
        /// Writes the parts that the device answered in the last read.
        /// </summary>
        private void WriteConfig()
        {
            var config = _tabs.ReadFromGui();
            if (config == null)
                return;
            // Skips codes without an accessor and parts the GUI configuration leaves null.
            foreach (var code in _answeredCodes.Where(c => TokenizerFactory.GetAccessorByTypeCode(c)?.Get(config) != null))
                Send(new DeviceConfigCommand(TokenizerFactory.GetTokenizerByCode(code), config));
        }

        private void CaptureScreen()
        {
            // Nothing to capture before a screen has arrived.
            if (_lastScreen == null)
                return;
            var screen = _screenConverter.Transform(_lastScreen).Bitmap;
            var caption = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + Settings.Connection;
            // The image is 20 pixels taller when a caption is drawn: a 240-pixel-high screen gives
            // 260.
            using (var capture = new Bitmap(screen.Width, screen.Height + (Settings.DrawCaptionTextBelowScreenCapture ? 20 : 0)))
            using (var dialog = new SaveFileDialog { Filter = "PNG image|*.png", FileName = $"screen-{DateTime.Now:yyyyMMdd-HHmmss}.png" })
            {
                using (var g = Graphics.FromImage(capture))
                {
                    // The white fill is the background of the caption strip.
                    g.Clear(Color.White);
                    g.DrawImage(screen, 0, 0, screen.Width, screen.Height);
                    if (Settings.DrawCaptionTextBelowScreenCapture)
                        g.DrawString(caption, Font, Brushes.Black, 2, screen.Height + 2);
                }
                // The image is composed before the dialog and saved only on OK.
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    capture.Save(dialog.FileName, ImageFormat.Png);
            }
        }

        private void UploadFirmware()
        {
            using (var dialog = new OpenFileDialog { Filter = "Firmware (*.hex)|*.hex", FileName = Settings.FirmwareFileName })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                // The chosen file becomes the default for the next upload.
                Settings.FirmwareFileName = dialog.FileName;
            }
            // The upload takes the link to the device for itself.
            Disconnect();
            // Connect runs after the upload window closes, whatever its outcome.
            using (var upload = new FirmwareUploadForm(ProgrammerMode.Undefined, Settings.FirmwareFileName))
                upload.ShowDialog(this);
            Connect();
        }
    }
}
