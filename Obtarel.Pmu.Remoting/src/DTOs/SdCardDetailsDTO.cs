/*
 * Gives SD card details, with nullable capacity and usage, the last error text and the total error
 * count.
 */
using ProtoBuf;
using Obtarel.Pmu.Entities;


namespace Obtarel.Pmu.Remoting.DTOs
{
    [ ProtoContract ]
    [ ProtoInterProc(35) ]
    public class SdCardDetailsDTO : IInterProcMessage
    {
        [ ProtoMember (1)]
        public StorageStatus StorageStatus { get; set; }

        [ProtoMember(2)]
        public long OldestReportedCardFrame { get; set; }

        /// <summary>
        /// A null value here leaves the field out of the message, which is not the same as sending
        /// 0.
        /// </summary>
        [ProtoMember ( 3 )]
        public long? CardCapacity { get; set; }

        [ProtoMember ( 4 )]
        public long? MemoryUsed { get; set; }

        [ProtoMember(5)]
        public string LastError { get; set; }

        [ProtoMember(6)]
        public uint TotalNumberOfErrors { get; set; }

        [ProtoMember( 7 )]
        public bool SdHardwareExists { get; set; }
    }
}
