/*
 * Tracks the connection state of one PMU by folding incoming hello messages, raw data packets,
 * flash upload responses, function-flag reports and user commands into a shared context object.
 * Most paths build or pass an IHelloMessage to UpdateContextState, which checks the PMU ID, copies
 * firmware, frequency, serial and properties into the context, switches modes and raises events.
 * When the hello or the function flags are still missing, raw packets and state messages trigger
 * throttled requests through the watchdog dispatcher. Until the device answers, those requests
 * alternate between plain and wrapped form. Current-mode changes made here go through
 * ChangeCurrentMode, so ContextModeChanged listeners see them.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Obtarel.Connections.Commands;
using Obtarel.Extensions;
using Obtarel.Pmu.Concentrator.FlashUpload;
using Obtarel.Pmu.Concentrator.FlashUpload.Commands;
using Obtarel.Pmu.Concentrator.FlashUpload.Messages;
using Obtarel.Pmu.Concentrator.PmuState.Commands;
using Obtarel.Pmu.Concentrator.PmuState.Messages;
using Obtarel.Pmu.Concentrator.Watchdog.Commands;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;
using Obtarel.Pmu.Remoting.UserCommands;
using Obtarel.Threading;
using Obtarel.Timers;

namespace Obtarel.Pmu.Concentrator.PmuState.Consumers
{
    public class PmuContextManager :
        IPmuContextManager,
        IStoppable,
        IConsumer<IPmuStateInfo>,
        IConsumer<IRawPacket>,
        IConsumer<IFlashUploadResponse>,
        IConsumer<StackDump>,
        IConsumer<DisconnectUserCommand>,
        IConsumer<RequestHelloUserCommand>,
        IConsumer<DeviceFunctionsInfo>
    {
        readonly PmuLog Log;

        readonly IPmuContextInternal _context;
        readonly WatchdogCommandDispatcher _cmdDispatcher;
        /// <summary>
        /// UpdateContextState sets this once any message carries a valid firmware version. An R2
        /// HELLO that arrives before its link 'hello' clears it again, so the raw-packet path keeps
        /// asking for a hello.
        /// </summary>
        volatile bool _receivedHelloMessage;
        /// <summary>
        /// Turns true the first time an update carries a PMU ID other than -1, and nothing in this
        /// class resets it, so ValidPmuDeviceConnected is raised at most once per instance.
        /// </summary>
        volatile bool _isValid;
        /// <summary>
        /// These timers throttle outgoing commands: hello and function-flag requests repeat only
        /// after more than 5 seconds, manual hello requests after 2, and flash cancel commands
        /// after more than 5.
        /// </summary>
        private ElapsedTimer _lastHelloRequestTime = ElapsedTimer.Create(false);
        private ElapsedTimer _lastDeviceFuncRequestTime = ElapsedTimer.Create(false);
        private ElapsedTimer _fwStopRequestTime = ElapsedTimer.Create(true);
        /// <summary>
        /// Each flag flips on every request sent before function flags are known, so consecutive
        /// requests of that kind alternate between plain and wrapped form.
        /// </summary>
        private bool _shouldWrapHelloRequest;
        private bool _shouldWrapFuncFlagRequest;

        public PmuContextManager(IPmuContext pmuContext, WatchdogCommandDispatcher cmdDispatcher)
        {
            // The context must also implement IPmuContextInternal; any other IPmuContext makes
            // this cast throw InvalidCastException.
            _context = (IPmuContextInternal)pmuContext;
            _cmdDispatcher = cmdDispatcher;
            Log = _context.CreateLogger("PmuContextManager");
            // The wrapper is chosen from the current capabilities before any request goes out, and
            // it is chosen again when function flags arrive.
            ConfigureCommandDispatchWrapper();
        }

        [Description("Raised when ContextModeChanged.")]
        public event EventHandler<ContextChangeEventArgs> ContextModeChanged;

        public IPmuContext PmuContext
        {
            get { return _context; }
        }

        private void CheckIfJustTurnedValid(IHelloMessage item)
        {
            Log.Debug("CheckIfJustTurnedValid");

            // Returns early once the device is already validated, or while the message carries -1,
            // which this class treats as no ID.
            if (_isValid || item.PmuId == -1)
                return;

            _isValid = true;
            Log.Info("Device info parsed: Pmu #", item.PmuId, ", Mode:", _context.CurrentMode, ", Target mode:", _context.TargetMode);
            OnValidPmuDeviceConnected();
        }

        public void ConsumeItem(IPmuStateInfo item)
        {
            Log.Debug("ConsumeItem-IPmuStateInfo");

            if (item.CommState != null)
            {
                Log.Info("Received HELLO: ", item.CommState);
                UpdateContextState(item.CommState);

                // An R2 HELLO without stored link info clears the hello flag, so later raw packets
                // keep requesting the link 'hello'.
                if (item.CommState.PmuProperties.HasFlag(PmuProperties.ObtarelR2) && _context.ObtarelLink == null)
                {
                    Log.Warn("STERLINK PMU: received 'HELLO' before 'hello'");
                    _receivedHelloMessage = false;
                }
            }

            if (item.ObtarelLinkInfo != null)
            {
                Log.Info("Received STERLINK 'hello': ", item.ObtarelLinkInfo);
                _context.ObtarelLink = item.ObtarelLinkInfo;

                // Link info upgrades the properties to an R2 PMU unless the R2 flag is already
                // present.
                if (!_context.Properties.IsFlagSet(PmuProperties.ObtarelR2))
                    _context.Properties = PmuProperties.ObtarelPmu | PmuProperties.ObtarelR2;
            }

            // When CommState is an R2 HELLO, its Functions are not consumed here, and a
            // flash-upload R2 HELLO marks functions as received instead. Any other message hands
            // embedded Functions to the DeviceFunctionsInfo consumer.
            if (item.CommState != null && item.CommState.PmuProperties.IsFlagSet(PmuProperties.ObtarelR2))
            {
                if (item.CommState.Mode == PmuMode.FlashUpload)
                {
                    Log.Info("Received STERLINK hello in Flash Upload mode");
                    _context.ReceivedFunctions = true;
                }
            }
            else if (item.Functions != null)
            {
                Log.Info("Received 'hello' with dev functions (OBTAREL PMU-R2)");
                ConsumeItem(item.Functions);
            }

            if (item.GpsLocation != null)
            {
                Log.Info("Received gps location: ", item.GpsLocation);

                if (!item.GpsLocation.IsInvalid())
                {
                    // A valid location replaces the stored one when the position differs or the
                    // stored one has no address. An unchanged position that already has an address
                    // is kept.
                    if (!_context.GpsLocation.IsAlmostEqualTo(item.GpsLocation) ||
                        _context.GpsLocation.Address.IsNullOrEmpty())
                    {
                        _context.GpsLocation = item.GpsLocation;
                    }
                }
            }

            // Function flags are chased only after a valid hello, when capabilities are available
            // and the hello format does not carry them. Devices without function-flag support are
            // simply marked as done.
            if (_receivedHelloMessage && !_context.ReceivedFunctions &&
                _context.CanGetCapabilities() && !_context.Capabilities.HelloMessageContainsFuncFlags)
            {
                if (!_context.Capabilities.SupportsFunctionFlags)
                {
                    _context.ReceivedFunctions = true;
                    return;
                }

                if (_lastDeviceFuncRequestTime.SecondsElapsed > 5)
                {
                    Log.Info("Function flags were not received on connect, sending FUNC request");
                    RequestFunctionFlags();
                }
            }
        }

        public void ConsumeItem(IRawPacket item)
        {
            Log.Debug("ConsumeItem-IRawPacket");

            if (item.PmuId == -1)
                return;

            // A hello is needed when no valid hello has arrived, when capabilities are
            // unavailable, or when the R2 property and the stored link info disagree, for example
            // R2 is set but no link 'hello' has been stored.
            bool obtarelLinkInfo = !(_receivedHelloMessage && _context.CanGetCapabilities()) ||
                                _context.Properties.IsFlagSet(PmuProperties.ObtarelR2) != (_context.ObtarelLink != null);
            // Both flags are computed before UpdateContextState runs, so they reflect the state
            // from before this packet.
            bool functionFlags = _receivedHelloMessage && !_context.ReceivedFunctions &&
                                 _context.CanGetCapabilities();
            // The status counts as locked only when none of the masked bits are set. In that case
            // the packet's phasor setup picks the branch: currents without neutrals give "UAE",
            // and anything else gives "trunk".
            var isGpsLocked = ((int)item.Status & 0x300008) == 0;

            var commState = _context.FwVersion;

            if (isGpsLocked)
            {
                string branch = "trunk";
                if (!item.PhasorSetup.NeutralsIncluded  &&  item.PhasorSetup.CurrentsIncluded)
                {
                    branch = "UAE";
                }

                if (commState.Branch != branch)
                {
                    Log.Info("Branch changed: "+branch);
                    // FwVersion is rebuilt rather than edited, keeping every field except the
                    // branch.
                    commState = new FwVersion(commState.Major, commState.BootloaderFw, commState.ProgramFw, commState.IsUnofficial, branch);
                }
            }

            // PmuProperties is left at its default here, so UpdateContextState keeps the stored
            // properties. The serial is taken from the context, and the frequency comes from the
            // packet only when the status is locked.
            UpdateContextState(new HelloMessage
            {
                MessageType = "Obtarel packet received",
                PmuId = item.PmuId,
                FwVersion = commState,
                SerialNumber = _context.SerialNumber,
                GridFrequency = isGpsLocked ? item.GridFrequency : _context.GridFrequency,
                Mode = item.IsObtarelPmuR2Packet() ? PmuMode.Online_Sterpmu_R2 : PmuMode.Online_Sterpmu,
            });

            if (obtarelLinkInfo && _lastHelloRequestTime.SecondsElapsed > 5)
            {
                Log.Info("Hello message was not received on connect, sending HELLO request");
                RequestHello();
            }

            if (functionFlags)
            {
                if (!_context.Capabilities.SupportsFunctionFlags)
                {
                    _context.ReceivedFunctions = true;
                    return;
                }

                // A hello format that carries function flags, together with a received hello,
                // means the flags are treated as already received.
                if (_context.Capabilities.HelloMessageContainsFuncFlags && _receivedHelloMessage)
                {
                    _context.ReceivedFunctions = true;
                    return;
                }

                if (_lastDeviceFuncRequestTime.SecondsElapsed > 5)
                {
                    Log.Info("Function flags were not received on connect, sending FUNC request");
                    RequestFunctionFlags();
                }
            }
        }

        public void ConsumeItem(IFlashUploadResponse item)
        {
            if (item.Type == FlashResponseType.CrcCheckOk)
            {
                // A CRC success outside upload mode is logged and dropped without touching the
                // context.
                if (_context.CurrentMode != PmuMode.FlashUpload)
                {
                    Log.Info($"Received ({item}) while not in upload mode");
                    return;
                }

                // The upload type falls back to Program when no upload info is recorded.
                var type = _context?.UploadState?.FwUploadInfo?.DeviceType ?? FlashUploadDeviceType.Program;
                if (_context.Capabilities.ResetsImmediatelyAfterFlashCrcCheck(type))
                {
                    Log.Info($"This device ({_context.Properties}, upload type {type}) does not send FWPROGOK, finalizing after CRC check");
                    // Resetting this timer holds off StopFwUpdateIfNeeded's cancel command for at
                    // least another 5 seconds while finalization is pending.
                    _fwStopRequestTime.Reset();
                    // After one second, a synthetic FinalizeSuccess is fed back through this
                    // method, but only if both the current and the target mode are still
                    // FlashUpload. The return skips the context update for this CRC response.
                    Task.Factory.StartNew(async () =>
                    {
                        await Task.Delay(1000);
                        if (_context.CurrentMode == PmuMode.FlashUpload &&
                            _context.TargetMode == PmuMode.FlashUpload)
                            ConsumeItem(new FlashSimpleResponse(FlashResponseType.FinalizeSuccess));
                    });
                    return;
                }
            }
            else if(item.Type == FlashResponseType.FinalizeSuccess)
            {
                // The exact equality only matches a context whose properties are ObtarelLink
                // alone.
                if (_context.Properties == PmuProperties.ObtarelLink)
                {
                    _context.ChangeTargetMode(PmuMode.Online_Sterpmu_R2, "Flash upload finalized successfully");
                } 
                else
                {
                    _context.ChangeTargetMode(PmuMode.Online_Sterpmu, "Flash upload finalized successfully");
                }
            }

            // Every response that reaches this point, including FinalizeSuccess, reports
            // FlashUpload with the context's own values, so the current mode stays FlashUpload.
            // Only the target mode set above points the device back online.
            UpdateContextState(new HelloMessage
            {
                MessageType = "Flash upload response received",
                PmuId = _context.PmuId,
                FwVersion = _context.FwVersion,
                GridFrequency = _context.GridFrequency,
                Mode = PmuMode.FlashUpload,
                PmuProperties = _context.Properties,
                SerialNumber = _context.SerialNumber,
            });
        }

        public void ConsumeItem(DisconnectUserCommand item)
        {
            // The mode is changed locally before the disconnect request is sent.
            ChangeCurrentMode(PmuMode.Offline_UserDisconnected, "User disconnected through GUI");
            _cmdDispatcher.SendRequest(new DisconnectRequestCommand(DisconnectRequestReason.UserDisconnected));
        }

        public void ConsumeItem(RequestHelloUserCommand item)
        {
            // Manual hello requests within 2 seconds of the last hello request are dropped.
            if (_lastHelloRequestTime.SecondsElapsed < 2)
                return;

            RequestHello();
        }

        private void RequestHello()
        {
            _lastHelloRequestTime.Reset();
            IPortCommand cmd = new HelloMessageRequestCommand();

            // Until functions arrive, the first call sends a plain request and sets the flag, and
            // the second wraps it, but only if the dispatcher has no wrapper of its own. The third
            // is plain again. Once functions are known, the flag stops flipping and requests go
            // out as built.
            if (!_context.ReceivedFunctions)
            {
                if (_shouldWrapHelloRequest && _cmdDispatcher.Wrapper == null)
                {
                    cmd = CommandDispatcher.DefaultCommandWrapper(cmd);
                }
                _shouldWrapHelloRequest = !_shouldWrapHelloRequest;
            }

            _cmdDispatcher.SendRequest(cmd);
        }

        public void ConsumeItem(DeviceFunctionsInfo item)
        {
            Log.Info("Received device functions: ", item);
            _context.Functions = item;
            _context.ReceivedFunctions = true;

            // Properties are recomputed from the new functions first, then the dispatcher wrapper
            // is chosen again from the current capabilities.
            SetDeviceType();
            ConfigureCommandDispatchWrapper();
        }

        private void ConfigureCommandDispatchWrapper()
        {
            if (_context.Capabilities.OutgoingAlvedexPacketsMustBeWrappedInSuperCookie)
            {
                _cmdDispatcher.Wrapper = CommandDispatcher.DefaultCommandWrapper;
            }
            else
            {
                _cmdDispatcher.Wrapper = null;
            }
        }

        private void RequestFunctionFlags()
        {
            _lastDeviceFuncRequestTime.Reset();
            IPortCommand cmd = new FunctionFlagsRequestCommand();

            if (!_context.ReceivedFunctions)
            {
                // This follows the same alternation as RequestHello, except that a command whose
                // options include NeverWrap is not wrapped here.
                if (_shouldWrapFuncFlagRequest && _cmdDispatcher.Wrapper == null && !PreventWrap(cmd))
                {
                    cmd = CommandDispatcher.DefaultCommandWrapper(cmd);
                }
                _shouldWrapFuncFlagRequest = !_shouldWrapFuncFlagRequest;
            }

            _cmdDispatcher.SendRequest(cmd);
        }

        private bool PreventWrap(IPortCommand cmd)
        {
            // Null Options count as no NeverWrap.
            return cmd.Options?.Any(o => o == CommonPortOptions.NeverWrap) ?? false;
        }

        public void ConsumeItem(StackDump item)
        {
            Log.Error("RECEIVED STACK DUMP!" + Environment.NewLine + item);
        }

        private void UpdateContextState(IHelloMessage item)
        {
            Log.Debug("Updating context: ", item);

            // A valid firmware version marks the hello as received even when the checks below
            // reject the message.
            if (item.FwVersion != null && item.FwVersion.IsValid())
                _receivedHelloMessage = true;

            // A different ID from an already identified PMU takes it offline and leaves every
            // context field unchanged.
            if (_context.PmuId != -1 && _context.PmuId != item.PmuId)
            {
                var errmsg = "Pmu ID changed during download! Received a different Pmu ID (previous: {0}, received: {1})".FormatWith(_context.PmuId, item.PmuId);
                Log.Error(errmsg);
                ChangeCurrentMode(PmuMode.Offline_PmuIdChanged, errmsg);
                return;
            }

            // An online context that this manager has not yet validated is treated as a second
            // device holding the same ID.
            if (_context.IsOnline() && !_isValid)
            {
                var errmsg = "Another Pmu is already active with this ID ({0}) but hasn't been removed".FormatWith(_context.PmuId);
                Log.Error(errmsg);
                ChangeCurrentMode(PmuMode.Offline_WaitingForRemoval, errmsg);
                return;
            }

            // These fields are stored before the range check below, so an ID of 0 is still
            // recorded and then rejected. An ID of -1 clears ReceivedAnyValidData.
            _context.ReceivedAnyValidData = item.PmuId != -1;
            _context.PmuId = item.PmuId;
            _context.FwVersion = item.FwVersion;
            _context.GridFrequency = item.GridFrequency;

            // Properties are updated only when the message names a Obtarel type. Known link info
            // turns a plain PMU into an R2 PMU, while a ObtarelLink message clears the link info.
            if ((item.PmuProperties & (PmuProperties.ObtarelPmu | PmuProperties.ObtarelLink)) != 0)
            {
                PmuProperties props = item.PmuProperties;
                if (_context.ObtarelLink != null)
                {
                    if (props.IsFlagSet(PmuProperties.ObtarelLink))
                        _context.ObtarelLink = null;
                    else
                        props = PmuProperties.ObtarelPmu | PmuProperties.ObtarelR2;
                }
                _context.Properties = props;
            }

            if (!item.SerialNumber.IsNullOrEmpty())
                _context.SerialNumber = item.SerialNumber;

            if (_receivedHelloMessage && !_context.Capabilities.SupportsFunctionFlags)
                _context.ReceivedFunctions = true;

            SetDeviceType();

            // IDs below 1, such as 0 or -1, take the PMU offline and skip the mode sync,
            // validation and flash cancel steps.
            if (item.PmuId < 1)
            {
                var errmsg = "Pmu ID cannot have this value ({0}".FormatWith(item.PmuId);
                Log.Error(errmsg);
                ChangeCurrentMode(PmuMode.Offline_InvalidPmuId, errmsg);
                return;
            }

            // MessageType doubles as the reason text for the mode change.
            if (item.Mode != _context.CurrentMode)
                ChangeCurrentMode(item.Mode, item.MessageType);

            // When both the current and target modes are online Obtarel modes, the target follows
            // the reported mode, so v1 and R2 do not fight each other.
            if (item.Mode.IsOnlineObtarelPmu() && _context.TargetMode.IsOnlineObtarelPmu())
            {
                if (item.Mode != _context.TargetMode)
                    _context.ChangeTargetMode(item.Mode, "Previous mode was v1");
            }

            // Validation runs after the mode change, so ValidPmuDeviceConnected reports the newly
            // set current mode.
            CheckIfJustTurnedValid(item);
            StopFwUpdateIfNeeded();
        }

        private void StopFwUpdateIfNeeded()
        {
            // A cancel is sent only while the device is uploading but the target mode has moved
            // elsewhere, at most once per 5 seconds.
            if (_context.CurrentMode == PmuMode.FlashUpload &&
                _context.TargetMode != PmuMode.FlashUpload &&
                _context.Capabilities.SupportsFlashCancelCommand &&
                _fwStopRequestTime.SecondsElapsed64 > 5)
            {
                _fwStopRequestTime.Reset();
                _cmdDispatcher.SendRequest(new FlashCancelUpdateComand());
            }
        }

        private void SetDeviceType()
        {
            // Function flags take priority: the ObtarelLink function overrides every property;
            // otherwise an existing R2 flag is kept.
            if (_context.ReceivedFunctions)
            {
                if ((_context.Functions.ActiveFunctions & DeviceFunctions.OutdoorModem) != 0)
                {
                    _context.Properties = PmuProperties.ObtarelLink;
                }
                else if ((_context.Properties & PmuProperties.ObtarelR2) == PmuProperties.ObtarelR2)
                {
                    _context.Properties = PmuProperties.ObtarelPmu | PmuProperties.ObtarelR2;
                }
                else
                {
                    _context.Properties = PmuProperties.ObtarelPmu;
                }
            }
        }

        /// <summary>
        /// Routing current-mode changes through here keeps the context and the ContextModeChanged
        /// event in step. Target-mode changes go straight to the context and raise no event from
        /// this class.
        /// </summary>
        private void ChangeCurrentMode(PmuMode pmuMode, string reason)
        {
            Log.Info("Changing mode to ", pmuMode.ToString(), ", reason: ", reason);
            _context.ChangeCurrentMode(pmuMode, reason);
            OnContextModeChanged(pmuMode);
        }

        protected virtual void OnContextModeChanged(PmuMode mode)
        {
            ContextModeChanged?.Invoke(this, new ContextChangeEventArgs(_context, mode));
        }

        [Description("Raised when ValidPmuDeviceConnected.")]
        public event EventHandler<ContextChangeEventArgs> ValidPmuDeviceConnected;

        protected virtual void OnValidPmuDeviceConnected()
        {
            ValidPmuDeviceConnected?.Invoke(this, new ContextChangeEventArgs(_context, _context.CurrentMode));
        }

        /// <summary>
        /// Clearing ReceivedFunctions makes the next connection request function flags again.
        /// _isValid and the hello flag keep their values.
        /// </summary>
        public void Stop()
        {
            ChangeCurrentMode(PmuMode.Offline_Disconnected, "PmuContextManager was stopped");
            _context.ReceivedFunctions = false;
        }
    }
}
