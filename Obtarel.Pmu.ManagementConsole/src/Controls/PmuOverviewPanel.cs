/*
 * Shows one PMU's live status as a compact panel of colored labels and bars, and builds a longer
 * text report for hover tooltips. The panel holds a StatusData snapshot assigned from outside
 * through PmuStatus; nothing here fetches data. On each tick of the injected update timer, the
 * handler moves to the UI thread, takes _lock and redraws the indicators from the current
 * snapshot. TooltipText formats the same snapshot on demand for the registered tooltip
 * interaction. Right-clicks on the panel or any child open the shared PMU context menu, and
 * disposing unhooks the timer and the tooltip registration that the full constructor set up.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.ManagementConsole.Commands;
using Obtarel.Pmu.Remoting;
using Obtarel.Pmu.Remoting.DTOs;
using Obtarel.Timers;
using Obtarel.WinForms.Controls;
using System.Text;
using System.Drawing;
using Obtarel;

namespace Obtarel.Pmu.ManagementConsole.Controls
{
    /// <summary>
    /// One panel per device. It implements ITooltipTextProvider, so the tooltip interaction asks it
    /// for a title and body when the pointer is inside its bounds.
    /// </summary>
    public class PmuOverviewPanel : UserControl, ITooltipTextProvider
    {
        private readonly int _id;
        private readonly IUpdateTimer _updateTimer;
        private readonly ITooltipInteraction _interaction;
        private readonly IPmuContextMenuManager _pmuContextMenuManager;
        /// <summary>
        /// Serializes UpdateGui runs. TooltipText does not take this lock.
        /// </summary>
        private readonly object _lock = new object();

        private IContainer components;
        private GroupBox _groupBox;
        private Label _deviceIdLbl;
        private Label _oldItemLbl;
        private Label _newItemLbl;
        private Label _flashInfoLbl;
        private ToolTip _toolTip;
        private LabeledProgressBar _progressBar;
        private Label _gpsStatusLbl;
        private Label _pmuNameAndType;
        private Label _sdStatus;
        private Label _busyLabel;
        private SimpleLabeledProgressBar _connQualityProgress;
        private SimpleLabeledProgressBar _batteryStatus;
        private Label _expReqLbl;
        private Label _wfReqLbl;
        private Label _txLabel;

        /// <summary>
        /// The snapshot that both UpdateGui and TooltipText read. Assigning null makes UpdateGui
        /// skip its work and makes the tooltip report that no data is available yet.
        /// </summary>
        public StatusData PmuStatus
        {
            get
            {
                return _activePmuStatus;
            }

            set
            {
                _activePmuStatus = value;
            }
        }

        private StatusData _activePmuStatus;

        readonly DateTime _timeStartedLogging = TimeProvider.UtcNow.ToLocalTime();
        /// <summary>
        /// Drives the BSY indicator. UpdateGui resets it whenever a busy error is recent, and the
        /// label stays red while it reports under 5 seconds since that reset.
        /// </summary>
        private readonly ElapsedTimer _lastBusyTime = ElapsedTimer.Create(true);
        private long _updateCounter = 0;

        /// <summary>
        /// Both packet fields cache the last non-null packets seen by TooltipText. If the status
        /// later reports null, the tooltip still shows the previous packet instead of N/A.
        /// </summary>
        MeasPacketInfoDTO _lastPacket;
        MeasPacketInfoDTO _lastOldPacket;

        /// <summary>
        /// Set only by UpdateGui, so TooltipTitle shows "?" until the first tick with a status.
        /// </summary>
        string _pmuName;
        /// <summary>
        /// Reused by every TooltipText call and cleared at its start, so the returned string is
        /// built fresh each time without allocating a new builder.
        /// </summary>
        readonly StringBuilder sb = new StringBuilder();
        #region Constructors

        /// <summary>
        /// Builds the child controls only. The full constructor chains here first, so the labels
        /// exist before it writes their text.
        /// </summary>
        public PmuOverviewPanel()
        {
            InitializeComponent();
            DoubleBuffered = false;
        }

        public PmuOverviewPanel(int id, string name, IUpdateTimer updateTimer, ITooltipInteraction interaction, IPmuContextMenuManager pmuContextMenuManager)
            : this()
        {
            _id = id;
            _pmuNameAndType.Text = name;
            // The device id label shows the id string from PmuIdHelper with every '#' removed.
            // TooltipTitle later puts its own "#" in front of this text.
            _deviceIdLbl.Text = PmuIdHelper.ConvertToString(id).Replace("#", "");

            // The quality bar reads Disconnected until the first update replaces it.
            _connQualityProgress.Text = "Disconnected";

            _updateTimer = updateTimer;
            _interaction = interaction;
            _pmuContextMenuManager = pmuContextMenuManager;

            // Handlers are attached here, after InitializeComponent, because the recursion only
            // reaches controls that already exist.
            AttachMouseClickHandlers(this);
            AttachInteractionHandlers();
        }

        /// <summary>
        /// Walks the control tree depth-first, so a right-click anywhere inside the panel reaches
        /// the same handler. Controls added after construction are not covered.
        /// </summary>
        private void AttachMouseClickHandlers(Control c)
        {
            c.MouseClick += PmuOverviewPanel_MouseClick;
            foreach (Control cc in c.Controls)
            {
                AttachMouseClickHandlers(cc);
            }
        }

        /// <summary>
        /// Counterpart of DetachInteractionHandlers, which Dispose calls. Each subscription made
        /// here must be undone there, or the timer and the tooltip interaction keep calling into a
        /// disposed panel.
        /// </summary>
        private void AttachInteractionHandlers()
        {
            _updateTimer.Tick += UpdateTimer_Tick;
            _interaction.RegisterProvider(this);
        }

        private void DetachInteractionHandlers()
        {
            _updateTimer.Tick -= UpdateTimer_Tick;
            _interaction.UnregisterProvider(this);
        }

        private void PmuOverviewPanel_MouseClick(object sender, MouseEventArgs e)
        {
            // Only the right button opens the menu; left and middle clicks are ignored.
            if (e.Button != MouseButtons.Right)
            {
                return;
            }

            // The clicked control, which may be a child label rather than the panel, is passed on
            // along with the mouse arguments.
            _pmuContextMenuManager.ShowMenu(sender as Control, e);
        }
        #endregion

        /// <summary>
        /// Invoked by <see cref="IUpdateTimer"/>.
        /// </summary>
        private void UpdateTimer_Tick(object sender, EventArgs e)
        {
            // The timer may tick on a worker thread. Invoke re-enters this same method on the UI
            // thread and blocks until it finishes, and the return stops the worker-thread call
            // from touching controls itself.
            if (InvokeRequired)
            {
                Invoke(new Action<object, EventArgs>(UpdateTimer_Tick), sender, e);
                return;
            }

            lock (_lock)
            {
                UpdateGui();
            }
        }

        /// <summary>
        /// Redraws each indicator from the current status. Every color change goes through
        /// SetForeColor and SetBackColor, so a tick with no change does not reassign properties.
        /// The blink effects rely on this method running repeatedly, because each call flips a
        /// color based on the label's current BackColor.
        /// </summary>
        private void UpdateGui()
        {
            // The reference is read once into a local, so an assignment to PmuStatus during the
            // update cannot mix two snapshots.
            var status = _activePmuStatus;

            if (status == null)
            {
                // No status has been assigned to this panel yet
                return;
            }

            _updateCounter++;

            var version = FwVersion.FromInt64(status.FwVersion);
            var allOffColor = Color.White;

            // The checks run in order and the first match wins: StopOrUpload, then C37, then
            // StarLINK (Peru for an indoor modem, Turquoise otherwise), then PMU_RX, then NoDevice
            // (SlateGray when ProgramFw is below 220, PowderBlue otherwise), then OutdoorModem,
            // and finally PaleGoldenrod. For example, a device in C37 mode gets Aqua even if it
            // has the StarLINK flag.
            var typeColor = status.CurrentMode == PmuMode.StopOrUpload ? Color.DarkOrchid
                                                                  : status.CurrentMode == PmuMode.C37 ? Color.Aqua :
                                                                    status.PmuProperties.IsFlagSet(PmuProperties.StarLINK) ?
                                                                                  status.ModemFunctions.IsFlagSet(ModemFunctions.IsIndoorModem) ? Color.Peru : Color.Turquoise
                                                                                        : status.DeviceFunctions.IsFlagSet(DeviceFunctions.PMU_RX) ? Color.DeepSkyBlue :
                                                                                             status.CurrentMode == PmuMode.NoDevice ? version.ProgramFw < 220 ? Color.SlateGray : Color.PowderBlue :
                                                                                                  status.DeviceFunctions.IsFlagSet(DeviceFunctions.OutdoorModem) ? Color.LightGreen : Color.PaleGoldenrod;

            #region Offline??? Turn off everything!
            if (status.IsConnected())
            {
                // Children whose ForeColor has never been set follow this value through WinForms
                // ambient inheritance. That is how the whole panel greys out or returns to black
                // in one step.
                SetForeColor(this, Color.Black);

                SetBackColor(_pmuNameAndType, typeColor);
                SetForeColor(_pmuNameAndType, Color.Black);
                SetForeColor(_deviceIdLbl, Color.Black);

                // For the first 5 seconds after a connection, each tick swaps the id label between
                // typeColor and Green, so it blinks at the timer's rate. After that it settles on
                // typeColor.
                if (new DateTime(status.TimeLastConnected, DateTimeKind.Utc).SecondsElapsed() < 5)
                {
                    SetBackColor(_deviceIdLbl, _deviceIdLbl.BackColor != typeColor ? typeColor : Color.Green);
                }
                else
                {
                    SetBackColor(_deviceIdLbl, typeColor);
                }
            }
            else
            {
                SetForeColor(this, Color.DarkGray);

                // The text is set here and again, unconditionally, in the bottom status row
                // section further down.
                _connQualityProgress.Text = "Disconnected";

                SetBackColor(_pmuNameAndType, allOffColor);
                SetForeColor(_pmuNameAndType, Color.DarkGray);
                SetForeColor(_deviceIdLbl, Color.DarkGray);

                if (new DateTime(status.TimeLastDisconnected, DateTimeKind.Utc).SecondsElapsed() < 5)
                {
                    // Just after a disconnect, the id label alternates between ControlDarkDark and
                    // Control on each tick. From 5 seconds on it stays white.
                    SetBackColor(_deviceIdLbl, _deviceIdLbl.BackColor != SystemColors.ControlDarkDark ? SystemColors.ControlDarkDark : SystemColors.Control);
                }
                else
                {
                    SetBackColor(_deviceIdLbl, allOffColor);
                }
            }
            #endregion

            // A packet, old packet or loss counts as current only if its time is under 0.7 seconds
            // old. The NEW and OLD labels therefore flash briefly per event rather than latching.
            var gotNew = status.TimeOfLastNewPacket.ToDateTimeUtc().SecondsElapsed() < 0.7;
            var gotOld = status.TimeOfLastOldPacket.ToDateTimeUtc().SecondsElapsed() < 0.7;
            var gotErr = status.TimeOfLastLostPacket.ToDateTimeUtc().SecondsElapsed() < 0.7;
            var gotBadClock = status.IsFrameRequestActive;

            SetBackColor(_newItemLbl, gotNew ? Color.Green : allOffColor);
            SetForeColor(_newItemLbl, gotNew ? Color.White : SystemColors.ControlText);

            var nd = status.LastPacket;
            if (nd != null)
            {
                // The N-prefixed resolution text is only refreshed while a new packet is current.
                // Otherwise the label keeps its last text, with its color set back to the off
                // state above.
                if (gotNew)
                {
                    _newItemLbl.Text = "N" + nd.Resolution;
                }
            }

            var od = status.LastOldPacket;
            if (od != null)
            {
                // Unlike the NEW label, the OLD label text is refreshed whenever a last old packet
                // exists, recent or not.
                _oldItemLbl.Text = "O" + od.Resolution;
            }

            _pmuName = status.DeviceName;

            // The name label is only rewritten when a device name is present. Otherwise it keeps
            // the name passed to the constructor.
            if (!status.DeviceName.IsNullOrEmpty())
            {
                string moreInfo = GetFullDeviceType(status);
                if (status.CurrentMode == PmuMode.C37)
                {
                    moreInfo += " (C37)";
                }
                _pmuNameAndType.Text = status.DeviceName + Environment.NewLine + moreInfo;
            }

            #region TX Info

            // TX is lit for up to and including 2 seconds after the last command was sent.
            if (status.LastSentCommand != null && status.LastSentCommand.TimeSentUTC.SecondsElapsed() <= 2)
            {
                SetBackColor(_txLabel, Color.DarkTurquoise);
            }
            else
            {
                SetBackColor(_txLabel, allOffColor);
            }
            #endregion

            // Priority is loss (Red) over old packet (LightSkyBlue) over an active frame request
            // (Orange). For example, a loss and an old packet in the same 0.7-second window show
            // Red.
            SetBackColor(_oldItemLbl, gotErr ? Color.Red : gotOld ? Color.LightSkyBlue : gotBadClock ? Color.Orange : allOffColor);

            #region GPS Info

            // GPS colors are only updated from a real-time new packet. Otherwise the label keeps
            // whatever colors it had from an earlier tick.
            if (nd != null && nd.IsRealTime())
            {
                var gpsColor = nd.GpsStatus;

                SetBackColor(_gpsStatusLbl, gpsColor.IsReliable() ? Color.Green : gpsColor > GpsStatus.OffOrUnknown ? Color.Yellow : Color.Red);
                SetForeColor(_gpsStatusLbl, gpsColor.IsReliable() ? Color.White : SystemColors.ControlText);
            }
            #endregion

            #region SD info

            var sd = status.SdStatus;

            // With no SD status or no SD hardware, the label is left with its previous colors.
            if (sd != null && sd.SdHardwareExists)
            {
                var ok = (sd.StorageStatus == StorageStatus.Ready);
                SetBackColor(_sdStatus, ok ? Color.Green : Color.Red);
                SetForeColor(_sdStatus, ok ? Color.White : SystemColors.ControlText);
            }
            #endregion

            #region BUSY

            // A busy error newer than 0.5 seconds restarts the timer, so repeated errors keep BSY
            // red for 5 seconds past the last one.
            if (status.TimeOfLastBusyError.ToDateTimeUtc().SecondsElapsed() < 0.5)
            {
                _lastBusyTime.Reset();
            }

            SetBackColor(_busyLabel, _lastBusyTime.SecondsElapsed < 5 ? Color.Red : allOffColor);
            #endregion

            #region Requests

            // EXP and WF light up while at least one request of their kind is pending.
            SetBackColor(_expReqLbl, status.NumberOfPendingExportReqs > 0 ? Color.BlueViolet : allOffColor);
            SetBackColor(_wfReqLbl, status.NumberOfPendingWfReqs > 0 ? Color.SaddleBrown : allOffColor);
            #endregion

            #region In Flash Upload Mode

            var stateInfo = "";

            // The upload branch is taken when the device is in StopOrUpload mode or is heading
            // there. The progress bar then replaces the flash label, since both occupy the same
            // spot at (120, 51).
            if (status.CurrentMode == PmuMode.StopOrUpload || status.TargetMode == PmuMode.StopOrUpload)
            {
                stateInfo = "Flash:" + status.UploadMode;
                _flashInfoLbl.Visible = false;
                _progressBar.Value = status.UploadProgress;
                // A progress below 0.1 shows the marquee style, because a near-zero continuous bar
                // would look empty. Higher values show the real fill.
                _progressBar.Style = _progressBar.Value < 0.1 ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
                _progressBar.Visible = true;
                SetForeColor(_progressBar, Color.DarkSlateGray);
                SetBackColor(_flashInfoLbl, Color.MediumPurple);
                // When the target is an online mode, the text gets " -> PMU", for example
                // "Flash:<UploadMode> -> PMU".
                if (status.TargetMode.IsOnlineObtarelPmu())
                {
                    stateInfo += " -> PMU";
                }
            }
            else
            {
                _flashInfoLbl.Visible = true;
                _progressBar.Visible = false;
                // A C37 device reporting ProgramFw 0 shows a fixed text instead of the version.
                // Such a device also gets no flash label colors on that tick.
                if (status.CurrentMode == PmuMode.C37 && version.ProgramFw == 0)
                {
                    stateInfo = "C37.118 device";
                }
                else
                {
                    stateInfo += version;
                    if (version.IsUnofficial)
                    {
                        SetBackColor(_flashInfoLbl, Color.Gold);
                        SetForeColor(_flashInfoLbl, Color.SaddleBrown);
                    }
                    else
                    {
                        SetBackColor(_flashInfoLbl, allOffColor);
                        SetForeColor(_flashInfoLbl, Color.DarkGreen);

                    }
                }
                // Appended when leaving normal mode is pending but the current mode is not yet
                // StopOrUpload, for example "<version> -> UPLOAD".
                if (status.TargetMode == PmuMode.StopOrUpload)
                {
                    stateInfo += " -> UPLOAD";
                }
            }
            #endregion

            _flashInfoLbl.Text = stateInfo;

            #region Bottom status row
            // The bar shows the same text as the hidden flash label only while it is visible.
            if (_progressBar.Visible)
            {
                _progressBar.Text = stateInfo;
            }

            // Quality is clamped before the int cast, so 104.3 shows a full bar of 100 and a
            // negative value shows 0.
            _connQualityProgress.Value = (int)status.ConnectionQuality.LimitTo(0, 100);
            
            // When connected, this gives for example "Q:97.5%, M:3", with quality to one decimal
            // and M as the dropped frames over the last 30 minutes.
            _connQualityProgress.Text = status.IsConnected() ? "Q:{0:0.0}%, M:{1}".FormatWith(status.ConnectionQuality, status.DroppedFramesLast30min) : "Disconnected";
            // Setting Text alone does not repaint the bar.
            _connQualityProgress.Invalidate();
            // The bar is green only above 80, so exactly 80 is already LightSalmon.
            _connQualityProgress.BarColor = _connQualityProgress.Value > 80 ? Color.Green : Color.LightSalmon;

            var batteryStatus = status.BatteryStatus;
            // A missing battery status counts as 0 V, which clamps to 0% below.
            var voltage = (batteryStatus != null ? (decimal)batteryStatus.Voltage : 0.0M);

            var percentFull = (voltage - 6.5M).LimitTo(0.0M, 2.0M) / 1.5M * 100.0M;
            var chargerStatus = batteryStatus?.ChargerStatus ?? ChargerStatus.NoBattery;

            // In NoDevice mode the battery bar is replaced by a full white "NO BATT" bar in the
            // else branch.
            if (status.CurrentMode != PmuMode.NoDevice)
            {
                _batteryStatus.Value = (int)percentFull.LimitTo(0.0M, 100.0M);

                var barColor = Color.Green;

                var textColor = SystemColors.Control;

                // With charger status NoBattery, the bar turns DarkRed below 7.0 V and Gold at 7.0
                // V or more. Any charger status other than NotPresent gives LimeGreen, and
                // NotPresent keeps the default Green.
                if (chargerStatus == ChargerStatus.NoBattery)
                {
                    barColor = voltage < 7.0M ? Color.DarkRed : Color.Gold;
                    textColor = voltage < 7.0M ? Color.LightSalmon : Color.LightYellow;
                }
                else if (chargerStatus != ChargerStatus.NotPresent)
                {
                    barColor = Color.LimeGreen;
                }

                var chargerLabel = "";

                // NotPresent and any status without its own case fall to "OFF".
                switch (chargerStatus)
                {
                    case ChargerStatus.NoBattery:
                        chargerLabel = "N/P";
                        break;
                    case ChargerStatus.RapidCharge:
                        chargerLabel = "RAP";
                        break;
                    case ChargerStatus.TrickleCharge:
                        chargerLabel = "TCK";
                        break;
                    default:
                        chargerLabel = "OFF";
                        break;
                }

                // Voltage is shown to two decimals with the charger code, for example "7.25 TCK".
                _batteryStatus.Text = "{0:0.00} {1}".FormatWith(voltage, chargerLabel);
                _batteryStatus.BarColor = barColor;
                SetBackColor(_batteryStatus, textColor);
            }
            else
            {
                _batteryStatus.Value = 100;
                _batteryStatus.Text = "NO BATT";
                _batteryStatus.BarColor = Color.White;
                SetBackColor(_batteryStatus, Color.White);
            }
            #endregion
        }

        /// <summary>
        /// Assigns only when the color differs, so ticks that change nothing leave the property
        /// alone. SetBackColor below works the same way for BackColor.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void SetForeColor(Control ctrl, Color color)
        {
            if (ctrl.ForeColor != color)
            {
                ctrl.ForeColor = color;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void SetBackColor(Control ctrl, Color color)
        {
            if (ctrl.BackColor != color)
            {
                ctrl.BackColor = color;
            }
        }

        /// <summary>
        /// Tests the top bit of a 16-bit value. For example, 0x80DC gives true and 0x00DC gives
        /// false.
        /// </summary>
        bool IsUnofficial(int ver)
        {
            return (ver & 0x8000) == 0x8000;
        }

        /// <summary>
        /// Bounds is in the parent's coordinates, so p must be given in the parent's client
        /// coordinates, not the panel's.
        /// </summary>
        public bool CanProvideTooltipFor(Point p)
        {
            return Bounds.Contains(p);
        }

        /// <summary>
        /// Formats a multi-line report from the current snapshot on each read. It also updates the
        /// cached last packets, so reading it has a side effect.
        /// </summary>
        public string TooltipText
        {
            get
            {
                var pmuStatus = _activePmuStatus;

                if (pmuStatus == null)
                {
                    return "No data available yet.";
                }

                sb.Length = 0; // Reset

                if (!pmuStatus.IsConnected())
                {
                    // Ticks of zero or less print "N/A" through the long overload of
                    // AppendDateIfValid.
                    AppendDateIfValid(sb, "OFFLINE SINCE: ", pmuStatus.TimeLastDisconnected);
                    sb.AppendLine();
                }

                sb.Append("Fw: ");
                sb.Append(FwVersion.FromInt64(pmuStatus.FwVersion));
                sb.AppendLine();

                sb.Append("Model/config: ");
                sb.Append(GetBasicModel(pmuStatus));
                sb.AppendLine();

                if (pmuStatus.PmuProperties.IsFlagSet(PmuProperties.Modem | PmuProperties.StarLINK))
                {
                    sb.Append("  Modem type: ");
                    sb.Append(GetModemType(pmuStatus));
                    sb.AppendLine();
                    sb.Append("  OBTARELLink version: ");
                    sb.Append(FwVersion.FromInt64(pmuStatus.ModemFwVersion));
                    sb.AppendLine();
                }

                sb.Append("Func flags: ");
                sb.Append(pmuStatus.DeviceFunctions.ToString());
                sb.AppendLine();

                sb.Append("Serial number: ");
                sb.AppendLine(pmuStatus.SerialNumber.ToStringSafe());

                sb.Append("Grid frequency: ");
                sb.Append(pmuStatus.GridFreq);
                sb.AppendLine(" Hz");

                sb.Append("Current mode: [");
                sb.Append(pmuStatus.CurrentMode);
                sb.Append("], Target mode: [");
                sb.Append(pmuStatus.TargetMode);
                sb.AppendLine("]");


                if (pmuStatus.CurrentMode == PmuMode.StopOrUpload)
                {
                    sb.Append("Flash upload state: ");
                    sb.AppendLine(pmuStatus.UploadMode.ToString());
                }

                sb.Append("Battery: ");
                var lastBatt = pmuStatus.BatteryStatus;
                if (lastBatt != null)
                {
                    // For example, "7.412V / Charger: TrickleCharge (0x...) (50.0%)": voltage to
                    // three decimals, then the charger enum name and its hex value.
                    sb.AppendFormat("{0:0.000}V / Charger: {1} (0x{2:X1}) ({3:0.0}%)", lastBatt.Voltage, lastBatt.ChargerStatus, (int)lastBatt.ChargerStatus, lastBatt.PercentFull);
                    sb.AppendLine();

                    if (lastBatt.ChargerStatus == ChargerStatus.NoBattery)
                    {
                        var rem = "Calculating...";
                        // TimeSpan.MaxValue means no estimate yet and is shown as
                        // "Calculating...".
                        if (lastBatt.TimeRemaining != TimeSpan.MaxValue)
                        {
                            rem = lastBatt.TimeRemaining.ToDurationString(false);
                        }
                        sb.AppendFormat("Remaining time on battery: {0}\r\n", rem);
                    }
                }
                else
                {
                    sb.AppendLine();
                }

                sb.Append("Connection quality: ");
                sb.AppendFormat("{0:0.0}% ({1} dropped packets)", pmuStatus.ConnectionQuality, pmuStatus.DroppedFramesLast30min);
                sb.AppendLine();
                sb.AppendLine();

                sb.Append("Last NEW packet received: ");

                // The cached packet is replaced only when the status has one, so a null LastPacket
                // keeps the earlier packet on screen.
                _lastPacket = pmuStatus.LastPacket ?? _lastPacket;

                if (_lastPacket == null)
                {
                    sb.AppendLine("N/A");
                }
                else
                {
                    sb.Append("Counter: ");
                    sb.AppendFormat("{0} (0x{0:x8})", _lastPacket.MessageCounter);
                    sb.Append(" [");
                    sb.Append(_lastPacket.Status);
                    sb.Append("] ");
                    sb.Append(_lastPacket.Resolution);
                    sb.Append(" fps");
                    sb.AppendLine();

                    // Both the reported frame time and the local receive time are stored as ticks
                    // and converted to UTC before formatting. Their raw tick values are printed a
                    // few lines further down.
                    var lastNewTimeOfFrame = _lastPacket.ReportedTicks.ToDateTimeUtc();
                    var lastOldTimeOfFrame = _lastPacket.TimeReceived.ToDateTimeUtc();

                    sb.AppendFormat("   Packet Time: {0:dddd, yyyy-MM-dd HH:mm:ss} (UTC) / {1:HH:mm:ss} (local)", lastNewTimeOfFrame, lastNewTimeOfFrame.ToLocalTime());
                    sb.AppendLine();
                    sb.AppendFormat("   Received Time: {0:dddd, yyyy-MM-dd HH:mm:ss} (UTC) / {1:HH:mm:ss} (local)", lastOldTimeOfFrame, lastOldTimeOfFrame.ToLocalTime());
                    sb.AppendLine();

                    sb.AppendFormat("   Ticks: Packet: {0}, Received: {1}", _lastPacket.ReportedTicks, _lastPacket.TimeReceived);
                    sb.AppendLine();
                    var gpsStatus = _lastPacket.GpsStatus;
                    sb.AppendFormat("   GPS Status: 0x{1:x2} ({0})", gpsStatus, (int)gpsStatus);
                    sb.AppendLine();
                }
                sb.AppendLine();

                sb.Append("Last OLD packet received: ");

                _lastOldPacket = pmuStatus.LastOldPacket ?? _lastOldPacket;

                if (_lastOldPacket == null)
                {
                    sb.AppendLine("N/A");
                }
                else
                {
                    sb.Append("Counter: ");
                    sb.AppendFormat("{0} (0x{0:x8})", _lastOldPacket.MessageCounter);
                    sb.Append(" [");
                    sb.Append(_lastOldPacket.Status);
                    sb.Append("] ");
                    sb.Append(_lastOldPacket.Resolution);
                    sb.Append(" fps");
                    sb.AppendLine();
                }
                sb.AppendLine();

                sb.AppendLine("Last request sent to device:");
                if (pmuStatus.LastSentCommand == null)
                {
                    sb.AppendLine("   N/A");
                }
                else
                {
                    sb.Append("   Command: ");
                    sb.AppendLine(pmuStatus.LastSentCommand.CommandName);
                    // Seconds elapsed are rounded to whole seconds by the "0" format.
                    sb.AppendFormat("   Sent at: {0:yyyy-MM-dd HH:mm:ss} ({1:0} s ago)", pmuStatus.LastSentCommand.TimeSentUTC, pmuStatus.LastSentCommand.TimeSentUTC.SecondsElapsed());
                    sb.AppendLine();
                }

                sb.AppendLine();
                sb.Append("SD memory card status: ");

                if (pmuStatus.SdStatus != null && pmuStatus.SdStatus.SdHardwareExists)
                {
                    var sdStatus = pmuStatus.SdStatus;
                    sb.AppendLine();
                    sb.AppendFormat("   Card Status: 0x{1:x2} ({0})", sdStatus.StorageStatus, (int)sdStatus.StorageStatus);
                    sb.AppendLine();
                    sb.Append("   Oldest (reported) card frame: ");
                    sb.AppendFormat("{0} (0x{0:x8})", sdStatus.OldestReportedCardFrame);
                    sb.AppendLine();
                    
                    sb.Append("   Sd card capacity: ");
                    // A capacity of 0 or less prints "N/A", which also keeps the percentage below
                    // from dividing by zero.
                    if (sdStatus.TotalMemory > 0)
                    {
                        sb.Append(sdStatus.TotalMemory);
                        sb.AppendLine(" frames");
                    }
                    else
                    {
                        sb.AppendLine("N/A");
                    }

                    sb.Append("   Sd card memory used: ");
                    if (sdStatus.MemoryUsed > 0)
                    {
                        sb.Append(sdStatus.MemoryUsed);
                        sb.Append(" frames");
                        if (sdStatus.TotalMemory > 0)
                        {
                            // The percentage is computed in double. For example, 250 frames used
                            // out of 1000 prints " (25.0%)".
                            sb.AppendLine(" ({0:0.0}%)".FormatWith(100.0 * sdStatus.MemoryUsed / sdStatus.TotalMemory));
                        }
                        else
                        {
                            sb.AppendLine();
                        }
                    }
                    else
                    {
                        sb.AppendLine("N/A");
                    }
                }
                else
                {
                    sb.AppendLine("N/A");
                }
                sb.AppendLine();

                sb.AppendLine("Stats: ");
                AppendDateIfValid(sb, "   Last time connected: ", pmuStatus.TimeLastConnected);
                AppendDateIfValid(sb, "   Last time disconnected: ", pmuStatus.TimeLastDisconnected);
                sb.AppendLine();

                AppendDateIfValid(sb, "   Received last NEW packet: ", pmuStatus.TimeOfLastNewPacket);
                AppendDateIfValid(sb, "   Received last OLD packet: ", pmuStatus.TimeOfLastOldPacket);
                AppendDateIfValid(sb, "   Received last ERR packet: ", pmuStatus.TimeOfLastLostPacket);
                AppendDateIfValid(sb, "   Received last BUSY: ", pmuStatus.TimeOfLastBusyError);

                return sb.ToString();
            }
        }

        /// <summary>
        /// Matches ModemFunctions exactly, so a value with extra flags set falls through to the
        /// unknown text.
        /// </summary>
        private string GetModemType(StatusData status)
        {
            if (status.ModemFunctions == ModemFunctions.IsOutdoorModem)
            {
                return "Handheld OBTAREL PMU + OBTARELLink";
            }
            if (status.ModemFunctions == ModemFunctions.IsIndoorModem)
            {
                return "OBTAREL PMU-RP";
            }
            return "Unknown OBTARELLink variant";
        }

        /// <summary>
        /// Only the exact combination of Modem and StarLINK gets the combined name. Any other
        /// value, including one with extra flags, prints the enum's own ToString.
        /// </summary>
        public static string GetBasicModel(StatusData status)
        {
            if (status.PmuProperties == (PmuProperties.Modem | PmuProperties.StarLINK))
            {
                return "PMU+STERLINK/PMU-RP";
            }
            return status.PmuProperties.ToString();
        }

        /// <summary>
        /// The checks run in order: StarLINK first, then Rack, then OutdoorModem, then the handheld
        /// default. For example, a Rack device without PMU_RX whose FwVersion is 0x80DC masks to
        /// 0xDC = 220 and returns "PMU-R1F (R2)". The 0x7fff mask drops bit 15 and everything above
        /// it before the comparison.
        /// </summary>
        public static string GetFullDeviceType(StatusData status)
        {
            var props = status.PmuProperties;
            if (props.IsFlagSet(PmuProperties.StarLINK))
            {
                if (status.ModemFunctions == ModemFunctions.IsOutdoorModem)
                {
                    return "Handheld + OBTARELLink";
                }
                if (status.ModemFunctions == ModemFunctions.IsIndoorModem)
                {
                    return "PMU-RP (OBTARELLink)";
                }
                return "Unknown OBTARELLink v.";
            }

            if (props.IsFlagSet(PmuProperties.Rack))
            {
                if (!status.DeviceFunctions.IsFlagSet(DeviceFunctions.PMU_RX))
                {
                    if ((status.FwVersion & 0x7fffL) >= 220L)
                    {
                        return "PMU-R1F (R2)";
                    }
                    return "PMU-R1F (R2 prototype)";
                }
                return "PMU-RX";
            }

            if (status.DeviceFunctions.IsFlagSet(DeviceFunctions.OutdoorModem))
            {
                return "PMU-R1 (Rack 1st Gen)";
            }

            return "Handheld OBTAREL PMU";
        }

        /// <summary>
        /// Same decision order as the StatusData overload, but it takes the raw fields and a 16-bit
        /// version. Its text for the StarLINK indoor modem case differs from that overload's.
        /// </summary>
        public static string GetFullDeviceType(PmuProperties props, DeviceFunctions deviceFunc, ModemFunctions modemFunc, ushort fwVer)
        {
            if (props.IsFlagSet(PmuProperties.StarLINK))
            {
                switch (modemFunc)
                {
                    case ModemFunctions.IsIndoorModem:
                        return "RP (PQ+OBTARELLink)";
                    case ModemFunctions.IsOutdoorModem:
                        return "Handheld + OBTARELLink";
                    default:
                        return "Unknown OBTARELLink v.";
                }
            }

            if (props.IsFlagSet(PmuProperties.Rack))
            {
                if (!deviceFunc.IsFlagSet(DeviceFunctions.PMU_RX))
                {
                    if ((fwVer & 0x7fff) >= 220)
                    {
                        return "PMU-R1F (R2)";
                    }
                    return "PMU-R1F (R2 prototype)";
                }
                return "PMU-RX";
            }

            if (deviceFunc.IsFlagSet(DeviceFunctions.OutdoorModem))
            {
                return "PMU-R1 (Rack 1st Gen)";
            }

            return "Handheld OBTAREL PMU";
        }

        private void AppendDateIfValid(StringBuilder sb, string prefix, DateTime date)

        {
            AppendDateIfValid(sb, prefix, date, "");
        }

        /// <summary>
        /// Ticks of zero or less map to DateTime.MinValue, which the final overload prints as
        /// "N/A". Positive ticks are treated as UTC.
        /// </summary>
        private void AppendDateIfValid(StringBuilder sb, string prefix, long dateTicks)
        {
            var dateTime = dateTicks > 0 ? new DateTime(dateTicks, DateTimeKind.Utc) : DateTime.MinValue;

            AppendDateIfValid(sb, prefix, dateTime, "");
        }

        private void AppendDateIfValid(StringBuilder sb, string prefix, DateTime date, string postfix)
        {
            sb.Append(prefix);
            if (date == DateTime.MinValue)
            {
                sb.Append("N/A");
            }
            else
            {
                // Invariant culture keeps the date format independent of the user's locale. The
                // UTC time, local time and the relative text from TimeAgo are printed together.
                sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss} UTC ({1:HH:mm:ss} local), ({2})", date.ToUniversalTime(), date.ToLocalTime(), date.TimeAgo());
            }
            sb.AppendLine(postfix);
        }


        public string TooltipTitle
        {
            get
            {
                // For example, "Pmu #<id label text> <name> (online)". The id comes from the label
                // text, so it matches what the panel shows.
                return "Pmu #" + _deviceIdLbl.Text + " " + (_pmuName ?? "?") + (IsDeviceConnected ? " (online)" : " (offline)");
            }
        }

        /// <summary>
        /// False when no status has been assigned yet.
        /// </summary>
        protected bool IsDeviceConnected
        {
            get
            {
                var status = _activePmuStatus;

                return (status != null && status.IsConnected());
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            // The handlers are detached only on an explicit dispose, so the timer and the tooltip
            // interaction no longer reference this panel after it is disposed.
            if (disposing)
            {
                DetachInteractionHandlers();
            }

            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Layout puts _flashInfoLbl and _progressBar at the same location and size (120, 51,
        /// 115x17). The progress bar starts hidden, and UpdateGui switches which of the two is
        /// visible.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this._groupBox = new System.Windows.Forms.GroupBox();
            this._busyLabel = new System.Windows.Forms.Label();
            this._txLabel = new System.Windows.Forms.Label();
            this._expReqLbl = new System.Windows.Forms.Label();
            this._wfReqLbl = new System.Windows.Forms.Label();
            this._batteryStatus = new Obtarel.WinForms.Controls.SimpleLabeledProgressBar();
            this._sdStatus = new System.Windows.Forms.Label();
            this._pmuNameAndType = new System.Windows.Forms.Label();
            this._connQualityProgress = new Obtarel.WinForms.Controls.SimpleLabeledProgressBar();
            this._progressBar = new Obtarel.WinForms.Controls.LabeledProgressBar();
            this._flashInfoLbl = new System.Windows.Forms.Label();
            this._oldItemLbl = new System.Windows.Forms.Label();
            this._gpsStatusLbl = new System.Windows.Forms.Label();
            this._newItemLbl = new System.Windows.Forms.Label();
            this._deviceIdLbl = new System.Windows.Forms.Label();
            this._toolTip = new System.Windows.Forms.ToolTip(this.components);
            this._groupBox.SuspendLayout();
            this.SuspendLayout();
            // 
            // _groupBox
            // 
            this._groupBox.BackColor = System.Drawing.Color.White;
            this._groupBox.Controls.Add(this._busyLabel);
            this._groupBox.Controls.Add(this._txLabel);
            this._groupBox.Controls.Add(this._expReqLbl);
            this._groupBox.Controls.Add(this._wfReqLbl);
            this._groupBox.Controls.Add(this._batteryStatus);
            this._groupBox.Controls.Add(this._sdStatus);
            this._groupBox.Controls.Add(this._pmuNameAndType);
            this._groupBox.Controls.Add(this._connQualityProgress);
            this._groupBox.Controls.Add(this._progressBar);
            this._groupBox.Controls.Add(this._flashInfoLbl);
            this._groupBox.Controls.Add(this._oldItemLbl);
            this._groupBox.Controls.Add(this._gpsStatusLbl);
            this._groupBox.Controls.Add(this._newItemLbl);
            this._groupBox.Controls.Add(this._deviceIdLbl);
            this._groupBox.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._groupBox.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this._groupBox.Location = new System.Drawing.Point(2, -5);
            this._groupBox.Name = "_groupBox";
            this._groupBox.Size = new System.Drawing.Size(238, 113);
            this._groupBox.TabIndex = 0;
            this._groupBox.TabStop = false;
            // 
            // _busyLabel
            // 
            this._busyLabel.BackColor = System.Drawing.Color.White;
            this._busyLabel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._busyLabel.Font = new System.Drawing.Font("Tahoma", 6F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this._busyLabel.Location = new System.Drawing.Point(179, 83);
            this._busyLabel.Name = "_busyLabel";
            this._busyLabel.Size = new System.Drawing.Size(30, 13);
            this._busyLabel.TabIndex = 3;
            this._busyLabel.Text = "BSY";
            this._busyLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this._busyLabel.UseCompatibleTextRendering = true;
            // 
            // _txLabel
            // 
            this._txLabel.BackColor = System.Drawing.Color.White;
            this._txLabel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._txLabel.Font = new System.Drawing.Font("Tahoma", 6F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this._txLabel.Location = new System.Drawing.Point(179, 70);
            this._txLabel.Name = "_txLabel";
            this._txLabel.Size = new System.Drawing.Size(30, 14);
            this._txLabel.TabIndex = 5;
            this._txLabel.Text = "TX";
            this._txLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this._txLabel.UseCompatibleTextRendering = true;
            // 
            // _expReqLbl
            // 
            this._expReqLbl.BackColor = System.Drawing.Color.White;
            this._expReqLbl.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._expReqLbl.Font = new System.Drawing.Font("Tahoma", 6F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this._expReqLbl.Location = new System.Drawing.Point(208, 70);
            this._expReqLbl.Name = "_expReqLbl";
            this._expReqLbl.Size = new System.Drawing.Size(27, 14);
            this._expReqLbl.TabIndex = 5;
            this._expReqLbl.Text = "EXP";
            this._expReqLbl.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this._expReqLbl.UseCompatibleTextRendering = true;
            // 
            // _wfReqLbl
            // 
            this._wfReqLbl.BackColor = System.Drawing.Color.White;
            this._wfReqLbl.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._wfReqLbl.Font = new System.Drawing.Font("Tahoma", 6F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this._wfReqLbl.Location = new System.Drawing.Point(208, 83);
            this._wfReqLbl.Name = "_wfReqLbl";
            this._wfReqLbl.Size = new System.Drawing.Size(27, 13);
            this._wfReqLbl.TabIndex = 5;
            this._wfReqLbl.Text = "WF";
            this._wfReqLbl.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this._wfReqLbl.UseCompatibleTextRendering = true;
            // 
            // _batteryStatus
            // 
            this._batteryStatus.BackColor = System.Drawing.Color.White;
            this._batteryStatus.BarColor = System.Drawing.Color.Green;
            this._batteryStatus.BorderColor = System.Drawing.Color.Black;
            this._batteryStatus.Font = new System.Drawing.Font("Tahoma", 6F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this._batteryStatus.ForeColor = System.Drawing.Color.PaleTurquoise;
            this._batteryStatus.Location = new System.Drawing.Point(120, 95);
            this._batteryStatus.Maximum = new decimal(new int[] {
            100,
            0,
            0,
            0});
            this._batteryStatus.Minimum = new decimal(new int[] {
            0,
            0,
            0,
            0});
            this._batteryStatus.Name = "_batteryStatus";
            this._batteryStatus.Size = new System.Drawing.Size(115, 13);
            this._batteryStatus.TabIndex = 4;
            this._batteryStatus.Text = "BATTERY";
            this._batteryStatus.Value = new decimal(new int[] {
            0,
            0,
            0,
            0});
            // 
            // _sdStatus
            // 
            this._sdStatus.BackColor = System.Drawing.Color.White;
            this._sdStatus.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._sdStatus.Font = new System.Drawing.Font("Tahoma", 6F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this._sdStatus.Location = new System.Drawing.Point(149, 83);
            this._sdStatus.Name = "_sdStatus";
            this._sdStatus.Size = new System.Drawing.Size(31, 13);
            this._sdStatus.TabIndex = 3;
            this._sdStatus.Text = "SD";
            this._sdStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this._sdStatus.UseCompatibleTextRendering = true;
            // 
            // _pmuNameAndType
            // 
            this._pmuNameAndType.AutoEllipsis = true;
            this._pmuNameAndType.BackColor = System.Drawing.Color.LightGray;
            this._pmuNameAndType.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._pmuNameAndType.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this._pmuNameAndType.Location = new System.Drawing.Point(3, 11);
            this._pmuNameAndType.Name = "_pmuNameAndType";
            this._pmuNameAndType.Size = new System.Drawing.Size(232, 37);
            this._pmuNameAndType.TabIndex = 2;
            this._pmuNameAndType.Text = "N/A";
            this._pmuNameAndType.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this._pmuNameAndType.UseCompatibleTextRendering = true;
            // 
            // _connQualityProgress
            // 
            this._connQualityProgress.BarColor = System.Drawing.Color.Green;
            this._connQualityProgress.BorderColor = System.Drawing.Color.Black;
            this._connQualityProgress.Font = new System.Drawing.Font("Tahoma", 7F);
            this._connQualityProgress.ForeColor = System.Drawing.Color.PaleTurquoise;
            this._connQualityProgress.Location = new System.Drawing.Point(3, 51);
            this._connQualityProgress.Maximum = new decimal(new int[] {
            100,
            0,
            0,
            0});
            this._connQualityProgress.Minimum = new decimal(new int[] {
            0,
            0,
            0,
            0});
            this._connQualityProgress.Name = "_connQualityProgress";
            this._connQualityProgress.Size = new System.Drawing.Size(115, 17);
            this._connQualityProgress.TabIndex = 1;
            this._connQualityProgress.Value = new decimal(new int[] {
            0,
            0,
            0,
            0});
            // 
            // _progressBar
            // 
            this._progressBar.Font = new System.Drawing.Font("Tahoma", 7F);
            this._progressBar.ForeColor = System.Drawing.Color.PaleTurquoise;
            this._progressBar.Location = new System.Drawing.Point(120, 51);
            this._progressBar.Name = "_progressBar";
            this._progressBar.Size = new System.Drawing.Size(115, 17);
            this._progressBar.TabIndex = 1;
            this._progressBar.Visible = false;
            // 
            // _flashInfoLbl
            // 
            this._flashInfoLbl.AutoEllipsis = true;
            this._flashInfoLbl.BackColor = System.Drawing.Color.LightGray;
            this._flashInfoLbl.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._flashInfoLbl.Font = new System.Drawing.Font("Tahoma", 7F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this._flashInfoLbl.Location = new System.Drawing.Point(120, 51);
            this._flashInfoLbl.Name = "_flashInfoLbl";
            this._flashInfoLbl.Size = new System.Drawing.Size(115, 17);
            this._flashInfoLbl.TabIndex = 0;
            this._flashInfoLbl.Text = "Disconnected";
            this._flashInfoLbl.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this._flashInfoLbl.UseCompatibleTextRendering = true;
            // 
            // _oldItemLbl
            // 
            this._oldItemLbl.BackColor = System.Drawing.Color.White;
            this._oldItemLbl.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._oldItemLbl.Font = new System.Drawing.Font("Tahoma", 6F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this._oldItemLbl.Location = new System.Drawing.Point(149, 70);
            this._oldItemLbl.Name = "_oldItemLbl";
            this._oldItemLbl.Size = new System.Drawing.Size(31, 14);
            this._oldItemLbl.TabIndex = 0;
            this._oldItemLbl.Text = "OLD";
            this._oldItemLbl.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this._oldItemLbl.UseCompatibleTextRendering = true;
            // 
            // _gpsStatusLbl
            // 
            this._gpsStatusLbl.BackColor = System.Drawing.Color.White;
            this._gpsStatusLbl.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._gpsStatusLbl.Font = new System.Drawing.Font("Tahoma", 6F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this._gpsStatusLbl.Location = new System.Drawing.Point(120, 83);
            this._gpsStatusLbl.Name = "_gpsStatusLbl";
            this._gpsStatusLbl.Size = new System.Drawing.Size(30, 13);
            this._gpsStatusLbl.TabIndex = 0;
            this._gpsStatusLbl.Text = "GPS";
            this._gpsStatusLbl.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this._gpsStatusLbl.UseCompatibleTextRendering = true;
            // 
            // _newItemLbl
            // 
            this._newItemLbl.BackColor = System.Drawing.Color.White;
            this._newItemLbl.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._newItemLbl.Font = new System.Drawing.Font("Tahoma", 6F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this._newItemLbl.Location = new System.Drawing.Point(120, 70);
            this._newItemLbl.Name = "_newItemLbl";
            this._newItemLbl.Size = new System.Drawing.Size(30, 14);
            this._newItemLbl.TabIndex = 0;
            this._newItemLbl.Text = "NEW";
            this._newItemLbl.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this._newItemLbl.UseCompatibleTextRendering = true;
            // 
            // _deviceIdLbl
            // 
            this._deviceIdLbl.BackColor = System.Drawing.Color.White;
            this._deviceIdLbl.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._deviceIdLbl.Font = new System.Drawing.Font("Tahoma", 18F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this._deviceIdLbl.Location = new System.Drawing.Point(3, 70);
            this._deviceIdLbl.Name = "_deviceIdLbl";
            this._deviceIdLbl.Size = new System.Drawing.Size(115, 38);
            this._deviceIdLbl.TabIndex = 0;
            this._deviceIdLbl.Text = "65535";
            this._deviceIdLbl.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this._deviceIdLbl.UseCompatibleTextRendering = true;
            // 
            // _toolTip
            // 
            this._toolTip.AutoPopDelay = 5000;
            this._toolTip.InitialDelay = 250;
            this._toolTip.ReshowDelay = 100;
            // 
            // PmuOverviewPanel
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this._groupBox);
            this.Name = "PmuOverviewPanel";
            this.Size = new System.Drawing.Size(240, 111);
            this._groupBox.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
