/*
 * Holds the fields of a received hello message. The constructor fills defaults (PmuId -1, empty
 * firmware version, INVALID mode, no properties) so unset values can be told apart; SerialNumber
 * and StorageStatus keep their type defaults.
 */
using Obtarel.Core;
using Obtarel.Pmu.Concentrator.Watchdog;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Concentrator.PmuState.Messages
{
    public class HelloMessage : IHelloMessage
    {

        public HelloMessage()
        {
            MessageType = "";
            PmuId = -1;
            FwVersion = Obtarel.Pmu.Entities.FwVersion.Empty;
            GridFrequency = 0;
            Mode = PmuMode.INVALID;
            PmuProperties = PmuProperties.None;
        }


        public string MessageType { get; set; }

        public int PmuId { get; set; }

        public IFwVersion FwVersion { get; set; }

        public string SerialNumber { get; set; }

        public int GridFrequency { get; set; }
         
        public PmuMode Mode { get; set; }

        public StorageStatus StorageStatus { get; set; }

        public PmuProperties PmuProperties { get; set; }


        public override string ToString()
        {
            // MessageType falls back to HELLO only when set to null, since the constructor starts
            // it as an empty string.
            return "{0}: PMU#{1} FW{2} SN:{3} GridFr:{4} Mode:{5} SD:{6}".FormatWith(MessageType ?? "HELLO", PmuId, FwVersion, SerialNumber, GridFrequency, Mode, StorageStatus);
        }
    }
}
