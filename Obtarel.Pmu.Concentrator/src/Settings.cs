/*
 * Holds the concentrator's configuration as a tree of plain objects whose constructors fill in
 * defaults, so a new Settings already has a complete configuration before anything is loaded over
 * it. The root creates one instance each of the monitoring, miscellaneous, C37.118 and
 * notification groups. Nested classes describe timeouts, per-PMU function overrides, PDC and PMU
 * connections, id mappings and channel endpoints. Collections are exposed through getter-only
 * properties over readonly lists, so the list instances stay fixed and only their contents change.
 * Attributes from System.Xml.Serialization and System.ComponentModel control how a channel's IP
 * address is serialized and shown.
 */
using Obtarel.Connections.Ports;
using Obtarel.Pmu.C37_118;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Remoting;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.Linq;
using System.Security.Permissions;
using System.Xml.Serialization;
using Obtarel.Core;

namespace Obtarel.Pmu.Concentrator
{
    public class Settings : SettingsHelper<Settings>
    {
        /// <summary>
        /// Overrides the base class's version hook with a string fixed in code rather than one read
        /// from stored settings.
        /// </summary>
        protected override string GetVersion()
        {
            return "1.7";
        }

        /// <summary>
        /// The constructor sets each of these four groups to a fresh default instance, so none is
        /// null on a new Settings unless it is replaced later.
        /// </summary>
        public CommMonitorSettings CommMonitor { get; set; }
        public MiscSettings Misc { get; set; }
        public C37118Settings C37118 { get; set; }
        public NotificationsSettings Notifications { get; set; }

        public Settings()
        {
            CommMonitor = new CommMonitorSettings();
            Misc = new MiscSettings();
            C37118 = new C37118Settings();
            Notifications = new NotificationsSettings();
        }

        #region --------------------------Basic Settings--------------------------
        #region CommMonitorSettings
        public class CommMonitorSettings
        {
            /// <summary>
            /// Backing field for the clamped property below, which is the only property in this
            /// class whose setter applies a rule.
            /// </summary>
            private int _timeBeforeAutoCreatingNewMeasurementGroupInSec;
            public int WatchdogTimeout { get; set; }

            /// <summary>
            /// The TCP port the devices connect to (PmuConnSettings of the service's start).
            /// </summary>
            public int DevicePort { get; set; }

            /// <summary>
            /// The TCP port the management console connects to (its PdcMessagingPort).
            /// </summary>
            public int ConsolePort { get; set; }

            public int NumberOfPacketsToLoadFromDbOnStartupPerPmu { get; set; }
            public int NumberOfHarmCountersToLoadFromDbOnStartupPerPmu { get; set; }
            public int NumberOfMissingRangesToCheckOnStartup { get; set; }
            public bool UseDiskCacheToPreloadDataStores { get; set; }

            /// <summary>
            /// The setter raises anything below 30 to 30, so the effective minimum is 30 seconds:
            /// 10 becomes 30, while 45 stays 45.
            /// </summary>
            public int TimeBeforeAutoCreatingNewMeasurementGroupInSec
            {
                get { return _timeBeforeAutoCreatingNewMeasurementGroupInSec; }
                set { _timeBeforeAutoCreatingNewMeasurementGroupInSec = value < 30 ?  30 : value; } }

            public uint NumberOfPacketsToKeepCached { get; set; }
            public uint LowestValidMessageCounter { get; set; }

            public uint MaxRequestRangeAt1Fps { get; set; }
            public uint MaxRequestRangeAt50Fps { get; set; }

            public bool LimitDroppedPacketRequestsTo1Fps { get; set; }
            public bool AutoLimitDroppedPacketRequestsWhenCurrentSpeedIsHigh { get; set; }

            public uint TimeToConsiderForConnectionQualityInSec { get; set; }

            public int InitialMaxNumberOfFramesToRequest { get; set; }
            public int MinNumberOfFramesToRequest { get; set; }
            public int MaxNumberOfFramesToRequest { get; set; }

            public double ConnectionQualityFilterTimeConstant { get; set; }

            public bool AutoRequestWaveformIfFrameContainsEventFlag { get; set; }

            public bool DecreaseCurrentFpsIfConnectionQualityDoesNotImprove { get; set; }

            /// <summary>
            /// Two timeout profiles: one keeps every TimeoutSettings default, and the constructor
            /// below overrides part of the other.
            /// </summary>
            public TimeoutSettings ObtarelPmuTimeoutSettings { get; set; }

            public TimeoutSettings ObtarelPmuR1TimeoutSettings { get; set; }

            public CommMonitorSettings()
            {
                WatchdogTimeout = 180;
                DevicePort = 49031;
                ConsolePort = 49032;

                NumberOfPacketsToLoadFromDbOnStartupPerPmu = 16 *1024;
                NumberOfHarmCountersToLoadFromDbOnStartupPerPmu = 4000;
                NumberOfMissingRangesToCheckOnStartup = 16 * 1024;
                // This assignment passes through the clamping setter, which lifts 20 to 30.
                TimeBeforeAutoCreatingNewMeasurementGroupInSec = 20;
                
                NumberOfPacketsToKeepCached = 30;

                LowestValidMessageCounter = 1; // filter any invalid packets (epoch packets appear to have erroneous message counters, ie 126xxx0000)
                
                MaxRequestRangeAt1Fps = 20;
                MaxRequestRangeAt50Fps = 3;

                LimitDroppedPacketRequestsTo1Fps = false;
                AutoLimitDroppedPacketRequestsWhenCurrentSpeedIsHigh = true;
                
                // The initial maximum of 7 lies between the minimum of 3 and the maximum of 15;
                // the setters do not check that ordering, so keep it when changing any of the
                // three.
                InitialMaxNumberOfFramesToRequest = 7;
                MinNumberOfFramesToRequest = 3;
                MaxNumberOfFramesToRequest = 15;

                TimeToConsiderForConnectionQualityInSec = 30*60; // 30 Min

                ConnectionQualityFilterTimeConstant = 300;

                UseDiskCacheToPreloadDataStores = true;

                AutoRequestWaveformIfFrameContainsEventFlag = false;

                DecreaseCurrentFpsIfConnectionQualityDoesNotImprove = true;
                // Each profile gets its own TimeoutSettings instance, so changing one profile does
                // not affect the other.
                ObtarelPmuTimeoutSettings = new TimeoutSettings();
                // The object initializer runs after the TimeoutSettings constructor, so only the
                // six listed members are touched and all others keep their defaults: the
                // keep-alive rises from 15000 to 25000 ms, both flash resend waits rise from 30 to
                // 90, and the speed-decrease wait rises from 25 to 70, while
                // MinTimeBetweenAnyTwoRequests and TimeBeforeResendingWaveformRequestInSec restate
                // their defaults of 5 and 60.
                ObtarelPmuR1TimeoutSettings = new TimeoutSettings
                {
                    PingKeepAliveTimeInMs = 25000,
                    MinTimeBetweenAnyTwoRequests = 5,
                    TimeSinceLastRequestBeforeResendingFlashRequestInSec = 90,
                    TimeSinceLastOldPacketBeforeResendingFlashRequestInSec = 90,
                    TimeSinceLastNewPacketBeforeDecreasingSpeed = 70,
                    TimeBeforeResendingWaveformRequestInSec = 60
                };
            }
        }

        /// <summary>
        /// A bundle of timing and rate parameters; CommMonitorSettings holds two of these, and each
        /// FunctionOverride can carry one for its PMU.
        /// </summary>
        public class TimeoutSettings
        {
            public int PingKeepAliveTimeInMs { get; set; }

            public int DefaultRealTimeFps { get; set; }
            public int DefaultFlashFps { get; set; }

            public int IncreaseInDroppedPacketsBeforeFpsDecreasing { get; set; }
            public int MinTimeBetweenAnyTwoRequests { get; set; }
            public int MinTimeSinceLastDroppedPacketBeforeRestoringCurrentFps { get; set; }

            public int TimeBeforeFlooringSpeedIfNoPacketsReceived { get; set; }

            /// <summary>
            /// The flag and the minutes value below work as a pair; the minutes value defaults to
            /// 120 even though the flag starts false.
            /// </summary>
            public bool LimitDroppedPacketRequestsTo1FpsIfTooOld { get; set; }
            public int LimitDroppedPacketRequestsTo1FpsIfTooOldMinutes { get; set; }


            public int TimeSinceLastRequestBeforeResendingFlashRequestInSec { get; set; }
            public int TimeSinceLastNewPacketBeforeDecreasingSpeed { get; set; }
            public int TimeSinceLastOldPacketBeforeResendingFlashRequestInSec { get; set; }
            
            public int TimeBeforeResendingWaveformRequestInSec { get; set; }

            public uint TimeBeforeGivingUpRequestingOldPacketsInSec { get; set; }
            public int TimeBeforeResendingConfigRequestInSec { get; set; }
            public int TimeBeforeResendingSdInfoRequestInSec { get; set; }
            public double TimeBeforePeriodicSdInfoRequestInMinutes { get; set; }

            public int DigitalIoPingIntervalInSec { get; set; }

            /// <summary>
            /// Sets every member of the class, so a new instance is already a complete profile.
            /// </summary>
            public TimeoutSettings()
            {
                DefaultFlashFps = 1;
                DefaultRealTimeFps = 1;
                MinTimeBetweenAnyTwoRequests = 5; // 5 is the minimum the PMU Accepts

                PingKeepAliveTimeInMs = 15000;

                IncreaseInDroppedPacketsBeforeFpsDecreasing = 20;
                MinTimeSinceLastDroppedPacketBeforeRestoringCurrentFps = 5;

                TimeBeforeFlooringSpeedIfNoPacketsReceived = 120;

                LimitDroppedPacketRequestsTo1FpsIfTooOld = false;
                LimitDroppedPacketRequestsTo1FpsIfTooOldMinutes = 120;

                TimeSinceLastRequestBeforeResendingFlashRequestInSec = 30;
                TimeSinceLastOldPacketBeforeResendingFlashRequestInSec = 30;

                TimeSinceLastNewPacketBeforeDecreasingSpeed = 25;

                TimeBeforeResendingWaveformRequestInSec = 60;

                TimeBeforeGivingUpRequestingOldPacketsInSec = 400;
                TimeBeforeResendingConfigRequestInSec = 15;
                TimeBeforeResendingSdInfoRequestInSec = 10;
                TimeBeforePeriodicSdInfoRequestInMinutes = 120;

                DigitalIoPingIntervalInSec = 10;
            }
        }
        #endregion

        #region MiscSettings
        /// <summary>
        /// The constructor sets every scalar default here except AllDevicesAreC37118, which starts
        /// false; the override list starts empty and is filled on first read.
        /// </summary>
        public class MiscSettings
        {
            public int MinutesBetweenGpsLocationRequests { get; set; }
            public double HysteresisForPairComparerInPercent { get; set; }
            public double MinutesToDelayPairComparison { get; set; }
            public double MinutesBetweenLowResPacketChecks { get; set; }
            public bool AutoRequestLowResPacketsRegularly { get; set; }

            public bool EnableSMS { get; set; }
            public bool UseTwilioForSms { get; set; }

            public bool ShouldPingDigitalsUsingDoutCommand { get; set; }

            public bool AllDevicesAreC37118 { get; set; }

            /// <summary>
            /// Both the getter and GetFuncOverridesForPmu lock on this list object, so those two
            /// never work on it at the same time.
            /// </summary>
            private readonly List<FunctionOverride> _functionsOverride = new List<FunctionOverride>();
            /// <summary>
            /// The getter edits the list as well as reading it. An empty list gets a PmuId 0 entry
            /// allowing the three Obtarel PMU functions. Once the list holds two or more entries,
            /// every PmuId 0 entry is removed. This happens under a lock on the list itself.
            /// </summary>
            public List<FunctionOverride> FunctionsOverrides
            {
                get
                {
                    lock (_functionsOverride)
                    {
                        if (_functionsOverride.Count == 0)
                        {
                            _functionsOverride.Add(new FunctionOverride
                            {
                                PmuId = 0,
                                FunctionsToAllow = DeviceFunctions.ObtarelPmu | DeviceFunctions.ObtarelPmuDual | DeviceFunctions.ObtarelPmuIEEEPower
                            });
                        }
                        else
                        {
                            // With exactly one entry nothing changes, so a single entry with a
                            // non-zero PmuId stands alone and the PmuId 0 default is not added
                            // again.
                            if (_functionsOverride.Count >= 2)
                            {
                                // Example: the PmuId 0 default plus a PmuId 7 entry gives a count
                                // of 2, and this read removes the default, leaving only 7. Two
                                // PmuId 0 entries are both removed, leaving an empty list that the
                                // next read refills with the default.
                                _functionsOverride.RemoveAll(f => f.PmuId == 0);
                            }
                        }
                    }
                    // The live list is returned, so entries a caller adds show up in later reads
                    // and in GetFuncOverridesForPmu.
                    return _functionsOverride;
                }
            }

            public MiscSettings()
            {
                MinutesBetweenGpsLocationRequests = 120;
                HysteresisForPairComparerInPercent = 25;
                MinutesToDelayPairComparison = 5;
                MinutesBetweenLowResPacketChecks = 20;
                AutoRequestLowResPacketsRegularly = true;
                EnableSMS = true;
                UseTwilioForSms = false;
                ShouldPingDigitalsUsingDoutCommand = false;
            }

            /// <summary>
            /// Reads the backing list directly and skips the getter's default handling, so a PmuId
            /// 0 lookup finds the default only after the getter has inserted it. With duplicate ids
            /// the first entry wins, and no match returns null.
            /// </summary>
            public FunctionOverride GetFuncOverridesForPmu(int pmuId)
            {
                FunctionOverride functionOverride = null;
                lock (_functionsOverride)
                {
                    functionOverride = _functionsOverride.FirstOrDefault(p => p.PmuId == pmuId);
                }
                return functionOverride;
            }
        }

        /// <summary>
        /// A per-PMU entry matched by PmuId. FunctionsToAllow is a flags value combined with |, as
        /// in the default entry, and TimeoutSettings has no initializer, so it stays null unless
        /// assigned.
        /// </summary>
        public class FunctionOverride
        {
            public int PmuId { get; set; }
            public DeviceFunctions FunctionsToAllow { get; set; }

            public TimeoutSettings TimeoutSettings { get; set; }

            public bool DoNotCollectMissingPackets { get; set; }
        }
        #endregion

        #region NotificationsSettings
        /// <summary>
        /// Notification switches plus a domain string; ParserExceptions is the only switch that
        /// starts off.
        /// </summary>
        public class NotificationsSettings
        {
            public string TrendLinkDomain { get; set; }
            public bool ChargerStatus { get; set; }
            public bool LinkOffline { get; set; }
            public bool ParserExceptions { get; set; }

            public NotificationsSettings()
            {
                TrendLinkDomain = "http://www.trendlink.example";
                ChargerStatus = true;
                LinkOffline = true;
                ParserExceptions = false;
            }
        }
        #endregion
        #endregion

        #region --------------------------C37.118 Settings--------------------------
        #region C37118Settings
        /// <summary>
        /// The constructor sets the client id, the watchdog and the CoreSockets path and supervisor
        /// values. UseCustomPmuNames and CopyPosSeqToNeutralChannel start false, and both lists
        /// start empty.
        /// </summary>
        public class C37118Settings
        {
            public C37118Settings()
            {
                AlvedexPdcClientId = 44444;
                WatchdogTimeoutMs = 10000;
                CoreSocketsExePath = "C:\\OBTAREL SVN\\software\\Alvedex.Core\\ReleaseWin8\\Alvedex.Core.exe";
                // The folder and file name are appended straight onto the roaming application-data
                // root, with no separator inserted between them.
                CoreSocketsSettingsPath = $"{PathHelper.AppDataRoamingPath}Alvedex.core\\settings.pb";
                CoreSocketsSupervisorService = false;
                CoreSocketsSupervisorIp = "127.0.0.1";
                CoreSocketsSupervisorPort = 40002;
            }

            public ushort AlvedexPdcClientId { get; set; }
            public int WatchdogTimeoutMs { get; set; }

            public bool UseCustomPmuNames { get; set; }

            /// <summary>
            /// Getter-only over a readonly list: the instance is created with the object and kept,
            /// and callers add or remove mappings in place.
            /// </summary>
            private readonly List<StationNameMapping> _cellMappings = new List<StationNameMapping>();

            public List<StationNameMapping> CellMappings
            {
                get { return _cellMappings; }
            }

            /// <summary>
            /// Same pattern as CellMappings: the list reference is fixed and only its contents
            /// change.
            /// </summary>
            private readonly List<PdcConnection> _pdcConnections = new List<PdcConnection>();
            public List<PdcConnection> PdcConnections { get { return _pdcConnections; } }

            public string CoreSocketsExePath { get; set; }
            public string CoreSocketsSettingsPath { get; set; }

            public bool CoreSocketsSupervisorService { get; set; }
            public string CoreSocketsSupervisorIp { get; set; }
            public int CoreSocketsSupervisorPort { get; set; }

            public bool CopyPosSeqToNeutralChannel { get; set; }
        }
        #endregion

        #region PmuConnection
        /// <summary>
        /// Describes one PMU source: its id, optional PDC and target ids, behaviour flags, channel
        /// mappings, and separate data and config channels. The empty constructor sets nothing, so
        /// every flag starts false and the nullable ids and both channels start null.
        /// </summary>
        public class PmuConnection
        {
            public PmuConnection()
            {
            }

            public int PmuId { get; set; }
            /// <summary>
            /// Nullable, so an unset PDC or target id can be told apart from id 0.
            /// </summary>
            public int? PdcId { get; set; }
            public int? TargetPmuId { get; set; }

            public bool NoWarningsForDelayedDataFrames { get; set; }
            public bool GeneratePmuIDMappingsFromStationName { get; set; }
            public bool HeaderFrameNotNeeded { get; set; }

            public bool AsyncDataFrameDispatch { get; set; }

            public bool PacketsContainTimestampWrapper { get; set; }

            public int StartingPmuIdForCellMappings { get; set; }

            private readonly List<ChannelMapping> _channelMappings = new List<ChannelMapping>();
            public List<ChannelMapping> ChannelMappings { get { return _channelMappings; } }

            public PmuChannelConnection DataChannel { get; set; }
            public PmuChannelConnection ConfigChannel { get; set; }

            public C37linkConfig ParentConfig { get; set; }
        }
        #endregion

        #region PdcConnection
        public class PdcConnection
        {
            /// <summary>
            /// Defaults are a DataRate of 10 and a 0.5 second concentration timeout; PdcId and both
            /// channels start null.
            /// </summary>
            public PdcConnection()
            {
                DataRate = 10;
                FrameConcentrationTimeoutSeconds = 0.5;
            }

            /// <summary>
            /// Chains to the parameterless constructor first, so the defaults are set before the
            /// mappings are added. With no arguments, params yields an empty array and nothing is
            /// added, while an explicit null array makes AddRange throw.
            /// </summary>
            public PdcConnection(params PmuMapping[] pmus) : this()
            {
                Pmus.AddRange(pmus);

            }

            public int DataRate { get; set; }

            public double FrameConcentrationTimeoutSeconds { get; set; }

            public ConcentrationReferenceTime ReferenceTime { get; set; }

            public int? PdcId { get; set; }

            public bool ShouldReportLocalTriggers { get; set; }

            private readonly List<PmuMapping> _pmus = new List<PmuMapping>();
            public List<PmuMapping> Pmus
            {
                get { return _pmus; }
            }

            public PmuChannelConnection DataChannel { get; set; }
            public PmuChannelConnection ConfigChannel { get; set; }
        }
        #endregion

        #region PmuMapping
        public class PmuMapping
        {
            public PmuMapping()
            {
                
            }

            /// <summary>
            /// Sets both ids directly without checks; the empty constructor leaves both at 0.
            /// </summary>
            public PmuMapping(ushort source, ushort target)
            {
                SourceId = source;
                TargetId = target;
            }

            public ushort SourceId { get; set; }
            public ushort TargetId { get; set; }
        }
        #endregion

        #region StationNameMapping
        public class StationNameMapping // for APMU_STAT_NAME
        {
            public StationNameMapping()
            {
                
            }

            /// <summary>
            /// Stores the station name as given, with no null or case handling.
            /// </summary>
            public StationNameMapping(string name, ushort target)
            {
                StationName = name;
                TargetId = target;
            }

            public string StationName { get; set; }
            public ushort TargetId { get; set; }
        }
        #endregion

        #region PmuChannelConnection
        /// <summary>
        /// One endpoint (port type, address, port) with value equality over those three fields, so
        /// two separately created instances with the same values compare equal and hash alike.
        /// </summary>
        public class PmuChannelConnection : IEquatable<PmuChannelConnection>
        {
            public PortType PortType { get; set; }
            /// <summary>
            /// Left out of XML, because IpAddressString below carries the address as text.
            /// </summary>
            [XmlIgnore]
            public System.Net.IPAddress IpAddress { get; set; }

            /// <summary>
            /// Text form of IpAddress used for XML, hidden from property grids and code completion.
            /// </summary>
            [Browsable(false)]
            [EditorBrowsable(EditorBrowsableState.Never)]
            public string IpAddressString
            {
                get
                {
                    // Returns null while IpAddress is unset.
                    return IpAddress?.ToString();
                }
                set
                {
                    // IPAddress.Parse throws on null or malformed text, so this setter cannot
                    // clear the address, and a bad value fails here during loading.
                    IpAddress = System.Net.IPAddress.Parse(value);
                }
            }
            public int IpPort { get; set; }

            public bool Equals(PmuChannelConnection other)
            {
                if (other == null)
                    return false;

                if (ReferenceEquals(this, other))
                    return true;

                // IpAddress may be null; two null addresses compare as equal.
                return PortType == other.PortType && object.Equals(IpAddress, other.IpAddress) && IpPort == other.IpPort;
            }

            public override bool Equals(object obj)
            {
                return Equals(obj as PmuChannelConnection);
            }

            /// <summary>
            /// Hashes the same three fields that Equals compares, so equal instances get equal
            /// hashes. It starts from a fixed seed, then for each field multiplies the running
            /// value by a fixed constant and adds the field's hash, and a null address adds 0. The
            /// unchecked block lets the products wrap and also permits casting the seed, which
            /// exceeds int.MaxValue, to int.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    int result = (int)2166136261;
                    result = (result * 16777619) + PortType.GetHashCode();
                    result = (result * 16777619) + IpPort.GetHashCode();
                    result = (result * 16777619) + (IpAddress?.GetHashCode() ?? 0);
                    return result;
                }
            }

            /// <summary>
            /// Tests left with ReferenceEquals because using == here would call this operator
            /// again. null == null is true and null against an instance is false; otherwise Equals
            /// decides, which also returns false for a null right.
            /// </summary>
            public static bool operator == (PmuChannelConnection left, PmuChannelConnection right)
            {
                if (ReferenceEquals(left, null))
                    return ReferenceEquals(right, null);

                return left.Equals(right);
            }

            public static bool operator != (PmuChannelConnection left, PmuChannelConnection right)
            {
                return !(left == right);
            }

            public override string ToString()
            {
                return "{0} {1}:{2}".FormatWith(PortType, IpAddress, IpPort);
            }
        }
        #endregion
        #endregion
    }
}
