/*
 * Reports frame positions for one device: the current frame and the oldest frames held in flash
 * and on the SD card, plus card capacity and readiness.
 */
using ProtoBuf;

namespace Obtarel.Pmu.Remoting.DTOs
{
    [ProtoContract]
    [ProtoInterProc( 36 )]
    public class SdMemoryInfoDTO : IInterProcMessage
    {
        [ ProtoMember(1)]
        public int PmuId { get; set; }

        [ ProtoMember ( 2 ) ]
        public long CurrentFrame { get; set; }

        [ ProtoMember ( 3 ) ]
        public long OldestFlashFrame { get; set; }

        [ ProtoMember ( 4 ) ]
        public long OldestSdCardFrame { get; set; }

        [ ProtoMember ( 5 ) ]
        public long? SdCardMaxCapacity { get; set;}

        /// <summary>
        /// These two flags mark whether the flash status and the SD status were received.
        /// </summary>
        [ ProtoMember( 6 ) ]
        public bool ReceivedFlashStatus { get; set; }

        [ ProtoMember( 7 ) ]
        public bool ReceivedSdStatus { get; set;}

        [ ProtoMember ( 8 ) ]
        public bool SdCardReady { get; set;}
    }
}
