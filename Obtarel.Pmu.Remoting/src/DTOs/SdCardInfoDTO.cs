/*
 * Describes SD card state: storage status, used and total memory, whether the card hardware
 * exists, and the oldest frame reported on the card.
 */
using ProtoBuf;
using Obtarel.Pmu.Entities;
using System;

namespace Obtarel.Pmu.Remoting.DTOs
{
    [Serializable]
    [ProtoContract]
    [ProtoInterProc( 34 )]
    public class SdCardInfoDTO : IInterProcMessage
    {
        /// <summary>
        /// Unknown returns this one shared instance every time, with SdHardwareExists false and
        /// every other field at its default.
        /// </summary>
        private static readonly SdCardInfoDTO _unknown = new SdCardInfoDTO()
        {
            SdHardwareExists = false
        };

      
        public static SdCardInfoDTO Unknown
        {
            get
            {
                return _unknown;
            }
        }

        [ProtoMember(1)]
        public StorageStatus StorageStatus { get; set; }

        [ProtoMember(2)]
        public uint MemoryUsed { get; set; }

        [ProtoMember(3)]
        public uint TotalMemory { get; set; }

        [ProtoMember(4)]
        public bool SdHardwareExists { get; set; }

        [ProtoMember(5)]
        public uint OldestReportedCardFrame { get; set; }
    }
}
