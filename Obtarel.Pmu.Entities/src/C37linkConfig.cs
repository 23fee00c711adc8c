/*
 * Holds the settings of one C37.118 device link: device kind, two device ids, separate config and
 * data endpoints, frame rate, voltage and current options and optional voltage and current channel
 * indices. An extension method turns the device kind into PmuProperties flags. The class is a
 * plain property bag with no validation, and ToString prints only the ids and the config endpoint.
 */
using System;

namespace Obtarel.Pmu.Entities
{
    public class C37linkConfig
    {
        public bool IsEnabled { get; set; }
        public bool IsVirtual { get; set; }
        public bool IsHidden { get; set; }

        public C37DeviceType DeviceType { get; set; }
        public int ControllableDigitalsMask { get; set; }

        /// <summary>
        /// Holds both device ids: AlvedexPmuId is shown as WAMID and StreamPmuId as C37ID in
        /// ToString.
        /// </summary>
        public int AlvedexPmuId { get; set; }
        public int StreamPmuId { get; set; }

        public C37PortType CfgType { get; set; }
        public string CfgIpAddress { get; set; }
        public int CfgPort { get; set; }

        public C37PortType DataType { get; set; }
        public string DataIpAddress { get; set; }
        public int DataPort { get; set; }

        public bool UseCoreSockets { get; set; }

        public int Fps { get; set; }

        public bool AreVoltagesLine { get; set; }
        public bool InvertCurrents { get; set; }

        /// <summary>
        /// Each index is nullable, so any of these twelve channels can stay null when the link does
        /// not set it.
        /// </summary>
        public int? U1channelIndex { get; set; }
        public int? U2channelIndex { get; set; }
        public int? U3channelIndex { get; set; }
        public int? UposChannelIndex { get; set; }
        public int? UnegChannelIndex { get; set; }
        public int? UzeroChannelIndex { get; set; }

        public int? I1channelIndex { get; set; }
        public int? I2channelIndex { get; set; }
        public int? I3channelIndex { get; set; }
        public int? IposChannelIndex { get; set; }
        public int? InegChannelIndex { get; set; }
        public int? IzeroChannelIndex { get; set; }

        public override string ToString()
        {
            // The port type and IP address are printed back to back with no separator, and the
            // port follows after a colon; for example, ids 5 and 7 give the prefix
            // C37cfg(WAMID:5,C37ID:7,Link:.
            return string.Format("C37cfg(WAMID:{0},C37ID:{1},Link:{2}{3}:{4}", AlvedexPmuId, StreamPmuId, CfgType, CfgIpAddress, CfgPort);
        }
    }

    public static class C37LinkConfigExt
    {
        /// <summary>
        /// Every supported device kind yields Transmits_over_C37118 combined with one flag for that
        /// kind. Any other value, including a member newly added to C37DeviceType, throws
        /// NotImplementedException, so a new device kind also needs a case here.
        /// </summary>
        public static PmuProperties ToPmuProperties(this C37DeviceType type)
        {
            switch(type)
            {
                case C37DeviceType.OBTAREL_PMU_R1:
                    {
                        return PmuProperties.Transmits_over_C37118 | PmuProperties.C37_OBTAREL_PMU;
                    }
                case C37DeviceType.ABB_RES_521:
                    {
                        return PmuProperties.Transmits_over_C37118 | PmuProperties.C37_ABB_RES_521;
                    }
                case C37DeviceType.SEL_421:
                    {
                        return PmuProperties.Transmits_over_C37118 | PmuProperties.C37_SEL_421;
                    }
                case C37DeviceType.FLEXITRAN_PMU:
                    {
                        return PmuProperties.Transmits_over_C37118 | PmuProperties.C37_FLEXITRAN_PMU;
                    }
                case C37DeviceType.FLEXITRAN_PDC:
                    {
                        return PmuProperties.Transmits_over_C37118 | PmuProperties.C37_FLEXITRAN_PDC;
                    }
                default:
                    {
                        throw new NotImplementedException("Unsupported c37 dev type: " + type);
                    }
            }
        }
    }

}
