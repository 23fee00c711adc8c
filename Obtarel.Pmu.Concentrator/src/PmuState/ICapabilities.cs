using Obtarel.Collections;
using Obtarel.Pmu.Concentrator.FlashUpload;
using Obtarel.Pmu.Concentrator.RemoteConfig.Parsers;
using Obtarel.Pmu.Entities;
using System;
using System.Collections.Generic;

namespace Obtarel.Pmu.Concentrator.PmuState
{
    /// <summary>
    /// Device capabilities determine how the concentrator will handle a device.
    /// This is a very simple way to adopt this class for many devices and all protocol specific stuff
    /// </summary>
    public interface ICapabilities
    {
        #region Protocol capabilites

        /// <summary>
        /// The protocol flags decide which parser and command set the concentrator uses for the
        /// device.
        /// </summary>
        bool UsesC37118Protocol { get; }
        bool UsesAlvedexProtocol { get; }

        #endregion

        #region Hardware capabilities
        /// <summary>
        /// Hardware family flags; the finer capability flags below are derived per device.
        /// </summary>
        bool IsObtarelPmuR2Device { get; }
        bool IsObtarelPmuR1Device { get; }
        bool IsObtarelLinkDevice { get; }

        #endregion

        /// <summary>
        /// PMU V1 devices support Hello but don't include any other info
        /// </summary>
        bool IsOldObtarelPmuDevice { get; }

        /// <summary>
        /// Tells whether the Hello message can be read for GPS data.
        /// </summary>
        bool HelloMessageContainsGpsInfo { get; }

        /// <summary>
        /// Tells whether the Hello message carries function flags.
        /// </summary>
        bool HelloMessageContainsFuncFlags { get; }

        /// <summary>
        /// When false, GPS info must not be requested and has to come from other messages.
        /// </summary>
        bool DeviceCanSendGpsInfoMessageOnRequest { get; }

        /// <summary>
        /// For OldObtarelPmuR1 devices this function should return False,
        /// because they will stop sending any data after this command.
        /// </summary>
        bool DeviceCanSendHelloMessageOnRequest { get; }

        /// <summary>
        /// Selects between reading GPS status as flags and as another encoding.
        /// </summary>
        bool GpsStatusReportedAsFlags { get; }

        /// <summary>
        /// When true, a ping counter that does not increase can be treated as an anomaly.
        /// </summary>
        bool SupportsPingMessageWithIncreasingCounter { get; }

        /// <summary>
        /// Gates every SD card request and SD status handling.
        /// </summary>
        bool SupportsExternalSdFlashMemory { get; }

        /// <summary>
        /// When false, SD capacity values stay null.
        /// </summary>
        bool SdInfoContainsCardCapacity { get; }

        bool DeviceCanSendSerialNumber { get; }

        bool DeviceReportsTemperature { get; }

        /// <summary>
        /// First R2 versions only sent to to conc but didn't wait for ACK,
        /// in later FW versions all log messages must be ACKed.
        /// </summary>
        bool LogMessagesMustBeConfirmed { get; }

        bool Supports10minHarmonicAggregates { get; }

        bool SupportsExtendedHarmonicAggregates { get; }

        bool SupportsFunctionFlags { get; }

        bool SupportsLocalEventTriggering { get; }

        bool SupportsLocalEventConfiguration { get; }
        bool SupportsWaveforms { get; }

        /// <summary>
        /// If this feature is supported, MeasConfig can be sent via c3761 protocol (rewire).
        /// </summary>
        bool SupportsRewiringInMeasConfig { get; }

        /// <summary>
        /// early version may be competent, but we need to detect version number
        /// </summary>
        bool DeviceFwVersionMightSupportSuperCookie { get; }

        /// <summary>
        /// When true, every outgoing Alvedex packet has to be wrapped before sending.
        /// </summary>
        bool OutgoingAlvedexPacketsMustBeWrappedInSuperCookie { get; }

        bool SupportsRemoteLegacyGui { get; }

        bool SupportsRemoteRackGui { get; }

        bool SupportsTimeSync { get; }

        bool SupportsFrameCollecting { get; }

        bool SupportsProfileDump { get; }

        /// <summary>
        /// Settings for firmware upload to this device type.
        /// </summary>
        IFlashUploadSettings FwUploadSettings { get; }

        bool SupportsDigitalIO { get; }

        bool SupportsRemoteConfig { get; }

        bool SupportsMeasCfgOnConnect { get; }

        bool SupportsExtendedC37118ConfigTokens { get; }

        bool SupportsSerialNumberConfigTokens { get; }

        bool SupportsDigitalConfigTokens { get; }

        bool SupportsExtendedEthernetConfigTokens { get; }

        bool SupportsExtendedAlvedexConfigTokens { get; }

        bool SupportsExtendedMobileConfigTokens { get; }

        /// <summary>
        /// The configuration model types this device accepts.
        /// </summary>
        IIndexable<Type> GetSupportedConfigTypes();

        bool SupportsAlarmTable { get; }

        /// <summary>
        /// Upper bound on packets kept in internal flash, used to size requests for old data.
        /// </summary>
        int MaxNumberOfPacketsInInternalFlash { get; }

        /// <summary>
        /// The answer can differ for each upload target on the same device.
        /// </summary>
        bool ResetsImmediatelyAfterFlashCrcCheck(FlashUploadDeviceType uploadDeviceType);

        bool SupportsFlashCancelCommand { get; }

        /// <summary>
        /// Tokenizers used to split and parse this device's remote configuration.
        /// </summary>
        IEnumerable<IConfigTokenizer> GetSupportedTokenizers();
        /// <summary>
        /// Checks whether the device accepts one particular tokenizer.
        /// </summary>
        bool SupportsRemoteTokenizer(IConfigTokenizer tokenizer);
    }
}
