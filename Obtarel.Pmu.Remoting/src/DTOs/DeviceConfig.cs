/*
 * Inter-process message (code 44) that groups the device's configuration sections: mobile,
 * Ethernet, Alvedex, C37.118, measurement, serial number and digitals. There are two ways to build
 * one. CreateEmpty leaves every section null, for a message that carries only the sections a
 * caller fills in. CreateDefault fills all seven sections from each section type's own
 * CreateDefault factory.
 */
using System;
using ProtoBuf;

namespace Obtarel.Pmu.Remoting.DTOs
{
    [Serializable]
    [ProtoContract]
    [ProtoInterProc(44)]
    public class DeviceConfig : IInterProcMessage
    {
        [ProtoMember(1)] public MobileConfig Mobile { get; set; }
        [ProtoMember(2)] public EthernetConfig Ethernet { get; set; }
        [ProtoMember(3)] public AlvedexConfig Alvedex { get; set; }
        [ProtoMember(4)] public C37118Config C37118 { get; set; }
        [ProtoMember(5)] public MeasConfig Meas { get; set; }
        [ProtoMember(6)] public SerialNoConfig SerialNo { get; set; }
        [ProtoMember(7)] public DigitalsConfig Digitals { get; set; }

        /// <summary>
        /// Every section property stays null, so readers must check each one before use.
        /// </summary>
        public static DeviceConfig CreateEmpty()
        {
            return new DeviceConfig();
        }

        /// <summary>
        /// Each section's defaults come from its own type, so changing a section's default values
        /// happens there, not here.
        /// </summary>
        public static DeviceConfig CreateDefault()
        {
            return new DeviceConfig
            {
                Mobile = MobileConfig.CreateDefault(),
                Ethernet = EthernetConfig.CreateDefault(),
                Alvedex = AlvedexConfig.CreateDefault(),
                C37118 = C37118Config.CreateDefault(),
                Meas = MeasConfig.CreateDefault(),
                SerialNo = SerialNoConfig.CreateDefault(),
                Digitals = DigitalsConfig.CreateDefault()
            };
        }
    }
}
