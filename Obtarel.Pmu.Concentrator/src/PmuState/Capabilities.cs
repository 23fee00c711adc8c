/*
 * Answers yes/no capability questions about one PMU from its protocol property flags, its program
 * firmware number and the function flags it reports, so callers can check before using a feature.
 * The factory methods build an instance from a context, from explicit values or from a measurement
 * group. The constructor may narrow the function flags using per-PMU overrides from settings. Most
 * answers combine three base checks: which protocol the device uses, which family its property
 * flags place it in, and whether a function bit is supported. Function bits count only while
 * SupportsFunctionFlags holds. The remote-config members build a cached list of config types and
 * filter tokenizers against it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using log4net;
using Obtarel.Collections;
using Obtarel.Core;
using Obtarel.Pmu.Concentrator.FlashUpload;
using Obtarel.Pmu.Concentrator.PmuState.Messages;
using Obtarel.Pmu.Concentrator.RemoteConfig.Parsers;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Remoting.DTOs;


namespace Obtarel.Pmu.Concentrator.PmuState
{
    public class Capabilities  : ICapabilities
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof (Capabilities));
        private readonly IFwVersion _fwVersion;
        private readonly DeviceFunctionsInfo _functions;
        private readonly PmuProperties _properties;
        private readonly IObtarelLinkInfo _sterlink;
        private readonly int _pmuId;
        /// <summary>
        /// Holds the cached result of GetSupportedConfigTypes. It stays null until the first call
        /// made while remote config is supported, and is then reused. Every input it depends on is
        /// a readonly field, so the cached list cannot go stale.
        /// </summary>
        private IIndexable<Type> _supportedConfigs;

        public static ICapabilities ForDevice(IPmuBaseProperties ctx)
        {
            return new Capabilities(ctx.PmuId, ctx.FwVersion, ctx.Functions, ctx.Properties, ctx.ObtarelLink);
        }

        public static ICapabilities ForDevice(int pmuId, IFwVersion ver, DeviceFunctionsInfo functions, PmuProperties properties, IObtarelLinkInfo sterlink = null)
        {
            return new Capabilities(pmuId, ver, functions, properties, sterlink);
        }

        /// <summary>
        /// No link info is passed from a measurement group. IsObtarelLinkDevice reads the property
        /// flags, not this argument, so it is unaffected.
        /// </summary>
        public static ICapabilities ForDevice(MeasurementGroup group)
        {
            return new Capabilities(group.PmuId, group.Fw, group.DeviceFunctions, group.PmuProperties, null);
        }
        
        private Capabilities(int pmuId, IFwVersion ver, DeviceFunctionsInfo functions, PmuProperties properties, IObtarelLinkInfo sterlink)
        {
            _pmuId = pmuId;
            _fwVersion = ver;
            // A null function set is replaced by the empty set, so the bit tests below never
            // dereference null.
            _functions = functions ?? DeviceFunctionsInfo.Empty;
            _properties = properties;
            _sterlink = sterlink;

            // When overrides exist for this PMU id, both the active and supported masks are ANDed
            // with FunctionsToAllow. An override can only remove bits, never add them. For
            // example, supported 1011 AND allowed 0011 gives 0011.
            var over = SettingsHelper<Settings>.Current.Misc.GetFuncOverridesForPmu(pmuId);
            if (over != null)
            {
                var supportedBefore = _functions.SupportedFunctions;
                _functions = new DeviceFunctionsInfo(
                    _functions.ActiveFunctions & over.FunctionsToAllow,
                    _functions.SupportedFunctions & over.FunctionsToAllow);
                // The warning is logged whenever an override exists, even if the AND left the mask
                // unchanged.
                new PmuLog(pmuId, Log).Warn("Supported functions were overriden from [{0}] to [{1}]".FormatInvariant(supportedBefore, _functions.SupportedFunctions));
            }
        }
        
        /// <summary>
        /// Requires every bit of the given mask, so a combined mask needs all of its flags. Returns
        /// false for every mask when SupportsFunctionFlags is false, whatever bits the device
        /// reported.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool IsFunctionalitySupported(DeviceFunctions deviceFunctions)
        {
            return SupportsFunctionFlags && (_functions.SupportedFunctions & deviceFunctions) == deviceFunctions;
        }

        private bool IsAlvedexProtocolFuncSupported(DeviceFunctions deviceFunctions)
        {
            return UsesAlvedexProtocol && IsFunctionalitySupported(deviceFunctions);
        }

        public bool UsesC37118Protocol { get { return _properties.HasFlag(PmuProperties.ProtocolC37118); } }
        /// <summary>
        /// This is the exact opposite of UsesC37118Protocol. Any device without the C37.118 flag is
        /// treated as using the Alvedex protocol.
        /// </summary>
        public bool UsesAlvedexProtocol { get { return !_properties.HasFlag(PmuProperties.ProtocolC37118); } }
        public bool IsObtarelPmuR2Device { get { return _properties.HasFlag(PmuProperties.IdentificationNewFamily); } }
        public bool IsObtarelPmuRXDevice { get { return IsObtarelPmuR2Device && IsFunctionalitySupported(DeviceFunctions.RxFilter); } }
        public bool IsObtarelLinkDevice { get { return _properties.HasFlag(PmuProperties.IsObtarelLink); } }
        
        /// <summary>
        /// R1 is inferred rather than flagged: not new family, and both the DigitalIo and
        /// RemoteConfigSet bits are supported. Those two checks already imply the Alvedex protocol
        /// and function-flag support.
        /// </summary>
        public bool IsObtarelPmuR1Device { get { return !IsObtarelPmuR2Device && SupportsDigitalIO && SupportsRemoteConfig; } }

        public bool IsOldObtarelPmuDevice
        {
            // An old device has neither the C37.118 flag nor the new-family flag.
            get { return  (_properties & (PmuProperties.ProtocolC37118 | PmuProperties.IdentificationNewFamily)) == 0; }
        }

        public bool HelloMessageContainsGpsInfo
        {
            // The range 50 to 135 is inclusive. From 136 upward, old devices answer a GPS info
            // request instead, as DeviceCanSendGpsInfoMessageOnRequest shows.
            get { return IsOldObtarelPmuDevice && _fwVersion.ProgramFw >= 50 && _fwVersion.ProgramFw <= 135; }
        }

        public bool HelloMessageContainsFuncFlags
        {
            get { return IsObtarelPmuR2Device; }
        }

        public bool DeviceCanSendGpsInfoMessageOnRequest
        {
            get { return UsesAlvedexProtocol && (IsObtarelPmuR2Device || (IsOldObtarelPmuDevice && _fwVersion.ProgramFw >= 136)); }
        }

        public bool DeviceCanSendHelloMessageOnRequest
        {
            get { return UsesAlvedexProtocol && (IsObtarelPmuR2Device || (IsOldObtarelPmuDevice && _fwVersion.ProgramFw >= 50)); }
        }

        public bool GpsStatusReportedAsFlags
        {
            // The firmware branch checks neither protocol nor family, so any device with program
            // firmware 47 or above qualifies.
            get { return IsObtarelPmuR2Device || _fwVersion.ProgramFw >= 47; }
        }

        public bool SupportsPingMessageWithIncreasingCounter
        {
            get { return IsObtarelPmuR2Device || _fwVersion.ProgramFw >= 100; }
        }

        public bool SupportsExternalSdFlashMemory
        {
            // Old devices qualify by firmware number alone. New-family devices qualify only
            // through the SdMemory function bit under the Alvedex protocol.
            get { return (IsOldObtarelPmuDevice && _fwVersion.ProgramFw >= 96) || (IsObtarelPmuR2Device && IsAlvedexProtocolFuncSupported(DeviceFunctions.SdMemory)); }
        }

        public bool SdInfoContainsCardCapacity
        {
            get { return (IsOldObtarelPmuDevice && _fwVersion.ProgramFw >= 136) || (IsObtarelPmuR2Device && IsAlvedexProtocolFuncSupported(DeviceFunctions.SdMemory)); }
        }

        public bool SupportsFrameCollecting
        {
            get { return UsesAlvedexProtocol && (IsOldObtarelPmuDevice || (IsObtarelPmuR2Device && IsFunctionalitySupported(DeviceFunctions.SdMemory))); }
        }

        public bool DeviceCanSendSerialNumber
        {
            get { return UsesAlvedexProtocol && IsOldObtarelPmuDevice && _fwVersion.ProgramFw >= 478;  }
        }

        public bool DeviceReportsTemperature
        {
            get { return UsesAlvedexProtocol && IsOldObtarelPmuDevice && _fwVersion.ProgramFw >= 485; }
        }

        public bool LogMessagesMustBeConfirmed
        {
            // Constant: no device is reported as needing confirmation.
            get { return false; }
        }

        public bool SupportsFunctionFlags
        {
            // Every function-bit check goes through this property. A C37.118 device, or an old
            // device below firmware 646, therefore reports no capability that depends on a
            // function bit.
            get { return UsesAlvedexProtocol && (IsObtarelPmuR2Device || (IsOldObtarelPmuDevice && _fwVersion.ProgramFw >= 646)); }
        }

        public bool Supports10minHarmonicAggregates
        {
            get { return IsAlvedexProtocolFuncSupported(DeviceFunctions.Aggregate10minHarmonics); }
        }

        public bool SupportsExtendedHarmonicAggregates
        {
            get { return IsAlvedexProtocolFuncSupported(DeviceFunctions.AggregateOnlyMajorHarmonics); }
        }

        public bool SupportsLocalEventTriggering
        {
            get { return IsAlvedexProtocolFuncSupported(DeviceFunctions.Eventing); }
        }

        public bool SupportsWaveforms
        {
            // New-family devices are excluded even when they report the Waveforms bit.
            get { return !IsObtarelPmuR2Device && IsAlvedexProtocolFuncSupported(DeviceFunctions.Waveforms); }
        }

        public bool SupportsLocalEventConfiguration
        {
            get { return IsAlvedexProtocolFuncSupported(DeviceFunctions.LocalEvents); }
        }

        public bool DeviceFwVersionMightSupportSuperCookie
        {
            get { return UsesAlvedexProtocol && (IsObtarelPmuR2Device || IsObtarelLinkDevice || _fwVersion.ProgramFw >= 808); }
        }

        public bool SupportsProfileDump
        {
            get { return UsesAlvedexProtocol && IsObtarelPmuR2Device; }
        }

        public bool ResetsImmediatelyAfterFlashCrcCheck(FlashUploadDeviceType uploadDeviceType)
        {
            // New-family devices reset after every upload type. Link devices reset after every
            // type except FirmwareProgram.
            return IsObtarelPmuR2Device || (IsObtarelLinkDevice && uploadDeviceType != FlashUploadDeviceType.FirmwareProgram);
        } 

        public bool SupportsFlashCancelCommand
        {
            get { return IsObtarelPmuR2Device || IsObtarelLinkDevice; }
        } 

        public bool OutgoingAlvedexPacketsMustBeWrappedInSuperCookie
        {
            // Besides new-family and link devices, any Alvedex device reporting the SuperCookie
            // bit must wrap its packets. GetTimeoutSettings uses this answer to choose between
            // timeout sets.
            get { return UsesAlvedexProtocol && (IsObtarelPmuR2Device || IsObtarelLinkDevice || IsFunctionalitySupported(DeviceFunctions.SuperCookie)); }
        }

        public bool SupportsRemoteLegacyGui
        {
            get { return UsesAlvedexProtocol && IsOldObtarelPmuDevice; }
        }

        public bool SupportsRemoteRackGui
        {
            get { return IsObtarelPmuR2Device && IsAlvedexProtocolFuncSupported(DeviceFunctions.EmbeddedGui); }
        }

        public bool SupportsTimeSync
        {
            get { return IsAlvedexProtocolFuncSupported(DeviceFunctions.TimeSync); }
        }

        public int MaxNumberOfPacketsInInternalFlash
        {
            get
            {
                // Only old Alvedex devices have internal flash. Every other device reports a
                // capacity of zero packets.
                if (!UsesAlvedexProtocol || !IsOldObtarelPmuDevice)
                    return 0;
                // Fixed packet capacity, returned only for old Alvedex devices.
                return 6590;
            }
        }

        public IFlashUploadSettings FwUploadSettings
        {
            get
            {
                // The order of checks matters. New-family and link devices get PmuR2 settings even
                // if they also report the SuperCookie bit. Only other devices fall through to
                // Ascii or Binary.
                if (IsObtarelPmuR2Device || IsObtarelLinkDevice)
                    return FlashUploadSettings.PmuR2;
                if (IsFunctionalitySupported(DeviceFunctions.SuperCookie))
                    return FlashUploadSettings.Ascii;
                return FlashUploadSettings.Binary;
            }
        }

        public bool SupportsDigitalIO
        {
            get { return IsAlvedexProtocolFuncSupported(DeviceFunctions.DigitalIo); }
        }

        public bool SupportsRemoteConfig
        {
            get { return IsAlvedexProtocolFuncSupported(DeviceFunctions.RemoteConfigSet); }
        }

        public IIndexable<Type> GetSupportedConfigTypes()
        {
            // This check runs on every call before the cache is consulted, so an unsupported
            // device always gets the empty list.
            if (!SupportsRemoteConfig)
                return ListIndexable<Type>.Empty;

            if (_supportedConfigs == null)
            {
                var list = new List<Type>();

                // The four basic types are added only for R2, link or R1 devices under the Alvedex
                // protocol. MeasConfig is added whenever remote config is supported at all.
                if (SupportsBasicRemoteConfig)
                {
                    list.Add(typeof(MobileConfig));
                    list.Add(typeof(EthernetConfig));
                    list.Add(typeof(AlvedexConfig));
                    list.Add(typeof(C37118Config));
                }
           
                list.Add(typeof(MeasConfig));
                if (SupportsSerialNumberConfigTokens)
                    list.Add(typeof(SerialNoConfig));
                if (SupportsDigitalConfigTokens)
                    list.Add(typeof(DigitalsConfig));
                
                // Stored as an indexable array and returned as is on every later call.
                _supportedConfigs = list.ToArray().AsIndexable();
            }
            return _supportedConfigs;           
        }

        public bool SupportsBasicRemoteConfig
        {
            get { return UsesAlvedexProtocol && (IsObtarelPmuR2Device || IsObtarelLinkDevice || IsObtarelPmuR1Device); }
        }

        public bool SupportsMeasCfgOnConnect
        {
            get { return IsObtarelPmuR2Device || IsObtarelLinkDevice || (SupportsRemoteConfig && _fwVersion.ProgramFw >= 1296); }
        }

        public bool SupportsExtendedC37118ConfigTokens
        {
            get { return IsObtarelPmuR2Device || IsObtarelLinkDevice || (IsObtarelPmuR1Device && _fwVersion.ProgramFw >= 1363); }
        }

        public bool SupportsSerialNumberConfigTokens
        {
            get { return IsObtarelPmuR2Device || IsObtarelLinkDevice || (IsObtarelPmuR1Device && _fwVersion.ProgramFw >= 1321); }
        }

        public bool SupportsDigitalConfigTokens
        {
            // The first branch covers new-family devices without the RxFilter bit, since an RX
            // device is a new-family device with that bit. The second branch covers R1 devices
            // with the DigitalIo bit and firmware 1327 or above.
            get { return (IsObtarelPmuR2Device && !IsObtarelPmuRXDevice) || ((IsObtarelPmuR1Device && IsAlvedexProtocolFuncSupported(DeviceFunctions.DigitalIo) && _fwVersion.ProgramFw >= 1327)); }
        }

        public bool SupportsExtendedAlvedexConfigTokens
        {
            get { return IsObtarelLinkDevice || (IsObtarelPmuR2Device && _fwVersion.ProgramFw >= 303); }
        }

        public bool SupportsRewiringInMeasConfig
        {
            get { return IsObtarelPmuR2Device && IsAlvedexProtocolFuncSupported(DeviceFunctions.PhasorOutputRewiring); }
        }

        public bool SupportsExtendedMobileConfigTokens
        {
            get { return IsObtarelPmuR2Device && IsAlvedexProtocolFuncSupported(DeviceFunctions.ModemIpSetting); }
        }

        public bool SupportsExtendedEthernetConfigTokens
        {
            get { return IsObtarelPmuR2Device && UsesAlvedexProtocol; }
        }

        public bool SupportsAlarmTable
        {
            get { return UsesAlvedexProtocol && IsOldObtarelPmuDevice && _fwVersion.ProgramFw >= 1376 && IsFunctionalitySupported(DeviceFunctions.AlarmTable); }
        }

        public bool SupportsRemoteTokenizer(IConfigTokenizer tokenizer)
        {
            if (!SupportsRemoteConfig)
                return false;
            
            // Codes 7, 8, 9, 10 and 12 each need their extended capability. Codes 5 and 10 exclude
            // each other, depending on rewiring support, and so do codes 1 and 12, depending on
            // extended mobile support. For example, a rewiring-capable device accepts code 10 and
            // rejects code 5. Only then must the tokenizer's result type appear in the supported
            // config types.
            if (tokenizer.Code == 7 && !SupportsExtendedC37118ConfigTokens)
                return false;

            if (tokenizer.Code == 8 && !SupportsExtendedEthernetConfigTokens)
                return false;

            if (tokenizer.Code == 9 && !SupportsExtendedAlvedexConfigTokens)
                return false;

            if (tokenizer.Code == 10 && !SupportsRewiringInMeasConfig)
                return false;

            if (tokenizer.Code == 5 && SupportsRewiringInMeasConfig)
                return false;

            if (tokenizer.Code == 12 && !SupportsExtendedMobileConfigTokens)
                return false;

            if (tokenizer.Code == 1 && SupportsExtendedMobileConfigTokens)
                return false;

            if (!GetSupportedConfigTypes().Contains(tokenizer.ResultType))
                return false;

            return true;
        }

        public IEnumerable<IConfigTokenizer> GetSupportedTokenizers()
        {
            // Collects every tokenizer for each supported config type and keeps those
            // SupportsRemoteTokenizer accepts. The result is sorted by code. Distinct then keeps
            // the first of any equal tokenizers that several types yield.
            var @base = GetSupportedConfigTypes().SelectMany(type => TokenizerFactory.GetAllTokenizersByMessageType(type));
            return @base.Where(SupportsRemoteTokenizer).OrderBy(c => c.Code).Distinct();
        }

    }

    /// <summary>
    /// Extension helpers on the PMU context for state checks, per-PMU loggers, the firmware
    /// revision, the protocol flag and timeout selection.
    /// </summary>
    public static class IPmuCtxExt
    {
        public static bool IsOnline(this IPmuContext @this)
        {
            return @this.CurrentMode.IsOnline();
        }

        public static bool IsFunctionalityKnown(this IPmuContext @this)
        {
            // Functionality counts as known only once valid data has arrived and the function
            // flags have been received.
            return @this.ReceivedAnyValidData && @this.ReceivedFunctions;
        }

        public static bool CanGetCapabilities(this IPmuContext @this)
        {
            // Capabilities can be derived once valid data has arrived and the firmware version is
            // valid.
            return @this.ReceivedAnyValidData && @this.FwVersion.IsValid();
        }

        public static PmuLog CreateLogger(this IPmuContext @this, Type loggerType)
        {
            // The PMU id is passed as a delegate over the context, so it is read through the
            // context whenever the logger invokes it, not fixed at creation.
            return new PmuLog(() => @this.PmuId, loggerType.FullName);
        }

        public static PmuLog CreateLogger(this IPmuContext @this, string loggerName)
        {
            return new PmuLog(() => @this.PmuId, loggerName);
        }

        public static PmuLog CreateLogger(this IPmuContext @this, log4net.ILog loggerToWrap)
        {
            return new PmuLog(() => @this.PmuId, loggerToWrap);
        }

        public static int RevisionProvider(this IPmuContext @this)
        {
            return @this.FwVersion.ProgramFw;
        }

        internal static void SetDeviceIsC37118_generic(this IPmuContextInternal @this)
        {
            // Properties is read into a local, ORed with the C37.118 flag and written back.
            // Nothing is written if the flag is already set.
            var prop = @this.Properties;
            if(prop.HasFlag(PmuProperties.ProtocolC37118))
                return;
            prop |= PmuProperties.ProtocolC37118;
            @this.Properties = prop;
        }

        internal static Settings.TimeoutSettings GetTimeoutSettings(this IPmuContext @this)
        {
            // A per-PMU override with timeout settings takes precedence. Otherwise, devices whose
            // packets must be wrapped get the R1 timeout set, and all others get the plain PMU
            // set.
            var funcOverride = SettingsHelper<Settings>.Current.Misc.GetFuncOverridesForPmu(@this.PmuId);

            if (funcOverride != null && funcOverride.TimeoutSettings != null)
                return funcOverride.TimeoutSettings;

            return @this.Capabilities.OutgoingAlvedexPacketsMustBeWrappedInSuperCookie
                            ? SettingsHelper<Settings>.Current.CommMonitor.ObtarelPmuR1TimeoutSettings
                            : SettingsHelper<Settings>.Current.CommMonitor.ObtarelPmuTimeoutSettings;
        }
    }
}
