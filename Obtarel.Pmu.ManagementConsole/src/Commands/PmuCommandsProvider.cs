/*
 * Builds the per-device command menu for the management console and keeps the device state that
 * decides which entries are enabled. ConsumeItem(RealTimeState) records each device's latest
 * status and mode. GetCommands later reads those records to build the entries. Each entry either
 * dispatches a user command through the message client's dispatcher or opens a form that
 * dispatches on the user's behalf. Remote config forms are kept one per device, and
 * DeviceConfigTxRxUserCommand replies are routed to the open form for their PMU id. The firmware
 * upload entries in the admin submenu are chosen from the device's capability flags and from
 * whether each hex file exists.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using log4net;
using Obtarel.Collections;
using Obtarel.Connections.Ports;
using Obtarel.Extensions;
using Obtarel.Parsing;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.ManagementConsole.Forms;
using static Obtarel.Pmu.ManagementConsole.Settings;
using Obtarel.Pmu.Remoting;
using Obtarel.Pmu.Remoting.DTOs;
using Obtarel.Pmu.Remoting.Dispatch;
using Obtarel.Pmu.Remoting.UserCommands;
using Obtarel.Threading;
using static Obtarel.Threading.ThreadManager;
using System.IO;
using System.Windows.Forms;

namespace Obtarel.Pmu.ManagementConsole.Commands
{
    /// <summary>
    /// Handles creation of commands that can be performed on device
    /// </summary>
    public class PmuCommandsProvider : Obtarel.Pmu.ManagementConsole.Commands.IPmuCommandsProvider, IConsumer<RealTimeState>, IStoppable,
        IConsumer<DeviceConfigTxRxUserCommand>
    {
        // fields
        private static ILog Log = LogManager.GetLogger("PmuCommandsProvider");

        private readonly MessageClient _msgClient;
        private readonly Func<ExtendedVersionInfo> _pmuHexFileProvider;
        private readonly Func<ExtendedVersionInfo> _xmcHexFileProvider;
        private readonly Func<ExtendedVersionInfo> _r2HexFileProvider;
        private readonly Func<ExtendedVersionInfo> _rxHexFileProvider;
        private readonly Func<ExtendedVersionInfo> _sterlinkHexFileProvider;
        private readonly Func<ExtendedVersionInfo> _rpHexFileProvider;
        private readonly Func<bool> _isAdminAllowed;
        /// <summary>
        /// Holds at most one open remote config form per PMU id; an entry is removed when its form
        /// closes, so the next request builds a new form.
        /// </summary>
        private readonly ConcurrentDictionary<int, RemoteConfigForm> _remoteForms = new ConcurrentDictionary<int, RemoteConfigForm>();
        /// <summary>
        /// Mode per PMU id, written by ConsumeItem(RealTimeState) and read when the menu is built;
        /// a device with no received status reads as Disconnected.
        /// </summary>
        private readonly ConcurrentDictionary<int, PmuMode> _deviceMode = new ConcurrentDictionary<int, PmuMode>();
        /// <summary>
        /// Last StatusData received per PMU id; the remote config form reads it through a delegate,
        /// so it sees later updates rather than the value at menu time.
        /// </summary>
        private readonly ConcurrentDictionary<int, StatusData> _deviceState = new ConcurrentDictionary<int, StatusData>();

        // constructors
        /// <summary>
        /// Creates new commands provider
        /// </summary>
        public PmuCommandsProvider(MessageClient msgClient,
                                   Func<ExtendedVersionInfo> pmuHexFileProvider,
                                   Func<ExtendedVersionInfo> xmcHexFileProvider,
                                   Func<ExtendedVersionInfo> r2HexFileProvider,
                                   Func<ExtendedVersionInfo> rxHexFileProvider,
                                   Func<ExtendedVersionInfo> obtarelLinkHexFileProvider,
                                   Func<ExtendedVersionInfo> rpHexFileProvider,
                                   Func<bool> isAdminAllowed)
        {
            // Only the client and the primary PMU hex provider are checked here; the other
            // providers and isAdminAllowed are called unchecked when the admin submenu is built,
            // so they must be non-null by then.
            ObjectExt.ThrowIfNull(msgClient, "msgClient");
            ObjectExt.ThrowIfNull(pmuHexFileProvider, "hexFileProvider");

            _msgClient = msgClient;
            _pmuHexFileProvider = pmuHexFileProvider;
            _xmcHexFileProvider = xmcHexFileProvider;
            _r2HexFileProvider = r2HexFileProvider;
            _rxHexFileProvider = rxHexFileProvider;
            _sterlinkHexFileProvider = obtarelLinkHexFileProvider;
            _rpHexFileProvider = rpHexFileProvider;
            _isAdminAllowed = isAdminAllowed;
        }

        // methods
        /// <summary>
        /// Retrieves list of available commands
        /// </summary>
        /// <param name="deviceId"></param>
        /// <returns></returns>
        public IEnumerable<IPmuCommand> GetCommands(int deviceId)
        {
            // CreateCommands is an iterator, so device mode and state are read when the caller
            // first enumerates the result, not when this method returns.
            return CreateCommands(deviceId);
        }

        IEnumerable<IPmuCommand> CreateCommands(int deviceId)
        {
            // GetOrAdd also stores Disconnected for an unknown id, so asking for a device's menu
            // creates its mode entry.
            var pmuMode = _deviceMode.GetOrAdd(deviceId, PmuMode.Disconnected);
            // Null when no status has arrived yet for this device; the admin submenu then stops
            // after the remote config entry.
            var pmuState = _deviceState.GetOrDefault(deviceId);
            // A device counts as online only when the client is connected and the device's last
            // mode is not Disconnected. For example, a connected client with mode TCP gives
            // online, while a connected client with mode Disconnected does not.
            var online = _msgClient.IsConnected && pmuMode != PmuMode.Disconnected;
            // The dispatcher is captured once, and every entry built in this enumeration sends
            // through it.
            var dispatcher = _msgClient.Dispatcher;
            
            // PMU title (online/offline)
            yield return new PmuCommand($"PMU#{deviceId} ({(online ? "online" : "offline")})", enabled: false, action: () => { });

            // PMU reset
            yield return new DummyPmuCommand();
            // Each wrapper receives a factory, so a new user command object is created for each
            // invocation instead of being shared.
            yield return new UserCommandWrapper(deviceId, "Send HELLO? message", online, dispatcher, () => new RequestHelloUserCommand());
            yield return new UserCommandWrapper(deviceId, "Send GPSINF? message", online, dispatcher, () => new GpsLocationRefreshUserCommand());
            yield return new UserCommandWrapper(deviceId, "Send SDINF? message", online, dispatcher, () => new ResetSdCardUserCommand());
            // The custom message form can target several PMUs; deviceId only seeds it.
            yield return new PmuCommand("Send custom message", online, () => SendCustomCommand(deviceId, dispatcher));

            // Full speed
            yield return new DummyPmuCommand();
            yield return new UserCommandWrapper(deviceId, "Get current frames at full speed", online, dispatcher, () => new RequestMaximumCurrentSpeedUserCommand());
            yield return new UserCommandWrapper(deviceId, "Get current frames at min speed", online, dispatcher, () => new RestoreNormalCurrentSpeedUserCommand());

            yield return new DummyPmuCommand();
            // pmuState is the snapshot taken when the menu was built; the dialog reads its grid
            // frequency from it.
            yield return new PmuCommand("Request flash packets", online, ctx => ShowRequestPacketsDialog(deviceId, ctx, pmuState, dispatcher));
            yield return new PmuCommand("Request waveform", online, ctx => ShowRequestWaveformDialog(deviceId, ctx, dispatcher));
            yield return new UserCommandWrapper(deviceId, "Cancel all user flash requests", online, dispatcher, () => new CancelMissingRangesRequestUserCommand());
            yield return new PmuCommand("Change cfg counter", online, ctx => ShowChangeCfgCounterDialog(deviceId, ctx, dispatcher));

            // Debug commands
            yield return new DummyPmuCommand();

            // These two entries are enabled even when the device is offline, because they only
            // dispatch to the message client and do not address a PMU.
            yield return new PmuCommand("Send test error E-Mail and flush", true, () => LogDummyMessageToSmtp(dispatcher));
            yield return new PmuCommand("Send test SMS", true, ctx => ShowSmsDialog(ctx, dispatcher));

            yield return new DummyPmuCommand();
            // Disconnect is the only entry in this menu built with the async wrapper.
            yield return new AsyncUserCommandWrapper(deviceId, "Disconnect", online, dispatcher, () => new DisconnectUserCommand());

            // Admin
            yield return new DummyPmuCommand();
            // Devices 1 to 20 always get admin options; for others the delegate decides. For
            // example, deviceId 5 enables admin without calling the delegate, because ||
            // short-circuits, while deviceId 21 depends on its result.
            var adminEnabled = (deviceId >= 1 && deviceId <= 20) || _isAdminAllowed();
            // The submenu itself is always enabled so the hint entry stays reachable when admin
            // options are disabled.
            yield return new PmuCommandCollection("Admin options", true, GetAdminItems(deviceId, adminEnabled, online, dispatcher, pmuMode, pmuState));
        }

        void ShowPmuConnSettings()
        {
            var pmusChanged = new List<PmuConnDTO>();
            // Seeds the connection settings form with one TCP entry for PMU 1; the empty baud rate
            // fits a TCP port, which has none.
            pmusChanged.Add(new PmuConnDTO() { PmuId = 1, PortType = PortType.Tcp, PortName = "127.0.0.1:5009", BaudRate = "" });

            // The using block disposes the form once the modal dialog returns.
            using (var frm = new PmuConnSettingsForm(pmusChanged))
            {
                frm.ShowDialog();
            }
        }

        void ShowSmsDialog(GuiContext ctx, MessageDispatcher dispatcher)
        {
            using (var frm = new SmsTestForm())
            {
                // Anything other than OK, including closing the window, sends nothing.
                if (frm.ShowDialog() != DialogResult.OK)
                    return;

                var phone = frm.PhoneNumber;
                // Numbers shorter than two characters are ignored, because the next step drops the
                // first character and would leave nothing.
                if (phone.Length < 2)
                    return;

                // The confirmation parameter is the number without its first character; for
                // example "+4412" becomes "4412".
                string message = $"This is a test SMS from [ALVEDEX1]. Please confirm you received the SMS by visiting: confirm.example/w2/conf?p={phone.Substring(1)}";
                dispatcher.Dispatch(new SendTestSmsDTO(phone, message));
            }
        }

        private void ShowChangeCfgCounterDialog(int deviceId, GuiContext ctx, MessageDispatcher dispatcher)
        {
            // The form is shown non-modally and is not kept in a field; every change it reports
            // goes straight to the dispatcher.
            var form = new ChangeCfgCounterForm(deviceId);
            form.CfgCounterChanged += dispatcher.Dispatch;
            form.Show();
        }

        IEnumerable<IPmuCommand> GetAdminItems(int deviceId, bool enable, bool online, MessageDispatcher dispatcher, PmuMode pmuMode, StatusData pmuState)
        {
            // When admin is off, a disabled hint is listed first, but the entries below are still
            // built with enable false, so the user sees what becomes available.
            if (!enable)
            {
                yield return new PmuCommand("Use the options tab to enable admin options for this PMU", enabled: false, action: () => { });
                yield return new DummyPmuCommand();
            }
            
            // Packet tracking
            yield return new UserCommandWrapper(deviceId, "Reset packet tracker map", enable, dispatcher, () => new ReinitPacketTrackerMapUserCommand());
            yield return new DummyPmuCommand();

            // The packet tracker reset above uses enable before online is folded in, so it can be
            // enabled while the device is offline; every entry from here on also needs the device
            // online.
            enable &= online;
            yield return new PmuCommand("Open Remote Config", enable, ctx => ShowRemoteCfg(deviceId, pmuState, ctx, dispatcher));
            yield return new DummyPmuCommand();
            
            // While a flash upload is running, cancelling it is the only upload entry offered, and
            // the per-module blocks below are skipped.
            if (pmuMode == PmuMode.UploadFlash)
            {
                yield return new UserCommandWrapper(deviceId, "Cancel flash upload", enable, dispatcher, () => new CancelFlashUploadCommand());
                yield break;
            }

            // Without a status there are no capability flags to test, so no upload entries are
            // listed.
            if (pmuState == null)
            {
                yield break;
            }

            {// PMU (handheld/R1/RP)
                // Each block below follows the same pattern. An incompatible device gets a
                // disabled entry that shows its flags. A compatible device with a missing hex file
                // gets a disabled explanation. Only a compatible device with an existing file gets
                // an active upload entry.
                var hexInfo = _pmuHexFileProvider();
                var type = "PMU (handheld/R1/RP)";
                // The file check runs each time the menu is built, so a file deleted after this
                // point is not detected here.
                bool fileReady = hexInfo != null && hexInfo.HexFilename != null && File.Exists(hexInfo.HexFilename);

                if (!SupportsPmuUpload(pmuState))
                {
                    yield return new PmuCommand($"Cannot start {type} flash upload, PMU#{deviceId} is incompatible ({pmuState.PmuProperties})", false, () => { });
                }
                else if (fileReady)
                {
                    // fileReady is already true in this branch, so enabled reduces to enable. The
                    // factory runs GetFlashStartUploadCommand only when the wrapper calls it, so
                    // the charger prompt appears at that time and uses the menu-time pmuState.
                    yield return new UserCommandWrapper(deviceId, $"Start {type} flash upload (v{hexInfo.Version} --> PMU#{deviceId})", enable & fileReady, dispatcher,
                        () => GetFlashStartUploadCommand(FlashUploadDeviceType.PmuPrimaryController, pmuState, hexInfo.Version, hexInfo.HexFilename));
                }
                else
                {
                    yield return new PmuCommand($"Cannot start {type} flash upload (filename invalid or file does not exist)", false, () => { });
                }
            }

            { // XMC (PMU-R1)
                var hexInfo = _xmcHexFileProvider();
                var type = "XMC modem (PMU-R1)";
                bool fileReady = hexInfo != null && hexInfo.HexFilename != null && File.Exists(hexInfo.HexFilename);

                if (!SupportsXmcUpload(pmuState))
                {
                    yield return new PmuCommand($"Cannot start {type} flash upload, PMU#{deviceId} is incompatible ({pmuState.PmuProperties})", false, () => { });
                }
                else if (fileReady)
                {
                    yield return new UserCommandWrapper(deviceId, $"Start {type} flash upload (v{hexInfo.Version} --> PMU#{deviceId})", enable & fileReady, dispatcher,
                        () => GetFlashStartUploadCommand(FlashUploadDeviceType.PmuModem, pmuState, hexInfo.Version, hexInfo.HexFilename));
                }
                else
                {
                    // This message uses a different wording from the other blocks and does not
                    // include the version or device id.
                    yield return new PmuCommand(string.Format("Cannot start XMC comm.module (PMU-R1, XMC board) (filename invalid or file does not exist)"), false, () => { });
                }
            }

            // R2
            { 
                var hexInfo = _r2HexFileProvider();
                var type = "OBTAREL PMU-R1F (R2)";
                bool fileReady = hexInfo != null && hexInfo.HexFilename != null && File.Exists(hexInfo.HexFilename);

                if (!SupportsR2Upload(pmuState))
                {
                    yield return new PmuCommand($"Cannot start {type} flash upload, PMU#{deviceId} is incompatible ({pmuState.PmuProperties})", false, () => { });
                }
                else if (fileReady)
                {
                    yield return new UserCommandWrapper(deviceId, $"Start {type} flash upload (v{hexInfo.Version} --> PMU#{deviceId})", enable & fileReady, dispatcher,
                        () => GetFlashStartUploadCommand(FlashUploadDeviceType.PmuR2, pmuState, hexInfo.Version, hexInfo.HexFilename));
                }
                else
                {
                    yield return new PmuCommand($"Cannot start {type} flash upload (filename invalid or file does not exist)", false, () => { });
                }
            }

            // PMU-RX
            {
                var hexInfo = _rxHexFileProvider();
                var type = "OBTAREL PMU-RX";
                bool fileReady = hexInfo != null && hexInfo.HexFilename != null && File.Exists(hexInfo.HexFilename);

                if (!SupportsRXUpload(pmuState))
                {
                    yield return new PmuCommand($"Cannot start {type} flash upload, PMU#{deviceId} is incompatible ({pmuState.PmuProperties})", false, () => { });
                }
                else if (fileReady)
                {
                    yield return new UserCommandWrapper(deviceId, $"Start {type} flash upload (v{hexInfo.Version} --> PMU#{deviceId})", enable & fileReady, dispatcher,
                        () => GetFlashStartUploadCommand(FlashUploadDeviceType.PmuR2, pmuState, hexInfo.Version, hexInfo.HexFilename));
                }
                else
                {
                    yield return new PmuCommand($"Cannot start {type} flash upload (filename invalid or file does not exist)", false, () => { });
                }
            }

            // STERLINk
            {
                var hexInfo = _sterlinkHexFileProvider();
                var type = "STERLINK (handheld+OBTARELLink)";
                bool fileReady = hexInfo != null && hexInfo.HexFilename != null && File.Exists(hexInfo.HexFilename);

                if (!SupportsObtarelLinkUpload(pmuState))
                {
                    yield return new PmuCommand($"Cannot start {type} flash upload, PMU#{deviceId} is incompatible ({pmuState.PmuProperties})", false, () => { });
                }
                else if (fileReady)
                {
                    yield return new UserCommandWrapper(deviceId, $"Start {type} flash upload (v{hexInfo.Version} --> PMU#{deviceId})", enable & fileReady, dispatcher,
                        () => GetFlashStartUploadCommand(FlashUploadDeviceType.ObtarelLink, pmuState, hexInfo.Version, hexInfo.HexFilename));
                }
                else
                {
                    yield return new PmuCommand($"Cannot start {type} flash upload (filename invalid or file does not exist)", false, () => { });
                }
            }


            // PMU-RP STERLINK
            {
                var hexInfo = _rpHexFileProvider();
                var type = "PMU-RP STERLINK";
                bool fileReady = hexInfo != null && hexInfo.HexFilename != null && File.Exists(hexInfo.HexFilename);

                if (!SupportsRPUpload(pmuState))
                {
                    yield return new PmuCommand($"Cannot start {type} flash upload, PMU#{deviceId} is incompatible ({pmuState.PmuProperties})", false, () => { });
                }
                else if (fileReady)
                {
                    yield return new UserCommandWrapper(deviceId, $"Start {type} flash upload (v{hexInfo.Version} --> PMU#{deviceId})", enable & fileReady, dispatcher,
                        () => GetFlashStartUploadCommand(FlashUploadDeviceType.ObtarelLink, pmuState, hexInfo.Version, hexInfo.HexFilename));
                }
                else
                {
                    yield return new PmuCommand($"Cannot start {type} flash upload (filename invalid or file does not exist)", false, () => { });
                }
            }
        }

        /// <summary>
        /// Accepts any device with the Pmu flag, unless it also has the PmuM flag.
        /// </summary>
        bool SupportsPmuUpload(StatusData pmuState)
        {
            // Not PMU-M
            if (pmuState.PmuProperties.HasFlag(PmuProperties.PmuM)) { return false; }

            // PMU, PMU-RP
            return pmuState.PmuProperties.HasFlag(PmuProperties.Pmu);
        }

        /// <summary>
        /// Requires the Pmu flag plus the profile refresh function, and rejects PmuM devices and
        /// devices with non-TCP medium hardware. For example, Pmu with
        /// CanRefreshProfilesAfterFwUpgrade qualifies, while Pmu alone does not.
        /// </summary>
        bool SupportsXmcUpload(StatusData pmuState)
        {
            // Not PMU-M
            if (pmuState.PmuProperties.HasFlag(PmuProperties.PmuM)) { return false; }

            // No Non-TCP mediums (GSM-only)
            if (pmuState.PmuProperties.HasFlag(PmuProperties.NonTcpMediumHardwarePresent)) { return false; }

            // PMU-R1
            return
                pmuState.PmuProperties.HasFlag(PmuProperties.Pmu) &&
                pmuState.DeviceFunctions.HasFlag(DeviceFunctions.CanRefreshProfilesAfterFwUpgrade); // Indicating R1 since old 402030 PMU's with XMC modem don't have this property
        }

        /// <summary>
        /// R2 and RX have the same preconditions and differ only in
        /// CanHandleCalculatedFlashRequest. For a TCP-capable device, exactly one of the two
        /// qualifies: without that function it is R2, with it it is RX.
        /// </summary>
        bool SupportsR2Upload(StatusData pmuState)
        {
            // Not PMU-M
            if (pmuState.PmuProperties.HasFlag(PmuProperties.PmuM)) { return false; }

            // No Non-TCP mediums (GSM-only)
            if (pmuState.PmuProperties.HasFlag(PmuProperties.NonTcpMediumHardwarePresent)) { return false; }

            // PMU-R1F
            return
                pmuState.PmuProperties.HasFlag(PmuProperties.TcpMediumHardwarePresent) &&
                !pmuState.DeviceFunctions.HasFlag(DeviceFunctions.CanHandleCalculatedFlashRequest); // Only 4016 can do this
        }

        /// <summary>
        /// The counterpart of SupportsR2Upload. TcpMediumHardwarePresent together with
        /// CanHandleCalculatedFlashRequest selects RX.
        /// </summary>
        bool SupportsRXUpload(StatusData pmuState)
        {
            // Not PMU-M
            if (pmuState.PmuProperties.HasFlag(PmuProperties.PmuM)) { return false; }

            // No Non-TCP mediums (GSM-only)
            if (pmuState.PmuProperties.HasFlag(PmuProperties.NonTcpMediumHardwarePresent)) { return false; }

            // PMU-RX
            return
                pmuState.PmuProperties.HasFlag(PmuProperties.TcpMediumHardwarePresent) &&
                pmuState.DeviceFunctions.HasFlag(DeviceFunctions.CanHandleCalculatedFlashRequest); // Only 4016 can do this
        }

        /// <summary>
        /// Needs non-TCP medium hardware, so it never overlaps the XMC, R2 or RX checks, which
        /// reject that flag.
        /// </summary>
        bool SupportsObtarelLinkUpload(StatusData pmuState)
        {
            // Not PMU-M
            if (pmuState.PmuProperties.HasFlag(PmuProperties.PmuM)) { return false; }

            // PMU-OBTAREL
            if (!pmuState.PmuProperties.HasFlag(PmuProperties.NonTcpMediumHardwarePresent)) { return false; }
            // A modem with the XMCDevice flag is left to SupportsRPUpload, so exactly one of the
            // two qualifies for a non-TCP device.
            if (pmuState.ModemFunctions.HasFlag(ModemFunctions.XMCDevice)) { return false; }

            return true;
        }

        bool SupportsRPUpload(StatusData pmuState)
        {
            // Not PMU-M
            if (pmuState.PmuProperties.HasFlag(PmuProperties.PmuM)) { return false; }

            // PMU-RP STERLINK
            if (!pmuState.PmuProperties.HasFlag(PmuProperties.NonTcpMediumHardwarePresent)) { return false; }
            // The mirror of SupportsObtarelLinkUpload. Non-TCP hardware together with an XMC modem
            // selects the RP image.
            if (!pmuState.ModemFunctions.HasFlag(ModemFunctions.XMCDevice)) { return false; }

            return true;
        }

        /// <summary>
        /// Shows the window for remote controlling the device
        /// </summary>
        /// <param name="deviceId"></param>
        private void ShowRemoteCfg(int deviceId, StatusData state, GuiContext ctx, MessageDispatcher dispatcher)
        {
            // The factory runs only when no form is registered for the id; otherwise the existing
            // form is shown again.
            _remoteForms.GetOrAddSafe(_remoteForms, deviceId, id =>
            {
                // The options come from the status passed in at menu time, not from the latest
                // state.
                var options = new RemoteConfigOptions();
                // prsently there is no way to tell if device can communicate with PU, so we assume, that
                // PMUs is GSM/TCP will support it
                options.SupportsEthernetMedium = state.CurrentMode == PmuMode.TCP;

                // The state delegate indexes _deviceState on each call, so the form always reads
                // the newest status for this device.
                var form = new RemoteConfigForm(id, ctx, dispatcher, () => _deviceState[deviceId], options);
                // Removing the entry on close lets the next request create a new form instead of
                // showing a disposed one.
                form.FormClosed += (sender, arg) => _remoteForms.TryRemove(deviceId);
                return form;
            }).Show();
        }

        public void ConsumeItem(DeviceConfigTxRxUserCommand item)
        {
            // A reply for a PMU that has no open form is dropped.
            var form = _remoteForms.GetOrDefault(item.PmuId);
            form?.ProcessCallback(item);
        }

        private void DumpThreads()
        {
            // The count in the header comes from this call; the loop below lists the result of a
            // second call.
            var array = ThreadManager.GetAllActiveThreads(true);

            var sb = new StringBuilder();
            sb.Append("Threads currently monitored by ThreadManager: ");
            sb.AppendLine(array.Length.ToString());

            foreach (var i in ThreadManager.GetAllActiveThreads(true))
            {
                sb.Append("- ");
                sb.AppendLine(i.ToString());
            }

            Log.Info(sb.ToString());
        }

        private void ShowDbCheckForm(int pmuId)
        {
            var form = new RequestTimerangeForm(pmuId);
            form.RangeRequested += rangeInfo =>
            {
            };
            form.Show();
        }

        public IUserCommand GetFlashStartUploadCommand(FlashUploadDeviceType deviceType, StatusData state, FwVersion version, string filename)
        {
            // Returning null means no upload command is produced: either there is no status, or
            // the battery state is unknown.
            if (state == null || state.BatteryStatus == null)
            {
                Log.Info("Device disconnected or battery status unknown");
                return null;
            }

            // A battery-only device asks for confirmation. The default button is No, so pressing
            // Enter cancels.
            if (state.BatteryStatus.ChargerStatus == ChargerStatus.NotPresent)
            {
                Log.Info("Firmware upload request, but charger not present on PMU#" + state.DeviceId);

                var result = MessageBox.Show("Warning! This device is running on batteries. Device might turn off after the upload is finished, and remain disconnected until the charger is reconnected.\r\n\r\n" +
                                  "Are you sure you want to continue with firmware upload?",
                    "Charger not present", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);

                if (result == DialogResult.No)
                {
                    Log.Info("User canceled");
                    return null;
                }
            }

            return new StartFlashUploadCommand(deviceType, version, filename);
        }

        void SendCustomCommand(int pmuId, MessageDispatcher dispatcher)
        {
            var form = new CustomCommandForm(pmuId, true);

            form.CustomCommandRequested += data =>
            {
                // The selected PMU ids are joined with commas for the warning text only.
                string devices = new CommaSeparatedIntListSerializer(true).Serialize(data.Pmus, ",");

                var result = MessageBox.Show($"Warning! Sending custom command to {data.Pmus.Count} PMU(s) ({devices}). " +
                    $"Are you sure you want to continue?",
                    "Custom command", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);

                if (result == DialogResult.No)
                {
                    Log.Info("User canceled");
                    return;
                }

                // Each selected PMU gets its own UserCommandDTO with the same raw payload; for
                // example, ids {3, 7} produce two dispatches.
                foreach (var i in data.Pmus)
                {
                    dispatcher.Dispatch(new UserCommandDTO(i, new BinaryUserCommand(data.Data)));
                }
            };

            // The form is shown non-modally and centred; each confirmed request in its lifetime
            // dispatches again.
            form.StartPosition = FormStartPosition.CenterScreen;
            form.Show();
        }

        void ShowRequestPacketsDialog(int pmuId, GuiContext ctx, StatusData state, MessageDispatcher dispatcher)
        {
            uint currentCounter = 0;

            // When the map is under the mouse, the form starts at the counter at that location;
            // otherwise it starts at 0.
            if (ctx.IsMouseHoveringMap)
            {
                currentCounter = ctx.CounterAtLocation;
            }

            // state is the menu-time snapshot; the form is given its grid frequency.
            var window = new RequestPacketsForm(pmuId, currentCounter, state.GridFreq);
            window.RangeRequested += r =>
            {
                // The requested range is sent with the frame rate and policy taken from the
                // request's status.
                dispatcher.Dispatch(new UserCommandDTO(pmuId, new RequestMissingRangesUserCommand(r.Range, r.Status.Fps, r.Status.Policy)));
            };

            window.Show();
        }

        void ShowRequestWaveformDialog(int pmuId, GuiContext ctx, MessageDispatcher dispatcher)
        {
            uint currentCounter = 0;

            if (ctx.IsMouseHoveringMap)
            {
                currentCounter = ctx.CounterAtLocation;
            }

            // Starts from the hovered counter in the same way as the packets dialog, but takes no
            // device state.
            var window = new RequestWaveformForm(pmuId, currentCounter);
            window.RangeRequested += r =>
            {
                // The form's request object is sent as the user command itself, without any
                // conversion here.
                dispatcher.Dispatch(new UserCommandDTO(pmuId, r));
            };

            window.Show();
        }

        private void LogDummyMessageToSmtp(MessageDispatcher disp)
        {
            // Sends a mail log flush request to the message client; the matching menu label calls
            // it a test error mail and flush.
            disp.Dispatch(new MailLogFlushDTO());
        }

        public void ConsumeItem(RealTimeState item)
        {
            // A null update is ignored and leaves all stored state as it was.
            if (item == null) { return; }

            foreach (var i in item.Statuses)
            {
                // Each status overwrites the device's previous entry. Devices missing from this
                // update keep their old entries.
                _deviceState[i.DeviceId] = i;
                // A connected device records the mode it is targeting, and a disconnected one
                // records Disconnected. This value later decides whether the device is shown as
                // online.
                _deviceMode[i.DeviceId] = i.IsConnected() ? i.TargetMode : PmuMode.Disconnected;
            }
        }

        /// <summary>
        /// Stop does nothing, because the only state this class holds is its dictionaries.
        /// </summary>
        public void Stop()
        {
        }
    }
}
