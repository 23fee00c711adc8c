/*
 * Defines the protobuf-serialized configuration chunks for a PMU device: measurement, mobile
 * modem, AlvedexConfig, Ethernet, C37.118 links, serial number and digitals. Each chunk has fixed
 * ProtoMember numbers, which form its wire contract, and a CreateDefault factory that supplies
 * starting values. MeasConfig can also be built from stored pending settings or from a measurement
 * setup. Both of those paths range-check the raw native ids before casting them to enums, then
 * wrap the result in a DeviceConfig. Address-typed properties are not serialized directly:
 * protected byte-array properties convert them to and from raw bytes through the extension helpers
 * in DeviceConfigExt.
 */
using Obtarel.Collections;
using Obtarel.Pmu.Entities;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;

namespace Obtarel.Pmu.Remoting.DTOs
{
    /// <summary>
    /// Measurement Configuration of device
    /// </summary>
    [Serializable]
    [ProtoBuf.ProtoContract]
    [ProtoInterProc(45)]
    public class MeasConfig : IInterProcMessage, IDeviceConfigChunk
    {
        /// <summary>
        /// The field numbers 1 to 16 identify each property in serialized data. Renumbering or
        /// reusing a number breaks reading of data written with the old numbering.
        /// </summary>
        [ProtoBuf.ProtoMember(1)]
        public URange URange { get; set; }
        [ProtoBuf.ProtoMember(2)]
        public decimal UNominal { get; set; }
        [ProtoBuf.ProtoMember(3)]
        public WiringConfig UWiring { get; set; }
        [ProtoBuf.ProtoMember(4)]
        public bool VTenabled { get; set; }
        [ProtoBuf.ProtoMember(5)]
        public UnitsConfig VTunits { get; set; }
        [ProtoBuf.ProtoMember(6)]
        public decimal VTprimary { get; set; }
        [ProtoBuf.ProtoMember(7)]
        public decimal VTsecondary { get; set; }
        [ProtoBuf.ProtoMember(8)]
        public IRange IRange { get; set; }
        [ProtoBuf.ProtoMember(9)]
        public bool CTsplitCore { get; set; }
        [ProtoBuf.ProtoMember(10)]
        public UnitsConfig CTunits { get; set; }
        [ProtoBuf.ProtoMember(11)]
        public int CTprimary { get; set; }
        [ProtoBuf.ProtoMember(12)]
        public CTSecondaryMode CTsecondary { get; set; }
        [ProtoBuf.ProtoMember(13)]
        public FreqCalcAlgo FreqCalcAlgo { get; set; }
        [ProtoBuf.ProtoMember(14)]
        public FreqSyncChan FreqSyncChan { get; set; }
        [ProtoBuf.ProtoMember(15)]
        public int FreqGrid { get; set; }
        /// <summary>
        /// Raw byte array that ToString renders as hex. Both factory methods store a copy of the
        /// source array, not the source array itself.
        /// </summary>
        [ProtoBuf.ProtoMember(16)]
        public byte[] DeviceRewiring { get; set; }

        public override string ToString()
        {
            // Builds the summary in three pieces. When DeviceRewiring is null, the
            // null-conditional chain yields null and String.Format renders that argument as empty,
            // giving "Rewiring:]" instead of throwing.
            string front = $"MeasConfig[Unom:{UNominal},Uwiring:{UWiring},Urange:{this.URange},VT_en:{VTenabled},VT:{VTprimary}/{VTsecondary}, ";
            string mid = $"IRange:{this.IRange},CT:{CTprimary}/{CTsecondary},s/c:{CTsplitCore}, ";
            string end = "Freq:{0},FCalc:{1},FSync:{2},Rewiring:{3}]";
            object[] args = new object[] {FreqGrid, FreqCalcAlgo, FreqSyncChan, DeviceRewiring?.AsIndexable()?.ToHexString()};
            return front + mid + String.Format(end, args);
        }

        /// <summary>
        /// Creates DeviceConfig from saved pending settigs
        /// </summary>
        /// <param name="pending"></param>
        /// <returns></returns>
        public static DeviceConfig FromPendingSettings(PendingPmuSettingUpload pending)
        {
            // Every native id is range-checked before it is cast to its enum, because a C# enum
            // cast accepts any integer. For example, NativeVoltageRangeId 3 throws here instead of
            // producing an undefined URange. The grid frequency must be exactly 50 or 60.
            if (pending.GridFreq != 50 && pending.GridFreq != 60) throw new ArgumentException($"pending grid freq invalid {pending.GridFreq}");
            if (pending.NativeVoltageRangeId < 0 || pending.NativeVoltageRangeId > 2) throw new ArgumentException($"invalid native uRange {pending.NativeVoltageRangeId}");
            if (pending.NativeCurrentRangeId < 0 || pending.NativeCurrentRangeId > 1) throw new ArgumentException($"invalid native iRange {pending.NativeCurrentRangeId}");
            if (pending.NativeFreqSyncChan < 0 || pending.NativeFreqSyncChan > 1) throw new ArgumentException($"invalid freq sync {pending.NativeFreqSyncChan}");
            if (pending.NativeFreqCalcAlgo < 0 || pending.NativeFreqCalcAlgo > 1) throw new ArgumentException($"invalid freq algo {pending.NativeFreqCalcAlgo}");

            // VTunits comes from the nominal voltage's unit prefix, not from the VT primary.
            // ToUnitsConfig throws NotSupportedException for prefixes other than none, kilo, mega
            // or milli. CTprimary is cast to int, which drops any fraction (7.5 becomes 7).
            // CTsecondary becomes Secondary1A only when the value is exactly 1; 5 and any other
            // value give Secondary5A. The rewiring array is cloned, so later edits to the pending
            // settings do not change the returned config.
            return new DeviceConfig()
            {
                Meas = new MeasConfig()
                {
                    URange = (URange)pending.NativeVoltageRangeId,
                    UNominal = pending.NominalVoltage.ToDecimalNoUnit(),
                    VTunits = pending.NominalVoltage.Unit.ToUnitsConfig(),
                    VTenabled = pending.VtEnabled,
                    VTprimary = pending.VTPrimary.ToDecimalNoUnit(),
                    VTsecondary = pending.VTSecondary.ToDecimalNoUnit(),
                    CTprimary = (int)pending.CTPrimary.ToDecimalNoUnit(),
                    CTunits = pending.CTPrimary.Unit.ToUnitsConfig(),
                    CTsecondary = pending.CTSecondary.ToDecimalNoUnit() == 1 ? CTSecondaryMode.Secondary1A : CTSecondaryMode.Secondary5A,
                    UWiring = pending.ConnectionType.ToWiringConfig(),
                    IRange = (IRange)pending.NativeCurrentRangeId,
                    FreqGrid = pending.GridFreq,
                    FreqCalcAlgo = (FreqCalcAlgo)pending.NativeFreqCalcAlgo,
                    FreqSyncChan = (FreqSyncChan)pending.NativeFreqSyncChan,
                    CTsplitCore = pending.IsSplitCore,
                    DeviceRewiring = (byte[])pending.DeviceRewiring?.Clone()
                }
            };
        }

        /// <summary>
        /// Creates DeviceConfig from MeasurementSetup
        /// </summary>
        /// <param name="setup"></param>
        /// <returns></returns>
        public static DeviceConfig FromMeasSetup(MeasurementSetup setup, MeasurementGroup group)
        {
            // Uses the same validation and mapping as FromPendingSettings, except that the grid
            // frequency comes from the measurement group while every other value comes from the
            // setup.
            if (group.GridFreq != 50 && group.GridFreq != 60) throw new ArgumentException($"pending grid freq invalid {group.GridFreq}");
            if (setup.NativeVoltageRangeId < 0 || setup.NativeVoltageRangeId > 2) throw new ArgumentException($"invalid native uRange {setup.NativeVoltageRangeId}");
            if (setup.NativeCurrentRangeId < 0 || setup.NativeCurrentRangeId > 1) throw new ArgumentException($"invalid native iRange {setup.NativeCurrentRangeId}");
            if (setup.NativeFreqSyncChan < 0 || setup.NativeFreqSyncChan > 1) throw new ArgumentException($"invalid freq sync {setup.NativeFreqSyncChan}");
            if (setup.NativeFreqCalcAlgo < 0 || setup.NativeFreqCalcAlgo > 1) throw new ArgumentException($"invalid freq algo {setup.NativeFreqCalcAlgo}");

            // Cloning DeviceRewiring keeps the setup's array and the config's array independent; a
            // null array stays null.
            return new DeviceConfig()
            {
                Meas = new MeasConfig()
                {
                    URange = (URange)setup.NativeVoltageRangeId,
                    UNominal = setup.NominalVoltage.ToDecimalNoUnit(),
                    VTunits = setup.NominalVoltage.Unit.ToUnitsConfig(),
                    VTenabled = setup.VtEnabled,
                    VTprimary = setup.VTPrimary.ToDecimalNoUnit(),
                    VTsecondary = setup.VTSecondary.ToDecimalNoUnit(),
                    CTprimary = (int)setup.CTPrimary.ToDecimalNoUnit(),
                    CTunits = setup.CTPrimary.Unit.ToUnitsConfig(),
                    CTsecondary = setup.CTSecondary.ToDecimalNoUnit() == 1 ? CTSecondaryMode.Secondary1A : CTSecondaryMode.Secondary5A,
                    UWiring = setup.ConnectionType.ToWiringConfig(),
                    IRange = (IRange)setup.NativeCurrentRangeId,
                    FreqGrid = group.GridFreq,
                    FreqCalcAlgo = (FreqCalcAlgo)setup.NativeFreqCalcAlgo,
                    FreqSyncChan = (FreqSyncChan)setup.NativeFreqSyncChan,
                    CTsplitCore = setup.IsSplitCore,
                    DeviceRewiring = (byte[])setup.DeviceRewiring?.Clone()
                }
            };
        }

        /// <summary>
        /// Creates default measurement config
        /// </summary>
        /// <returns></returns>
        public static MeasConfig CreateDefault()
        {
            // Defaults are four-wire wiring, 50 Hz, voltage-based frequency sync with the
            // symmetrical algorithm, no VT, a CT ratio of 5 to 5 A with no unit prefix, and 400
            // nominal. VTprimary, VTsecondary and DeviceRewiring keep their type defaults (0, 0
            // and null).
            return new MeasConfig()
            {
                FreqCalcAlgo = FreqCalcAlgo.Symmetrical
                , FreqSyncChan = FreqSyncChan.Voltage
                , UWiring = WiringConfig.FourWire
                , FreqGrid = 50
                , URange = DTOs.URange.Range150
                , IRange = DTOs.IRange.Range10Perc
                , VTenabled = false
                , VTunits = UnitsConfig.None
                , CTprimary = 5
                , CTsecondary = CTSecondaryMode.Secondary5A
                , CTunits = UnitsConfig.None
                , UNominal = 400,
            };
        }
    }

    /// <summary>
    /// Mobile modem config
    /// </summary>
    [Serializable]
    [ProtoBuf.ProtoContract]
    [ProtoInterProc(46)]
    public class MobileConfig : IInterProcMessage, IDeviceConfigChunk
    {
        /// <summary> APN </summary>
        [ProtoBuf.ProtoMember(1)]
        public string Apn { get; set; }
        /// <summary> 6-length SIM PIN </summary>
        [ProtoBuf.ProtoMember(2)]
        public string Pin { get; set; }
        /// <summary> APN auth username </summary>
        [ProtoBuf.ProtoMember(3)]
        public string Username { get; set; }
        /// <summary> APN auth password </summary>
        [ProtoBuf.ProtoMember(4)]
        public string Password { get; set; }
        /// <summary> Specifies Mobile AccessTechnology preference </summary>
        [ProtoBuf.ProtoMember(5)]
        public MobileAccessTech AccessTech { get; set; }



        /// <summary>
        /// Creates default mobile cfg
        /// </summary>
        /// <returns></returns>
        public static MobileConfig CreateDefault()
        {
            // Only the access technology is set. APN, PIN, username and password stay null until
            // they are configured.
            return new MobileConfig()
            {
                AccessTech = MobileAccessTech.Auto
            };
        }
    }

    /// <summary>
    /// Alvedex config
    /// </summary>
    [Serializable]
    [ProtoBuf.ProtoContract]
    [ProtoInterProc(47)]
    public class AlvedexConfig : IInterProcMessage, IDeviceConfigChunk, IAdminDeviceConfig
    {
        /// <summary> PmuId in Alvedex </summary>
        [ProtoBuf.ProtoMember(1)]
        public ushort PmuId { get; set; }
        /// <summary> Destination host (url/ip) </summary>
        [ProtoBuf.ProtoMember(2)]
        public string Host { get; set; }
        /// <summary> Destination port for modem connection </summary>
        [ProtoBuf.ProtoMember(3)]
        public ushort GprsPort { get; set; }
        /// <summary> Type of connection link </summary>
        [ProtoBuf.ProtoMember(4)]
        public AlvedexLinkType Type { get; set; }
        /// <summary> Destination port for ethernet connection </summary>
        [ProtoBuf.ProtoMember(5)]
        public ushort EthernetPort { get; set; }

        /// <summary>
        /// Creates default config
        /// </summary>
        /// <returns></returns>
        public static AlvedexConfig CreateDefault()
        {
            // Sets the destination host and separate ports for the modem link (5000) and the
            // Ethernet link (5555). PmuId stays 0 and Type keeps its enum default.
            return new AlvedexConfig()
            {
                Host = "pdc.collector.example",
                GprsPort = 5000,
                EthernetPort = 5555,
            };
        }
    }

    /// <summary>
    /// Ethernet config
    /// </summary>
    [Serializable]
    [ProtoBuf.ProtoContract]
    [ProtoInterProc(48)]
    public class EthernetConfig : IInterProcMessage, IDeviceConfigChunk
    {
        /// <summary> Ethernet mode </summary>
        [ProtoBuf.ProtoMember(1)]
        public DhcpType Type { get; set; }
        /// <summary> IP byte value </summary>
        [ProtoBuf.ProtoMember(2, OverwriteList = true)]
        protected byte[] IPData
        {
            get { return this.Ip.GetBytesSafe(); }
            set { this.Ip = value.GetIPAddressSafe(); }
        }
        /// <summary> Subnet mask byte value </summary>
        [ProtoBuf.ProtoMember(3, OverwriteList = true)]
        protected byte[] SubnetData
        {
            // Uses the same conversion as IPData: null or wrong-length data maps to broadcast.
            get { return this.Subnet.GetBytesSafe(); }
            set { this.Subnet = value.GetIPAddressSafe(); }
        }
        /// <summary> Gateway byte value </summary>
        [ProtoBuf.ProtoMember(4, OverwriteList = true)]
        protected byte[] GatewayData
        {
            // Uses the same conversion as IPData, so a null Gateway is written as broadcast and a
            // non-4-byte array reads back as broadcast.
            get { return this.Gateway.GetBytesSafe(); }
            set { this.Gateway = value.GetIPAddressSafe(); }
        }
        /// <summary> Mac byte value </summary>
        [ProtoBuf.ProtoMember(5, OverwriteList = true)]
        protected byte[] MacData
        {
            // A null Mac is written as the empty byte array of PhysicalAddress.None. On read,
            // anything other than exactly 6 bytes becomes PhysicalAddress.None.
            get { return this.Mac.GetBytesSafe(); }
            set { this.Mac = value.GetMacAddressSafe(); }
        }

        /// <summary> Ethernet medium </summary>
        [ProtoBuf.ProtoMember(6)]
        public MediumType Medium { get; set; }

        /// <summary> IP (v4) </summary>
        public System.Net.IPAddress Ip { get; set; }
        /// <summary> Subnet mask </summary>
        public System.Net.IPAddress Subnet { get; set; }
        /// <summary> Gateway </summary>
        public System.Net.IPAddress Gateway { get; set; }
        /// <summary> MAC </summary>
        public PhysicalAddress Mac { get; set; }


        /// <summary>
        /// Creates default ethernet config
        /// </summary>
        /// <returns></returns>
        public static EthernetConfig CreateDefault()
        {
            // Every member keeps its default. The addresses are null until set, and until then
            // they serialize as broadcast or as an empty MAC.
            return new EthernetConfig();
        }
    }

    /// <summary>
    /// C37.118 Configuration
    /// </summary>
    [Serializable]
    [ProtoBuf.ProtoContract]
    [ProtoInterProc(49)]
    public class C37118Config : IInterProcMessage, IDeviceConfigChunk
    {
        /// <summary> Up to three links of PDC communication. </summary>
        [ProtoBuf.ProtoMember(1)]
        public List<C37118LinkConfig> Links { get { return this._c37118Links; } }
        /// <summary>
        /// The field is readonly and initialised here, so Links is never null. protobuf-net adds
        /// deserialized entries to this existing list through the getter-only property.
        /// </summary>
        private readonly List<C37118LinkConfig> _c37118Links = new List<C37118LinkConfig>();

        /// <summary>
        /// Creates default config
        /// </summary>
        /// <returns></returns>
        public static C37118Config CreateDefault()
        {
            // Starts with an empty link list; callers add the link entries.
            return new C37118Config();
        }
    }

    /// <summary>
    /// C37.118 Link Config
    /// </summary>
    [Serializable]
    [ProtoBuf.ProtoContract]
    [ProtoInterProc(50)]
    public class C37118LinkConfig : IInterProcMessage
    {
        /// <summary> Type of link </summary>
        [ProtoBuf.ProtoMember(1)]
        public C37118ConnType Type { get; set; }
        /// <summary> PmuId in PDC to which we send </summary>
        [ProtoBuf.ProtoMember(2)]
        public ushort PmuId { get; set; }
        /// <summary> Local Port for UDP Data </summary>
        [ProtoBuf.ProtoMember(3)]
        public ushort DataPort { get; set; }
        /// <summary> Local Port for TCP config commands. Not used in AllOverUDP mode </summary>
        [ProtoBuf.ProtoMember(4)]
        public ushort CfgPort { get; set; }
        /// <summary> Max rate of transmit/report </summary>
        [ProtoBuf.ProtoMember(5)]
        public short FrameRate { get; set; }
        /// <summary> UDP destination IP (for data over UDP only) </summary>
        [ProtoBuf.ProtoMember(6, OverwriteList = true)]
        protected byte[] UdpIPData
        {
            // Uses the same byte conversion as the Ethernet addresses. A null UdpDestIp serializes
            // as broadcast, and data that is not 4 bytes long reads back as broadcast.
            get { return this.UdpDestIp.GetBytesSafe(); }
            set { this.UdpDestIp = value.GetIPAddressSafe(); }
        }
        /// <summary> UDP destination IP (for data over UDP only) </summary>
        public System.Net.IPAddress UdpDestIp { get; set; }

        /// <summary>
        /// Creates default config
        /// </summary>
        /// <returns></returns>
        public static C37118LinkConfig CreateDefault()
        {
            // The default link is disabled, uses port 4712 for both data and config commands,
            // reports at frame rate 50 and targets the broadcast address. PmuId stays 0.
            return new C37118LinkConfig()
            {
                Type = C37118ConnType.Disabled,
                DataPort = 4712,
                CfgPort = 4712,
                FrameRate = 50,
                UdpDestIp = IPAddress.Broadcast,
            };
        }
    }

    /// <summary>
    /// Device serial number configuration
    /// </summary>
    [Serializable]
    [ProtoBuf.ProtoContract]
    [ProtoInterProc(51)]
    public class SerialNoConfig : IInterProcMessage, IDeviceConfigChunk, IAdminDeviceConfig
    {
        /// <summary>
        /// Serial number
        /// </summary>
        [ProtoBuf.ProtoMember(1)]
        public string SerialNumber { get; set; }

        /// <summary>
        /// Creates default config
        /// </summary>
        /// <returns></returns>
        public static SerialNoConfig CreateDefault()
        {
            // The serial number is null until it is assigned.
            return new SerialNoConfig();
        }
    }

    /// <summary>
    /// Configuration for the digitals
    /// </summary>
    [Serializable]
    [ProtoBuf.ProtoContract]
    [ProtoInterProc(52)]
    public class DigitalsConfig : IInterProcMessage, IDeviceConfigChunk
    {
        /// <summary> Digital statuses </summary>
        [ProtoBuf.ProtoMember(1)]
        public List<DigitalOutputAlarmConfig> DigitalStatuses { get { return this._c37118Links; } }
        /// <summary>
        /// A readonly backing list, so DigitalStatuses is never null and protobuf-net can add
        /// deserialized entries to it.
        /// </summary>
        private readonly List<DigitalOutputAlarmConfig> _c37118Links = new List<DigitalOutputAlarmConfig>();

        /// <summary>
        /// Creates default config
        /// </summary>
        /// <returns></returns>
        public static DigitalsConfig CreateDefault()
        {
            // Starts with no digital status entries.
            return new DigitalsConfig();
        }
    }
}
