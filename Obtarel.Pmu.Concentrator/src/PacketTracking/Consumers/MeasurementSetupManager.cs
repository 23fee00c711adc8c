/*
 * Watches incoming measurement packets and device configuration messages to keep a per-PMU history
 * of measurement setups up to date. ConsumeItem(IRawPacket) filters packets by status and time
 * quality. CheckIfMeasurementSetupChanged then compares the packet's conversion factors and config
 * change counter, the last received MeasConfig, and the cached nominal voltage and connection type
 * against the setup stored for the packet's timestamp. When something differs it updates or saves
 * a setup, requests the device's measurement config or drops pending uploads. When nothing differs
 * it pushes pending settings to the device or re-requests a missing config. The other two
 * ConsumeItem overloads fill the shared fields _nominalVoltage, _connectionType and _measCfg that
 * the packet path reads on later packets, besides requesting configs or checking rewiring.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using Obtarel.Core;
using Obtarel.Extensions;
using Obtarel.Pmu.Concentrator.FpsManagement;
using Obtarel.Pmu.Concentrator;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Pmu.Messages;
using Obtarel.Pmu.Remoting.DTOs;
using Obtarel.Pmu.Remoting.UserCommands;
using Obtarel.Threading;
using Obtarel.Timers;

namespace Obtarel.Pmu.Concentrator.PacketTracking.Consumers
{
    using PmuState;
    using UserRequests;

    class MeasurementSetupManager : IConsumer<IRawPacket>, IStoppable, 
        IConsumer<LocalTriggerSetup>, IConsumer<MeasConfig>
    {
        /// <summary>
        /// Any packet whose status has at least one of these bits set is dropped by ConsumeItem
        /// before any setup logic runs.
        /// </summary>
        private const int InvalidStatusMask = 0x7E0F0000;

        private readonly IRepoFactory _repoFactory;
        private readonly PmuLog Log;
        private readonly IPmuContext _pmuCtx;
        private readonly IUserCommandDispatcher _cmdDispatcher;
        /// <summary>
        /// Measures time since the last TestReceiveCurrentMeasConfig request; the idle branch
        /// re-requests only after more than 20 s, and a counter-change request restarts it.
        /// </summary>
        private ElapsedTimer _timeSinceReqestSent = ElapsedTimer.Create(true);
        /// <summary>
        /// Measures time since pending settings were last uploaded; after more than 45 s the upload
        /// is repeated even for the same pending object.
        /// </summary>
        private ElapsedTimer _timeSincePendingSettingsSent = ElapsedTimer.Create(true);
        /// <summary>
        /// Cached nominal voltage and connection type, null until a MeasConfig supplies them (or a
        /// LocalTriggerSetup on devices without SupportsMeasCfgOnConnect); when set they take
        /// precedence over the stored setup's values.
        /// </summary>
        private FixedDecimal3? _nominalVoltage;
        private ConnectionType? _connectionType;
        /// <summary>
        /// Most recent MeasConfig from the device; set by ConsumeItem(MeasConfig) and cleared when
        /// the config change counter changes, so a fresh one gets requested.
        /// </summary>
        private MeasConfig _measCfg;
        /// <summary>
        /// The _measCfg value seen by the previous packet check, so measCfgChanged fires at most on
        /// the first packet after a new config arrives.
        /// </summary>
        private MeasConfig _lastProcessedCfg;
        /// <summary>
        /// Pending settings object last uploaded, compared by reference so the same object is not
        /// resent on every packet.
        /// </summary>
        private PendingPmuSettingUpload _lastSentPendingSettings;

        public MeasurementSetupManager(IPmuContext pmuCtx, IRepoFactory repoFactory, IUserCommandDispatcher cmdDispatcher)
        {
            _pmuCtx = pmuCtx;
            _repoFactory = repoFactory;
            _cmdDispatcher = cmdDispatcher;
            this.Log = _pmuCtx.CreateLogger(typeof (MeasurementSetupManager));
        }

        public void ConsumeItem(IRawPacket item)
        {
            // Drops packets with no PMU id (-1), no data frames, or any status bit from
            // InvalidStatusMask.
            if (item.PmuId == -1 || item.DataFrames.Length == 0 || ((int)item.Status & InvalidStatusMask) > 0)
                return;
            
            // Time quality alarm or leap second flags also exclude the packet, so setups are never
            // created or moved using such timestamps.
            if ((item.Timestamp.GpsStatus & (TimeQuality.Alarm | TimeQuality.LeapSecond)) > 0)            
                return; // data not trustworthy

            CheckIfMeasurementSetupChanged(item);
        }

        /// <summary>
        /// On devices with SupportsMeasCfgOnConnect a differing nominal voltage or connection type
        /// does not change the cache; a fresh config is requested instead and
        /// ConsumeItem(MeasConfig) fills it later. Other devices take the value straight from the
        /// trigger setup. Each differing field dispatches its own command, so two differences send
        /// two requests.
        /// </summary>
        public void ConsumeItem(LocalTriggerSetup item)
        {
            Log.Info("Processing item: ", item.ToString());

            if (_nominalVoltage == null || _nominalVoltage.Value != item.NominalVoltage)
            {
                if (_pmuCtx.Capabilities.SupportsMeasCfgOnConnect)
                {
                    // is this a reasonable request?
                    Log.Info("Different uNom in trigger setup, must request meas config");
                    _cmdDispatcher.Execute(new EventTriggerTableChangedUserCommand());
                }
                else
                {
                    Log.Info("Nominal voltage changed to ", item.NominalVoltage.ToString());
                    _nominalVoltage = item.NominalVoltage;
                }
            }
            else
            {
                Log.Info("Nominal voltage was not changed: ", item.NominalVoltage.ToString());
            }

            if (_connectionType == null || _connectionType.Value != item.ConnectionType)
            {
                if (_pmuCtx.Capabilities.SupportsMeasCfgOnConnect)
                {
                    // is this a reasonable request?
                    Log.Info("Different conn type in trigger setup, must request meas config");
                    _cmdDispatcher.Execute(new EventTriggerTableChangedUserCommand());
                }
                else
                {
                    Log.Info("Connection type changed to ", item.ConnectionType);
                    _connectionType = item.ConnectionType;
                }
            }
            else
            {
                Log.Info("Connection type was not changed: ", item.ConnectionType.ToString());
            }           
        }

        /// <summary>
        /// Looks up the setup in force at the packet timestamp and any pending upload, derives the
        /// change flags, then either records a new or adjusted setup when anything changed, or
        /// handles pending uploads and config requests when nothing did.
        /// </summary>
        private void CheckIfMeasurementSetupChanged(IRawPacket item)
        {
            Log.Debug("Processing item: ", item);
            var setupRepo = _repoFactory.GetSelfManagedRepo<ICachedMeasurementSetupRepo>();
            var settUpload = _repoFactory.GetSelfManagedRepo<ICachedPendingPmuSettingUploadRepo>();
            _repoFactory.GetSelfManagedRepo<ICachedPmuDeviceRepo>();

            var existingSetup = setupRepo.GetMeasurementSetupForTimestamp(item.PmuId, item.Timestamp.ReportedTicks);
            Log.Debug(" - Using MeasSetup: ", existingSetup.ToStringSafe());

            var pending = settUpload.GetPendingSettingsForPmu(item.PmuId);
            if (pending != null)
            {
                Log.Info(" - Pending meas settings: ", pending);
            }

            // A missing setup counts as a change so that one gets created.
            bool factorsNotTheSame = existingSetup == null || FactorsAreDifferent(item, existingSetup);

            bool isFromMemory = item.IsReceivedFromMemory();

            // The stored counter is kept as the bitwise complement of the packet's counter (see
            // UpdateMeasurementSetup), so the packet value is complemented before comparing; e.g.
            // packet counter 0x0001 matches a stored 0xFFFE. Only memory packets with a counter
            // and an existing setup can raise this flag.
            bool cfgChangeCounterChanged = isFromMemory && existingSetup != null &&
                                           item.PhasorSetup.ConfigChangeCounter.HasValue &&
                                           existingSetup.ConfigChangeCounter != (ushort)~item.PhasorSetup.ConfigChangeCounter.Value;

            var previousCfg = _measCfg;
            // Cached values count as changes only for memory packets and only once the cache holds
            // a value.
            bool uNomChanged = existingSetup != null && isFromMemory && _nominalVoltage.HasValue && _nominalVoltage.Value != existingSetup.NominalVoltage;
            bool connTypeChanged = existingSetup != null && isFromMemory && _connectionType.HasValue && _connectionType.Value != existingSetup.ConnectionType;

            // Values for a new or updated setup come from the cache first, then the existing
            // setup, then defaults; with neither, the voltage becomes 1000 as FixedDecimal3 and
            // the connection type its enum default.
            var nextUNom = _nominalVoltage ?? existingSetup?.NominalVoltage ?? new FixedDecimal3(1000M);
            var nextConnType = _connectionType ?? existingSetup?.ConnectionType ?? default;

            // True only for a memory packet while a MeasConfig is held that differs from the one
            // seen on the previous check, and either no setup exists or any listed field
            // disagrees. Units are compared through their factors, and ranges, algorithm and
            // channel through their numeric codes.
            bool measCfgChanged =
                isFromMemory && 
                previousCfg != null && 
                previousCfg != _lastProcessedCfg && 
                (existingSetup == null ||
                previousCfg.CTprimary != existingSetup.CTPrimary.ToDecimalNoUnit() ||  // primary current
                previousCfg.CTsecondary.ToAmps() != existingSetup.CTSecondary.ToDecimalNoUnit() ||  // secondary current
                previousCfg.CTunits.GetFactor() != existingSetup.CTPrimary.Unit.Factor ||  // primary current unit
                (int)previousCfg.IRange != existingSetup.NativeCurrentRangeId ||  // I range
                previousCfg.VTenabled != existingSetup.VtEnabled ||  // VT enabled
                previousCfg.VTprimary != existingSetup.VTPrimary.ToDecimalNoUnit() ||  // VT primary
                previousCfg.VTsecondary != existingSetup.VTSecondary.ToDecimalNoUnit() ||  // VT secondary
                previousCfg.VTunits.GetFactor() != existingSetup.VTPrimary.Unit.Factor ||  // VT primary unit
                (int)previousCfg.URange != existingSetup.NativeVoltageRangeId ||  // U range
                previousCfg.CTsplitCore != existingSetup.IsSplitCore ||  // split core
                (byte)previousCfg.FreqCalcAlgo != existingSetup.NativeFreqCalcAlgo ||  // freq calc algo
                (byte)previousCfg.FreqSyncChan != existingSetup.NativeFreqSyncChan ||  // freq sync chan
                !MeasurementSetup.IsRewiringEqual(previousCfg.DeviceRewiring, existingSetup.DeviceRewiring)  // wiring
                );
            // Recorded for every packet, memory or not, so a config first seen alongside a live
            // packet is not compared again on a later memory packet.
            _lastProcessedCfg = previousCfg;

            if (factorsNotTheSame || uNomChanged || connTypeChanged || measCfgChanged || cfgChangeCounterChanged)
            {
                if (existingSetup != null)
                {
                    // The difference list and the alert are produced only when the MeasConfig
                    // comparison fired; the other triggers go straight to the save logic.
                    if (measCfgChanged && previousCfg != null)
                    {
                        var diff = new List<string>();
                        if (factorsNotTheSame) diff.Add("NativeFact");
                        if (uNomChanged) diff.Add("UNom");
                        if (cfgChangeCounterChanged) diff.Add("CfgCounter");
                        if (!MeasurementSetup.IsRewiringEqual(previousCfg.DeviceRewiring, existingSetup.DeviceRewiring)) diff.Add("Rewiring");
                        if ((int)previousCfg.URange != existingSetup.NativeVoltageRangeId) diff.Add("URange");
                        if ((int)previousCfg.IRange != existingSetup.NativeCurrentRangeId) diff.Add("IRange");
                        if (previousCfg.CTprimary != existingSetup.CTPrimary.ToDecimalNoUnit()) diff.Add(nameof(previousCfg.CTprimary));
                        if (previousCfg.CTsecondary.ToAmps() != existingSetup.CTSecondary.ToDecimalNoUnit()) diff.Add(nameof(previousCfg.CTsecondary));
                        if (previousCfg.VTprimary != existingSetup.VTPrimary.ToDecimalNoUnit()) diff.Add(nameof(previousCfg.VTprimary));
                        if (previousCfg.VTsecondary != existingSetup.VTSecondary.ToDecimalNoUnit()) diff.Add(nameof(previousCfg.VTsecondary));
                        if (previousCfg.CTunits.GetFactor() != existingSetup.CTPrimary.Unit.Factor) diff.Add(nameof(previousCfg.CTunits));
                        if (previousCfg.VTenabled != existingSetup.VtEnabled) diff.Add(nameof(previousCfg.VTenabled));
                        if (previousCfg.VTunits.GetFactor() != existingSetup.VTPrimary.Unit.Factor) diff.Add(nameof(previousCfg.VTunits));
                        if (previousCfg.CTsplitCore != existingSetup.IsSplitCore) diff.Add(nameof(previousCfg.CTsplitCore));
                        if ((byte)previousCfg.FreqCalcAlgo != existingSetup.NativeFreqCalcAlgo) diff.Add(nameof(previousCfg.FreqCalcAlgo));
                        if ((byte)previousCfg.FreqSyncChan != existingSetup.NativeFreqSyncChan) diff.Add(nameof(previousCfg.FreqSyncChan));

                        Log.Warn("Native factors for existing measurement setup (", existingSetup.ToStringSafe(),
                            ") changed: " + "Fact:{0},Unom:{1},Conn:{2},Meas:{3} ({4})"
                            .FormatWith(factorsNotTheSame, uNomChanged, connTypeChanged, measCfgChanged, diff.StringJoin(",")));

                        int pmuId = _pmuCtx.PmuId;

                        // Alerts are throttled through PmuLogLimiter per PMU under the key
                        // MeasSetupChanged.
                        if (PmuLogLimiter.IsAllowed(pmuId, "MeasSetupChanged", 1, 300))
                        {
                            // The SMS names at most seven fields; with nine differences it shows
                            // the first seven followed by ",... (9 items)".
                            string diffString = diff.Take(7).StringJoin(",");

                            if (diff.Count > 7)
                                diffString += string.Format(",... ({0} items)", diff.Count);

                            SmsAlerter.Instance.SendSms(SmsAlerter.AdminSmsNumbers, 
                                string.Format("PMU#{0} MEAS SETUP Changed: {1}", pmuId, diffString));
                        }
                    }
                }
                else
                {
                    Log.Warn("Measurement setup does not exist");
                }

                // Memory packets write the setup that covers their own timestamp.
                if (isFromMemory)
                {
                    // A setup whose start lies within 5 s (50,000,000 ticks) on either side of the
                    // packet is updated in place instead of adding a near-duplicate; e.g. one
                    // created 3 s before the packet is overwritten. Otherwise a new setup starting
                    // at this packet is saved, carrying over the existing clamps.
                    if (existingSetup != null && Math.Abs(item.Timestamp.ReportedTicks - existingSetup.DateCreated) < TimeSpan.TicksPerSecond * 5)
                    {
                        UpdateMeasurementSetup(item, existingSetup, nextUNom, nextConnType, previousCfg);
                        setupRepo.Update(existingSetup);
                        Log.Info("Existing meas setup was updated (less than 5s diff)");
                    }
                    else
                    {
                        setupRepo.Save(CreateNewMeasurementSetupForPacket(item, existingSetup, nextUNom, nextConnType, previousCfg));
                    }

                    if (cfgChangeCounterChanged)
                    {
                        // The held config is discarded so it is not compared against the new
                        // setup, and the timer reset keeps the idle branch from requesting again
                        // for 20 s.
                        _measCfg = null;
                        var getCfg1 = new DeviceConfigTxRxUserCommand(
                            "MeasSetupMgr/CounterChanged",
                            item.PmuId,
                            DeviceCfgCommandType.TestReceiveCurrentMeasConfig);
                        _cmdDispatcher.Execute(getCfg1);
                        _timeSinceReqestSent.Reset();
                    }

                    // Any pending upload is removed once a memory packet has recorded a changed
                    // setup.
                    if (pending != null)
                    {
                        // if factors differ to previous saved setting
                        settUpload.DeletePendingSettingsForPmu(item.PmuId);
                    }
                }
                else
                {
                    // A live packet may come before a setup already stored from memory, so the
                    // next setup after this timestamp is fetched and cached values fall back to it
                    // rather than to the earlier setup.
                    var nextSetup = setupRepo.GetNextSetupForPmu(_pmuCtx.PmuId, item.Timestamp.ReportedTicks);

                    var nextUNom2 = _nominalVoltage ?? nextSetup?.NominalVoltage ?? nextUNom;
                    var nextConnType2 = _connectionType ?? nextSetup?.ConnectionType ?? nextConnType;

                    // With no later setup, or one whose factors differ, a new setup starting here
                    // is saved; otherwise the later setup's start is moved back to this packet's
                    // timestamp.
                    if (nextSetup == null || FactorsAreDifferent(item, nextSetup))
                    {
                        setupRepo.Save(CreateNewMeasurementSetupForPacket(item, existingSetup, nextUNom2, nextConnType2, previousCfg));
                    }
                    else
                    {
                        // update on item timestamp
                        // to detect previous setup end (which is the same as this setup start)
                        Log.Warn("Existing setup start time will be adjusted");
                        setupRepo.Update(SetMeasurementSetupStartTimeUsingThisPacket(item, nextSetup));

                        if (pending != null)
                        {
                            settUpload.DeletePendingSettingsForPmu(item.PmuId);
                        }
                    }
                }
            }
            else 
            {
                // Nothing changed: a pending upload that now matches the stored setup is deleted;
                // otherwise it may be sent to the device again.
                if (pending != null)
                {
                    if (pending.Matches(existingSetup))
                    {
                        settUpload.DeletePendingSettingsForPmu(item.PmuId);
                        _lastSentPendingSettings = null;
                    }
                    else if (_pmuCtx.ReceivedFunctions && !ReferenceEquals(_lastSentPendingSettings, pending) ||
                        (_timeSincePendingSettingsSent.SecondsElapsed64 > 45))
                    {
                        // when _lastSentPendingSettings is different or different 'pending' element is set
                        var pendingUpload = new DeviceConfigTxRxUserCommand(
                            "MeasSetupMgr/PendingUpload",
                            item.PmuId,
                            DeviceCfgCommandType.SendMeasConfig)
                        {
                            Config = MeasConfig.FromPendingSettings(pending)
                        };
                        pendingUpload.Config.Meas.FreqGrid = -1;
                        _cmdDispatcher.Execute(pendingUpload);

                        // Recording what was sent and when feeds both halves of the condition
                        // above.
                        _lastSentPendingSettings = pending;
                        _timeSincePendingSettingsSent.Reset();
                    }
                }
                else if (_measCfg == null && _timeSinceReqestSent.SecondsElapsed64 > 20)
                {
                    // time to request meas configuration
                    var getCfg2 = new DeviceConfigTxRxUserCommand(
                        "MeasSetupMgr/MeasCfg is null",
                        item.PmuId,
                        DeviceCfgCommandType.TestReceiveCurrentMeasConfig);
                    // With no pending settings and no held config, the config is requested at most
                    // once per 20 s of packets.
                    _cmdDispatcher.Execute(getCfg2);
                    _timeSinceReqestSent.Reset();
                }
            }
        }

        /// <summary>
        /// Writes the packet's conversion factors and current range plus the given voltage and
        /// connection type. CT, VT, range ids, split core, frequency settings and rewiring change
        /// only when measConfig is non-null; otherwise they keep their previous values.
        /// </summary>
        private void UpdateMeasurementSetup(IRawPacket item, MeasurementSetup newSetup, 
            FixedDecimal3 nominalVoltage, ConnectionType connType, MeasConfig measConfig)
        {
            // set meas setup params from SD response
            newSetup.NominalVoltage = nominalVoltage;
            newSetup.ConnectionType = connType;
            newSetup.U1NativeFactor = item.PhasorSetup.VoltageSetup.ConversionFactor;
            newSetup.I1NativeFactor = item.PhasorSetup.CurrentSetup.ConversionFactor;
            newSetup.CurrentRange = item.PhasorSetup.CurrentSetup.CurrentRange;

            // set other stuff
            if (item.PhasorSetup.ConfigChangeCounter.HasValue)
            {
                // IEEE polarity is reversed at IEC
                newSetup.ConfigChangeCounter = (ushort)~item.PhasorSetup.ConfigChangeCounter.Value;               
            }

            if (measConfig != null)
            {
                newSetup.CTPrimary = new FixedDecimal3((decimal)measConfig.CTprimary, measConfig.CTunits.ToUnixPrefixInfo());
                // CT secondary is stored in amps, matching the ToAmps comparison in
                // CheckIfMeasurementSetupChanged.
                newSetup.CTSecondary = (FixedDecimal3)(decimal)measConfig.CTsecondary.ToAmps();
                newSetup.NativeCurrentRangeId = (int)measConfig.IRange;
                newSetup.VtEnabled = measConfig.VTenabled;
                newSetup.VTPrimary = new FixedDecimal3(measConfig.VTprimary, measConfig.VTunits.ToUnixPrefixInfo());
                newSetup.VTSecondary = (FixedDecimal3)measConfig.VTsecondary;
                newSetup.NativeVoltageRangeId = (int)measConfig.URange;
                newSetup.IsSplitCore = measConfig.CTsplitCore;
                newSetup.NativeFreqCalcAlgo = (byte)measConfig.FreqCalcAlgo;
                newSetup.NativeFreqSyncChan = (byte)measConfig.FreqSyncChan;
                // The array is cloned so later changes to the MeasConfig's array do not alter the
                // stored setup; a null array stays null.
                newSetup.DeviceRewiring = (byte[])measConfig.DeviceRewiring?.Clone();
            }
        }

        /// <summary>
        /// The new setup starts at the packet timestamp. The four clamps and the four alternate
        /// clamps are carried over as separate groups, each only when its L1 entry is set.
        /// </summary>
        private MeasurementSetup CreateNewMeasurementSetupForPacket(IRawPacket item, MeasurementSetup existingSetup, 
            FixedDecimal3 nominalVoltage, ConnectionType connType, MeasConfig measConfig)
        {
            var newSetup = new MeasurementSetup(_pmuCtx.PmuId);

            if (existingSetup != null)
            {
                // attempt of matching existing clamps
                if (existingSetup.L1Clamp != null)
                {
                    newSetup.L1Clamp = existingSetup.L1Clamp;
                    newSetup.L2Clamp = existingSetup.L2Clamp;
                    newSetup.L3Clamp = existingSetup.L3Clamp;
                    newSetup.L4Clamp = existingSetup.L4Clamp;
                }

                if (existingSetup.L1ClampAlt != null)
                {
                    newSetup.L1ClampAlt = existingSetup.L1ClampAlt;
                    newSetup.L2ClampAlt = existingSetup.L2ClampAlt;
                    newSetup.L3ClampAlt = existingSetup.L3ClampAlt;
                    newSetup.L4ClampAlt = existingSetup.L4ClampAlt;
                }
            }

            SetMeasurementSetupStartTimeUsingThisPacket(item, newSetup);
            UpdateMeasurementSetup(item, newSetup, nominalVoltage, connType, measConfig);
            Log.Warn("Created new meas setup: " + newSetup);

            return newSetup;
        }

        /// <summary>
        /// Moves the setup's start (DateCreated) to the packet's reported ticks and returns the
        /// same instance so it can be passed straight to Update.
        /// </summary>
        private static MeasurementSetup SetMeasurementSetupStartTimeUsingThisPacket(IRawPacket item, MeasurementSetup setup)
        {
            setup.MutateDateCreated(item.Timestamp.ReportedTicks);
            return setup;
        }

        /// <summary>
        /// Conversion factors are compared with IsAlmostEqualTo, while the current range must match
        /// exactly; any mismatch means a new setup is needed.
        /// </summary>
        private static bool FactorsAreDifferent(IRawPacket item, MeasurementSetup setup)
        {
            if (// factors that should trigger saving new setup
                !setup.U1NativeFactor.IsAlmostEqualTo(item.PhasorSetup.VoltageSetup.ConversionFactor) ||
                !setup.I1NativeFactor.IsAlmostEqualTo(item.PhasorSetup.CurrentSetup.ConversionFactor) ||
                setup.CurrentRange != item.PhasorSetup.CurrentSetup.CurrentRange
                )
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Nominal voltage is the VT primary with its unit prefix when VT is enabled, else
        /// UNominal; connection type comes from UWiring. Unlike trigger setups, these values always
        /// overwrite the cache and become the config read by the next packet check.
        /// </summary>
        public void ConsumeItem(MeasConfig meas)
        {
            Log.Info("Received: ", meas);

            var nextUNom = meas.VTenabled ? new FixedDecimal3(meas.VTprimary, meas.VTunits.ToUnixPrefixInfo()) : new FixedDecimal3(meas.UNominal);
            ConnectionType nextConnType = meas.UWiring.ToConnectionType();
            _measCfg = meas;

            if (_nominalVoltage == null || _nominalVoltage.Value != nextUNom)
            {
                Log.Info("MeasConfig - Nominal voltage changed to ", nextUNom.ToString());
                _nominalVoltage = nextUNom;
            }

            if (_connectionType == null || _connectionType.Value != nextConnType)
            {
                Log.Info("MeasConfig - Connection type changed to ", nextConnType);
                _connectionType = nextConnType;
            }

            CheckIfRewiringSuspicious(meas.DeviceRewiring);
        }

        /// <summary>
        /// Checks an eight-entry rewiring table, indices 0–3 voltages and 4–7 currents per the name
        /// list below; null tables or tables of other lengths are ignored.
        /// </summary>
        private void CheckIfRewiringSuspicious(byte[] rewiring)
        {
            int pmuId = _pmuCtx.PmuId;
            if (rewiring?.Length != 8) return;

            string[] signalNames = null;
            var problems = new HashSet<string>();
            var usedPackedSignals = new HashSet<int>();

            for (int i = 0; i < rewiring.Length; i++)
            {
                byte val = rewiring[i];
                // Only the low seven bits select the source signal; the top bit is not used here.
                var packedSignal = val & (0x80 - 1);

                if (packedSignal == 0)
                {
                    // no change, assign current index
                    packedSignal = (byte)i;
                }
                else
                {
                    // China style, from 1, decrement
                    packedSignal--;
                }

                // Two entries mapping to the same source are reported as multi; e.g. index 0 with
                // value 0 and index 1 with value 1 both map to signal 0, giving "multi:U1". The &
                // 0x07 keeps the name lookup inside the array.
                if (usedPackedSignals.Contains(packedSignal))
                {
                    signalNames = signalNames ?? new[] { "U1", "U2", "U3", "U4", "I1", "I2", "I3", "I4"};
                    problems.Add("multi:" + signalNames[packedSignal & 0x07]);
                }
                // A source in another group of four crosses voltage and current; e.g. index 1 with
                // value 6 gives source 5, group 1 against 0. Values above 8 fall outside both
                // groups and are flagged too.
                if ((packedSignal / 4) != (i / 4)) problems.Add("curr-volt");

                usedPackedSignals.Add(packedSignal);
            }

            // Problems are kept in a set, so each kind is reported once, and the SMS is throttled
            // per PMU under "rewire ERR".
            if (problems.Count > 0 && PmuLogLimiter.IsAllowed(pmuId, "rewire ERR", 1, 2 * 60))
            {
                var joined = problems.StringJoin(",");
                SmsAlerter.Instance.SendSms(new[] { "+15555550100" }, 
                    string.Format("PMU#{0} rewire ERR:{1}", pmuId, joined));
            }
        }

        public void Stop()
        {
            
        }
    }
}
